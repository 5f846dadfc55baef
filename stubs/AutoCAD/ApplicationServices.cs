// Stand-in for AutoCAD's .NET API (application, document and editor): one document whose command line is the console.
using System;
using Autodesk.AutoCAD.EditorInput;

namespace Autodesk.AutoCAD.ApplicationServices
{
    public class DocumentCollection
    {
        /// <summary>
        /// Never null here; AutoCAD gives null without drawings.
        /// </summary>
        public Document MdiActiveDocument { get; } = new Document();
    }

    public class Document
    {
        public Editor Editor { get; } = new Editor();
    }
}

namespace Autodesk.AutoCAD.ApplicationServices.Core
{
    public static class Application
    {
        public static DocumentCollection DocumentManager { get; } = new DocumentCollection();
    }
}

namespace Autodesk.AutoCAD.EditorInput
{
    public class Editor
    {
        public void WriteMessage(string message)
        {
            Console.Write(message);
        }
    }
}
