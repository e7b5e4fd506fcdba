using System.Diagnostics;
using Autodesk.AutoCAD.Runtime;
using RalviLia.UI;

namespace RalviLia.Commands;

public class AboutCommand
{
    [CommandMethod("STEELXABOUT")]
    public void OpenAbout()
    {
        var win = new AboutWindow();
        // Owning the dialog by the host main window keeps it modal over the CAD window.
        new System.Windows.Interop.WindowInteropHelper(win).Owner =
            Process.GetCurrentProcess().MainWindowHandle;
        win.ShowDialog();
    }
}
