/*
 * Opens the update settings window as a modal dialog owned by the current process's main window,
 * blocking the command until it closes.
 */
using System.Diagnostics;
using Autodesk.AutoCAD.Runtime;
using RalviLia.UI;

namespace RalviLia.Commands;

public class UpdateSettingsCommand
{
    [CommandMethod("STEELXUPDATESETTINGS")]
    public void OpenUpdateSettings()
    {
        var win = new UpdateSettingsWindow();
        new System.Windows.Interop.WindowInteropHelper(win).Owner =
            Process.GetCurrentProcess().MainWindowHandle;
        win.ShowDialog();
    }
}
