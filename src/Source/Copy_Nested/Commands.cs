/*
 * Runs the CopyNested command: nested motor, VFD, hollow-shaft and belt content inside CB6-3 block
 * definitions is copied out as standalone references, one set per reference of each definition,
 * and is then erased from the definition. References are filtered and grouped by definition, and
 * each definition is handled in turn, with extraction always done before removal.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Drawings = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Copy_Nested
{
    public class Commands
    {
        [CommandMethod("CopyNested")]
        public void cmd_copy_nested()
        {
            var blks     = Block_Functions.Block_Handler.GetBlocksInModelSpace();
            var filtered = Logics.filterObjects(blks);
            // Keys are definition ids, so blockRefId below names a definition; each value lists
            // the filtered references that share it.
            var groupBlk = Logics.GroupBlockRefs(filtered);

            var motorGroupName = "^TELROLOR_CBA_DET_MOTOR.*IE5.*kW";
            var vfdGroupName   = "^TELROLOR_CBA_DET_VFD";
            var hsGroupName    = "^TELROLOR_CBA_DET_HOLLOW-SHAFT";
            var gboxGroupName  = new List<string> { motorGroupName, vfdGroupName, hsGroupName };
            var beltGroupName  = "TELROLOR_BLK_DET_BELT";
            var beltNames      = new HashSet<string> { "TELROLOR_CBA_DET_BELT-END", "LAFERT_IN_BELT" };

            var prefixes = new Dictionary<string, string>
            {
                [motorGroupName] = "M",
                [vfdGroupName]   = "VFD",
                [hsGroupName]    = "HS",
                [beltGroupName]  = "BELT",
            };

            // Changes hit the shared definition, so every reference in the list gets its copies
            // before the sources are erased.
            foreach (var blockRefId in groupBlk.Keys)
            {
                var deleteParent = false;
                List<ObjectId> parentIds;

                //Attach any motor,vfd,hs to blockRef
                foreach (var namePattern in gboxGroupName)
                {
                    var blocks = Logics.ExtractBlocksToAttach(namePattern, blockRefId);
                    if (blocks.Count > 0)
                    {
                        parentIds = groupBlk[blockRefId];
                        parentIds.ForEach(x => Logics.AttachBlocksToBlockRef(x, blocks,prefixes[namePattern]));
                        deleteParent = true;
                    }
                }

                // Removal waits until all three patterns are extracted; the flag reset makes belt
                // removal depend only on belt finds.
                if (deleteParent)
                {
                    Logics.RemoveNestedBlocks(blockRefId, gboxGroupName);
                    deleteParent = false;
                }

                //Attach any entities on belt layer to blockref
                var ents = Logics.ExtractEntityToAttach(beltGroupName, beltNames, blockRefId);
                if (ents.Count > 0)
                {
                    parentIds = groupBlk[blockRefId];
                    var hostName = Block_Functions.Block_Handler.GetBlockName(blockRefId, false);
                    // Each reference gets its own call with the same block name, the definition
                    // name plus _BELT.
                    parentIds.ForEach(x => Logics.AttachEntitiesToBlockRef(x, ents, hostName + $"_BELT","BELT"));
                    deleteParent = true;
                }

                if (deleteParent)
                {
                    // Layer erasure also takes references on the belt layer; the name pass then
                    // catches belt blocks on other layers.
                    Logics.RemoveEntitiesOnLayer(blockRefId, beltGroupName);
                    Logics.RemoveNestedBlocks(blockRefId, beltNames.ToList());
                }
            }
        }
    }
}
