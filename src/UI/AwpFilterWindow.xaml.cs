/*
 * Narrows AWP-tagged element records through three cascading lists (CWA, then CWP, then IWP)
 * filled from the AwpTree, shows how many records match, and acts on the matching set. A selection
 * in one list clears and refills the lists below it, and each selection change ends in
 * UpdateCount, which enables the action buttons only when at least one element matches. The last
 * selection is read from AwpFilterConfig when the window opens and saved back when it closes. The
 * actions either select the matching entities in the active drawing by their hex handles or write
 * Excel files, from BomAggregator tables or from a fixed column list.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Microsoft.Win32;
using RalviLia.Services;
using RalviLia.UI.Localization;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace RalviLia.UI
{
    public partial class AwpFilterWindow : Window
    {
        /// <summary>
        /// Supplies the list contents, the match counts and the filtered records for every level of
        /// the cascade.
        /// </summary>
        private readonly AwpTree _tree;
        private readonly List<ElementRecord> _all;
        private readonly List<DrawingDbEntry> _drawings;
        /// <summary>
        /// May be null; every write to it goes through the null-conditional operator.
        /// </summary>
        private readonly Editor _editor;

        public AwpFilterWindow(AwpTree tree, List<ElementRecord> all,
            List<DrawingDbEntry> drawings, Editor editor)
        {
            InitializeComponent();
            _tree = tree;
            _all = all;
            _drawings = drawings;
            _editor = editor;

            // Popular CWAs
            var cwas = _tree.GetCwas();
            // CWAs are added in the order GetCwas returns them.
            foreach (var cwa in cwas)
                LstCwa.Items.Add(cwa);

            // Total com AWP
            var withAwp = all.Count(r => !string.IsNullOrEmpty(r.Cwa));
            // Only records with a non-empty Cwa count as having AWP, e.g. 120 tagged records of
            // 200 with 3 CWAs gives "120 elementos com AWP de 200 total  |  3 CWAs".
            TxtStatus.Text = $"{withAwp} elementos com AWP de {all.Count} total  |  {cwas.Count} CWAs";

            // Restaurar seleção anterior
            var cfg = AwpFilterConfig.Load();
            // The nesting follows the cascade: LstCwp holds items only after a CWA is selected,
            // and LstIwp only after a CWP is selected. So each saved value is checked only after
            // its parent has been set. A saved value that is no longer in the tree is skipped, and
            // the levels below it stay empty.
            if (!string.IsNullOrEmpty(cfg.Cwa) && LstCwa.Items.Contains(cfg.Cwa))
            {
                LstCwa.SelectedItem = cfg.Cwa;
                if (!string.IsNullOrEmpty(cfg.Cwp) && LstCwp.Items.Contains(cfg.Cwp))
                {
                    LstCwp.SelectedItem = cfg.Cwp;
                    if (!string.IsNullOrEmpty(cfg.Iwp) && LstIwp.Items.Contains(cfg.Iwp))
                        LstIwp.SelectedItem = cfg.Iwp;
                }
            }

            // Null selections are saved as empty strings. Any failure while saving is swallowed,
            // so it cannot disturb the closing of the window.
            Closed += (_, _) =>
            {
                try
                {
                    new AwpFilterConfig
                    {
                        Cwa = LstCwa.SelectedItem as string ?? "",
                        Cwp = LstCwp.SelectedItem as string ?? "",
                        Iwp = LstIwp.SelectedItem as string ?? "",
                    }.Save();
                }
                catch { }
            };
        }

        private void OnChromeClose(object sender, RoutedEventArgs e) => Close();
        private void OnChromeMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void OnChromeMaximize(object sender, RoutedEventArgs e) =>
            WindowState = WindowState == WindowState.Maximized
                ? WindowState.Normal
                : WindowState.Maximized;

        // ----------------------------------------------------------
        // Cascade logic
        // ----------------------------------------------------------
        private void LstCwa_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Both lower levels are cleared before refilling, so CWPs or IWPs from a previous CWA
            // never remain, and their selections are dropped with them.
            LstCwp.Items.Clear();
            LstIwp.Items.Clear();
            LstCwp.IsEnabled = false;
            LstIwp.IsEnabled = false;

            var cwa = LstCwa.SelectedItem as string;
            // With no CWA, both lower lists stay empty and disabled, and UpdateCount shows the
            // prompt.
            if (string.IsNullOrEmpty(cwa)) { UpdateCount(); return; }

            var cwps = _tree.GetCwps(cwa);
            foreach (var cwp in cwps) LstCwp.Items.Add(cwp);
            // The CWP list stays disabled when this CWA has no CWPs.
            LstCwp.IsEnabled = cwps.Count > 0;

            UpdateCount();
        }

        private void LstCwp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            LstIwp.Items.Clear();
            LstIwp.IsEnabled = false;

            var cwa = LstCwa.SelectedItem as string;
            var cwp = LstCwp.SelectedItem as string;
            // GetIwps needs the CWA and CWP pair, so either one missing leaves the IWP list empty.
            if (string.IsNullOrEmpty(cwa) || string.IsNullOrEmpty(cwp)) { UpdateCount(); return; }

            var iwps = _tree.GetIwps(cwa, cwp);
            foreach (var iwp in iwps) LstIwp.Items.Add(iwp);
            LstIwp.IsEnabled = iwps.Count > 0;

            UpdateCount();
        }

        private void LstIwp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // IWP is the lowest level, so there is nothing to refill, only a recount.
            UpdateCount();
        }

        private void UpdateCount()
        {
            var cwa = LstCwa.SelectedItem as string;
            if (string.IsNullOrEmpty(cwa))
            {
                TxtCount.Text = "Selecione um CWA";
                SetButtonsEnabled(false);
                return;
            }

            // An empty string marks a level that is not chosen and is passed on as such.
            var cwp = LstCwp.SelectedItem as string ?? "";
            var iwp = LstIwp.SelectedItem as string ?? "";
            var count = _tree.CountFiltered(cwa, cwp, iwp);

            // E.g. CWA "A1" with CWP "P2" and no IWP gives "A1 > P2".
            var filter = cwa;
            if (cwp.Length > 0) filter += " > " + cwp;
            if (iwp.Length > 0) filter += " > " + iwp;

            TxtCount.Text = $"{count} elementos\nem {filter}";
            // With zero matches every action button is disabled, so the handlers below rarely see
            // an empty set.
            SetButtonsEnabled(count > 0);
        }

        private void SetButtonsEnabled(bool enabled)
        {
            BtnSelectModel.IsEnabled = enabled;
            BtnListConjuntos.IsEnabled = enabled;
            BtnListPecas.IsEnabled = enabled;
            BtnExportExcel.IsEnabled = enabled;
        }

        /// <summary>
        /// Reads the same three selections as UpdateCount, with the same empty-string convention
        /// for levels not chosen.
        /// </summary>
        private List<ElementRecord> GetFilteredElements()
        {
            var cwa = LstCwa.SelectedItem as string ?? "";
            var cwp = LstCwp.SelectedItem as string ?? "";
            var iwp = LstIwp.SelectedItem as string ?? "";
            return _tree.Filter(cwa, cwp, iwp);
        }

        // ----------------------------------------------------------
        // Actions
        // ----------------------------------------------------------
        private void BtnSelectModel_Click(object sender, RoutedEventArgs e)
        {
            // The early returns leave the window open; only a run through the try block reaches
            // Close.
            var filtered = GetFilteredElements();
            if (filtered.Count == 0) return;

            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc is null) return;
                var db = doc.Database;

                var ids = new List<ObjectId>();
                foreach (var r in filtered)
                {
                    // Records without a handle cannot be located in the drawing and are skipped.
                    if (string.IsNullOrEmpty(r.Handle)) continue;
                    try
                    {
                        // Handles are stored as hex text, e.g. "1A3F" parses to 6719. A parse or
                        // lookup failure skips only that record, so one bad handle does not stop
                        // the others.
                        var longHandle = long.Parse(r.Handle, System.Globalization.NumberStyles.HexNumber);
                        var hObj = new Autodesk.AutoCAD.DatabaseServices.Handle(longHandle);
                        var id = db.GetObjectId(false, hObj, 0);
                        // Handles that resolve to a null id in the active drawing are dropped.
                        if (!id.IsNull) ids.Add(id);
                    }
                    catch { }
                }

                if (ids.Count > 0)
                {
                    // Sets the implied (pickfirst) selection, so the next command in the editor
                    // can act on these entities. No message is written when nothing was found.
                    doc.Editor.SetImpliedSelection(ids.ToArray());
                    _editor?.WriteMessage($"\n" + string.Format(LocalizationManager.Get("Cmd_AsSelectedCount"), ids.Count));
                }
            }
            catch (System.Exception ex)
            {
                // Errors are written to the editor, not shown in a dialog, and the window still
                // closes.
                _editor?.WriteMessage($"\n" + string.Format(LocalizationManager.Get("Cmd_GenericError"), ex.GetType().Name, ex.Message));
            }

            Close();
        }

        private void BtnListConjuntos_Click(object sender, RoutedEventArgs e)
        {
            var filtered = GetFilteredElements();
            if (filtered.Count == 0) return;

            // An empty result shows an information message and opens no save dialog.
            var tables = Services.BomAggregator.BuildDrawingListConjuntos(filtered,
                Services.BomAggregator.DrawingListDescKind.ModelRole);

            if (tables.Count == 0)
            {
                MessageBox.Show(LocalizationManager.Get("AwpFilter_NoAssemblies"),
                    "RalviLia", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            // The prefix becomes the default file name in the save dialog.
            ExportTablesToExcel(tables, "Conjuntos_AWP");
        }

        private void BtnListPecas_Click(object sender, RoutedEventArgs e)
        {
            var filtered = GetFilteredElements();
            if (filtered.Count == 0) return;

            // Same flow as the assembly list, but builds part tables.
            var tables = Services.BomAggregator.BuildDrawingListPecas(filtered,
                Services.BomAggregator.DrawingListDescKind.ModelRole);

            if (tables.Count == 0)
            {
                MessageBox.Show(LocalizationManager.Get("AwpFilter_NoParts"),
                    "RalviLia", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            ExportTablesToExcel(tables, "Pecas_AWP");
        }

        private void BtnExportExcel_Click(object sender, RoutedEventArgs e)
        {
            var filtered = GetFilteredElements();
            if (filtered.Count == 0) return;

            // The selections are read again only to build the default file name.
            var cwa = LstCwa.SelectedItem as string ?? "";
            var cwp = LstCwp.SelectedItem as string ?? "";
            var iwp = LstIwp.SelectedItem as string ?? "";

            var sfd = new SaveFileDialog
            {
                Title = "Exportar filtro AWP para Excel",
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                FileName = $"AWP_{cwa}_{cwp}_{iwp}".TrimEnd('_'),
            };
            // ShowDialog returns a nullable bool, so a cancelled or dismissed dialog returns here
            // without exporting.
            if (sfd.ShowDialog() != true) return;

            try
            {
                // These names are passed to ExcelExportService as the export columns, in this
                // order.
                var columns = new List<string>
                {
                    "Cwa","Cwp","Iwp","SinglePartMark","MainPartMark",
                    "Category","Profile","ElementName","Material",
                    "WeightKg","LengthNet","PaintAreaM2"
                };
                ExcelExportService.Export(sfd.FileName, filtered, columns, true);
                MessageBox.Show(string.Format(LocalizationManager.Get("AwpFilter_Exported"), sfd.FileName),
                    "RalviLia", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                // Export failures are reported in a dialog and the window stays open.
                MessageBox.Show($"{LocalizationManager.Get("Common_Error")}: {ex.Message}",
                    "RalviLia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Shared by the assembly and part list buttons. A cancelled dialog exports nothing, and
        /// errors are shown instead of being thrown.
        /// </summary>
        private void ExportTablesToExcel(List<BomTable> tables, string prefix)
        {
            var sfd = new SaveFileDialog
            {
                Title = LocalizationManager.Get("Export_SaveTitle"),
                Filter = "Excel Files (*.xlsx)|*.xlsx",
                DefaultExt = "xlsx",
                FileName = prefix,
            };
            if (sfd.ShowDialog() != true) return;

            try
            {
                BomTableExcelExporter.Export(sfd.FileName, tables);
                MessageBox.Show(string.Format(LocalizationManager.Get("AwpFilter_Exported"), sfd.FileName),
                    "RalviLia", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (System.Exception ex)
            {
                MessageBox.Show($"{LocalizationManager.Get("Common_Error")}: {ex.Message}",
                    "RalviLia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
