/*
 * Shows a filterable preview of element records in a DataGrid, lets the user pick which columns to
 * include, and then hands the previewed rows and visible columns to ExportFlow, or closes with
 * SelectionRequested set. The constructor only stores the records; OnLoaded builds one grid column
 * and one checkbox per catalog entry, applies the saved WizardConfig, then computes category
 * counts and fills the grid. Afterwards, FilterChanged and TabChanged rerun the counts and the
 * grid refresh, and each column checkbox reruns ApplyColumnVisibility. The shared state is the
 * active tab category together with the two dictionaries keyed by property name. The current
 * choices are saved when the window closes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using RalviLia.Services;
using RalviLia.UI.Localization;

namespace RalviLia.UI
{
    public partial class ExportWizardWindow : Window
    {
        // ── Construtor ────────────────────────────────────────────────────────────

        private readonly List<ElementRecord> _allRecords;
        /// <summary>
        /// Only changes which localisation keys the status line and subtitle use; filtering is the
        /// same either way.
        /// </summary>
        private readonly bool _isSelection;
        private string? _activeTabCategory;

        /// <summary>
        /// Cached inner ScrollViewer of PreviewGrid. While it is null, the grid drag handlers do
        /// nothing and the scroll buttons search the visual tree again.
        /// </summary>
        private ScrollViewer? _gridScrollViewer;
        /// <summary>
        /// Set on mouse down and turned on only once the pointer moves more than DragThreshold, so
        /// a short click still selects a tab.
        /// </summary>
        private bool _tabDragging;
        private Point _tabDragStart;
        private double _tabScrollStart;
        /// <summary>
        /// Same drag bookkeeping as the tab strip, but for horizontal scrolling of the preview
        /// grid.
        /// </summary>
        private bool _gridDragging;
        private Point _gridDragStart;
        private double _gridScrollStart;

        /// <summary>
        /// Set to true only by BtnExportSelection_Click just before Close, so the caller reads it
        /// after the window has closed.
        /// </summary>
        public bool SelectionRequested { get; private set; }
        /// <summary>
        /// Assigned only in BtnExportSelection_Click. It holds visible property names in
        /// ColumnCatalog order.
        /// </summary>
        public List<string> ExportColumns { get; private set; }

        // ── Dictionaries ─────────────────────────────────────────────────────────

        private readonly Dictionary<string, DataGridTextColumn>  _gridCols = [];
        /// <summary>
        /// Both dictionaries hold one entry per catalog PropertyName. The checkbox is the user's
        /// choice, and the grid column's Visibility is derived from it plus the active tab.
        /// </summary>
        private readonly Dictionary<string, CheckBox>           _colChks  = [];

        /// <summary>
        /// The records list is kept as given; all UI setup waits for Loaded so the named XAML
        /// elements exist.
        /// </summary>
        public ExportWizardWindow(List<ElementRecord> records, bool isSelection = false)
        {
            InitializeComponent();
            _allRecords  = records;
            _isSelection = isSelection;
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Order matters: columns and their checkboxes must exist before LoadConfig can restore
        /// them, and counts and the grid are computed only after the saved filters are applied.
        /// </summary>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Wire negative-filter checkbox events
            ChkFilterNegComposite.Checked   += (_, _) => WarnComposite.Visibility = Visibility.Collapsed;
            ChkFilterNegComposite.Unchecked += (_, _) => WarnComposite.Visibility = Visibility.Visible;

            ChkFilterNegGeneral.Checked     += (_, _) => WarnGeneral.Visibility   = Visibility.Visible;
            ChkFilterNegGeneral.Unchecked   += (_, _) => WarnGeneral.Visibility   = Visibility.Collapsed;

            // Wiring the warnings before LoadConfig lets any state change the loaded config makes
            // also update the warnings.
            BuildColumnsUI();
            LoadConfig();
            UpdateCategoryCounts();
            RefreshGrid();

            // Obtém o ScrollViewer interno do DataGrid (vem disponível somente com o grid carregado)
            PreviewGrid.Loaded += (_, _) =>
            {
                // Depth-first search; the first ScrollViewer found under the grid is taken as its
                // scrolling host.
                _gridScrollViewer = FindVisualChild<ScrollViewer>(PreviewGrid);
            };

            // RefreshGrid has set both buttons from the preview; an empty one keeps export off.
            BtnExport.IsEnabled = PreviewGrid.ItemsSource is List<ElementRecord> { Count: > 0 };

            // Runs on every close, including after export or selection. Any save exception is
            // swallowed so closing always completes.
            Closed += (_, _) =>
            {
                try { BuildConfigSnapshot().Save(); } catch { /* non-blocking */ }
            };
        }

        // ── Columns UI ───────────────────────────────────────────────────────────

        private void BuildColumnsUI()
        {
            // Maps catalog GroupKey values to XAML panels. A column whose GroupKey is missing here
            // still gets a grid column and a tracked checkbox, but the checkbox is never shown;
            // only All/None, config load and reset change it.
            var groupPanels = new Dictionary<string, StackPanel>
            {
                ["ColGroup_General"]    = ColGroupGeral,
                ["ColGroup_Note"]       = ColGroupNota,
                ["ColGroup_Material"]   = ColGroupMaterial,
                ["ColGroup_Physical"]   = ColGroupFisico,
                ["ColGroup_Position"]   = ColGroupPosicao,
                ["ColGroup_Drawing"]    = ColGroupDesenho,
                ["ColGroup_UserAttrs"]  = ColGroupAtributos,
                ["ColGroup_Beams"]      = ColGroupVigas,
                ["ColGroup_Plates"]     = ColGroupChapas,
                ["ColGroup_Grating"]    = ColGroupGrelha,
                ["ColGroup_Bolts"]      = ColGroupParafusos,
                ["ColGroup_Anchors"]    = ColGroupChumbadores,
            };

            // Catalog order becomes both grid column order and the order of the exported column
            // list.
            foreach (var meta in ColumnCatalog.All)
            {
                // If the catalog repeats a PropertyName, only the first entry gets a column and
                // checkbox.
                if (_gridCols.ContainsKey(meta.PropertyName)) continue;

                // Binds by property name with a numeric format where FormatFor defines one.
                // Initial visibility comes from DefaultVisible until ApplyColumnVisibility or the
                // config overrides it.
                var gridCol = new DataGridTextColumn
                {
                    Header     = meta.Header,
                    Binding    = new System.Windows.Data.Binding(meta.PropertyName)
                    {
                        StringFormat = FormatFor(meta.PropertyName)
                    },
                    MinWidth   = 70,
                    Width      = DataGridLength.Auto,
                    Visibility = meta.DefaultVisible ? Visibility.Visible : Visibility.Collapsed
                };
                PreviewGrid.Columns.Add(gridCol);
                _gridCols[meta.PropertyName] = gridCol;

                // IsChecked is set before handlers are attached, so creating the checkbox does not
                // trigger ApplyColumnVisibility.
                var chk = new CheckBox
                {
                    Content     = meta.Header,
                    IsChecked   = meta.DefaultVisible,
                    Margin      = new Thickness(0, 2, 0, 2)
                };
                // Every toggle recomputes all columns, since visibility also depends on the active
                // tab.
                chk.Checked   += (sender, e) => ApplyColumnVisibility();
                chk.Unchecked += (sender, e) => ApplyColumnVisibility();

                _colChks[meta.PropertyName] = chk;

                if (groupPanels.TryGetValue(meta.GroupKey, out var panel))
                    panel.Children.Add(chk);
            }

            // Refreshes the column counter for the defaults just applied.
            UpdateColCount();
        }

        /// <summary>
        /// .NET "N" formats with culture group separators. For example, WeightKg 1234.5678 with
        /// "N3" shows as 1,234.568 under en-US.
        /// </summary>
        private static string FormatFor(string prop) => prop switch
        {
            "LengthNet"           => "N1",
            "Width"               => "N1",
            "Thickness"           => "N1",
            "WeightKg"            => "N3",
            "WeightKgGross"       => "N3",
            "WeightPerMeter"      => "N3",
            "PlateAreaM2"         => "N4",
            "PaintAreaM2"         => "N4",
            "BoltDiameter"        => "N3",
            "BoltLength"          => "N1",
            "AnchorLength"        => "N1",
            "AnchorHeight"        => "N1",
            "AnchorThreadLength"  => "N1",
            "GratingCrossBarSpacing" => "N1",
            "GratingBearingBarSpacing" => "N1",
            _ => ""
        };



        // ── Grid ─────────────────────────────────────────────────────────────────

        private void ApplyColumnVisibility()
        {
            foreach (var meta in ColumnCatalog.All)
            {
                if (!_gridCols.TryGetValue(meta.PropertyName, out var col)) continue;
                // A property with no checkbox counts as unchecked.
                bool checkedInChk = _colChks.TryGetValue(meta.PropertyName, out var chk) && chk.IsChecked == true;
                
                bool matchesTab = _activeTabCategory == null || meta.Categories.Contains(_activeTabCategory);
                col.Visibility = (checkedInChk && matchesTab) ? Visibility.Visible : Visibility.Collapsed;
            }

            UpdateColCount();
        }

        private void RefreshGrid()
        {
            // Guards against calls made before the named XAML elements have been created.
            if (PreviewGrid == null || StatusText == null) return;

            List<ElementRecord> filtered;
            if (_activeTabCategory == null)
            {
                // "Todos" tab: respect the checkboxes
                var enabledCategories = new HashSet<string>();
                if (ChkBeams?.IsChecked == true) enabledCategories.Add("Viga");
                if (ChkPlates?.IsChecked == true) enabledCategories.Add("Chapa");
                if (ChkBolts?.IsChecked == true) enabledCategories.Add("Parafuso");
                if (ChkAnchors?.IsChecked == true) enabledCategories.Add("Chumbador");
                if (ChkGrating?.IsChecked == true) enabledCategories.Add("Grelha");
                if (ChkConcrete?.IsChecked == true) enabledCategories.Add("Concreto");
                if (ChkConcreteSlab?.IsChecked == true) enabledCategories.Add("Concreto - Laje");
                if (ChkConcreteWall?.IsChecked == true) enabledCategories.Add("Concreto - Parede");
                if (ChkConcreteFooting?.IsChecked == true) enabledCategories.Add("Concreto - Fundação");
                if (ChkTimber?.IsChecked == true) enabledCategories.Add("Madeira");
                if (ChkSpecialPart?.IsChecked == true) enabledCategories.Add("Peça Especial");
                if (ChkOther?.IsChecked == true) enabledCategories.Add("Outros");

                filtered = _allRecords.Where(r => enabledCategories.Contains(r.Category)).ToList();
            }
            else
            {
                // Category Tab was selected: strictly show only that category
                filtered = _allRecords.Where(r => r.Category == _activeTabCategory).ToList();
            }

            // Negative filter (independent of category checkboxes)
            filtered = ApplyNegativeFilter(filtered);

            // A fresh List each time; OnLoaded and BtnExport_Click read it back as
            // List<ElementRecord>, so it must stay that type.
            PreviewGrid.ItemsSource = filtered;
            // Reapplied here because a tab change also changes which columns apply.
            ApplyColumnVisibility();

            int count = filtered.Count;
            // One record uses the singular key; zero or many use the plural key, formatted with
            // the count.
            if (_isSelection)
            {
                StatusText.Text = count == 1
                    ? LocalizationManager.Get("Wizard_Status1Sel")
                    : string.Format(LocalizationManager.Get("Wizard_StatusNSel"), count);
            }
            else
            {
                StatusText.Text = count == 1
                    ? LocalizationManager.Get("Wizard_Status1")
                    : string.Format(LocalizationManager.Get("Wizard_StatusN"), count);
            }


            // The empty-state panel and the grid are shown exclusively, and both export buttons
            // are disabled when nothing is previewed.
            EmptyState.Visibility = count == 0 ? Visibility.Visible : Visibility.Collapsed;
            PreviewGrid.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
            BtnExport.IsEnabled   = count > 0;
            BtnExportSelection.IsEnabled = count > 0;
        }

        /// <summary>
        /// True only when the trimmed mark starts with '-' and parses as a negative int. For
        /// example, " -12 " gives true, while "-0", "-A1", "12" and values beyond int range give
        /// false.
        /// </summary>
        static bool IsNegativeMark(string? mark)
        {
            if (string.IsNullOrWhiteSpace(mark)) return false;
            var m = mark.Trim();
            return m.StartsWith("-") && int.TryParse(m, out int n) && n < 0;
        }

        /// <summary>
        /// Records whose mark is not negative always pass. A negative-mark record is dropped if it
        /// is StraightBeam or CompoundStraightBeam and the composite filter is on, or is any other
        /// type and the general filter is on. With both on, every negative-mark record is dropped.
        /// </summary>
        private List<ElementRecord> ApplyNegativeFilter(IEnumerable<ElementRecord> source)
        {
            bool filterComposite = ChkFilterNegComposite?.IsChecked == true;
            bool filterGeneral   = ChkFilterNegGeneral?.IsChecked   == true;
            // With both filters off, returns an unfiltered copy so callers always get a new list.
            if (!filterComposite && !filterGeneral) return source.ToList();
            return source.Where(r =>
            {
                if (!IsNegativeMark(r.SinglePartMark)) return true;
                bool isComposite = r.Type == "StraightBeam" || r.Type == "CompoundStraightBeam";
                if (filterComposite && isComposite)  return false;
                if (filterGeneral   && !isComposite) return false;
                return true;
            }).ToList();
        }

        /// <summary>
        /// Counts follow the negative filter but ignore category checkboxes and the tab, so each
        /// checkbox and its matching tab show the same number.
        /// </summary>
        private void UpdateCategoryCounts()
        {
            var filteredAll = ApplyNegativeFilter(_allRecords);
            int nVigas         = filteredAll.Count(r => r.Category == "Viga");
            int nChapas        = filteredAll.Count(r => r.Category == "Chapa");
            int nPara          = filteredAll.Count(r => r.Category == "Parafuso");
            int nChum          = filteredAll.Count(r => r.Category == "Chumbador");
            int nGrelha        = filteredAll.Count(r => r.Category == "Grelha");
            int nConcreto      = filteredAll.Count(r => r.Category == "Concreto");
            int nConcLaje      = filteredAll.Count(r => r.Category == "Concreto - Laje");
            int nConcParede    = filteredAll.Count(r => r.Category == "Concreto - Parede");
            int nConcFund      = filteredAll.Count(r => r.Category == "Concreto - Fundação");
            int nMadeira       = filteredAll.Count(r => r.Category == "Madeira");
            int nPecaEspecial  = filteredAll.Count(r => r.Category == "Peça Especial");
            int nOutros        = filteredAll.Count(r => r.Category == "Outros");
            // The total includes records whose Category matches none of the twelve literals above.
            int nTodos         = filteredAll.Count;

            // Each label is a new TextBlock from MixedLabel, with the count rendered in the mono
            // font.
            ChkBeams.Content      = MixedLabel(LocalizationManager.Get("Wizard_Beams"), nVigas);
            ChkPlates.Content     = MixedLabel(LocalizationManager.Get("Wizard_Plates"), nChapas);
            ChkBolts.Content      = MixedLabel(LocalizationManager.Get("Wizard_Bolts"), nPara);
            ChkAnchors.Content    = MixedLabel(LocalizationManager.Get("Wizard_Anchors"), nChum);
            ChkGrating.Content    = MixedLabel(LocalizationManager.Get("Wizard_Grating"), nGrelha);
            ChkConcrete.Content   = MixedLabel(LocalizationManager.Get("Wizard_Concrete"), nConcreto);
            ChkConcreteSlab.Content = MixedLabel(LocalizationManager.Get("Wizard_ConcreteSlab"), nConcLaje);
            ChkConcreteWall.Content = MixedLabel(LocalizationManager.Get("Wizard_ConcreteWall"), nConcParede);
            ChkConcreteFooting.Content = MixedLabel(LocalizationManager.Get("Wizard_ConcreteFooting"), nConcFund);
            ChkTimber.Content     = MixedLabel(LocalizationManager.Get("Wizard_Timber"), nMadeira);
            ChkSpecialPart.Content = MixedLabel(LocalizationManager.Get("Wizard_SpecialPart"), nPecaEspecial);
            ChkOther.Content      = MixedLabel(LocalizationManager.Get("Wizard_Other"), nOutros);
            
            TabAll.Content       = MixedLabel(LocalizationManager.Get("Wizard_TabAll"), nTodos);
            TabVigas.Content     = MixedLabel(LocalizationManager.Get("Wizard_Beams"), nVigas);
            TabChapas.Content    = MixedLabel(LocalizationManager.Get("Wizard_Plates"), nChapas);
            TabParafusos.Content = MixedLabel(LocalizationManager.Get("Wizard_Bolts"), nPara);
            TabChumbadores.Content    = MixedLabel(LocalizationManager.Get("Wizard_Anchors"), nChum);
            TabGrelha.Content    = MixedLabel(LocalizationManager.Get("Wizard_Grating"), nGrelha);
            TabConcrete.Content  = MixedLabel(LocalizationManager.Get("Wizard_Concrete"), nConcreto);
            TabConcreteSlab.Content = MixedLabel(LocalizationManager.Get("Wizard_ConcreteSlab"), nConcLaje);
            TabConcreteWall.Content = MixedLabel(LocalizationManager.Get("Wizard_ConcreteWall"), nConcParede);
            TabConcreteFooting.Content = MixedLabel(LocalizationManager.Get("Wizard_ConcreteFooting"), nConcFund);
            TabTimber.Content    = MixedLabel(LocalizationManager.Get("Wizard_Timber"), nMadeira);
            TabSpecialPart.Content = MixedLabel(LocalizationManager.Get("Wizard_SpecialPart"), nPecaEspecial);
            TabOther.Content     = MixedLabel(LocalizationManager.Get("Wizard_Other"), nOutros);

            // The singular suffix is used only when exactly one record remains.
            string suffix = _isSelection
                ? LocalizationManager.Get(nTodos == 1 ? "Wizard_SubSuffix1Sel" : "Wizard_SubSuffixNSel")
                : LocalizationManager.Get(nTodos == 1 ? "Wizard_SubSuffix1" : "Wizard_SubSuffixN");
            TotalCountText.Text = nTodos.ToString();
            SubtitleText.Text   = suffix;

            // Atualiza contador na aba Filtros
            int nNeg        = _allRecords.Count(r => IsNegativeMark(r.SinglePartMark));
            // Hidden equals total negatives minus those surviving the filter. For example, 10
            // negatives with 4 removed gives nNegHidden = 4, formatted with 4 and then 10.
            int nNegHidden  = nNeg - ApplyNegativeFilter(_allRecords).Count(r => IsNegativeMark(r.SinglePartMark));
            if (nNeg > 0)
                NegCountText.Text = nNegHidden > 0
                    ? string.Format(LocalizationManager.Get("Wizard_NegFiltered"), nNegHidden, nNeg)
                    : string.Format(LocalizationManager.Get("Wizard_NegInModel"), nNeg);
            else
                NegCountText.Text = LocalizationManager.Get("Wizard_NegNone");
        }

        /// <summary>
        /// Counts grid columns actually visible, so tab filtering lowers it even when checkboxes
        /// stay checked.
        /// </summary>
        private void UpdateColCount()
        {
            int visible = _gridCols.Values.Count(c => c.Visibility == Visibility.Visible);
            ColCountText.Text = visible == 1
                ? LocalizationManager.Get("Wizard_ColCount1")
                : string.Format(LocalizationManager.Get("Wizard_ColCountN"), visible);
        }

        /// <summary>
        /// The first checked tab in this chain wins. If none is checked, the previous category is
        /// kept. Null checks cover tabs not yet created when the event fires during initialisation.
        /// </summary>
        private void TabChanged(object sender, RoutedEventArgs e)
        {
            if (TabAll?.IsChecked == true) _activeTabCategory = null;
            else if (TabVigas?.IsChecked == true) _activeTabCategory = "Viga";
            else if (TabChapas?.IsChecked == true) _activeTabCategory = "Chapa";
            else if (TabParafusos?.IsChecked == true) _activeTabCategory = "Parafuso";
            else if (TabChumbadores?.IsChecked == true) _activeTabCategory = "Chumbador";
            else if (TabGrelha?.IsChecked == true) _activeTabCategory = "Grelha";
            else if (TabConcrete?.IsChecked == true) _activeTabCategory = "Concreto";
            else if (TabConcreteSlab?.IsChecked == true) _activeTabCategory = "Concreto - Laje";
            else if (TabConcreteWall?.IsChecked == true) _activeTabCategory = "Concreto - Parede";
            else if (TabConcreteFooting?.IsChecked == true) _activeTabCategory = "Concreto - Fundação";
            else if (TabTimber?.IsChecked == true) _activeTabCategory = "Madeira";
            else if (TabSpecialPart?.IsChecked == true) _activeTabCategory = "Peça Especial";
            else if (TabOther?.IsChecked == true) _activeTabCategory = "Outros";

            RefreshGrid();
        }

        // ── Drag scroll helpers ───────────────────────────────────────────────────

        // Threshold em pixels para distinguir clique de arrasto
        private const double DragThreshold = 5;

        /// <summary>
        /// Records where the press began and the starting offset; dragging stays off until a move
        /// passes the threshold.
        /// </summary>
        private void TabScroll_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (TabScrollViewer == null) return;
            _tabDragStart  = e.GetPosition(TabScrollViewer);
            _tabScrollStart = TabScrollViewer.HorizontalOffset;
            _tabDragging   = false;
        }

        private void TabScroll_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (TabScrollViewer == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var pos = e.GetPosition(TabScrollViewer);
            double delta = _tabDragStart.X - pos.X;

            // Pressing at X=100 and moving to X=94 gives delta 6 > 5, so dragging starts and the
            // offset becomes start + 6; the content follows the pointer.
            if (!_tabDragging && Math.Abs(delta) > DragThreshold)
            {
                _tabDragging = true;
                // Capturing keeps moves and the release coming to the strip even when the pointer
                // leaves it.
                TabScrollViewer.CaptureMouse();
            }

            if (_tabDragging)
                TabScrollViewer.ScrollToHorizontalOffset(_tabScrollStart + delta);
        }

        private void TabScroll_MouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Captures the flag before clearing it so capture is released and the click is
            // swallowed only after a real drag.
            bool wasDragging = _tabDragging;
            _tabDragging = false;
            if (wasDragging)
            {
                TabScrollViewer?.ReleaseMouseCapture();
                e.Handled = true; // prevent tab selection after drag
            }
        }

        /// <summary>
        /// Turns the vertical wheel into horizontal scrolling. One notch (Delta 120) moves the
        /// offset 120 px, and marking the event handled stops the parent from scrolling too.
        /// </summary>
        private void TabScroll_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (TabScrollViewer == null) return;
            TabScrollViewer.ScrollToHorizontalOffset(TabScrollViewer.HorizontalOffset - e.Delta);
            e.Handled = true;
        }

        // ── DataGrid drag scroll ──────────────────────────────────────────────────

        private void Grid_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Grid drag scrolling is inactive until the inner ScrollViewer has been found.
            if (_gridScrollViewer == null) return;
            _gridDragStart   = e.GetPosition(PreviewGrid);
            _gridScrollStart = _gridScrollViewer.HorizontalOffset;
            _gridDragging    = false;
        }

        private void Grid_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_gridScrollViewer == null || e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            var pos   = e.GetPosition(PreviewGrid);
            double delta = _gridDragStart.X - pos.X;

            if (!_gridDragging && Math.Abs(delta) > DragThreshold)
                _gridDragging = true; // do NOT CaptureMouse here — that would break cell editing

            if (_gridDragging)
            {
                _gridScrollViewer.ScrollToHorizontalOffset(_gridScrollStart + delta);
                e.Handled = true; // suppress click only while dragging
            }
        }

        /// <summary>
        /// Swallows the release that ends a drag so it does not act as a click on a cell.
        /// </summary>
        private void Grid_PreviewMouseUp(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (_gridDragging)
            {
                _gridDragging = false;
                e.Handled = true;
            }
        }

        // ── Events ────────────────────────────────────────────────────────────────

        private void FilterChanged(object sender, RoutedEventArgs e)
        {
            if (_allRecords == null) return; // called from InitializeComponent before fields are set
            UpdateCategoryCounts();
            RefreshGrid();
        }

        /// <summary>
        /// Each checkbox that actually changes raises its Checked handler, so ApplyColumnVisibility
        /// runs once per changed box.
        /// </summary>
        private void BtnAllCols_Click(object sender, RoutedEventArgs e)
        {
           foreach (var chk in _colChks.Values) chk.IsChecked = true;
        }

        private void BtnNoneCols_Click(object sender, RoutedEventArgs e)
        {
           foreach (var chk in _colChks.Values) chk.IsChecked = false;
        }

        /// <summary>
        /// Scrolls in 250 px steps. Only the left step is clamped at zero here.
        /// </summary>
        private void BtnScrollLeft_Click(object sender, RoutedEventArgs e)
        {
            var sv = GetGridScrollViewer();
            if (sv != null)
                sv.ScrollToHorizontalOffset(Math.Max(0, sv.HorizontalOffset - 250));
        }

        private void BtnScrollRight_Click(object sender, RoutedEventArgs e)
        {
            var sv = GetGridScrollViewer();
            if (sv != null)
                sv.ScrollToHorizontalOffset(sv.HorizontalOffset + 250);
        }

        /// <summary>
        /// Falls back to a visual-tree search when the Loaded hook has not run. A found viewer is
        /// cached; a null result is retried on the next call.
        /// </summary>
        private ScrollViewer? GetGridScrollViewer()
        {
            return _gridScrollViewer ??= FindVisualChild<ScrollViewer>(PreviewGrid);
        }

        // ── Config ────────────────────────────────────────────────────────────────

        private void LoadConfig()
        {
            // Without a saved config, the XAML category defaults and catalog DefaultVisible values
            // stay in effect.
            if (!WizardConfig.HasSavedConfig)
            {
                // Sem config: já usa os defaults do XAML, só atualiza o status
                SetConfigStatus("Sem config salva", showCheck: false);
                return;
            }

            var cfg = WizardConfig.Load();
            // A null Load result leaves every default untouched and only reports the status.
            if (cfg == null)
            {
                SetConfigStatus("Config corrompida", showCheck: false);
                return;
            }

            // Any category absent from the saved list is unchecked, not left at its XAML default.
            ChkBeams.IsChecked      = cfg.CheckedTypes.Contains("Viga");
            ChkPlates.IsChecked     = cfg.CheckedTypes.Contains("Chapa");
            ChkBolts.IsChecked      = cfg.CheckedTypes.Contains("Parafuso");
            ChkAnchors.IsChecked    = cfg.CheckedTypes.Contains("Chumbador");
            ChkGrating.IsChecked    = cfg.CheckedTypes.Contains("Grelha");
            ChkConcrete.IsChecked   = cfg.CheckedTypes.Contains("Concreto");
            ChkConcreteSlab.IsChecked = cfg.CheckedTypes.Contains("Concreto - Laje");
            ChkConcreteWall.IsChecked = cfg.CheckedTypes.Contains("Concreto - Parede");
            ChkConcreteFooting.IsChecked = cfg.CheckedTypes.Contains("Concreto - Fundação");
            ChkTimber.IsChecked     = cfg.CheckedTypes.Contains("Madeira");
            ChkSpecialPart.IsChecked = cfg.CheckedTypes.Contains("Peça Especial");
            ChkOther.IsChecked      = cfg.CheckedTypes.Contains("Outros");

            ChkFilterNegComposite.IsChecked = cfg.FilterNegativeComposite;
            ChkFilterNegGeneral.IsChecked   = cfg.FilterNegativeGeneral;

            // Columns missing from the saved list are unchecked. Each change raises the checkbox's
            // handler and updates the grid columns.
            foreach (var kvp in _colChks)
                kvp.Value.IsChecked = cfg.CheckedColumns.Contains(kvp.Key);

            SetConfigStatus("Config carregada", showCheck: true);
        }

        /// <summary>
        /// Captures checkbox states, not the active tab or the grid's actual column visibility.
        /// Columns hidden only by a tab are therefore still saved as checked.
        /// </summary>
        private WizardConfig BuildConfigSnapshot()
        {
            var cfg = new WizardConfig();
            // Salva os checkboxes de categoria independentemente da aba ativa.
            if (ChkBeams.IsChecked == true)      cfg.CheckedTypes.Add("Viga");
            if (ChkPlates.IsChecked == true)     cfg.CheckedTypes.Add("Chapa");
            if (ChkBolts.IsChecked == true)      cfg.CheckedTypes.Add("Parafuso");
            if (ChkAnchors.IsChecked == true)    cfg.CheckedTypes.Add("Chumbador");
            if (ChkGrating.IsChecked == true)    cfg.CheckedTypes.Add("Grelha");
            if (ChkConcrete.IsChecked == true)   cfg.CheckedTypes.Add("Concreto");
            if (ChkConcreteSlab.IsChecked == true) cfg.CheckedTypes.Add("Concreto - Laje");
            if (ChkConcreteWall.IsChecked == true) cfg.CheckedTypes.Add("Concreto - Parede");
            if (ChkConcreteFooting.IsChecked == true) cfg.CheckedTypes.Add("Concreto - Fundação");
            if (ChkTimber.IsChecked == true)     cfg.CheckedTypes.Add("Madeira");
            if (ChkSpecialPart.IsChecked == true) cfg.CheckedTypes.Add("Peça Especial");
            if (ChkOther.IsChecked == true)      cfg.CheckedTypes.Add("Outros");
            
            cfg.FilterNegativeComposite = ChkFilterNegComposite?.IsChecked == true;
            cfg.FilterNegativeGeneral   = ChkFilterNegGeneral?.IsChecked   == true;

            foreach (var kvp in _colChks)
            {
                if (kvp.Value.IsChecked == true)
                    cfg.CheckedColumns.Add(kvp.Key);
            }

            return cfg;
        }

        /// <summary>
        /// Unlike the save on close, an exception from Save propagates from here.
        /// </summary>
        private void BtnSaveConfig_Click(object sender, RoutedEventArgs e)
        {
            var cfg = BuildConfigSnapshot();
            cfg.Save();
            SetConfigStatus("Config salva", showCheck: true);
        }

        /// <summary>
        /// Restores catalog column defaults and checks five categories. The other seven category
        /// checkboxes and both negative filters keep their current state, and the close handler
        /// will persist whatever state remains.
        /// </summary>
        private void BtnResetConfig_Click(object sender, RoutedEventArgs e)
        {
            WizardConfig.Reset();
            SetConfigStatus("Config redefinida", showCheck: false);

            // Apply default visibility from catalog
            foreach (var meta in ColumnCatalog.All)
                if (_colChks.TryGetValue(meta.PropertyName, out var chk))
                    chk.IsChecked = meta.DefaultVisible;

            ChkBeams.IsChecked = ChkPlates.IsChecked = ChkBolts.IsChecked =
            ChkAnchors.IsChecked = ChkGrating.IsChecked = true;
        }

        // ── Exportar ──────────────────────────────────────────────────────────────

        private void BtnExportSelection_Click(object sender, RoutedEventArgs e)
        {
            // Takes columns from grid visibility, so a category tab's column filtering also limits
            // the exported columns.
            ExportColumns     = VisibleColumns();
            SelectionRequested = true;
            Close();
        }

        /// <summary>
        /// Catalog order, filtered by actual grid visibility (checkbox and tab combined).
        /// </summary>
        private List<string> VisibleColumns() =>
            ColumnCatalog.All
                .Where(m => _gridCols.TryGetValue(m.PropertyName, out var col)
                         && col.Visibility == Visibility.Visible)
                .Select(m => m.PropertyName)
                .ToList();

        // ── Keyboard ─────────────────────────────────────────────────────────────

        protected override void OnKeyDown(System.Windows.Input.KeyEventArgs e)
        {
            // Escape is marked handled and never reaches base.OnKeyDown.
            if (e.Key == System.Windows.Input.Key.Escape)
            {
                e.Handled = true;
                return;
            }
            base.OnKeyDown(e);
        }

        /// <summary>
        /// Saves the config first, then exports exactly the previewed rows (category or tab plus
        /// negative filter) with the visible columns. The window closes only when PromptAndExport
        /// returns true.
        /// </summary>
        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            BtnSaveConfig_Click(sender, e);

            // Falls back to an empty list if the items source is not the expected list type.
            var records = PreviewGrid.ItemsSource as List<ElementRecord>
                          ?? new List<ElementRecord>();

            // Disabled for the duration of the export call; the finally block re-enables it even
            // if the export throws.
            BtnExport.IsEnabled = false;

            try
            {
                if (ExportFlow.PromptAndExport(records, VisibleColumns(), this))
                    Close();
            }
            finally
            {
                BtnExport.IsEnabled = true;
            }
        }

        /// <summary>
        /// Handlers for the window-chrome buttons; maximize toggles between Maximized and Normal.
        /// </summary>
        private void OnChromeMinimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
        private void OnChromeMaximize(object sender, RoutedEventArgs e) => WindowState = WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;
        private void OnChromeClose(object sender, RoutedEventArgs e) => Close();

        // ── Utilities ─────────────────────────────────────────────────────────────

        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            // Pre-order depth-first search: each child is tested before its descendants, then its
            // later siblings. Returns null when nothing matches.
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T found) return found;
                var deeper = FindVisualChild<T>(child);
                if (deeper != null) return deeper;
            }
            return null;
        }

        /// <summary>
        /// For example, ("Vigas", 12) becomes "Vigas " in the inherited font plus "(12)" in the
        /// FontMono resource at size FsMonoData; FindResource throws if either resource is missing.
        /// </summary>
        private TextBlock MixedLabel(string name, int count)
        {
            var font = (FontFamily)FindResource("FontMono");
            double size = (double)FindResource("FsMonoData");
            var textBlock = new TextBlock();
            textBlock.Inlines.Add(new Run($"{name} "));
            textBlock.Inlines.Add(new Run($"({count})") { FontFamily = font, FontSize = size });
            return textBlock;
        }

        private void SetConfigStatus(string text, bool showCheck = false)
        {
            // Clears both the inlines and Text so no earlier status or check icon remains.
            ConfigStatusText.Inlines.Clear();
            ConfigStatusText.Text = ""; 

            // With showCheck, the text is followed by a check glyph in the FontIcon font and
            // Accent brush; otherwise plain text is set.
            if (showCheck)
            {
                var iconFont = (FontFamily)FindResource("FontIcon");
                ConfigStatusText.Inlines.Add(new Run(text + " "));
                ConfigStatusText.Inlines.Add(new Run(LucideIcons.Check)
                {
                    FontFamily = iconFont,
                    FontSize = 12,
                    Foreground = (SolidColorBrush)FindResource("Accent")
                });
            }
            else
            {
                ConfigStatusText.Text = text;
            }
        }
    }
}
