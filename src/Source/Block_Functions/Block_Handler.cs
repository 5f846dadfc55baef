/*
 * Static helpers over block definitions and references: they list model-space inserts, read names
 * and attributes, add attribute definitions, insert references and define blocks. Each method
 * opens and commits its own transaction. Every method except CreateBlockTableRecord uses
 * HostApplicationServices.WorkingDatabase, so that must be set first. InsertBlockReference copies
 * the block's attribute definitions into attribute references on the new insert. Those references
 * are what later give Attribute_Handler a tag to find.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Block_Functions
{
    public class Block_Handler
    {
        /// <summary>
        /// Keeps only entities whose DXF name is INSERT, i.e. block references, in model-space
        /// order.
        /// </summary>
        public static List<ObjectId> GetBlocksInModelSpace()
        {
            var ids = new List<ObjectId>();
            var db  = HostApplicationServices.WorkingDatabase;

            using (var trans = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                var ms = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForRead);

                foreach (var id in ms)
                {
                    if (id.ObjectClass.DxfName == "INSERT") ids.Add(id);
                }
                trans.Commit();
            }
            return ids;
        }

        /// <summary>
        /// With effectiveName, a reference to an anonymous dynamic-block variant yields the dynamic
        /// block's name. An id that is neither a reference nor a block record gives null through
        /// the as-cast.
        /// </summary>
        public static string GetBlockName(ObjectId id, bool effectiveName)
        {
            using (var trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var obj = trans.GetObject(id, OpenMode.ForRead);

                if (obj is BlockReference blkRef)
                {
                    obj = trans.GetObject(effectiveName ? blkRef.DynamicBlockTableRecord : blkRef.BlockTableRecord, OpenMode.ForRead);
                }
                trans.Commit();
                return (obj as BlockTableRecord)?.Name;
            }
        }

        public static string GetAttribute(ObjectId refId, string tag)
        {
            using (var trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var attribute = Attribute_Handler.FindAttribute(trans, refId, tag);
                trans.Commit();
                return attribute?.TextString;
            }
        }

        /// <summary>
        /// The definition goes into the referenced block. This code gives existing references no
        /// matching attribute reference, so only later InsertBlockReference calls pick it up.
        /// </summary>
        public static void AddAttributeFromBlockRef(ObjectId refId, string tag, string text)
        {
            using (var trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var blkRef = (BlockReference)trans.GetObject(refId, OpenMode.ForRead);
                AddAttributeFromBlockRec(blkRef.BlockTableRecord, tag, text);
                trans.Commit();
            }
        }

        public static void AddAttributeFromBlockRec(ObjectId btrId, string tag, string text)
        {
            using (var trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var btr     = (BlockTableRecord)trans.GetObject(btrId, OpenMode.ForRead);
                var attDefs = btr.Cast<ObjectId>().Select(id => trans.GetObject(id, OpenMode.ForRead)).OfType<AttributeDefinition>();

                // If the tag is already defined, in any case, the block and its default text are
                // left untouched, so a second call adds nothing.
                if (!attDefs.Any(x => x.Tag.Equals(tag, StringComparison.InvariantCultureIgnoreCase)))
                {
                    var newAttDef = new AttributeDefinition { Tag = tag, TextString = text };
                    newAttDef.SetDatabaseDefaults();
                    // The record was opened for read above and must be writable before appending.
                    btr.UpgradeOpen();
                    btr.AppendEntity(newAttDef);
                    trans.AddNewlyCreatedDBObject(newAttDef, true);
                }
                trans.Commit();
            }
        }

        /// <summary>
        /// The reference starts at the origin with an identity transform, so after TransformBy its
        /// BlockTransform equals transform. For example, the rotated matrix puts it at
        /// (5000,2000,0).
        /// </summary>
        public static ObjectId InsertBlockReference(ObjectId btrId, Matrix3d transform)
        {
            var db = HostApplicationServices.WorkingDatabase;

            using (var trans = db.TransactionManager.StartTransaction())
            {
                var bt     = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);
                var ms     = (BlockTableRecord)trans.GetObject(bt[BlockTableRecord.ModelSpace], OpenMode.ForWrite);
                var btr    = (BlockTableRecord)trans.GetObject(btrId, OpenMode.ForRead);
                var blkRef = new BlockReference(new Point3d(), btrId);

                blkRef.SetDatabaseDefaults();
                blkRef.TransformBy(transform);
                // Attribute references can only be appended once the block reference is in the
                // database, hence this order.
                var newId = ms.AppendEntity(blkRef);
                trans.AddNewlyCreatedDBObject(blkRef, true);

                foreach (var id in btr)
                {
                    // Lines, nested references and other entities are skipped. Each definition
                    // yields one reference with the definition's tag and default text.
                    if (!(trans.GetObject(id, OpenMode.ForRead) is AttributeDefinition attDef)) continue;

                    var attRef = new AttributeReference();
                    attRef.SetAttributeFromBlock(attDef, blkRef.BlockTransform);
                    blkRef.AttributeCollection.AppendAttribute(attRef);
                    trans.AddNewlyCreatedDBObject(attRef, true);
                }
                trans.Commit();
                return newId;
            }
        }

        /// <summary>
        /// If the name already exists, ignoring case, its id is returned and ents and units are
        /// ignored, so those entities never enter the database.
        /// </summary>
        public static ObjectId CreateBlockTableRecord(Database db, string name, Entity[] ents, UnitsValue units)
        {
            using (var trans = db.TransactionManager.StartTransaction())
            {
                var bt = (BlockTable)trans.GetObject(db.BlockTableId, OpenMode.ForRead);

                if (bt.Has(name))
                {
                    trans.Commit();
                    return bt[name];
                }

                var btr = new BlockTableRecord { Name = name, Units = units };
                bt.UpgradeOpen();
                var btrId = bt.Add(btr);
                trans.AddNewlyCreatedDBObject(btr, true);

                // Entities keep the given order, and later enumeration of the record returns them
                // in that order.
                foreach (var ent in ents)
                {
                    btr.AppendEntity(ent);
                    trans.AddNewlyCreatedDBObject(ent, true);
                }
                trans.Commit();
                return btrId;
            }
        }
    }
}
