/*
 * Registers STEELXEXPORTWIZARD. It loads every model element, including negative parts, enriches
 * them with drawing data and opens ExportWizardWindow as a dialog owned by the AutoCAD main
 * window. When the wizard closes with SelectionRequested set, the user picks elements in the
 * drawing, and those go to ExportFlow.PromptAndExport with the columns the wizard chose. A loading
 * failure is tracked as a failed run with zero elements, while a wizard failure is only printed.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Runtime;
using RalviLia.Services;
using RalviLia.UI;
using RalviLia.UI.Localization;
using System.Diagnostics;
using System.Windows.Interop;

namespace RalviLia.Commands
{
    public class ExportWizardCommand
    {
        [CommandMethod("STEELXEXPORTWIZARD", CommandFlags.Modal)]
        public void OpenExportWizard()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed  = doc?.Editor;
            if (ed == null) return;

            if (!RalviLia.Licensing.LicenseGuard.Check(ed)) return;

            ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_LoadingModel"));

            List<ElementRecord> elements;
            try
            {
                // Parts with negative marks are included here, unlike the direct export; the wizard
                // gets the whole model (not a selection) and filters them with its own checkboxes.
                elements = ModelDataService.CollectElements(includeNegatives: true);
                DrawingListService.EnrichWithDrawingData(elements, doc?.Database.Filename);
            }
            catch (Exception ex)
            {
                TelemetryService.TrackCommand("STEELXEXPORTWIZARD", success: false, elementCount: 0);
                ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_ModelError"), ex.Message));
                return;
            }

            // Telemetry is sent only after loading succeeds, and it carries the loaded element
            // count.
            TelemetryService.TrackCommand("STEELXEXPORTWIZARD", success: true, elementCount: elements.Count);
            ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_ElementsFound"), elements.Count));

            ExportWizardWindow wizard;
            try
            {
                wizard = new ExportWizardWindow(elements, isSelection: false);
                var helper = new WindowInteropHelper(wizard);
                // Setting Owner to the process main window handle parents the WPF dialog to
                // AutoCAD, so it stays above the AutoCAD window.
                helper.Owner = Process.GetCurrentProcess().MainWindowHandle;
                wizard.ShowDialog();
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_WizardError"), ex.Message));
                return;
            }

            // Without a selection request, the command ends once the dialog closes.
            if (!wizard.SelectionRequested) return;

            // A null column list from the wizard becomes an empty list instead of failing later.
            var columns = wizard.ExportColumns ?? new List<string>();
            ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_SelectElements"));
            // This path exports only what the user picks now, not the elements loaded for the
            // wizard, and an empty pick stops before any save prompt.
            var selected = ModelDataService.CollectFromAsSelection();
            if (selected.Count == 0)
            {
                ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_NoAsElements"));
                return;
            }
            ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_ElementsSelected"), selected.Count));

            ExportFlow.PromptAndExport(selected, columns, null);
        }
    }
}
