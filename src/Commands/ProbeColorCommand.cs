using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;

namespace RalviLia.Commands;

public class ProbeColorCommand
{
    /// <summary>
    /// Modal: it cannot run while another command is active.
    /// </summary>
    [CommandMethod("STEELXPROBECOLOR", CommandFlags.Modal)]
    public void Run()
    {
    }
}
