/*
 * Writes the text of one attribute on a block reference, found by its tag. The lookup runs in
 * whatever transaction the caller passes, so Block_Handler.GetAttribute can share it.
 */
using System;
using Autodesk.AutoCAD.DatabaseServices;

namespace Block_Functions
{
    public class Attribute_Handler
    {
        /// <summary>
        /// A reference with no attribute of that tag is left unchanged, and no error is raised.
        /// </summary>
        public static void SetAttribute(ObjectId refId, string tag, string text)
        {
            using (var trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var attribute = FindAttribute(trans, refId, tag);

                if (attribute != null)
                {
                    attribute.UpgradeOpen();
                    attribute.TextString = text;
                }
                trans.Commit();
            }
        }

        internal static AttributeReference FindAttribute(Transaction trans, ObjectId refId, string tag)
        {
            var blkRef = (BlockReference)trans.GetObject(refId, OpenMode.ForRead);

            foreach (ObjectId attId in blkRef.AttributeCollection)
            {
                var attRef = (AttributeReference)trans.GetObject(attId, OpenMode.ForRead);
                // Tags are compared ignoring case, so "reference_designation" matches too. The
                // first match wins, and null means no match.
                if (attRef.Tag.Equals(tag, StringComparison.InvariantCultureIgnoreCase)) return attRef;
            }
            return null;
        }
    }
}
