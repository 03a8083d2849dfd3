using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Block_Functions;
using Layer_Functions;
using Matrix_Functions;
using Xunit;

namespace Program.Tests
{
    public class BlockAndAttributeTests : DrawingTest
    {
        [Fact]
        public void FindBlockByName_FindsModelSpaceReferencesOfMatchingBlocks()
        {
            var pump = InsertAt(CreatePump(), 0, 0);
            var valve = InsertAt(Block_Handler.CreateBlockTableRecord(Db, "VALVE", new Entity[] { new Polyline() }, UnitsValue.Millimeters), 5, 0);

            // "^pu" is expected to find PUMP, so the pattern should match regardless of case;
            // VALVE does not start with PU and is left out.
            Assert.Equal(new[] { pump }, Block_Handler.FindBlockByName("^pu"));
            Assert.Equal(new[] { valve }, Block_Handler.FindBlockByName(new List<Regex> { new Regex("VALVE") }));
            // Expected in insertion order: the pump is placed before the valve.
            Assert.Equal(new[] { pump, valve }, Block_Handler.FindBlockByName(new HashSet<string> { "PUMP", "VALVE" }));
            // A name with no match gives an empty result, not null.
            Assert.Empty(Block_Handler.FindBlockByName("TANK"));
            Assert.Equal("PUMP", Block_Handler.GetBlockName(pump));
        }

        [Fact]
        public void FindBlockByHandle_ReturnsFoundIdsAndReportsEachHandle()
        {
            var pump = InsertAt(CreatePump(), 0, 0);
            Block_Handler.TryGetBlockRefHandle(pump, out string handle);

            // Handles come as one comma-separated string. FFFF is well-formed but names no object
            // in a new drawing. XYZ is not hexadecimal, so it is reported as an input error rather
            // than as not found.
            Assert.Equal(new[] { pump }, Block_Handler.FindBlockByHandle(handle + ", FFFF, XYZ"));
            // Each handle is padded to 10 characters before " : Found".
            Assert.Contains(handle.PadRight(10) + " : Found", EditorText);
            Assert.Contains("FFFF       : Not Found", EditorText);
            Assert.Contains("Input Error : XYZ", EditorText);
        }

        [Fact]
        public void FindBlockByAttribute_ReturnsPassingReferencesAndTallies()
        {
            var pump = CreatePump();
            var first = InsertAt(pump, 0, 0);
            var second = InsertAt(pump, 10, 0);
            Attribute_Handler.SetAttribute(first, "TAG1", "p-1");
            Attribute_Handler.SetAttribute(second, "TAG1", "p-2");

            // "tag1" finds TAG1 and "p-1" was written, yet the tester matches "P-1". So tags are
            // looked up regardless of case and values are expected to be stored upper-cased.
            Assert.Equal(new[] { first }, Block_Handler.FindBlockByAttribute("tag1", value => value == "P-1"));
            Assert.Equal(new[] { first, second }, Block_Handler.FindBlockByAttribute("TAG1", new Regex("^P-")));
            Assert.Contains("2 Entity Selected.", EditorText);
            // Tally line: the value right-aligned in 20 characters, then ";", then its count
            // left-aligned in 20.
            Assert.Contains($"{"P-2",20};{1,-20}", EditorText);
        }

        [Fact]
        public void FilterByLayer_KeepsReferencesOnMatchingLayers()
        {
            var pump = CreatePump();
            var onZero = InsertAt(pump, 0, 0);
            var onPumps = InsertAt(pump, 5, 0);
            // A new drawing holds only layer 0, so PUMPS is made by this call.
            Open<Entity>(onPumps).Layer = Layer_Handler.GetLayer(Db, "PUMPS");

            var filter = Block_Handler.FilterByLayer(new List<Regex> { new Regex("^PUMP") });
            Assert.Equal(new[] { onPumps }, Block_Handler.FilterBlocks(new List<ObjectId> { onZero, onPumps }, filter));
        }

        [Fact]
        public void SearchPolyLine_ReturnsDefinitionPolylinesThatFailTheTester()
        {
            var hidden = new Polyline { Layer = Layer_Handler.GetLayer(Db, "HIDDEN") };
            var block = Block_Handler.CreateBlockTableRecord(Db, "FRAME", new Entity[] { new Polyline(), hidden }, new[] { "TAG1" });

            // The tester returns true for the HIDDEN polyline, which is dropped. Only the one that
            // fails it, left on layer 0, is expected back.
            var found = Block_Handler.SearchPolyLine(InsertAt(block, 0, 0), polyline => polyline.Layer == "HIDDEN");

            Assert.Equal("0", Assert.Single(found).Layer);
        }

        [Fact]
        public void CreateBlockTableRecord_AddsEntitiesAndTagsOnceAndNeedsEntities()
        {
            // 7 is the height of the definitions. Each tag gets its own layer, TELROLOR_BLK_ATT_
            // followed by the tag.
            var block = Block_Handler.CreateBlockTableRecord(Db, "PUMP", new Entity[] { new Polyline() }, new[] { "TAG1", "TAG2" }, 7);

            var definitions = Open<AttributeDefinition>(Open<BlockTableRecord>(block));
            Assert.Equal(new[] { "TAG1", "TAG2" }, definitions.Select(definition => definition.Tag));
            Assert.Equal(new[] { "TELROLOR_BLK_ATT_TAG1", "TELROLOR_BLK_ATT_TAG2" }, definitions.Select(definition => definition.Layer));
            Assert.All(definitions, definition => Assert.Equal(7, definition.Height));
            Assert.Single(Open<Polyline>(Open<BlockTableRecord>(block)));
            // A name differing only in case gives back the existing PUMP block instead of making a
            // second one.
            Assert.Equal(block, Block_Handler.CreateBlockTableRecord(Db, "pump", new Entity[] { new Polyline() }, UnitsValue.Meters));
            // No entities means no block: ObjectId.Null comes back.
            Assert.Equal(ObjectId.Null, Block_Handler.CreateBlockTableRecord(Db, "EMPTY", new Entity[0], UnitsValue.Meters));
        }

        [Fact]
        public void InsertBlockReference_PlacesReferencesWithAttributesAtPointsAndDirections()
        {
            var pump = CreatePump();

            var placed = Block_Handler.Insert_MS_Blk_Instances(new[] { Tuple.Create(new Point3d(10, 20, 0), new Vector3d(0, 1, 0)) }, pump).Single();
            var atOrigin = Block_Handler.InsertBlockReference(pump, Matrix3d.Identity);

            Assert.Equal(new[] { placed, atOrigin }, Block_Handler.FindBlockByName("PUMP"));
            // Direction (0,1,0) is the new x axis. The y axis is ZAxis crossed with it: (0,0,1) x
            // (0,1,0) = (-1,0,0).
            var expected = Matrix_Handler.BuildMatrix(new Vector3d(0, 1, 0), new Vector3d(-1, 0, 0), Vector3d.ZAxis, new Point3d(10, 20, 0));
            Assert.Equal(expected, Block_Handler.GetTransformationMatrix(placed));
            var attributes = Open<AttributeReference>(Open<BlockReference>(placed).AttributeCollection);
            Assert.Equal(new[] { "TAG1", "TAG2" }, attributes.Select(attribute => attribute.Tag));
            Assert.All(attributes, attribute => Assert.Equal(new Point3d(10, 20, 0), attribute.Position));
            Assert.Equal("0,0,0", Block_Handler.GetBlockPositionString(atOrigin));
        }

        [Fact]
        public void AttributeValues_AreReadAndWrittenByTagOrPattern()
        {
            var pump = CreatePump();
            var first = InsertAt(pump, 0, 0);
            var second = InsertAt(pump, 5, 0);

            Attribute_Handler.SetAttribute(first, "tag1", "P-1");
            Assert.Equal("P-1", Block_Handler.GetAttribute(first, "TAG1"));
            // Each changed tag yields one message with its old and new value; TAG2 starts out
            // empty.
            Assert.Equal(new[] { "updating attribute 'TAG2' from '' to 'X'" }, Attribute_Handler.SetAttribute(first, new Regex("2$"), "X"));
            // The function gets the current value, and messages follow definition order.
            Assert.Equal(new[] { "updating attribute 'TAG1' from 'P-1' to 'P-1-A'", "updating attribute 'TAG2' from 'X' to 'X-A'" }, Attribute_Handler.SetAttribute(first, new Regex("^TAG"), old => old + "-A"));

            Assert.True(Attribute_Handler.TrySetAttribute(second, "TAG2", "Y"));
            // An absent tag gives false instead of throwing.
            Assert.False(Attribute_Handler.TrySetAttribute(second, "NONE", "Y"));
            Assert.True(Attribute_Handler.TryGetAttribute(second, "tag2", out string value));
            Assert.Equal("Y", value);
            Assert.False(Attribute_Handler.TryGetAttribute(second, "NONE", out value));

            // Values are copied tag by tag from the first reference to the second.
            Block_Handler.CopyAttributeValue(first, second);
            Assert.Equal("P-1-A", Block_Handler.GetAttribute(second, "TAG1"));
            Assert.Equal("X-A", Block_Handler.GetAttribute(second, "TAG2"));
        }

        [Fact]
        public void AttributeDefinitions_AreAddedAndRemovedAndReferencesFollow()
        {
            var pump = CreatePump();
            var reference = InsertAt(pump, 0, 0);
            Block_Handler.SyncAttributeReferences(reference);
            Assert.Equal(2, Open<AttributeReference>(Open<BlockReference>(reference).AttributeCollection).Count);

            // Adds the definition to the block on layer ATTS, and an empty attribute to this
            // reference.
            Block_Handler.AddAttributeFromBlockRef(reference, "TAG3", "ATTS");
            Assert.Equal("", Block_Handler.GetAttribute(reference, "TAG3"));
            Assert.Equal("ATTS", Open<AttributeDefinition>(Open<BlockTableRecord>(pump)).Last().Layer);

            // "tag3" differs only in case from TAG3, so it is refused with a message and the count
            // stays 3.
            Block_Handler.AddAttributeFromBlockRec(pump, "tag3");
            Assert.Contains("tag is existed in block rec", EditorText);
            Assert.Equal(3, Open<AttributeDefinition>(Open<BlockTableRecord>(pump)).Count);

            // Deleting through the reference also removes the definition from the block.
            Block_Handler.delAttributeFromBlockRef(reference, "TAG1");
            Assert.Null(Block_Handler.GetAttribute(reference, "TAG1"));
            Assert.False(Attribute_Handler.CheckAttributeExistance(Db, pump, "TAG1"));

            Block_Handler.delAttributeFromBlockRec(pump, "TAG2");
            // Deleting from the definition alone leaves the reference's attribute in place until
            // it is synced.
            Block_Handler.SyncAttributeReference(reference);
            Assert.Null(Block_Handler.GetAttribute(reference, "TAG2"));

            Attribute_Handler.AddAttributeFromBlockDefinition(Db, pump, "TAG4", "L4");
            Assert.True(Attribute_Handler.CheckAttributeExistance(Db, pump, "TAG4"));
            Attribute_Handler.DeleteAttributeFromBlockDefinition(Db, pump, "tag4");
            Assert.False(Attribute_Handler.CheckAttributeExistance(Db, pump, "TAG4"));
        }

        [Fact]
        public void AttributeDefinitions_AreRestyledByPatternOrTag()
        {
            var pump = CreatePump();
            var reference = InsertAt(pump, 0, 0);

            Assert.Equal(new[] { "updating attribute 'TAG1' for block 'PUMP' to height '9'" }, Attribute_Handler.ChangeAttributeHeight(reference, new Regex("1$"), 9));
            // 300 is outside 0 to 256 and is stored as 300 mod 257 = 43. The message reports the
            // stored value.
            Assert.Equal(new[] { "updating attribute 'TAG1' for block 'PUMP' to color '43' (0 - 256)" }, Attribute_Handler.ChangeAttributeColor(reference, new Regex("1$"), 300));
            Assert.Equal(43, Open<AttributeDefinition>(Open<BlockTableRecord>(pump))[0].ColorIndex);
            Assert.Equal(2, Attribute_Handler.ChangeAttributeLayer(reference, new Regex("^TAG"), "RED").Count);
            Attribute_Handler.ChangeAttributeLayer(pump, "TAG2", "BLUE");

            var definitions = Open<AttributeDefinition>(Open<BlockTableRecord>(pump));
            // TAG2 was never resized, so 5 is the height CreatePump gives.
            Assert.Equal(new[] { 9.0, 5.0 }, definitions.Select(definition => definition.Height));
            Assert.Equal(new[] { "RED", "BLUE" }, definitions.Select(definition => definition.Layer));
        }

        [Fact]
        public void BlockReferenceFacts_AreReadAndTheReferenceErased()
        {
            var pump = CreatePump();
            var matrix = Matrix_Handler.BuildMatrix(new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), Vector3d.ZAxis, new Point3d(1.4, 2.6, 0));
            var reference = Block_Handler.InsertBlockReference(pump, matrix);

            Assert.Equal(new Point3d(1.4, 2.6, 0), Block_Handler.GetBlockPosition(reference));
            // Coordinates are rounded to whole numbers: (1.4, 2.6, 0) reads "1,3,0".
            Assert.Equal("1,3,0", Block_Handler.GetBlockPositionString(reference));
            Assert.Equal(matrix, Block_Handler.GetTransformationMatrix(reference));
            Assert.True(Block_Handler.TryGetBlockRefHandle(reference, out string handle));
            Assert.Equal(new[] { reference }, Block_Handler.FindBlockByHandle(handle));
            Assert.True(Block_Handler.IsUserBlock(reference));
            // A block definition is not a user block, and asking it for a transformation matrix
            // throws ArgumentException.
            Assert.False(Block_Handler.IsUserBlock(pump));
            Assert.Throws<ArgumentException>(() => Block_Handler.GetTransformationMatrix(pump));

            Block_Handler.EraseBlockReference(reference);
            // An erased reference is no longer found by name.
            Assert.Empty(Block_Handler.FindBlockByName("PUMP"));
        }
    }
}
