/*
 * Tests for inserting, loading and cloning blocks, using the Skid drawing and blocks built inside
 * the test database. Each test works on the inherited Db and helpers such as Open, InsertAt and
 * CreatePump. It acts through Block_Handler first, then opens the resulting objects and compares
 * their names, positions, layers and attribute values.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Block_Functions;
using Layer_Functions;
using Matrix_Functions;
using Xunit;

namespace Program.Tests
{
    // Drawings/Skid.dwg (DXF text): model space holds the tags TAG1 (S-0), TAG2, a polyline and references of its blocks VALVE and FLANGE
    public class FileAndCloneTests : DrawingTest
    {
        /// <summary>
        /// Drawings are found relative to the folder the test assembly runs from, so Skid.dwg has
        /// to be present under Drawings there.
        /// </summary>
        private static readonly string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        private static readonly string SkidFile = Path.Combine(BaseDirectory, "Drawings", "Skid.dwg");

        [Fact]
        public void InsertFromFile_MakesTheFileOneBlockAndPlacesReferences()
        {
            var east = new Vector3d(1, 0, 0);
            // Both placements point east, so the only difference between the two references is
            // their X position.
            var ids = Block_Handler.Insert_MS_Blk_Instances(new[] { Tuple.Create(new Point3d(10, 0, 0), east), Tuple.Create(new Point3d(20, 0, 0), east) }, SkidFile);
            var atOrigin = Block_Handler.InsertBlock(new FileInfo(SkidFile), Db, Matrix3d.Identity);

            // The anchored pattern finds the block under the upper-case name SKID, and it lists
            // all three references in the order they were inserted.
            Assert.Equal(ids.Concat(new[] { atOrigin }), Block_Handler.FindBlockByName("^SKID$"));
            // All three references share one definition, so the second and third insertions reuse
            // the block the first one created.
            Assert.Single(Open<BlockReference>(ids.Concat(new[] { atOrigin })).Select(reference => reference.BlockTableRecord).Distinct());
            Assert.Equal(new[] { "10,0,0", "20,0,0" }, ids.Select(Block_Handler.GetBlockPositionString));
            var attributes = Open<AttributeReference>(Open<BlockReference>(ids[1]).AttributeCollection);
            Assert.Equal(new[] { "TAG1", "TAG2" }, attributes.Select(attribute => attribute.Tag));
            // The reference sits at (20,0,0) and TAG1 sits at (20,1,0), which puts the tag one
            // unit above the insertion point.
            Assert.Equal(new Point3d(20, 1, 0), attributes[0].Position);
            Assert.Equal("S-0", attributes[0].TextString);
            // A missing file gives ObjectId.Null and does not throw.
            Assert.Equal(ObjectId.Null, Block_Handler.InsertBlock(new FileInfo(Path.Combine(BaseDirectory, "Missing.dwg")), Db, Matrix3d.Identity));
        }

        [Fact]
        public void LoadBlockDefinition_LoadsTheFileFoundBelowTheFolderWhenTheDrawingLacksIt()
        {
            // Before loading, the drawing holds no Skid definition.
            Assert.Equal(ObjectId.Null, Block_Handler.GetBlockDefinition("Skid"));

            // LoadBlockDefinition searches below BaseDirectory and finds Drawings/Skid.dwg.
            var loaded = Block_Handler.LoadBlockDefinition(BaseDirectory, "Skid");

            // Looking up "SKID" returns the id loaded as "Skid", so the name lookup ignores case.
            Assert.Equal(loaded, Block_Handler.GetBlockDefinition("SKID"));
            // Loading the same file again returns the existing id and makes no duplicate
            // definition.
            Assert.Equal(loaded, Block_Handler.LoadBlockDefinition(new FileInfo(SkidFile)));
            var entities = Open<Entity>(Open<BlockTableRecord>(loaded));
            // The layers follow the order of model space: the two tags, the polyline, then the
            // VALVE and FLANGE references.
            Assert.Equal(new[] { "TAGS", "TAGS", "FRAME", "VALVES", "0" }, entities.Select(entity => entity.Layer));
            Assert.Equal(new[] { "VALVE", "FLANGE" }, entities.OfType<BlockReference>().Select(reference => reference.Name));
            Assert.Equal(ObjectId.Null, Block_Handler.LoadBlockDefinition(BaseDirectory, "Tank"));
        }

        [Fact]
        public void LoadBlockDefinitionsInsideFile_CopiesTheBlocksUsedInModelSpaceAndKeepsOnesThere()
        {
            // A FLANGE with a BOLTS attribute exists beforehand to show that definitions already
            // in the drawing are not replaced.
            var flange = Block_Handler.CreateBlockTableRecord(Db, "FLANGE", new Entity[] { new Polyline() }, new[] { "BOLTS" });

            Block_Handler.LoadBlockDefinitionsInsideFile(new FileInfo(SkidFile));

            var valve = Block_Handler.GetBlockDefinition("VALVE");
            var size = Open<AttributeDefinition>(Open<BlockTableRecord>(valve)).Single();
            // All five values are compared as one array, so a failure shows every value at once.
            Assert.Equal(new object[] { "SIZE", "DN50", 2.5, new Point3d(1, 0, 0), "VALVES" }, new object[] { size.Tag, size.TextString, size.Height, size.Position, size.Layer });
            Assert.Single(Open<Polyline>(Open<BlockTableRecord>(valve)));
            Assert.Equal(flange, Block_Handler.GetBlockDefinition("FLANGE"));
            Assert.True(Attribute_Handler.CheckAttributeExistance(Db, flange, "BOLTS"));
            // Only the blocks used inside the file are copied, not a block for the file itself.
            Assert.Equal(ObjectId.Null, Block_Handler.GetBlockDefinition("Skid"));
        }

        [Fact]
        public void CloneBlockReferencesInSpace_ReturnsTheMovedCopyWithItsValues()
        {
            var original = InsertAt(CreatePump(), 0, 0);
            Attribute_Handler.SetAttribute(original, "TAG1", "P-1");

            // The axes are the identity, so this matrix only moves the reference by (5,5,0).
            var clone = Block_Handler.CloneBlockReferencesInSpace(original, Matrix_Handler.BuildMatrix(new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), Vector3d.ZAxis, new Point3d(5, 5, 0)));

            Assert.Equal(new[] { original, clone }, Block_Handler.FindBlockByName("PUMP"));
            Assert.Equal("5,5,0", Block_Handler.GetBlockPositionString(clone));
            Assert.Equal("P-1", Block_Handler.GetAttribute(clone, "TAG1"));
            // The attribute moves with the clone, from (0,0,0) to (5,5,0).
            Assert.Equal(new Point3d(5, 5, 0), Open<AttributeReference>(Open<BlockReference>(clone).AttributeCollection)[0].Position);
            Assert.Equal("0,0,0", Block_Handler.GetBlockPositionString(original));
        }

        [Fact]
        public void PlaceBlockBasedOnExistingBlock_TakesTransformLayerAndValuesByTag()
        {
            // The direction (0,1,0) rotates the old reference, which tests that its rotation
            // carries over along with its position.
            var old = Block_Handler.Insert_MS_Blk_Instances(new[] { Tuple.Create(new Point3d(10, 20, 0), new Vector3d(0, 1, 0)) }, CreatePump())[0];
            Open<Entity>(old).Layer = Layer_Handler.GetLayer(Db, "PUMPS");
            Attribute_Handler.SetAttribute(old, "TAG1", "P-1");
            var motor = Block_Handler.CreateBlockTableRecord(Db, "MOTOR", new Entity[] { new Polyline() }, new[] { "TAG1", "POWER" });

            var placed = Block_Handler.PlaceBlockBasedOnExistingBlock(old, motor);

            Assert.Equal("MOTOR", Block_Handler.GetBlockName(placed));
            Assert.Equal(Block_Handler.GetTransformationMatrix(old), Block_Handler.GetTransformationMatrix(placed));
            Assert.Equal("PUMPS", Open<Entity>(placed).Layer);
            Assert.Equal("P-1", Block_Handler.GetAttribute(placed, "TAG1"));
            // POWER has no matching tag on the pump, so it stays an empty string.
            Assert.Equal("", Block_Handler.GetAttribute(placed, "POWER"));
        }
    }
}
