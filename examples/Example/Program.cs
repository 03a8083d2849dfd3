using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Block_Functions;

namespace Example
{
    /// <summary>
    /// Calls the library as a plug-in would, in the blank drawing that the AutoCAD stand-in opens
    /// </summary>
    public class Program
    {
        public static void Main()
        {
            Database db = HostApplicationServices.WorkingDatabase;

            var pump = Block_Handler.CreateBlockTableRecord(db, "PUMP", new Entity[] { new Polyline() }, new[] { "TAG", "POWER" });
            var points = new[]
            {
                Tuple.Create(new Point3d(0, 0, 0), new Vector3d(1, 0, 0)),
                Tuple.Create(new Point3d(10, 5, 0), new Vector3d(0, 1, 0))
            };
            var ids = Block_Handler.Insert_MS_Blk_Instances(points, pump);
            Attribute_Handler.SetAttribute(ids[1], "TAG", "P-101");

            Print("by name PUMP", Block_Handler.FindBlockByName("PUMP"));
            // The predicate uses ==, so only an exact, case-sensitive P-101 matches.
            Print("by TAG = P-101", Block_Handler.FindBlockByAttribute("TAG", value => value == "P-101"));
        }

        private static void Print(string search, List<ObjectId> ids)
        {
            Console.WriteLine();
            Console.WriteLine($"found {search}: {ids.Count}");
            foreach (var id in ids)
            {
                Block_Handler.TryGetBlockRefHandle(id, out string handle);
                Console.WriteLine($"  handle {handle} at {Block_Handler.GetBlockPositionString(id)}, TAG '{Block_Handler.GetAttribute(id, "TAG")}'");
            }
        }
    }
}
