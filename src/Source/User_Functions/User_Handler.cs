/*
 * Writes text to the active document's command line, starting on a fresh line.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;

namespace User_Functions
{
    public class User_Handler
    {
        public static void WriteLine(string text)
        {
            Application.DocumentManager.MdiActiveDocument.Editor.WriteMessage($"\n{text}");
        }
    }
}
