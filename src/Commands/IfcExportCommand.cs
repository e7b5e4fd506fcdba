/*
 * Registers two commands. STEELXIFC opens the shared modeless IFC export window after checking for
 * an Advance Steel document and the general license. STEELXIFCROLES opens the role mapping window
 * modally. STEELXIFC reuses an already open window through IfcExportWindow.OpenInstance, and
 * whether assembly export is offered follows the current license's CanExportAssembly.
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
    public class IfcExportCommand
    {
        [CommandMethod("STEELXIFC")]
        public void Execute()
        {
            try
            {
                AdDocument? advDoc = DocumentManager.GetCurrentDocument();
                var editor         = Application.DocumentManager.MdiActiveDocument?.Editor;

                if (advDoc == null)
                {
                    Application.ShowAlertDialog("Nenhum modelo do Advance Steel aberto.");
                    return;
                }

                // Licença: Futuro, Pro ou Teste.
                if (!RalviLia.Licensing.LicenseGuard.Check(editor)) return;

                // Telemetry records success once the checks pass, before the window is created or
                // reused.
                TelemetryService.TrackCommand("STEELXIFC", true);

                // Reusa a mesma janela modeless se já estiver aberta. Ver
                // comentário equivalente em IfcAssemblyExportCommand.
                if (IfcExportWindow.OpenInstance != null)
                {
                    // The window is shared with STEELXIFCASSEMBLY, so one opened by that command
                    // is activated here and still allows assembly export, whatever this license
                    // says.
                    IfcExportWindow.OpenInstance.Activate();
                    return;
                }

                var ifcExportView = new IfcExportWindow(editor, RalviLia.Licensing.LicenseService.Current.CanExportAssembly);
                Application.ShowModelessWindow(ifcExportView);
            }
            catch (System.Exception ex)
            {
                Application.ShowAlertDialog(
                    $"Erro ao inicializar exportação IFC:\n\n{ex.Message}");
            }
        }

        [CommandMethod("STEELXIFCROLES")]
        public void ExecuteRoleMapping()
        {
            try
            {
                // Role mapping runs without a document test, license check or telemetry, and only
                // exceptions from building or showing the window are caught.
                Application.ShowModalWindow(new IfcRoleMappingWindow());
            }
            catch (System.Exception ex)
            {
                Application.ShowAlertDialog(
                    $"Erro ao abrir mapeamento de roles:\n\n{ex.Message}");
            }
        }
    }
}
