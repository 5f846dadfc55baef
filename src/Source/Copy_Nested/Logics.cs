/*
 * Static steps of the nested-copy command, each opening its own transaction on the working
 * database. Host references are first filtered by name and designation and grouped by definition.
 * Nested content is then read from a definition, either as definition ids with transforms or as
 * detached entity copies. That content is placed at each host reference with a designation derived
 * from the host's. The sources are then erased from the definition, so extraction must run before
 * removal, because removal deletes what extraction reads.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Block_Functions;
using Matrix_Functions;


namespace Copy_Nested
{
    public class Logics
    {
        /// <summary>
        /// Attribute names copied from host to attached blocks; each name drives one attribute set
        /// per attached block and, in ExtractBlocksToAttach, one tuple per match.
        /// </summary>
        private static List<string> attributesToCopy = new List<string> { "REFERENCE_DESIGNATION" };
        /// <summary>
        /// Designation attribute used both to filter hosts and to label the belt block.
        /// </summary>
        private static string identificationAttribute = "REFERENCE_DESIGNATION";

        public static List<ObjectId> filterObjects(IEnumerable<ObjectId> ids)
        {
            var newIds = new List<ObjectId>();
            
            foreach (var id in ids)
            {
                // The regex is anchored and case-sensitive, so only names starting with CB6-3
                // pass.
                var name = Block_Handler.GetBlockName(id, true);
                var regex = new Regex("^CB6-3");

                if (!regex.IsMatch(name)) continue;
                
                var attribute = Block_Handler.GetAttribute(id, identificationAttribute);
                
                if (string.IsNullOrWhiteSpace(attribute)) continue;
                // Only designations of exactly 19 characters are kept; blank or missing ones are
                // dropped first.
                if (attribute.Length != 19) continue;
                
                newIds.Add(id);
            }
            return newIds;
        }
        
        public static Dictionary<ObjectId, List<ObjectId>> GroupBlockRefs(IEnumerable<ObjectId> ids)
        {
            var dict = new Dictionary<ObjectId, List<ObjectId>>();
            
            using (var trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                foreach (var id in ids)
                {
                    // Non-reference ids are skipped; references keep their input order in each
                    // group, e.g. references A then B of definition D give D -> [A, B].
                    if(!(trans.GetObject(id, OpenMode.ForRead) is BlockReference blockRef)) continue;

                    var blockTableId = blockRef.BlockTableRecord;

                    if (dict.ContainsKey(blockTableId))
                    {
                        dict[blockTableId].Add(id);
                    }
                    else
                    {
                        dict[blockTableId] = new List<ObjectId> { id };
                    }
                }
                trans.Commit();
            }

            return dict;
        }

        /// <summary>
        /// Returns, for each nested reference whose name matches the pattern case-insensitively,
        /// its definition id and BlockTransform, the transform from the nested definition into the
        /// host definition's coordinates.
        /// </summary>
        public static List<Tuple<ObjectId, Matrix3d>> ExtractBlocksToAttach(string pattern, ObjectId btrId)
        {
            var blocks = new List<Tuple<ObjectId,Matrix3d>>();
            
            var regex = new Regex(pattern,RegexOptions.IgnoreCase); 
            using (var trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var btr = trans.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;

                foreach (var id in btr)
                {
                    // The DXF class check skips non-references before opening them.
                    if(id.ObjectClass.DxfName != "INSERT")continue;

                    var blk = trans.GetObject(id,OpenMode.ForRead) as BlockReference;
                    if(blk == null) continue;
                    
                    if (regex.IsMatch(blk.Name))
                    {
                        foreach (var attribute in attributesToCopy)
                        {
                            // Called on the nested source reference before it is copied; the tuple
                            // is added inside this loop, so with one listed attribute each match
                            // yields one tuple.
                            Block_Handler.AddAttributeFromBlockRef(id, attribute, "0");
                            blocks.Add(new Tuple<ObjectId, Matrix3d>(blk.BlockTableRecord, blk.BlockTransform));
                        }
                    }
                }
                
                trans.Commit();
            }
            
            return blocks;
        }

        public static List<Entity> ExtractEntityToAttach(string layer, HashSet<string> names, ObjectId btrId)
        {
            var entities = new List<Entity>();
            var regexes  = new List<Regex>();
            
            // Names become unanchored, case-insensitive regexes, so a block matches if a name
            // occurs anywhere in its name.
            names.ToList().ForEach(x => regexes.Add(new Regex(x, RegexOptions.IgnoreCase)));
            using (var trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var btr = trans.GetObject(btrId, OpenMode.ForRead) as BlockTableRecord;

                foreach (var id in btr)
                {
                    if (id.ObjectClass.DxfName != "INSERT")
                    {
                        var ent = trans.GetObject(id, OpenMode.ForRead) as Entity;
                        if (ent == null) continue;
                        
                        if (ent.Layer.Equals(layer, StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Clone gives a copy outside the database, ready to go into a new
                            // definition.
                            entities.Add(ent.Clone() as Entity);
                        }
                    }
                    else
                    {
                        var blk = trans.GetObject(id,OpenMode.ForRead) as BlockReference;
                        if(blk == null) continue;
                    
                        if (blk.Layer.Equals(layer, StringComparison.InvariantCultureIgnoreCase) 
                         || regexes.Any(x => x.IsMatch(blk.Name)))
                        {
                            // A fresh reference to the same definition, transformed by the
                            // source's BlockTransform, reproduces its placement; the source's
                            // attributes are not carried over, and SetDatabaseDefaults gives it
                            // default properties.
                            var blkRef = new BlockReference(new Point3d(), blk.BlockTableRecord);
                            blkRef.SetDatabaseDefaults();
                            blkRef.TransformBy(blk.BlockTransform);
                            entities.Add(blkRef);
                        }
                    }
                }
                
                trans.Commit();
            }

            return entities;
        }
        
        public static void AttachBlocksToBlockRef(ObjectId hostId, List<Tuple<ObjectId,Matrix3d>> blocksToAttach,  string prefix)
        {
            var i = 0;
            foreach (var blockToAttach in blocksToAttach)
            {
                var id        = blockToAttach.Item1;
                var transform = blockToAttach.Item2;
                
                // World placement is the host transform applied after the nested one; e.g. a motor
                // offset 100 along X in a host moved to (500,0,0) without rotation lands at
                // (600,0,0).
                var hostTrans      = Matrix_Handler.GetTransMatrix(hostId);
                var worldTransform = hostTrans.PostMultiplyBy(transform);
                var newRef         = Block_Handler.InsertBlockReference(id, worldTransform);

                foreach (var attribute in attributesToCopy)
                {
                    var refDesString = Block_Handler.GetAttribute(hostId, attribute);
                    // Counter i is shared by all blocks of this call: with two matches,
                    // designation D and prefix M, the values become D_M_0 and D_M_1; with one
                    // match, just D_M.
                    if (blocksToAttach.Count > 1)
                    {
                        Attribute_Handler.SetAttribute(newRef, attribute, refDesString + $"_{prefix}_{i++}");
                    }
                    else
                    {
                        Attribute_Handler.SetAttribute(newRef, attribute, refDesString +$"_{prefix}");
                    }
                }
            }
        }

        /// <summary>
        /// Builds one new definition named newBlockName from the entities, with a designation
        /// attribute, and inserts it with the host reference's transform; because the entities use
        /// the host definition's coordinates, the result overlays the host. Empty input returns
        /// without creating anything.
        /// </summary>
        public static void AttachEntitiesToBlockRef(ObjectId id, List<Entity> ents, string newBlockName, string prefix)
        {
            if(ents.Count == 0)return;

            var db        = HostApplicationServices.WorkingDatabase;
            var transform = Matrix_Handler.GetTransMatrix(id);
            var refDes    = Block_Handler.GetAttribute(id, identificationAttribute);
            
            var desBlockId = Block_Handler.CreateBlockTableRecord(db, newBlockName, ents.ToArray(),UnitsValue.Millimeters);
            Block_Handler.AddAttributeFromBlockRec(desBlockId, identificationAttribute, "0");
            var newId = Block_Handler.InsertBlockReference(desBlockId, transform);
            
            // A blank host designation leaves the attribute at the value given when it was added.
            if (!string.IsNullOrWhiteSpace(refDes))
            {
                Attribute_Handler.SetAttribute(newId, identificationAttribute, refDes+$"_{prefix}");
            }
        }
        
        public static void RemoveNestedBlocks(ObjectId btrId, List<string> namePatterns)
        {
            var regexs = new List<Regex>();
            namePatterns.ForEach(x => regexs.Add(new Regex(x, RegexOptions.IgnoreCase))); 
            
            using (var trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                // The definition is opened for write so nested references can be erased; each
                // match is upgraded to write before erasing.
                var btr = trans.GetObject(btrId, OpenMode.ForWrite) as BlockTableRecord;

                foreach (var id in btr)
                {
                    if(id.ObjectClass.DxfName != "INSERT")continue;

                    var blk = trans.GetObject(id,OpenMode.ForRead) as BlockReference;
                    if(blk == null) continue;
                    
                    if (regexs.Any(x => x.IsMatch(blk.Name)))
                    {
                        try
                        {
                            blk.UpgradeOpen();
                            blk.Erase();
                        }
                        catch
                        {
                            // A failed erase is reported and skipped, and the transaction still
                            // commits the other erasures.
                            User_Functions.User_Handler.WriteLine($"{blk.Name} fail to be deleted from block {btr.Name}");
                            continue;
                        }

                    }
                }
                
                trans.Commit();
            }
        }

        /// <summary>
        /// Erases every entity in the definition whose layer matches case-insensitively, nested
        /// references on that layer included; failures are reported and the rest still commit.
        /// </summary>
        public static void RemoveEntitiesOnLayer(ObjectId btrId, string layerName)
        {
            using (var trans = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var btr = trans.GetObject(btrId, OpenMode.ForWrite) as BlockTableRecord;

                foreach (var id in btr)
                {
                    var ent = trans.GetObject(id, OpenMode.ForRead) as Entity;
                    if (ent == null) continue;

                    if (ent.Layer.Equals(layerName, StringComparison.InvariantCultureIgnoreCase))
                    {
                        try
                        {
                            ent.UpgradeOpen();
                            ent.Erase();
                        }
                        catch
                        {
                            User_Functions.User_Handler.WriteLine($"Layer {ent.Layer} fail to be deleted from block {btr.Name}");
                            continue;
                        }
                    }
                }

                trans.Commit();
            
            }
        }
    }
}
