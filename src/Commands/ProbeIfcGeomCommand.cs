using Autodesk.AutoCAD.Runtime;

namespace RalviLia.Commands
{
    /// <summary>
    /// Command registration for the IFC geometry probe; the method body is empty.
    /// </summary>
    public class ProbeIfcGeomCommand
    {
        [CommandMethod("STEELXPROBEIFCGEOM", CommandFlags.Modal)]
        public void Run()
        {
        }
    }
}
