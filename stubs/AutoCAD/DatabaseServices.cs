// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices): an in-memory drawing. An ObjectId holds its
// object; transactions open nothing and keep no record, and Erase only marks the object as erased.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }

    public enum UnitsValue { Undefined, Millimeters = 4 }

    public readonly struct ObjectId
    {
        internal readonly DBObject Object;

        internal ObjectId(DBObject obj)
        {
            Object = obj;
        }

        /// <summary>
        /// Only block references get their real DXF name here. Other objects get their class name
        /// upper-cased, so a line gives LINE as in AutoCAD, but an attribute definition gives
        /// ATTRIBUTEDEFINITION rather than AutoCAD's ATTDEF.
        /// </summary>
        public RXClass ObjectClass => new RXClass(Object is BlockReference ? "INSERT" : Object.GetType().Name.ToUpperInvariant());
    }

    public abstract class HostApplicationServices
    {
        public static Database WorkingDatabase { get; set; }
    }

    public class Database
    {
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            var blockTable = new BlockTable();
            BlockTableId   = new ObjectId(blockTable);
            if (buildDefaultDrawing) blockTable.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
        }

        public ObjectId BlockTableId { get; }
        public TransactionManager TransactionManager { get; } = new TransactionManager();
    }

    public class TransactionManager
    {
        public Transaction StartTransaction() => new Transaction();
    }

    public class Transaction : IDisposable
    {
        public DBObject GetObject(ObjectId id, OpenMode mode) => id.Object;
        public void AddNewlyCreatedDBObject(DBObject obj, bool add) { }
        public void Commit() { }
        public void Dispose() { }
    }

    public abstract class DBObject
    {
        public bool IsErased { get; private set; }
        public void UpgradeOpen() { }
        public void Erase() => IsErased = true;
        public object Clone() => MemberwiseClone();
    }

    public class BlockTable : DBObject
    {
        private readonly Dictionary<string, BlockTableRecord> records = new Dictionary<string, BlockTableRecord>(StringComparer.OrdinalIgnoreCase);

        public ObjectId this[string name] => new ObjectId(records[name]);

        public bool Has(string name) => records.ContainsKey(name);

        public ObjectId Add(BlockTableRecord record)
        {
            records.Add(record.Name, record);
            return new ObjectId(record);
        }
    }

    public class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        private readonly List<Entity> entities = new List<Entity>();

        public string Name { get; set; }
        public UnitsValue Units { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            entities.Add(entity);
            return new ObjectId(entity);
        }

        public IEnumerator<ObjectId> GetEnumerator() =>
            entities.Where(x => !x.IsErased).Select(x => new ObjectId(x)).ToList().GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";

        // A new drawing's current layer is 0.
        public void SetDatabaseDefaults() => Layer = "0";
    }

    public class Line : Entity
    {
        // Nothing here reads a line's geometry.
        public Line(Point3d startPoint, Point3d endPoint) { }
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            BlockTableRecord = blockTableRecord;
            BlockTransform   = Matrix3d.Displacement(new Vector3d(position.X, position.Y, position.Z));
        }

        public ObjectId BlockTableRecord { get; }
        /// <summary>
        /// This stub always returns the block's own record. In AutoCAD, a reference to an anonymous
        /// dynamic-block variant returns the dynamic block's definition instead.
        /// </summary>
        public ObjectId DynamicBlockTableRecord => BlockTableRecord;
        public string Name => ((BlockTableRecord)BlockTableRecord.Object).Name;
        public Matrix3d BlockTransform { get; private set; }
        public Point3d Position => new Point3d(BlockTransform[0, 3], BlockTransform[1, 3], BlockTransform[2, 3]);
        public AttributeCollection AttributeCollection { get; } = new AttributeCollection();

        public void TransformBy(Matrix3d transform) => BlockTransform = transform.PostMultiplyBy(BlockTransform);
    }

    public class AttributeCollection : IEnumerable<ObjectId>
    {
        private readonly List<AttributeReference> attributes = new List<AttributeReference>();

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            attributes.Add(attribute);
            return new ObjectId(attribute);
        }

        public IEnumerator<ObjectId> GetEnumerator() => attributes.Select(x => new ObjectId(x)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class DBText : Entity
    {
        public string TextString { get; set; } = "";
    }

    public class AttributeDefinition : DBText
    {
        public string Tag { get; set; }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; }

        /// <summary>
        /// The transform is ignored, so attribute positions are never set, whereas AutoCAD places
        /// the attribute by it.
        /// </summary>
        public void SetAttributeFromBlock(AttributeDefinition definition, Matrix3d blockTransform)
        {
            Tag        = definition.Tag;
            TextString = definition.TextString;
        }
    }
}
