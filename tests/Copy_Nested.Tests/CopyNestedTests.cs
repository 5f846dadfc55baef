/*
 * Builds conveyor blocks in a fresh database, inserts them with designations, runs CopyNested
 * through reflection and checks the results as strings. xUnit makes a new instance per test, so
 * the constructor gives each test its own Database as the working one. ModelSpace renders each
 * insert as name, position and designation, and Contents lists a block's remaining entity types,
 * so the assertions check order as well as values.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Block_Functions;
using Xunit;

namespace Copy_Nested.Tests
{
    // One class: the stand-in's working database is a single static.
    public class CopyNestedTests
    {
        private const string Tag   = "REFERENCE_DESIGNATION";
        private const string Motor = "TELROLOR_CBA_DET_MOTOR_IE5_0.75kW";
        private const string Vfd   = "TELROLOR_CBA_DET_VFD_0.75kW";
        private const string Des1  = "=PLANT.CV01-CB6-001";
        private const string Des2  = "=PLANT.CV01-CB6-002";

        private readonly Database db = new Database(true, true);

        public CopyNestedTests()
        {
            HostApplicationServices.WorkingDatabase = db;
        }

        private ObjectId Define(string name, params Entity[] ents) =>
            Block_Handler.CreateBlockTableRecord(db, name, ents, UnitsValue.Millimeters);

        /// <summary>
        /// The reference is not yet in any database; Define appends it into the enclosing block.
        /// </summary>
        private static BlockReference Nested(ObjectId btrId, double x, double y) => new BlockReference(new Point3d(x, y, 0), btrId);

        private static void Insert(ObjectId btrId, Matrix3d transform, string designation) =>
            Attribute_Handler.SetAttribute(Block_Handler.InsertBlockReference(btrId, transform), Tag, designation);

        private static void RunCopyNested() =>
            typeof(Commands).GetMethods()
                .Single(x => x.GetCustomAttribute<CommandMethodAttribute>()?.GlobalName == "CopyNested")
                .Invoke(new Commands(), null);

        /// <summary>
        /// The position is the translation column of BlockTransform. A missing attribute prints as
        /// nothing after the last space.
        /// </summary>
        private List<string> ModelSpace()
        {
            using (var trans = db.TransactionManager.StartTransaction())
            {
                return Block_Handler.GetBlocksInModelSpace().Select(id =>
                {
                    var blkRef = (BlockReference)trans.GetObject(id, OpenMode.ForRead);
                    return $"{blkRef.Name} {blkRef.Position} {Block_Handler.GetAttribute(id, Tag)}";
                }).ToList();
            }
        }

        private List<string> Contents(string blockName)
        {
            using (var trans = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                return ((BlockTableRecord)trans.GetObject(bt[blockName], OpenMode.ForRead))
                    .Select(id => trans.GetObject(id, OpenMode.ForRead).GetType().Name).ToList();
            }
        }

        [Fact]
        public void CopiesDriveAndBeltPartsOutToEachInsertionAtTheirWorldPositions()
        {
            // The upper-cased motor name and the lower-case belt-end name still get their suffixes
            // below, so the command's name matching must ignore case.
            var conveyor = Define("CB6-3_1200",
                new AttributeDefinition { Tag = Tag },
                Nested(Define(Motor.ToUpper()), 100, 0),
                Nested(Define(Vfd), 200, 50),
                new Line(new Point3d(0, 0, 0), new Point3d(1000, 0, 0)) { Layer = "TELROLOR_BLK_DET_BELT" },
                Nested(Define("telrolor_cba_det_belt-end"), 1000, 0));
            Insert(conveyor, Matrix3d.Identity, Des1);
            // Rotates 90° anticlockwise about the origin, then moves by (5000,2000). The VFD at
            // (200,50) maps to (5000-50, 2000+200) = (4950,2200).
            Insert(conveyor, new Matrix3d(new double[] { 0, -1, 0, 5000, 1, 0, 0, 2000, 0, 0, 1, 0, 0, 0, 0, 1 }), Des2);

            RunCopyNested();

            // Expected order: both conveyor inserts, then for each kind of part one copy per
            // conveyor, in insertion order. Belt parts become one CB6-3_1200_BELT block, inserted
            // at each conveyor's own transform.
            Assert.Equal(new[]
            {
                $"CB6-3_1200 (0,0,0) {Des1}", $"CB6-3_1200 (5000,2000,0) {Des2}",
                $"{Motor.ToUpper()} (100,0,0) {Des1}_M", $"{Motor.ToUpper()} (5000,2100,0) {Des2}_M",
                $"{Vfd} (200,50,0) {Des1}_VFD", $"{Vfd} (4950,2200,0) {Des2}_VFD",
                $"CB6-3_1200_BELT (0,0,0) {Des1}_BELT", $"CB6-3_1200_BELT (5000,2000,0) {Des2}_BELT",
            }, ModelSpace());
            // The belt block holds the line and the belt end in their old order, with an attribute
            // definition after them. The conveyor keeps only its own definition, because the moved
            // parts were erased.
            Assert.Equal(new[] { "Line", "BlockReference", "AttributeDefinition" }, Contents("CB6-3_1200_BELT"));
            Assert.Equal(new[] { "AttributeDefinition" }, Contents("CB6-3_1200"));
        }

        /// <summary>
        /// Rejected cases: another block name, no designation attribute, a whitespace-only
        /// designation, and a designation whose last group has two digits instead of three.
        /// </summary>
        [Theory]
        [InlineData("CB6-2_1200", Des1)]
        [InlineData("CB6-3_1200", null)]
        [InlineData("CB6-3_1200", "                   ")]
        [InlineData("CB6-3_1200", "=PLANT.CV01-CB6-01")]
        public void LeavesAloneReferencesThatAreNotConveyors(string name, string designation)
        {
            var ents = new List<Entity> { Nested(Define(Motor), 100, 0) };
            // Null means no attribute definition at all, so the insert carries no
            // REFERENCE_DESIGNATION.
            if (designation != null) ents.Add(new AttributeDefinition { Tag = Tag });
            Insert(Define(name, ents.ToArray()), Matrix3d.Identity, designation);

            RunCopyNested();

            Assert.Single(ModelSpace());
        }

        [Fact]
        public void NumbersThePartsOfAKindOnlyWhenThereAreSeveral()
        {
            var motor = Define(Motor);
            Insert(Define("CB6-3_1200", new AttributeDefinition { Tag = Tag }, Nested(motor, 100, 0), Nested(motor, 300, 0), Nested(Define(Vfd), 200, 50)),
                Matrix3d.Identity, Des1);

            RunCopyNested();

            // The two motors get _M_0 and _M_1 in the block's order, while the single VFD keeps
            // plain _VFD.
            Assert.Equal(new[]
            {
                $"CB6-3_1200 (0,0,0) {Des1}",
                $"{Motor} (100,0,0) {Des1}_M_0",
                $"{Motor} (300,0,0) {Des1}_M_1",
                $"{Vfd} (200,50,0) {Des1}_VFD",
            }, ModelSpace());
            // The motor block, defined empty, ends up holding one attribute definition, which the
            // copies' designations in ModelSpace rely on.
            Assert.Equal(new[] { "AttributeDefinition" }, Contents(Motor));
        }
    }
}
