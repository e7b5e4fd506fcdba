using System;
using System.Collections.Generic;
using RalviLia.Services;
using RalviLia.UI.Localization;

namespace RalviLia.UI;

/// <summary>
/// Export pipeline shared by the export windows:
/// system save dialog → spreadsheet export → success dialog → open file.
/// Returns true when a file was written.
/// </summary>
internal static class ExportFlow
{
    public static bool PromptAndExport(List<ElementRecord> rows, List<string> columns, System.Windows.Window owner)
    {
        if (rows is null || rows.Count == 0)
        {
            System.Windows.MessageBox.Show(LocalizationManager.Get("Export_NoElements"), "RalviLia",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return false;
        }
        if (columns is null || columns.Count == 0)
        {
            System.Windows.MessageBox.Show(LocalizationManager.Get("Export_NoColumns"), "RalviLia",
                System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            return false;
        }

        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title            = LocalizationManager.Get("Export_SaveTitle"),
            Filter           = LocalizationManager.Get("Export_Filter"),
            FileName         = $"FredExport_{DateTime.Now:yyyyMMdd_HHmmss}.xlsx",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };

        // Without an owner the dialog is shown unparented; cancelling or closing it returns false
        // without writing anything.
        bool? ok = owner is null ? dlg.ShowDialog() : dlg.ShowDialog(owner);
        if (ok != true) return false;

        try
        {
            string saved = ExcelExportService.Export(dlg.FileName, rows, columns, true);
            // The localized text carries a literal backslash-n sequence, which is turned into a
            // real line break here; the path shown is the one Export returned, not the dialog's.
            System.Windows.MessageBox.Show(
                string.Format(LocalizationManager.Get("Export_Success"), saved).Replace("\\n", "\n"),
                "RalviLia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
            // Runs only after the success dialog is closed, so the file opens once the user has
            // seen where it was saved; UseShellExecute lets the system open the file with its
            // associated spreadsheet program. The file is written either way, so a failure to
            // open it (no associated program) is passed over.
            try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(saved) { UseShellExecute = true }); }
            catch { }
            return true;
        }
        catch (Exception ex)
        {
            // Failures from the export end up here; the method then returns false.
            System.Windows.MessageBox.Show(
                string.Format(LocalizationManager.Get("Export_Error"), ex.Message).Replace("\\n", "\n"),
                "RalviLia", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            return false;
        }
    }
}
