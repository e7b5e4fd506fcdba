/*
 * Registers STEELXEXPORTEXCEL. It checks the license, asks where to save an .xlsx file, collects
 * model elements without negative parts, adds drawing data and writes every catalog column through
 * ExcelExportService, then opens the result with the shell. A second collection that includes
 * negatives is used only to count how many were left out, and that count is reported in a message
 * box. Any exception after the license check is caught and printed on the command line instead of
 * reaching AutoCAD.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using RalviLia.Services;
using RalviLia.UI.Localization;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

using Autodesk.AutoCAD.ApplicationServices;

namespace RalviLia.Commands
{
    public class ExportCommand
    {
        [CommandMethod("STEELXEXPORTEXCEL", CommandFlags.Modal)]
        public void ExportToExcel()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed  = doc?.Editor;
            // Only the editor is tested: ed is null whenever doc is, because it is read through a
            // null-conditional, so doc is usable below.
            if (ed == null) return;
            // Licença: Futuro, Pro ou Teste.
            if (!RalviLia.Licensing.LicenseGuard.Check(ed)) return;
            // The command is tracked as successful before any work runs, and the catch below
            // records nothing further.
            TelemetryService.TrackCommand("STEELXEXPORTEXCEL", true);
            ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_ExportStarting"));

            try
            {
                var steelDbPath = doc.Database.Filename;
                // An unsaved drawing has an empty Filename, so the suggested folder falls back to
                // My Documents; otherwise it is the drawing's own folder.
                var outputDir = string.IsNullOrEmpty(steelDbPath)
                    ? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments)
                    : Path.GetDirectoryName(steelDbPath);
                var timestamp  = DateTime.Now.ToString("yyyyMMdd_HHmmss");
                // This timestamped path only seeds the dialog's folder and file name, and the
                // user's choice replaces it.
                var outputPath = Path.Combine(outputDir!, $"SolreniaExport_{timestamp}.xlsx");

                var saveOpts = new PromptSaveFileOptions("\n" + LocalizationManager.Get("Cmd_ExportSavePrompt"))
                {
                    Filter = "Planilha Excel (*.xlsx)|*.xlsx",
                    InitialDirectory = outputDir,
                    InitialFileName = Path.GetFileName(outputPath),
                };
                var saveRes = ed.GetFileNameForSave(saveOpts);
                // Cancelling the dialog ends the command with no export and no message.
                if (saveRes.Status != PromptStatus.OK) return;
                outputPath = saveRes.StringResult;

                // Exporta So as negativas; positivas ligado somente pelo wizard.
                var elements = ModelDataService.CollectElements(includeNegatives: false);
                // steelDbPath is passed as read, so it may be empty for an unsaved drawing.
                DrawingListService.EnrichWithDrawingData(elements, steelDbPath);

                // Conta positivas descartadas (para informar ao usuario) sem gerar path.
                var allCount   = ModelDataService.CollectElements(includeNegatives: true).Count;
                var keptCount  = elements.Count;
                // For example, 120 elements with negatives and 100 without gives 20 hidden, which
                // triggers the message box below.
                var negativesHidden = allCount - keptCount;

                // Colunas da exportacao: todas do catalogo, sem filtro por arquivo.
                var columns = ColumnCatalog.All.Select(c => c.PropertyName).ToList();
                // The returned path, not outputPath, is what gets reported and opened.
                var resultPath = ExcelExportService.Export(outputPath, elements, columns, false);

                ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_ExportSuccess"), resultPath));

                if (negativesHidden > 0)
                {
                    System.Windows.MessageBox.Show(
                        string.Format(LocalizationManager.Get("Export_NegativeNotExported"), negativesHidden),
                        LocalizationManager.Get("Export_NegativeTitle"),
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Information);
                }

                // UseShellExecute lets the system open the .xlsx with its associated application,
                // and a failure here is reported through the same catch as export errors.
                Process.Start(new ProcessStartInfo(resultPath) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_ExportError"), ex.Message));
            }
        }
    }
}
