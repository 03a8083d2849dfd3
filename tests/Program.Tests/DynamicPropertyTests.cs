using Autodesk.AutoCAD.DatabaseServices;
using Block_Functions;
using Xunit;

namespace Program.Tests
{
    public class DynamicPropertyTests : DrawingTest
    {
        // the block editor's part: a dynamic block with the given properties
        private ObjectId CreateDynamicBlock(string name, DynamicBlockReferencePropertyUnitsType widthUnits)
        {
            var block = Block_Handler.CreateBlockTableRecord(Db, name, new Entity[] { new Polyline() }, UnitsValue.Millimeters);
            var record = Open<BlockTableRecord>(block);
            record.AddDynamicProperty("Width", 900.0, widthUnits, false);
            record.AddDynamicProperty("Visibility", "Open", DynamicBlockReferencePropertyUnitsType.NoUnits, false, "Open", "Closed");
            // Angle is the one made with the last flag true. Setting it to 90 below is expected to
            // leave it at 0.
            record.AddDynamicProperty("Angle", 0.0, DynamicBlockReferencePropertyUnitsType.Angular, true);
            return block;
        }

        private int Hash(ObjectId id) => Block_Handler.GetDynamicBlockHashCode(Open<BlockReference>(id));

        [Fact]
        public void DynamicProperties_AreReadWrittenCopiedAndHashed()
        {
            var door = CreateDynamicBlock("DOOR", DynamicBlockReferencePropertyUnitsType.Distance);
            var first = InsertAt(door, 0, 0);
            var second = InsertAt(door, 5, 0);

            Block_Handler.SetDynamicProperty(first, "Width", 1200);
            Block_Handler.SetDynamicProperty(first, "Angle", 90);
            // "closed" is expected to match the allowed value "Closed" regardless of case. "Ajar"
            // is not allowed, so the second reference stays "Open".
            Block_Handler.SetVisibilityProperty(first, "Visibility", "closed");
            Block_Handler.SetVisibilityProperty(second, "Visibility", "Ajar");
            Block_Handler.SyncDynamicProperty(first);

            Assert.Equal(new[] { "1200", "Closed", "0" }, new[] { Block_Handler.GetDynamicProperty(first, "Width"), Block_Handler.GetDynamicProperty(first, "Visibility"), Block_Handler.GetDynamicProperty(first, "Angle") });
            Assert.Equal(new[] { "900", "Open" }, new[] { Block_Handler.GetDynamicProperty(second, "Width"), Block_Handler.GetDynamicProperty(second, "Visibility") });
            // The hash follows property values, so it differs here and must match once the values
            // are copied.
            Assert.NotEqual(Hash(first), Hash(second));

            Block_Handler.CopyDynamicProperties(first, second);
            Assert.Equal("1200", Block_Handler.GetDynamicProperty(second, "Width"));
            Assert.Equal(Hash(first), Hash(second));

            var window = InsertAt(CreateDynamicBlock("WINDOW", DynamicBlockReferencePropertyUnitsType.NoUnits), 9, 0);
            // WINDOW's Width has no units while DOOR's is a distance. Width is expected to stay
            // 900, while Visibility is copied.
            Block_Handler.CopyDynamicProperties(first, window);
            Assert.Equal(new[] { "900", "Closed" }, new[] { Block_Handler.GetDynamicProperty(window, "Width"), Block_Handler.GetDynamicProperty(window, "Visibility") });

            // PUMP is not a dynamic block, so hashing its reference throws.
            Assert.Throws<Autodesk.AutoCAD.Runtime.Exception>(() => Hash(InsertAt(CreatePump(), 0, 0)));
        }

        [Fact]
        public void FindBlockByAttribute_FallsBackToTheDynamicProperty()
        {
            var door = CreateDynamicBlock("DOOR", DynamicBlockReferencePropertyUnitsType.Distance);
            InsertAt(door, 0, 0);
            var closed = InsertAt(door, 5, 0);
            Block_Handler.SetVisibilityProperty(closed, "Visibility", "Closed");

            // No attribute is tagged Visibility, so the dynamic property is tested, its value
            // given upper-cased.
            Assert.Equal(new[] { closed }, Block_Handler.FindBlockByAttribute("Visibility", value => value == "CLOSED"));
        }
    }
}
