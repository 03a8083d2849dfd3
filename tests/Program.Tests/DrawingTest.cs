using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Block_Functions;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Program.Tests
{
    /// <summary>Each test opens its own drawing and reads what the editor writes.</summary>
    public abstract class DrawingTest : IDisposable
    {
        /// <summary>
        /// Kept so that Dispose can put the console back.
        /// </summary>
        private readonly TextWriter console = Console.Out;
        private readonly StringWriter editor = new StringWriter();

        protected DrawingTest()
        {
            // A fresh document for each test, so blocks, layers and handles do not carry over
            // between tests.
            Application.DocumentManager.MdiActiveDocument = Application.DocumentManager.Add("acad.dwt");
            // Editor output is read from Console.Out. Both the console and the active document are
            // process-wide, which is why tests in this assembly run one at a time.
            Console.SetOut(editor);
        }

        protected Database Db => HostApplicationServices.WorkingDatabase;

        protected string EditorText => editor.ToString();

        // block PUMP: a polyline and the tags TAG1, TAG2
        protected ObjectId CreatePump() => Block_Handler.CreateBlockTableRecord(Db, "PUMP", new Entity[] { new Polyline() }, new[] { "TAG1", "TAG2" });

        protected ObjectId InsertAt(ObjectId blockId, double x, double y)
        {
            return Block_Handler.Insert_MS_Blk_Instances(new[] { Tuple.Create(new Point3d(x, y, 0), new Vector3d(1, 0, 0)) }, blockId)[0];
        }

        protected List<T> Open<T>(IEnumerable<ObjectId> ids) where T : DBObject
        {
            using (var tr = Db.TransactionManager.StartTransaction())
            {
                // OfType silently drops ids of other types. The single-id overload then fails in
                // Single.
                return ids.Select(id => tr.GetObject(id, OpenMode.ForRead)).OfType<T>().ToList();
            }
        }

        protected T Open<T>(ObjectId id) where T : DBObject => Open<T>(new[] { id }).Single();

        public void Dispose() => Console.SetOut(console);
    }
}
