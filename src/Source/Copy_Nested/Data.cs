/*
 * Declares an empty internal class Data with no members or behaviour.
 */
using System.Runtime.CompilerServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;


namespace Copy_Nested
{
    class Data
    {
      
    }
}
