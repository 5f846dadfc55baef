// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime): only the members the plug-in calls.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName)
        {
            GlobalName = globalName;
        }

        public string GlobalName { get; }
    }

    public class RXClass
    {
        internal RXClass(string dxfName)
        {
            DxfName = dxfName;
        }

        public string DxfName { get; }
    }
}
