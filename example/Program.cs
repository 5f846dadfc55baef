// Plays AutoCAD's part: makes a drawing with one conveyor inserted twice, runs CopyNested as AutoCAD does, prints the result.
using System;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Block_Functions;
using Copy_Nested;

// The Block_Handler and Attribute_Handler helpers read HostApplicationServices.WorkingDatabase, so
// it is set before any of them runs.
var db = new Database(true, true);
HostApplicationServices.WorkingDatabase = db;

// Get-or-create: calling Define again with an existing name returns the old block and drops the
// given entities.
ObjectId Define(string name, params Entity[] ents) => Block_Handler.CreateBlockTableRecord(db, name, ents, UnitsValue.Millimeters);

var motor    = Define("TELROLOR_CBA_DET_MOTOR_IE5_0.75kW");
var vfd      = Define("TELROLOR_CBA_DET_VFD_0.75kW");
var beltEnd  = Define("TELROLOR_CBA_DET_BELT-END");
// The attribute definition gives each insertion of the conveyor a REFERENCE_DESIGNATION attribute
// reference for SetAttribute to fill.
var conveyor = Define("CB6-3_1200",
    new AttributeDefinition { Tag = "REFERENCE_DESIGNATION" },
    new BlockReference(new Point3d(100, 0, 0), motor),
    new BlockReference(new Point3d(200, 50, 0), vfd),
    new Line(new Point3d(0, 0, 0), new Point3d(1000, 0, 0)) { Layer = "TELROLOR_BLK_DET_BELT" },
    new BlockReference(new Point3d(1000, 0, 0), beltEnd));

// Row-major: rotates 90° anticlockwise and moves by (5000,2000), so a part at (100,0) in the
// conveyor lands at (5000,2100).
var rotatedAndMoved = new Matrix3d(new double[] { 0, -1, 0, 5000, 1, 0, 0, 2000, 0, 0, 1, 0, 0, 0, 0, 1 });
Attribute_Handler.SetAttribute(Block_Handler.InsertBlockReference(conveyor, Matrix3d.Identity), "REFERENCE_DESIGNATION", "=PLANT.CV01-CB6-001");
Attribute_Handler.SetAttribute(Block_Handler.InsertBlockReference(conveyor, rotatedAndMoved), "REFERENCE_DESIGNATION", "=PLANT.CV01-CB6-002");

// Single throws unless exactly one public method carries a CommandMethod named CopyNested.
typeof(Commands).GetMethods()
    .Single(x => x.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == "CopyNested")
    .Invoke(new Commands(), null);

using (var trans = db.TransactionManager.StartTransaction())
{
    Console.WriteLine("Model space:");
    foreach (var id in Block_Handler.GetBlocksInModelSpace())
    {
        var blkRef = (BlockReference)trans.GetObject(id, OpenMode.ForRead);
        Console.WriteLine($"  {blkRef.Name} at {blkRef.Position} {Block_Handler.GetAttribute(id, "REFERENCE_DESIGNATION")}");
    }

    Console.WriteLine("Left in CB6-3_1200:");
    // Enumeration skips erased entities, so this lists what the command left in the conveyor
    // block.
    foreach (var id in (BlockTableRecord)trans.GetObject(conveyor, OpenMode.ForRead))
    {
        Console.WriteLine($"  {trans.GetObject(id, OpenMode.ForRead).GetType().Name}");
    }
    trans.Commit();
}
