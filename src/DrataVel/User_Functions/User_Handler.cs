using Autodesk.AutoCAD.ApplicationServices.Core;


namespace User_Functions
{

    public class User_Handler
    {
        /// <summary>
        /// Write a line to the editor of the active document
        /// </summary>
        public static void WriteLine(string message)
        {
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage("\n" + message);
        }
    }
}
