/*
 * Registers STEELXIFCASSEMBLY. It needs an open Advance Steel document and the assembly-export
 * license, then shows the modeless IFC export window with assembly export allowed. If that window
 * is already open, it is brought forward instead of a second one being created. Any exception is
 * shown in an alert dialog.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using RalviLia.Services;
using RalviLia.UI;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AdDocument = Autodesk.AdvanceSteel.DocumentManagement.Document;
using DocumentManager = Autodesk.AdvanceSteel.DocumentManagement.DocumentManager;

using Autodesk.AutoCAD.ApplicationServices;
namespace RalviLia.Commands
{
    public class IfcAssemblyExportCommand
    {
        [CommandMethod("STEELXIFCASSEMBLY")]
        public void Execute()
        {
            try
            {
                AdDocument? advDoc = DocumentManager.GetCurrentDocument();
                // editor may be null, and it is passed as is to the license check and to the
                // window.
                var editor = Application.DocumentManager.MdiActiveDocument?.Editor;

                if (advDoc == null)
                {
                    Application.ShowAlertDialog("Nenhum modelo do Advance Steel aberto.");
                    return;
                }

                // Licença: assembly/subconjuntos exigem plano Pro.
                if (!RalviLia.Licensing.LicenseGuard.CheckAssemblyExport(editor)) return;

                TelemetryService.TrackCommand("STEELXIFCASSEMBLY", true);

                // Reusa a mesma janela modeless se já estiver aberta
                // (singleton via OpenInstance).
                if (IfcExportWindow.OpenInstance != null)
                {
                    IfcExportWindow.OpenInstance.Activate();
                    return;
                }

                // allowAssembly is fixed to true here, unlike STEELXIFC, which takes it from the
                // current license.
                var ifcExportView = new IfcExportWindow(editor, allowAssembly: true);
                Application.ShowModelessWindow(ifcExportView);
            }
            catch (System.Exception ex)
            {
                Application.ShowAlertDialog(
                    $"Erro ao inicializar exportação IFC por subconjunto:\n\n{ex.Message}");
            }
        }
    }
}
