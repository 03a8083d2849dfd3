// Stand-in for AutoCAD 2023's managed API (Autodesk.AutoCAD.ApplicationServices): AutoCAD, the host, can't run here.
// The host starts with one blank drawing open; it has no templates.
using System;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class Document
    {
        internal Document()
        {
            Database = new Database(true, false);
            Editor = new Editor(this);
        }

        public Database Database { get; }
        public Editor Editor { get; }

        public DocumentLock LockDocument() => new DocumentLock();
    }

    public class DocumentLock : IDisposable
    {
        public void Dispose()
        {
        }
    }

    public class DocumentCollection
    {
        internal DocumentCollection()
        {
            MdiActiveDocument = Add(null);
        }

        public Document MdiActiveDocument { get; set; }

        /// <summary>Opens another blank drawing; the template is not read.</summary>
        public Document Add(string templateFileName) => new Document();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}
