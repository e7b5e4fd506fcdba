/*
 * Registers the STEELXAWPFILTRO command. After the license gate it reads model records through the
 * shared cache, clears their drawing fields and lists the drawings of the current file. It then
 * writes SP/MP numbers onto those same records and builds a category tree from them. The tree,
 * records and drawings go to a dialog owned by the host process's main window. Any exception along
 * that path is written to the command line instead of being thrown.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Diagnostics;
using System.Windows.Interop;
using RalviLia.Services;
using RalviLia.UI;
using RalviLia.UI.Localization;

namespace RalviLia.Commands
{
    public class AwpFilterCommand
    {
        [CommandMethod("STEELXAWPFILTRO")]
        public void RunCommand()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;

            if (!RalviLia.Licensing.LicenseGuard.CheckAwp(ed))
            {
                return;
            }

            RalviLia.Services.TelemetryService.TrackCommand("STEELXAWPFILTRO", true, 0);

            ed?.WriteMessage("\n" + LocalizationManager.Get("Cmd_AwpReadingModel"));

            try
            {
                // Model comes from the shared cache, reused below instead of
                // rescanning the model inside the window.
                var records = ModelCache.GetOrCollect(
                    doc!, out _, out _);
                // The cached records are shared between commands, so their drawing fields are
                // reset before the enrichment below writes to them again.
                ModelCache.ResetDrawingFields(records);

                var drawings = DrawingScopeService.ListDrawings(doc!.Database.Filename);
                DrawingScopeService.EnrichSpMpNumbers(records, doc.Database.Filename);
                var categorias = AwpTreeBuilder.Build(records);

                var awpWindow = new AwpFilterWindow(categorias, records, drawings, ed);

                // Owner = AutoCAD, keeps it above the app.
                new WindowInteropHelper(awpWindow).Owner =
                    Process.GetCurrentProcess().MainWindowHandle;

                awpWindow.ShowDialog();
            }
            catch (Exception ex)
            {
                ed?.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_AwpFilterError"), ex.Message));
            }
        }
    }
}
