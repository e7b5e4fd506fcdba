/*
 * Hosts the IFC export dialog: it gathers export settings from its controls, builds the property
 * checklist (Q2) and alias editor (Q3) panels in code from the shared property catalog, and hands
 * everything to IfcExportService as an IfcExportOptions object. The in-memory _mapping is the
 * state both panels share. Q2 checkboxes write enabled flags into it and trigger a Q3 rebuild, and
 * Q3 text boxes write pset and property names back into it. Settings persist through
 * IfcExportPrefs. They are loaded once at construction, saved on every close and before export,
 * and can be stored as named presets. Georeferencing inputs only reach the export when the current
 * license allows them.
 */
using Autodesk.AutoCAD.EditorInput;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using RalviLia.Licensing;
using RalviLia.Models;
using RalviLia.Services;
using RalviLia.Services.Ifc;
using RalviLia.UI.Localization;

namespace RalviLia.UI
{
    public partial class IfcExportWindow : Window
    {
        /// <summary>
        /// Points at the window being constructed and is reset to null by the Closed handler, so
        /// other code can find the live dialog without holding its own reference.
        /// </summary>
        public static IfcExportWindow OpenInstance { get; private set; }

        private readonly Editor _editor;
        /// <summary>
        /// When false, the assembly radio button is disabled and GroupByAssembly is forced to false
        /// in both the saved prefs and the export options, whatever the radio state.
        /// </summary>
        private readonly bool _allowAssembly;

        /// <summary>
        /// Base point in drawing coordinates. All three stay 0 until BtnPickBase_Click gets an OK
        /// point result.
        /// </summary>
        private double _baseX, _baseY, _baseZ;

        // Mapping em memória — editado pelo novo layout de 3 colunas.
        private IfcPropertyMapping _mapping;
        /// <summary>
        /// Read once from the active document. It pre-fills the project, site and building boxes
        /// and is passed unchanged into the export options.
        /// </summary>
        private ProjectData _projectData;

        // Estado de check-boxes Q2/Q3 acoplados ao Catalog
        private readonly Dictionary<CheckBox, (string PsetId, string PropId)> _q2PropChecks = new Dictionary<CheckBox, (string, string)>();
        /// <summary>
        /// Maps the category keys (ChkBeams, ChkPlates, ...) to the checkboxes BuildQ2Panel
        /// creates. CatChecked and the prefs code look categories up by these keys, so the key
        /// strings must stay in step in all three places.
        /// </summary>
        private readonly Dictionary<string, CheckBox> _categoryChecks = new Dictionary<string, CheckBox>();

        // Flag para ignorar TextChanged enquanto o Q3 e reconstruido
        private bool _refreshingQ3 = false;

        /// <summary>
        /// The construction order matters. _mapping must exist before BuildQ2Panel, because
        /// Q2PropRow reads enabled flags from it. The warning handlers are attached before
        /// LoadPrefs, so checkbox changes made while prefs are applied also update the warnings.
        /// </summary>
        public IfcExportWindow(Editor editor = null, bool allowAssembly = true)
        {
            OpenInstance = this;
            this.Closed += (_, __) => OpenInstance = null;
            // Named controls from the XAML exist only after this call, so no control is touched
            // above it.
            InitializeComponent();
            _editor = editor;
            _allowAssembly = allowAssembly;

            // Starts from the default mapping. If saved prefs carry a mapping JSON, ApplyPrefs
            // replaces it later in this constructor.
            _mapping    = IfcPropertyMapping.Default();

            // Plano Padrão: Assembly/Parts desabilitados, Padrão forçado
            if (!allowAssembly)
            {
                RbExportAssembly.IsEnabled = false;
                RbExportAssembly.ToolTip   = "Disponível nos planos BIM e Industrial";
                RbExportPadrao.IsChecked   = true;
            }

            // Without the georef license, the overlay is shown over the georeference inputs. Its
            // click opens the upgrade prompt, and BtnExport_Click zeroes the georef values
            // regardless of what the boxes hold.
            if (!LicenseService.Current.CanUseGeoref)
                GeorefOverlay.Visibility = Visibility.Visible;

            // Each box is filled only when its value is non-empty, so the text set in XAML
            // survives for missing fields.
            _projectData = ProjectDataService.ReadFromActiveDocument();
            if (_projectData.HasAnyValue)
            {
                if (!string.IsNullOrEmpty(_projectData.Projeto))        TxtProject.Text  = _projectData.Projeto;
                if (!string.IsNullOrEmpty(_projectData.LocalConstrucao)) TxtSite.Text    = _projectData.LocalConstrucao;
                if (!string.IsNullOrEmpty(_projectData.Construcao))     TxtBuilding.Text = _projectData.Construcao;
            }

            // Builds both panels from the default mapping. LoadPrefs rebuilds them again once the
            // saved mapping is applied.
            BuildQ2Panel();
            BuildQ3Panel();

            // The two filters behave in opposite ways. The composite warning shows while its
            // filter is off, and the general warning shows while its filter is on.
            ChkFilterNegComposite.Checked   += (_, __) => WarnComposite.Visibility = Visibility.Collapsed;
            ChkFilterNegComposite.Unchecked += (_, __) => WarnComposite.Visibility = Visibility.Visible;
            ChkFilterNegGeneral.Checked     += (_, __) => WarnGeneral.Visibility   = Visibility.Visible;
            ChkFilterNegGeneral.Unchecked   += (_, __) => WarnGeneral.Visibility   = Visibility.Collapsed;

            // Index 0 is metres and index 1 is millimetres, as SnapshotPrefs, ApplyPrefs,
            // BtnExport_Click and UnitFactor all assume.
            CmbUnit.SelectedIndex = 0;

            // Auto-save ao fechar pela chrome X / alt+f4 / fechamento programatico
            // apos export. Garante que o estado atual (preset padrao ou nomeado)
            // sempre sobrevive sem o usuario precisar lembrar de clicar "Salvar".
            this.Closed += (_, __) => SavePrefs();

            // Runs after the auto-save handler is attached. It applies the last saved state, and
            // RefreshPresetList then resets the combo to the Default entry without loading
            // anything.
            LoadPrefs();
            RefreshPresetList();
        }

        // --- Geo overlay upgrade prompt -----------------------------------

        private void GeorefOverlay_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            var license = LicenseService.Current;
            // Opens a modal upgrade prompt owned by this window, passing the feature title, the
            // required tier, the current tier's display name and two checkout options with their
            // labels.
            var prompt = new RalviLia.Licensing.UpgradePromptWindow(
                "Georreferência (XYZ + Rotação)",
                "BIM",
                license.TierDisplayName,
                "https://checkout.example/bim-monthly",
                "BIM Mensal",
                "https://checkout.example/bim-annual",
                "BIM Anual")
            { Owner = this };
            prompt.ShowDialog();
        }

        // --- Custom chrome (minus / maximize / close) ---------------------

        private void OnChromeClose   (object s, RoutedEventArgs e) => this.Close();
        private void OnChromeMinimize(object s, RoutedEventArgs e) => this.WindowState = WindowState.Minimized;
        /// <summary>
        /// Toggles between maximized and normal. A minimized window counts as not maximized and
        /// goes to maximized.
        /// </summary>
        private void OnChromeMaximize(object s, RoutedEventArgs e) =>
            this.WindowState = this.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

        // --- Build forms --------------------------------------------------

        /// <summary>
        /// Q2: categorias de objetos e lista de propriedades RalviLiaData com checkboxes.
        /// Os grupos AWP e INFO ficam [Industrial] (visíveis, travados) quando o plano não os permite.
        /// </summary>
        private void BuildQ2Panel()
        {
            // All three collections are rebuilt together. Clearing the dictionaries means
            // checkboxes from an earlier build are no longer found by OnPropCheckChanged or
            // CatChecked.
            Q2Panel.Children.Clear();
            _q2PropChecks.Clear();
            _categoryChecks.Clear();

            Q2Panel.Children.Add(Q2SectionLbl("OBJETOS PARA EXPORTAÇÃO"));
            // catKeys and catLabels are matched by index, so both arrays must keep the same length
            // and order. Every category starts ticked.
            string[] catKeys = { "ChkBeams", "ChkPlates", "ChkBolts", "ChkAnchors", "ChkGratings", "ChkConcrete", "ChkTimber", "ChkSpecialParts", "ChkOther" };
            string[] catLabels = { "Vigas", "Chapas", "Parafusos", "Chumbadores", "Grelhas", "Concreto", "Madeira", "Peças Especiais", "Outros" };
            var checkPanel = new StackPanel { Margin = new System.Windows.Thickness(4,0,0,0) };
            for (int i = 0; i < catKeys.Length; i++)
            {
                var cb = new CheckBox { Content = catLabels[i], IsChecked = true };
                _categoryChecks[catKeys[i]] = cb;
                checkPanel.Children.Add(cb);
            }
            Q2Panel.Children.Add(checkPanel);
            Q2Panel.Children.Add(Q2Sep());

            Q2Panel.Children.Add(Q2SectionLbl("STEELXDATA — DADOS DO ELEMENTO"));
            var dataExpander = Q2NewExpander("RalviLiaData");
            var dataPanel = new StackPanel { Margin = new System.Windows.Thickness(10,0,0,0) };
            var allowAwp = LicenseService.Current.CanSeeAwpInProps;
            // Only catalog entries of the element-data pset appear here, one heading per Group
            // value in the order the groups first occur in the catalog.
            foreach (var g in IfcPropertyMapping.Catalog.Where(d => d.PsetId == "RalviLiaData").GroupBy(d => d.Group))
            {
                // AWP and INFO stay visible but locked below the Industrial tier. Every other
                // group in RalviLiaData is always editable.
                bool groupLocked = (g.Key == "AWP" || g.Key == "INFO") && !allowAwp;
                dataPanel.Children.Add(new TextBlock {
                    Text = g.Key + (groupLocked ? "  [Industrial]" : ""), FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold,
                    Foreground = Brush(groupLocked ? "TextMute" : "TextMute"),
                    Margin = new System.Windows.Thickness(0,8,0,2)
                });
                // The lockedOut flag is passed down so rows of a locked group are created unticked
                // and disabled.
                foreach (var def in g)
                    dataPanel.Children.Add(Q2PropRow("RalviLiaData", def.PropId, def.DefaultName, def.IsAuto, lockedOut: groupLocked));
            }
            dataExpander.Content = dataPanel;
            Q2Panel.Children.Add(dataExpander);

        }

        /// <summary>
        /// Builds an expander of property rows for any pset from a caller-supplied list of (PropId,
        /// Label, IsAuto) tuples, reusing Q2PropRow for each row.
        /// </summary>
        private UIElement Q2PsetExpander(string psetId, (string PropId, string Label, bool IsAuto)[] props)
        {
            var ex = Q2NewExpander(psetId);
            var panel = new StackPanel { Margin = new System.Windows.Thickness(10,0,0,0) };
            foreach (var (PropId, Label, IsAuto) in props)
                panel.Children.Add(Q2PropRow(psetId, PropId, Label, IsAuto));
            ex.Content = panel;
            return ex;
        }

        /// <summary>
        /// lockedOut: quando true, checkbox fica desmarcado e desabilitado, sem handler de mudança.
        /// Usado para props industriais em planos inferiores.
        /// </summary>
        private UIElement Q2PropRow(string psetId, string propId, string label, bool isAuto, bool lockedOut = false)
        {
            var row = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, Margin = new System.Windows.Thickness(0,2,0,2) };
            // A locked row is always unticked, even when the mapping has the property enabled.
            // Because it gets no change handler, that state is never written back into _mapping.
            var cb  = new CheckBox {
                IsChecked = !lockedOut && _mapping.IsEnabled(psetId, propId),
                IsEnabled = !lockedOut,
                Margin    = new System.Windows.Thickness(0,0,6,0),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // Tooltip no checkbox travado
            if (lockedOut) cb.ToolTip = "Disponível no plano Industrial";
            if (!lockedOut)
            {
                cb.Checked   += OnPropCheckChanged;
                cb.Unchecked += OnPropCheckChanged;
            }
            // Locked checkboxes are registered too. They never raise changes, since they are
            // disabled and have no handler.
            _q2PropChecks[cb] = (psetId, propId);
            row.Children.Add(cb);
            row.Children.Add(new TextBlock {
                Text = label, FontSize = 12,
                Foreground = lockedOut ? Brush("TextMute") : Brush("Text"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            });
            // The [auto] tag is shown only as a marker next to the label. It does not change
            // whether the property can be toggled.
            if (isAuto)
                row.Children.Add(new TextBlock {
                    Text = " [auto]", FontSize = 10, Foreground = Brush("TextMute"),
                    VerticalAlignment = System.Windows.VerticalAlignment.Center
                });
            return row;
        }

        private Expander Q2NewExpander(string header) => new Expander {
            Header = header, IsExpanded = true,
            Margin = new System.Windows.Thickness(0,2,0,2),
            Foreground = Brush("TextHi")
        };

        private TextBlock Q2SectionLbl(string text) => new TextBlock {
            Text = text, FontSize = 10, FontWeight = System.Windows.FontWeights.SemiBold,
            Foreground = Brush("TextMute"), Margin = new System.Windows.Thickness(0,8,0,4)
        };

        private Border Q2Sep() => new Border { Height = 1, Background = Brush("Rule"), Margin = new System.Windows.Thickness(0,6,0,6) };

        /// <summary>
        /// Only checkboxes registered in the current build are mapped back to a pset/property key.
        /// A null IsChecked counts as disabled.
        /// </summary>
        private void OnPropCheckChanged(object sender, RoutedEventArgs e)
        {
            if (sender is not CheckBox cb) return;
            if (!_q2PropChecks.TryGetValue(cb, out var key)) return;
            _mapping.Enabled[IfcPropertyMapping.Key(key.PsetId, key.PropId)] = cb.IsChecked == true;
            // The whole alias panel is rebuilt on every toggle. Aliases already typed survive
            // because they are stored in _mapping, not in the text boxes.
            BuildQ3Panel();
        }

        /// <summary>
        /// Q3: 3ª coluna agrupada por Pset com TextBoxes editáveis (Aliases).
        /// </summary>
        private void BuildQ3Panel()
        {
            // The flag stays raised for the whole rebuild and is lowered on both exit paths, so
            // any TextChanged raised while boxes are created is not written back into _mapping.
            _refreshingQ3 = true;
            Q3Panel.Children.Clear();

            Q3Panel.Children.Add(new TextBlock
            {
                Text = "PROPRIEDADES SELECIONADAS — edite os nomes para personalizar o IFC",
                FontSize = 10,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = Brush("TextMute"),
                Margin = new System.Windows.Thickness(0, 0, 0, 8),
                TextWrapping = TextWrapping.Wrap
            });

            // Groups the enabled catalog entries by pset in catalog order. For example, two
            // enabled properties in one pset and one in another give two header blocks.
            var selectedByPset = IfcPropertyMapping.Catalog
                .Where(d => _mapping.IsEnabled(d.PsetId, d.PropId))
                .GroupBy(d => d.PsetId)
                .ToList();

            // When no property is enabled, only a hint is shown and the method returns early. The
            // flag must be cleared here too, or later edits would be ignored.
            if (selectedByPset.Count == 0)
            {
                Q3Panel.Children.Add(new TextBlock
                {
                    Text = "Selecione propriedades no painel ao lado.",
                    Foreground = Brush("TextMute"),
                    FontSize = 11,
                    FontStyle = System.Windows.FontStyles.Italic,
                    TextWrapping = TextWrapping.Wrap
                });
                _refreshingQ3 = false;
                return;
            }

            foreach (var psetGroup in selectedByPset)
            {
                var psetId = psetGroup.Key;
                Q3Panel.Children.Add(Q3PsetHeader(psetId));

                // Subgrupos dentro deste Pset
                var groups = psetGroup.GroupBy(d => d.Group).ToList();
                // Subgroup headings appear only when a pset has entries from more than one Group.
                // A single-group pset lists its fields directly under the header.
                bool hasMultipleGroups = groups.Count > 1;
                foreach (var g in groups)
                {
                    if (hasMultipleGroups)
                    {
                        Q3Panel.Children.Add(new TextBlock
                        {
                            Text = "  " + g.Key,
                            FontSize = 10,
                            Foreground = Brush("TextMute"),
                            Margin = new System.Windows.Thickness(16, 4, 0, 2)
                        });
                    }
                    foreach (var def in g)
                        Q3Panel.Children.Add(Q3FieldRow(def));
                }

                Q3Panel.Children.Add(new Border
                {
                    Height = 1,
                    Background = Brush("RuleSoft"),
                    Margin = new System.Windows.Thickness(0, 8, 0, 8)
                });
            }

            _refreshingQ3 = false;
        }

        private UIElement Q3PsetHeader(string psetId)
        {
            var grid = new Grid { Margin = new System.Windows.Thickness(0, 4, 0, 4) };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var title = new TextBlock
            {
                Text = "Pset: ",
                FontSize = 11,
                FontWeight = System.Windows.FontWeights.SemiBold,
                Foreground = Brush("Accent"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                Margin = new System.Windows.Thickness(0, 0, 6, 0)
            };
            Grid.SetColumn(title, 0);
            // The pset id rides in Tag so OnPsetNameChanged knows which entry of PsetNames to
            // update. Text is assigned before the handler is attached.
            var boxTitle = new TextBox
            {
                Text = _mapping.GetPsetName(psetId),
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Padding = new System.Windows.Thickness(4, 2, 4, 2),
                Tag = psetId,
                Background = Brush("BgInput"),
                BorderBrush = Brush("Rule"),
                BorderThickness = new System.Windows.Thickness(1),
                Foreground = Brush("TextHi")
            };
            boxTitle.TextChanged += OnPsetNameChanged;
            Grid.SetColumn(boxTitle, 1);

            grid.Children.Add(title);
            grid.Children.Add(boxTitle);
            return grid;
        }

        private UIElement Q3FieldRow(IfcPropDef def)
        {
            var grid = new Grid { Margin = new System.Windows.Thickness(0, 1, 0, 1) };
            // The first column is a fixed 130 units wide, so long default names are cut with an
            // ellipsis, and the full width goes to the editable name.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            // Label clean, sem parenteses. Auto-flag mantido como tooltip
            var lbl = new TextBlock
            {
                Text = "    · " + def.DefaultName,
                FontSize = 11,
                Foreground = Brush("TextMute"),
                VerticalAlignment = System.Windows.VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = def.IsAuto ? "[automático]" : null
            };
            // Tag holds the combined key from IfcPropertyMapping.Key, the same key
            // OnPropNameChanged uses in PropNames and OnPropCheckChanged uses in Enabled.
            var boxName = new TextBox
            {
                Text            = _mapping.GetPropName(def.PsetId, def.PropId),
                FontSize        = 11,
                Padding         = new System.Windows.Thickness(4, 2, 4, 2),
                Tag             = IfcPropertyMapping.Key(def.PsetId, def.PropId),
                Background      = Brush("BgInput"),
                BorderBrush     = Brush("RuleSoft"),
                BorderThickness = new System.Windows.Thickness(1),
                Foreground      = Brush("Text")
            };
            boxName.TextChanged += OnPropNameChanged;

            Grid.SetColumn(lbl, 0);
            Grid.SetColumn(boxName, 1);
            grid.Children.Add(lbl);
            grid.Children.Add(boxName);
            return grid;
        }

        private void OnPsetNameChanged(object sender, TextChangedEventArgs e)
        {
            if (_refreshingQ3) return;
            if (sender is not TextBox tb) return;
            if (tb.Tag is not string psetId) return;
            // The name is trimmed before it is stored. A blank or whitespace-only entry removes
            // the custom pset name instead of storing an empty one.
            var coerced = tb.Text.Trim();
            if (!string.IsNullOrEmpty(coerced)) _mapping.PsetNames[psetId] = coerced;
            else _mapping.PsetNames.Remove(psetId);
        }

        private void OnPropNameChanged(object sender, TextChangedEventArgs e)
        {
            if (_refreshingQ3) return;
            if (sender is not TextBox tb) return;
            if (tb.Tag is not string key) return;
            // Works like OnPsetNameChanged, but per property: "  Peso  " is stored as "Peso", and
            // clearing the box deletes the alias key.
            var coerced = tb.Text.Trim();
            if (!string.IsNullOrEmpty(coerced)) _mapping.PropNames[key] = coerced;
            else _mapping.PropNames.Remove(key);
        }

        // --- Prefs --------------------------------------------------------

        private IfcExportPrefs SnapshotPrefs()
        {
            // Captures the dialog's current state for saving. Radio buttons are read as booleans,
            // so anything other than IFC4 saves as IFC2x3 and anything other than Model saves as
            // Selection. The mapping travels as JSON.
            var prefs = new IfcExportPrefs
            {
                Version                   = RbIfc4.IsChecked == true          ? IfcVersion.IFC4          : IfcVersion.IFC2x3,
                Scope                     = RbModel.IsChecked == true         ? IfcScope.Model           : IfcScope.Selection,
                GroupByAssembly           = _allowAssembly && RbExportAssembly.IsChecked == true,
                FilterNegativeComposite   = ChkFilterNegComposite.IsChecked == true,
                FilterNegativeGeneral     = ChkFilterNegGeneral.IsChecked == true,
                IncludeRealGeometry       = ChkRealGeometry.IsChecked == true,
                IncludeColors             = ChkColors.IsChecked == true,
                CoordinateUnit            = CmbUnit.SelectedIndex == 1 ? IfcCoordinateUnit.Millimeter : IfcCoordinateUnit.Meter,
                // Serializa o IfcPropertyMapping nas prefs
                PropertyMappingJson       = _mapping.ToJson()
            };
            // Every category key built in Q2 is saved with its ticked state, and a null state
            // saves as false.
            foreach (var kv in _categoryChecks)
                prefs.Categories[kv.Key] = kv.Value.IsChecked == true;
            return prefs;
        }

        private void ApplyPrefs(IfcExportPrefs prefs)
        {
            // A null prefs object leaves the dialog unchanged. That covers a missing load result
            // from LoadPrefs or CmbPreset_SelectionChanged.
            if (prefs == null) return;
            if (prefs.Version == IfcVersion.IFC2x3) RbIfc2x3.IsChecked = true;
            else                                     RbIfc4.IsChecked   = true;
            if (prefs.Scope == IfcScope.Selection)  RbSelection.IsChecked = true;
            else                                    RbModel.IsChecked     = true;
            // Plano Padrão: Assembly/Parts ignorado — sempre força Padrão
            if (_allowAssembly)
            {
                // The two radios are set explicitly, so the pair stays consistent. Without the
                // assembly permission, the Padrão choice forced in the constructor is kept.
                RbExportAssembly.IsChecked = prefs.GroupByAssembly;
                RbExportPadrao.IsChecked   = !prefs.GroupByAssembly;
            }
            ChkFilterNegComposite.IsChecked = prefs.FilterNegativeComposite;
            ChkFilterNegGeneral.IsChecked   = prefs.FilterNegativeGeneral;
            ChkRealGeometry.IsChecked       = prefs.IncludeRealGeometry;
            ChkColors.IsChecked             = prefs.IncludeColors;
            // Any unit other than millimetre maps back to index 0, metres.
            CmbUnit.SelectedIndex           = prefs.CoordinateUnit == IfcCoordinateUnit.Millimeter ? 1 : 0;
            // Restaura mapping (se persistido)
            if (!string.IsNullOrEmpty(prefs.PropertyMappingJson))
            {
                // If the JSON cannot be turned into a mapping, the current mapping is kept rather
                // than dropped.
                var loaded = IfcPropertyMapping.FromJson(prefs.PropertyMappingJson);
                if (loaded != null) _mapping = loaded;
            }
            // Both panels are rebuilt after the mapping may have been replaced, because their
            // checkboxes and text boxes take their initial values from _mapping.
            BuildQ2Panel();
            BuildQ3Panel();
            // The categories are applied after BuildQ2Panel, which recreates their checkboxes
            // ticked. Only keys that exist in _categoryChecks are applied. Unknown saved keys are
            // ignored, and categories missing from prefs stay ticked.
            foreach (var kv in prefs.Categories)
                if (_categoryChecks.TryGetValue(kv.Key, out var cb)) cb.IsChecked = kv.Value;
        }

        /// <summary>
        /// Called from the Closed handler and again just before the export's file dialog, so the
        /// current state is written even when the export is cancelled.
        /// </summary>
        private void SavePrefs() => SnapshotPrefs().Save();
        private void LoadPrefs()  => ApplyPrefs(IfcExportPrefs.Load());

        // --- Presets UI ---------------------------------------------------

        private void RefreshPresetList()
        {
            // Index 0 is always the localized Default entry, followed by the saved preset names.
            // The handlers treat index 0 as "nothing to load or delete".
            CmbPreset.Items.Clear();
            CmbPreset.Items.Add(LocalizationManager.Get("IfcExport_DefaultPreset"));
            foreach (var name in IfcExportPrefs.ListPresets())
                CmbPreset.Items.Add(name);
            // Resetting to Default selects index 0, which CmbPreset_SelectionChanged ignores, so
            // refreshing never reapplies a preset.
            CmbPreset.SelectedIndex = 0; // Default
        }

        private void CmbPreset_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (CmbPreset.SelectedIndex <= 0) return; // 0 = Default — nada a carregar
            if (CmbPreset.SelectedItem is not string name || string.IsNullOrEmpty(name)) return;
            // A preset that fails to load leaves the current settings in place.
            var loaded = IfcExportPrefs.LoadPreset(name);
            if (loaded != null) ApplyPrefs(loaded);
        }

        private void BtnSavePreset_Click(object sender, RoutedEventArgs e)
        {
            var input = PromptForName(LocalizationManager.Get("IfcExport_SavePreset"), LocalizationManager.Get("IfcExport_PresetNamePrompt"));
            // A cancelled dialog returns null, and an empty or whitespace name is also rejected.
            // Only the trimmed name is saved.
            if (string.IsNullOrWhiteSpace(input)) return;
            var prefs = SnapshotPrefs();
            prefs.SaveAsPreset(input.Trim());
            RefreshPresetList();
            // After the refresh, the combo is back at Default. This finds the entry equal to the
            // trimmed saved name and selects it.
            for (int i = 0; i < CmbPreset.Items.Count; i++)
                if (CmbPreset.Items[i] is string s && s == input.Trim())
                { CmbPreset.SelectedIndex = i; break; }
        }

        private void BtnDeletePreset_Click(object sender, RoutedEventArgs e)
        {
            if (CmbPreset.SelectedItem is not string name || string.IsNullOrEmpty(name)) return;
            // Index 0 is the Default entry, so it can never be passed to DeletePreset.
            if (CmbPreset.SelectedIndex <= 0) return; // não apaga Default
            // The localized text is a format string that receives the preset name. Only an
            // explicit Yes continues.
            if (MessageBox.Show(string.Format(LocalizationManager.Get("IfcExport_ConfirmDelete"), name), "RalviLia",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            IfcExportPrefs.DeletePreset(name);
            RefreshPresetList();
        }

        // --- Picker / botoes ---------------------------------------------

        private void BtnPickBase_Click(object sender, RoutedEventArgs e)
        {
            // Without an editor, for example when the window is opened with the default null
            // argument, the button does nothing.
            if (_editor == null) return;
            // The window is hidden so the drawing is reachable for the point pick, and it is shown
            // again after the try block, whatever the outcome.
            this.Hide();
            try
            {
                var res = _editor.GetPoint("\n" + LocalizationManager.Get("Cmd_IfcPickBasePoint"));
                if (res.Status == Autodesk.AutoCAD.EditorInput.PromptStatus.OK)
                {
                    // Only an OK result updates the base point. A cancel keeps the previous
                    // values, and the label shows three decimals, for example "X: 1250.000  Y:
                    // 0.000  Z: 0.000".
                    _baseX = res.Value.X; _baseY = res.Value.Y; _baseZ = res.Value.Z;
                    TxtBaseCoords.Text = $"X: {_baseX:F3}  Y: {_baseY:F3}  Z: {_baseZ:F3}";
                }
            }
            catch { }
            this.Show();
        }

        private void BtnRoleMapping_Click(object sender, RoutedEventArgs e)
        {
            // Opened modally with this window as owner. Nothing from it is read back here.
            var win = new IfcRoleMappingWindow { Owner = this };
            win.ShowDialog();
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

        private void BtnExport_Click(object sender, RoutedEventArgs e)
        {
            // Builds the export request from the controls. Base point, destination and rotation
            // are forced to 0 without the georef license. Destination values are scaled by
            // UnitFactor, while the rotation is passed in degrees as typed.
            var options = new IfcExportOptions
            {
                Version                 = RbIfc4.IsChecked == true ? IfcVersion.IFC4 : IfcVersion.IFC2x3,
                Scope                   = RbModel.IsChecked == true ? IfcScope.Model : IfcScope.Selection,
                ProjectName             = TxtProject.Text.Trim(),
                SiteName                = TxtSite.Text.Trim(),
                BuildingName            = TxtBuilding.Text.Trim(),
                IncludeRealGeometry     = ChkRealGeometry.IsChecked == true,
                IncludeColors           = ChkColors.IsChecked == true,
                GroupByAssembly          = _allowAssembly && RbExportAssembly.IsChecked == true,
                FilterNegativeComposite = ChkFilterNegComposite.IsChecked == true,
                FilterNegativeGeneral   = ChkFilterNegGeneral.IsChecked == true,
                IncludePsetRalviLia       = true,
                IncludePsetAwp          = true,
                IncludePsetMaterial     = true,
                ExportBeams             = CatChecked("ChkBeams"),
                ExportPlates            = CatChecked("ChkPlates"),
                ExportBolts             = CatChecked("ChkBolts"),
                ExportAnchors           = CatChecked("ChkAnchors"),
                ExportGratings          = CatChecked("ChkGratings"),
                ExportConcrete          = CatChecked("ChkConcrete"),
                ExportTimber            = CatChecked("ChkTimber"),
                ExportSpecialParts      = CatChecked("ChkSpecialParts"),
                ExportOther             = CatChecked("ChkOther"),
                BasePointX              = LicenseService.Current.CanUseGeoref ? _baseX : 0,
                BasePointY              = LicenseService.Current.CanUseGeoref ? _baseY : 0,
                BasePointZ              = LicenseService.Current.CanUseGeoref ? _baseZ : 0,
                CoordinateUnit          = CmbUnit.SelectedIndex == 1 ? IfcCoordinateUnit.Millimeter : IfcCoordinateUnit.Meter,
                DestX                   = LicenseService.Current.CanUseGeoref ? ParseD(TxtDestX.Text) * UnitFactor() : 0,
                DestY                   = LicenseService.Current.CanUseGeoref ? ParseD(TxtDestY.Text) * UnitFactor() : 0,
                DestZ                   = LicenseService.Current.CanUseGeoref ? ParseD(TxtDestZ.Text) * UnitFactor() : 0,
                RotationZDeg            = LicenseService.Current.CanUseGeoref ? ParseD(TxtRotZ.Text) : 0,
                PropertyMapping         = _mapping,
                ProjectData             = _projectData
            };
            // Saved before the file dialog, so the settings persist even if the user cancels the
            // save.
            SavePrefs();

            // The suggested file name is the trimmed project name plus ".ifc". An empty project
            // box suggests just ".ifc".
            var sfd = new SaveFileDialog
            {
                Title      = "Salvar arquivo IFC",
                Filter     = "IFC Files (*.ifc)|*.ifc",
                DefaultExt = "ifc",
                FileName   = options.ProjectName + ".ifc"
            };
            // A cancelled save dialog returns before the try block, so the window stays open.
            // Every path past this point ends in Close.
            if (sfd.ShowDialog() != true) return;

            try
            {
                // The button is disabled and relabelled while the export runs.
                BtnExport.IsEnabled = false;
                BtnExport.Content   = "Exportando...";

                string result;
                // Model scope exports directly. Any other scope goes through ExportSelection with
                // this window hidden first.
                if (options.Scope == IfcScope.Model)
                    result = IfcExportService.ExportModel(sfd.FileName, options);
                else
                {
                    this.Hide();
                    result = IfcExportService.ExportSelection(sfd.FileName, options);
                }

                // The localized message receives the service's result string. Literal backslash-n
                // pairs in the text are turned into real line breaks.
                MessageBox.Show(string.Format(LocalizationManager.Get("Ifc_ExportSuccess"), result).Replace("\\n", "\n"),
                    "RalviLia — IFC Export", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // Any exception from the export is reported with its message, using the same
                // line-break handling. The finally block then closes the window, which also
                // triggers the auto-save.
                MessageBox.Show(string.Format(LocalizationManager.Get("Ifc_ExportError"), ex.Message).Replace("\\n", "\n"),
                    "RalviLia", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally { this.Close(); }
        }

        /// <summary>
        /// Returns false for an unknown key or an unticked or indeterminate box.
        /// </summary>
        private bool CatChecked(string name)
            => _categoryChecks.TryGetValue(name, out var cb) && cb.IsChecked == true;

        /// <summary>
        /// Accepts either a comma or a dot as the decimal separator by turning commas into dots
        /// before invariant parsing. "12,5" gives 12.5, while "1.234,5" becomes "1.234.5", fails
        /// and gives 0, as does null or any unparsable text.
        /// </summary>
        private static double ParseD(string s) =>
            double.TryParse(
                (s ?? "0").Replace(',', '.'),
                System.Globalization.NumberStyles.Any,
                System.Globalization.CultureInfo.InvariantCulture,
                out var v) ? v : 0;

        /// <summary>
        /// With metres (index 0), a destination typed as 12.5 is multiplied by 1000 and becomes
        /// 12500. With millimetres (index 1), it stays 12.5.
        /// </summary>
        private double UnitFactor() => CmbUnit.SelectedIndex == 1 ? 1.0 : 1000.0;

        // --- Super simple input dialog (styled dark) -----------------------

        /// <summary>
        /// Prompt rapido de nome em janela dark custom. Retorna null se cancelar.
        /// </summary>
        private static string PromptForName(string title, string prompt)
        {
            // The dialog builds its own fixed colours instead of looking up window resources, so
            // it does not depend on this window's theme dictionary.
            var darkBg     = new SolidColorBrush(Color.FromRgb(37, 37, 38));
            var fieldBg    = new SolidColorBrush(Color.FromRgb(45, 45, 48));
            var textBrush  = new SolidColorBrush(Colors.White);
            var muteBrush  = new SolidColorBrush(Color.FromRgb(136, 136, 136));
            var ruleBrush  = new SolidColorBrush(Color.FromRgb(63, 63, 70));
            var accentBrush = new SolidColorBrush(Color.FromRgb(0, 122, 204));

            var dialog = new Window
            {
                Title            = title,
                Width            = 360,
                Height           = 150,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode       = ResizeMode.NoResize,
                WindowStyle      = WindowStyle.ToolWindow,
                Background       = darkBg
            };

            var grid = new Grid { Margin = new System.Windows.Thickness(12) };
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            var msg = new TextBlock
            {
                Text       = prompt,
                Margin     = new System.Windows.Thickness(0,0,0,8),
                Foreground = muteBrush,
                FontSize   = 12
            };
            Grid.SetRow(msg, 0);

            var tb = new TextBox
            {
                Margin          = new System.Windows.Thickness(0,0,0,8),
                Background      = fieldBg,
                Foreground      = textBrush,
                BorderBrush     = ruleBrush,
                BorderThickness = new System.Windows.Thickness(1),
                Padding         = new System.Windows.Thickness(6,4,6,4),
                CaretBrush      = textBrush,
                SelectionBrush  = accentBrush,
                FontSize        = 12
            };
            Grid.SetRow(tb, 1);

            var btnOk = new Button
            {
                Content         = "OK",
                Width           = 70,
                Margin          = new System.Windows.Thickness(0,0,6,0),
                Background      = accentBrush,
                Foreground      = textBrush,
                BorderThickness = new System.Windows.Thickness(0),
                Padding         = new System.Windows.Thickness(6,4,6,4),
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            var btnCancel = new Button
            {
                Content         = "Cancelar",
                Width           = 70,
                Background      = ruleBrush,
                Foreground      = textBrush,
                BorderThickness = new System.Windows.Thickness(0),
                Padding         = new System.Windows.Thickness(6,4,6,4),
                Cursor          = System.Windows.Input.Cursors.Hand
            };
            var stack = new StackPanel
            {
                Orientation         = System.Windows.Controls.Orientation.Horizontal,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            stack.Children.Add(btnOk);
            stack.Children.Add(btnCancel);
            Grid.SetRow(stack, 2);

            grid.Children.Add(msg);
            grid.Children.Add(tb);
            grid.Children.Add(stack);
            dialog.Content = grid;

            // Stays null unless OK or Enter sets it. Closing the dialog through its title bar
            // therefore returns null, the same as Cancel.
            string result = null;
            // OK and Enter both return the trimmed text, which can be an empty string. Callers
            // must still check for blank names.
            btnOk.Click     += (_, __) => { result = tb.Text?.Trim(); dialog.Close(); };
            btnCancel.Click += (_, __) => { result = null;            dialog.Close(); };
            tb.KeyDown      += (_, ke) =>
            {
                if (ke.Key == System.Windows.Input.Key.Enter) { result = tb.Text?.Trim(); dialog.Close(); }
            };
            // Blocks until the dialog is closed by one of the handlers or by the user, then
            // returns whatever result was set.
            dialog.ShowDialog();
            return result;
        }

        /// <summary>
        /// Looks the key up through this window's resources and casts it to SolidColorBrush. A
        /// missing key makes FindResource throw, and a resource of another brush type fails the
        /// cast.
        /// </summary>
        private SolidColorBrush Brush(string key) => (SolidColorBrush)FindResource(key);
    }
}
