// Stand-in for the CAD host's API: scripted interaction. Every prompt of the stand-in (Editor.Get*, selections,
// file dialogs, the steel side's object selection) takes its answer from the next line of Reader.
using System.IO;
namespace Autodesk.AutoCAD.ApplicationServices;

internal static class HostInput
{
    /// <summary>Where answers come from: standard input in the example host, a StringReader in a test.</summary>
    internal static TextReader Reader { get; set; } = TextReader.Null;

    /// <summary>The next answer line, or null at the end of input (which cancels the prompt).</summary>
    internal static string? ReadLine() => Reader.ReadLine();
}
