/*
 * Returns a block reference's BlockTransform, which maps block coordinates to world coordinates,
 * read in its own transaction on the working database.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Matrix_Functions
{
    public class Matrix_Handler
    {
        public static Matrix3d GetTransMatrix(ObjectId refId)
        {
            using (var trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var blkRef = (BlockReference)trans.GetObject(refId, OpenMode.ForRead);
                trans.Commit();
                return blkRef.BlockTransform;
            }
        }
    }
}
