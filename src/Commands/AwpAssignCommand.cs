/*
 * Registers the STEELXAWP command. After the license gate and a telemetry call, it gathers the
 * objects picked in the Advance Steel selector and passes them to an assignment window shown as a
 * modal AutoCAD dialog. An empty pick ends the command with a message instead of opening the
 * window.
 */
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AdvanceSteel.CADLink.Database;
using RalviLia.Services;
using RalviLia.UI; // namespace onde está a janela
using RalviLia.UI.Localization;

namespace RalviLia.Commands
{
    public class AwpAssignCommand
    {
        [CommandMethod("STEELXAWP")]
        public void RunCommand()
        {
            Editor ed = Application.DocumentManager.MdiActiveDocument?.Editor;
            if (!RalviLia.Licensing.LicenseGuard.CheckAwp(ed)) return;
            RalviLia.Services.TelemetryService.TrackCommand("STEELXAWP", true, 0);
            // Filled only from the selector's result, so a null result leaves it empty, and the
            // count check below then treats that the same as an empty pick.
            var selecionados = new List<ObjectId>();

            try
            {
                // Abre o seletor interativo do Advance Steel
                var ids = Autodesk.AdvanceSteel.CADAccess.UserInteraction.SelectObjects();

                if (ids != null)
                    selecionados.AddRange(ids);
            }
            catch
            {
                return; // usuário cancelou
            }

            if (selecionados.Count == 0)
            {
                ed?.WriteMessage("\n" + LocalizationManager.Get("Cmd_NoValidParts") + "\n");
                return;
            }

            var win = new AwpAssignWindow(selecionados);

            // 🔹 abre janela modal do AutoCAD
            Application.ShowModalWindow(win);
        }
    }
}
