/*
 * Collects the options for generating bill-of-material tables in a WPF dialog: insertion scope,
 * one template per category or a drawing-list kind, which drawing sheets to include, and table
 * colors and layer. The constructor fills the combos from BomAggregator templates and the loaded
 * TableStylePreset, then restores the last saved BomListConfig on top of those defaults. Style
 * combo changes are copied into Style through SyncStyleFromUI, while category, tab and list
 * changes redraw a text preview built from the sample records. Sheet checkbox state lives in
 * _sheetChecked, indexed like _drawings. The caller reads Confirmed and the public accessors after
 * the window closes.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using RalviLia.Services;
using RalviLia.UI.Localization;

namespace RalviLia.UI;

/// <summary>
/// Diálogo único de configuração das séries de listas (padrão _CONJUNTOS: 1 janela).
/// </summary>
public partial class BomListWindow : Window
{
  /// <summary>
  /// Set to true only by the insert button after validation passes; closing any other way leaves it
  /// false, so the caller must check it before using the other choices.
  /// </summary>
  public bool Confirmed { get; private set; }

  public bool UseSelection =>
    RbSelection.IsChecked == true;
  public bool UseDrawingScope =>
    RbDrawing.IsChecked == true;
  /// <summary>
  /// Sheet insertion has no separate control: it follows the drawing scope radio exactly.
  /// </summary>
  public bool InsertIntoSheets => UseDrawingScope;

  /// <summary>
  /// The null-conditional reads give false if the checkbox is absent or unchecked.
  /// </summary>
  public bool FilterNegComposite =>
    ChkFilterNegComposite?.IsChecked == true;

  public bool FilterNegGeneral =>
    ChkFilterNegGeneral?.IsChecked == true;

  /// <summary>
  /// Sheets offered for selection; an empty list (also used when null is passed) makes the sheet
  /// panel show only its "no drawings" text.
  /// </summary>
  private readonly List<DrawingDbEntry> _drawings;
  /// <summary>
  /// Parallel to _drawings by index and kept independent of the visible rows, so a sheet hidden by
  /// the filter keeps its checked state.
  /// </summary>
  private readonly bool[] _sheetChecked;
  /// <summary>
  /// Records used only to build previews and to count negative marks; they are never changed here.
  /// </summary>
  private readonly List<ElementRecord> _sample;
  // true while the constructor fills the style controls: their change events must not copy
  // half-filled controls back into Style
  private bool _initializing = true;

  // foco no combo que o usuário está editando (prévia mostra só ele);
  // padrão: Geral
  private BomAggregator.BomCategory _focused = BomAggregator.BomCategory.Geral;

  /// <summary>
  /// Builds the UI in a fixed order: templates and style combos first, then the saved config,
  /// because the config restores combo indices that only exist once the items are added.
  /// </summary>
  public BomListWindow(int modelCount,
                       List<DrawingDbEntry> drawings,
                       List<ElementRecord> sample,
                       int removedNegatives = 0)
  {
    InitializeComponent();

    _drawings = drawings ?? new();
    // Every sheet starts checked; the saved config does not restore individual sheet checks.
    _sheetChecked = new bool[_drawings.Count];
    for (int i = 0; i < _sheetChecked.Length; i++) _sheetChecked[i] = true;

    _sample = sample ?? new();

    SubtitleText.Text = $"{modelCount} elemento(s)";
    // Shows the count passed by the caller until a negative-filter checkbox changes, which
    // recounts from the sample.
    UpdateNegCountText(removedNegatives);

    // ===== templates por categoria (padrão do CONJUNTOS: primeira opção =
    // principal; Geral default = atalho) =====
    InitCategoryCombo(CmbGeral,      BomAggregator.BomCategory.Geral,       0);
    // Default index 0 is the first template for each category; ApplyConfig may replace it right
    // after.
    InitCategoryCombo(CmbChapas,     BomAggregator.BomCategory.Chapas,      0);
    InitCategoryCombo(CmbParafusos,  BomAggregator.BomCategory.Parafusos,   0);
    InitCategoryCombo(CmbChumbadores,BomAggregator.BomCategory.Chumbadores, 0);
    InitCategoryCombo(CmbPerfis,     BomAggregator.BomCategory.Perfis,      0);

    // ===== preset (cores da tabela gerada) =====
    InitBgColorCombo(CmbTitleBg,  Style.TitleBg,  Style.TitleBgEnabled);
    InitColorCombo  (CmbTitleFg,  Style.TitleFg);
    InitBgColorCombo(CmbHeaderBg, Style.HeaderBg, Style.HeaderBgEnabled);
    InitColorCombo  (CmbHeaderFg, Style.HeaderFg);
    InitBgColorCombo(CmbTotalBg,  Style.TotalBg,  Style.TotalBgEnabled);
    InitColorCombo  (CmbTotalFg,  Style.TotalFg);
    InitColorCombo  (CmbBorder,   Style.BorderColor);
    InitColorCombo  (CmbDataFg,   Style.DataFg);
    ChkHorizontalOnly.IsChecked = Style.HorizontalLinesOnly;
    TxtLayer.Text = Style.LayerName;
    // From here on, style combo events are allowed to write into Style.
    _initializing = false;

    // Only checks whether the preset file exists; the preset itself was already loaded by the
    // Style initializer.
    PresetSourceText.Text = File.Exists(TableStylePreset.PresetPath)
      ? "Preset carregado do arquivo salvo."
      : "Usando preset padrão (nenhum salvo ainda).";

    // restaura as escolhas da última execução (persistência)
    ApplyConfig(BomListConfig.Load());
    // ao fechar a janela por QUALQUER caminho (X da titlebar, Esc, botão),
    // grava preset + config: o back precisa reutilizar as opções da última vez
    Closed += (_, __) =>
    {
      // Errors while saving are swallowed so that closing the window never fails. Insertion also
      // passes through here, so on that path the preset and config are written a second time.
      try
      {
        SyncStyleFromUI();
        Style.Save();
        SnapshotConfig().Save();
      }
      catch { }
    };

    // Footer and preview are computed once after all restoration, so they reflect the saved
    // choices.
    UpdateFooterStatus();
    RenderPreview();
  }

  // ====================================================== restauração/snapshot

  private void ApplyConfig(BomListConfig c)
  {
    // Each restore step is bounds-checked, and any exception abandons the rest silently, leaving
    // defaults in the controls not yet reached.
    if (c == null) return;
    try
    {
      // escopo da inserção
      switch (c.Scope)
      {
        case "Selection": RbSelection.IsChecked = true; break;
        case "Drawing":   RbDrawing.IsChecked = true;   break;
        // Any unknown or null scope string falls back to the model scope, the third radio option.
        default:          RbModel.IsChecked = true;      break;
      }

      // Sel ignores indices out of range, so a saved index larger than the current template list
      // leaves the default selection in place.
      Sel(CmbGeral,       c.CmbGeral);
      Sel(CmbChapas,      c.CmbChapas);
      Sel(CmbParafusos,   c.CmbParafusos);
      Sel(CmbChumbadores, c.CmbChumbadores);
      Sel(CmbPerfis,      c.CmbPerfis);
      Sel(CmbDrawListDesc,c.DrawListDescIndex);

      // A stale or negative tab index is ignored rather than thrown.
      if (CategoriesTab != null && c.TabIndex >= 0 && c.TabIndex < CategoriesTab.Items.Count)
        CategoriesTab.SelectedIndex = c.TabIndex;

      // CheckBoxes de folha permanecem como estão (a lista ainda não foi construída).
      if (c.DrawList == "Conjuntos") RbDrawConjuntos.IsChecked = true;
      else RbDrawPecas.IsChecked = true;

      // Setting the filter text can raise SheetFilter_Changed, which rebuilds the sheet list from
      // _sheetChecked.
      if (SheetFilterBox != null)
        SheetFilterBox.Text = c.SheetFilter ?? "";
    }
    catch { }
  }

  /// <summary>
  /// Writes the same scope and list strings that ApplyConfig reads, so a save and load round-trips
  /// the choices.
  /// </summary>
  private BomListConfig SnapshotConfig()
  {
    var c = new BomListConfig();
    c.Scope = RbSelection.IsChecked == true ? "Selection"
            : RbDrawing.IsChecked == true   ? "Drawing"
            :                                 "Model";
    // With no tab control, tab 0 is stored.
    c.TabIndex = CategoriesTab?.SelectedIndex ?? 0;

    c.CmbGeral       = Idx(CmbGeral);
    c.CmbChapas      = Idx(CmbChapas);
    c.CmbParafusos   = Idx(CmbParafusos);
    c.CmbChumbadores = Idx(CmbChumbadores);
    c.CmbPerfis      = Idx(CmbPerfis);

    c.DrawList          = RbDrawConjuntos?.IsChecked == true ? "Conjuntos" : "Pecas";
    c.DrawListDescIndex = Idx(CmbDrawListDesc);
    c.SheetFilter       = SheetFilterBox?.Text ?? "";
    return c;
  }

  // ====================================================== setup helpers

  private static void InitCategoryCombo(ComboBox cb,
    BomAggregator.BomCategory cat, int defaultIndex)
  {
    // Items come from TemplatesFor in the same order TplFromCombo later indexes, so a combo's
    // SelectedIndex is a direct index into that array.
    cb.Items.Clear();
    foreach (var (_, label) in BomAggregator.TemplatesFor(cat))
      cb.Items.Add(label);
    cb.SelectedIndex = defaultIndex;
  }

  private static void InitColorCombo(ComboBox cb, (byte r, byte g, byte b) current)
  {
    cb.Items.Clear();
    // If the current color matches no palette entry the first palette color is selected; with
    // duplicate entries the last match wins.
    int sel = 0;
    for (int i = 0; i < TableStylePreset.Palette.Length; i++)
    {
      var (name, r, g, b) = TableStylePreset.Palette[i];
      cb.Items.Add(new ColorChoice { Name = name, R = r, G = g, B = b });
      if (r == current.r && g == current.g && b == current.b) sel = i;
    }
    cb.SelectedIndex = sel;
  }

  /// <summary>Para fundo, primeira opção é "Sem fundo" (transparente).</summary>
  private static void InitBgColorCombo(ComboBox cb, (byte r, byte g, byte b) current, bool enabled)
  {
    cb.Items.Clear();
    // índice 0 = transparente
    cb.Items.Add(new ColorChoice { Name = "Sem fundo", IsTransparent = true });
    // A disabled background selects "Sem fundo" at index 0. An enabled one whose color is not in
    // the palette falls back to index 1. Example: a match at palette[2] yields index 3.
    int sel = enabled ? 1 : 0; // se habilitado, primeiro item da paleta
    for (int i = 0; i < TableStylePreset.Palette.Length; i++)
    {
      var (name, r, g, b) = TableStylePreset.Palette[i];
      cb.Items.Add(new ColorChoice { Name = name, R = r, G = g, B = b });
      if (enabled && r == current.r && g == current.g && b == current.b)
        sel = i + 1; // +1 porque o índice 0 é "Sem fundo"
    }
    cb.SelectedIndex = sel;
  }

  private static (byte r, byte g, byte b) ColorFromCombo(ComboBox cb)
  {
    // No selection gives black (0, 0, 0).
    if (cb.SelectedItem is ColorChoice cc)
      return (cc.R, cc.G, cc.B);
    return (0, 0, 0);
  }

  /// <summary>
  /// Devolve (habilitado, cor) para campos de fundo que têm opção transparente.
  /// </summary>
  private static (bool enabled, (byte r, byte g, byte b) color) BgFromCombo(
    ComboBox cb, (byte r, byte g, byte b) lastColor)
  {
    if (cb.SelectedItem is ColorChoice cc)
    {
      // Returning the previous color for a transparent choice lets Style keep its last real color
      // alongside the disabled flag.
      if (cc.IsTransparent) return (false, lastColor);
      return (true, (cc.R, cc.G, cc.B));
    }
    return (false, lastColor);
  }

  /// <summary>
  /// Rebuilds every row from scratch. Each row and checkbox carries the sheet's index in _drawings
  /// as its Tag, so after filtering, a click still updates the right slot of _sheetChecked.
  /// </summary>
  private void RebuildSheetList()
  {
    SheetListPanel.Children.Clear();
    if (_drawings.Count == 0) return;

    // Blank filter shows all sheets; otherwise a sheet shows if its number, type or base name
    // contains the text, ignoring case.
    string filter = (SheetFilterBox.Text ?? "").Trim();
    int shown = 0, checkedCount = 0;

    for (int i = 0; i < _drawings.Count; i++)
    {
      var d = _drawings[i];
      if (filter.Length > 0 &&
          d.Number.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 &&
          d.Type.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0 &&
          d.BaseName.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0)
        continue;

      shown++;
      if (_sheetChecked[i]) checkedCount++;

      // Rows alternate by visible position, not by sheet index: the first shown row is
      // transparent, the second gets BgRowAlt, and so on.
      Brush rowBg = (shown % 2 == 0)
        ? FindResource("BgRowAlt") as Brush
        : Brushes.Transparent;

      var row = new Grid
      {
        Height = 22,
        Background = rowBg,
        Tag = i
      };
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(24) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(44) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(36) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });

      var ico = new TextBlock {
        Text = LucideIcons.FileText,
        FontFamily = (FontFamily)FindResource("FontIcon"),
        FontSize = 14, Foreground = (Brush)FindResource("TextMute"),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center
      };
      Grid.SetColumn(ico, 0);
      row.Children.Add(ico);

      var number = new TextBlock {
        Text = d.Number,
        FontFamily = (FontFamily)FindResource("FontMono"),
        FontSize = 11, FontWeight = FontWeights.Medium,
        Foreground = (Brush)FindResource("Accent"),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(2, 0, 0, 0)
      };
      Grid.SetColumn(number, 1);
      row.Children.Add(number);

      var badge = new Border {
        Background = (Brush)FindResource("BgPanel"),
        CornerRadius = (CornerRadius)FindResource("R"),
        Padding = new Thickness(5, 1, 5, 1),
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new TextBlock {
          Text = d.Type,
          FontFamily = (FontFamily)FindResource("FontMono"),
          FontSize = 10.5,
          Foreground = (Brush)FindResource("TextHi"),
          VerticalAlignment = VerticalAlignment.Center
        }
      };
      Grid.SetColumn(badge, 2);
      row.Children.Add(badge);

      var name = new TextBlock {
        Text = d.BaseName,
        FontFamily = (FontFamily)FindResource("FontMono"),
        FontSize = 11.5,
        Foreground = (Brush)FindResource("TextHi"),
        VerticalAlignment = VerticalAlignment.Center,
        Margin = new Thickness(4, 0, 0, 0)
      };
      Grid.SetColumn(name, 3);
      row.Children.Add(name);

      // IsChecked is set before the handlers are attached, so building a row does not raise a
      // change event.
      var chk = new CheckBox
      {
        IsChecked = _sheetChecked[i],
        Tag = i,
        VerticalAlignment = VerticalAlignment.Center,
        HorizontalAlignment = HorizontalAlignment.Center
      };
      chk.Checked   += SheetCheckBox_Changed;
      chk.Unchecked += SheetCheckBox_Changed;
      Grid.SetColumn(chk, 4);
      row.Children.Add(chk);

      row.MouseEnter += (_, __) => row.Background = (Brush)FindResource("BgRowHov");
      row.MouseLeave += (_, __) =>
      {
        // Restores the striping from the row's position in the panel; position 0 is transparent,
        // matching shown = 1 above.
        int idx = SheetListPanel.Children.IndexOf(row);
        row.Background = (idx % 2 == 0) ? Brushes.Transparent
                       : (Brush)FindResource("BgRowAlt");
      };

      SheetListPanel.Children.Add(row);
    }

    // Example: filter hits 4 of 30 sheets gives "4 / 30", while the selected count below still
    // counts all 30 slots.
    SheetCountText.Text = $"{shown} / {_drawings.Count}";
    UpdateSheetSelectedText();
  }

  private void UpdateSheetSelectedText()
  {
    // Counts every checked sheet, including those hidden by the filter.
    int checkedCount = _sheetChecked.Count(c => c);
    SheetSelectedText.Text = $"{checkedCount} folha(s) selecionada(s)";
  }

  private void SheetCheckBox_Changed(object sender, RoutedEventArgs e)
  {
    // The Tag check discards events from controls that do not carry a valid sheet index.
    if (sender is CheckBox cb && cb.Tag is int idx &&
        idx >= 0 && idx < _sheetChecked.Length)
    {
      _sheetChecked[idx] = cb.IsChecked == true;
      UpdateSheetSelectedText();
      UpdateFooterStatus();
    }
  }

  private void SheetFilter_Changed(object sender, TextChangedEventArgs e)
  {
    RebuildSheetList();
  }

  /// <summary>
  /// Checkboxes are not bound to the array, so after changing it the rows must be rebuilt to show
  /// the new state.
  /// </summary>
  private void SheetCheckAll_Click(object sender, RoutedEventArgs e)
  {
    for (int i = 0; i < _sheetChecked.Length; i++) _sheetChecked[i] = true;
    RebuildSheetList();
    UpdateFooterStatus();
  }

  private void SheetClearAll_Click(object sender, RoutedEventArgs e)
  {
    for (int i = 0; i < _sheetChecked.Length; i++) _sheetChecked[i] = false;
    RebuildSheetList();
    UpdateFooterStatus();
  }

  // ====================================================== prévia + insert

  public Dictionary<BomAggregator.BomCategory, BomAggregator.BomCategoryTemplate>
    CategoryChoices() => new()
    {
      [BomAggregator.BomCategory.Geral]       = TplFromCombo(CmbGeral,      BomAggregator.BomCategory.Geral),
      [BomAggregator.BomCategory.Chapas]      = TplFromCombo(CmbChapas,     BomAggregator.BomCategory.Chapas),
      [BomAggregator.BomCategory.Parafusos]   = TplFromCombo(CmbParafusos,  BomAggregator.BomCategory.Parafusos),
      [BomAggregator.BomCategory.Chumbadores] = TplFromCombo(CmbChumbadores,BomAggregator.BomCategory.Chumbadores),
      [BomAggregator.BomCategory.Perfis]      = TplFromCombo(CmbPerfis,     BomAggregator.BomCategory.Perfis),
    };

  /// <summary>
  /// An unselected combo (-1) or an index past the template list means the category is not
  /// inserted.
  /// </summary>
  private static BomAggregator.BomCategoryTemplate TplFromCombo(
    ComboBox cb, BomAggregator.BomCategory cat)
  {
    int i = cb.SelectedIndex;
    var defs = BomAggregator.TemplatesFor(cat);
    if (i >= 0 && i < defs.Length) return defs[i].Tpl;
    return BomAggregator.BomCategoryTemplate.NaoInserir;
  }

  /// <summary>
  /// Returns the checked sheets in their original order, whether or not the filter currently shows
  /// them.
  /// </summary>
  public List<DrawingDbEntry> SelectedDrawings()
  {
    var sel = new List<DrawingDbEntry>();
    for (int i = 0; i < _drawings.Count; i++)
      if (_sheetChecked[i]) sel.Add(_drawings[i]);
    return sel;
  }

  /// <summary>
  /// Shows how many categories will be inserted, plus the checked sheet count when the drawing
  /// scope is on. Example: Geral and Chapas chosen, the rest set to not insert, gives "2
  /// categorias".
  /// </summary>
  private void UpdateFooterStatus()
  {
    // May run before the footer text exists.
    if (FooterStatusText == null) return;

    int templateCount = 0;
    if (!IsDrawingsTab)
    {
      try
      {
        var choices = CategoryChoices();
        templateCount = choices.Values.Count(
          t => t != BomAggregator.BomCategoryTemplate.NaoInserir);
      }
      catch { templateCount = 0; }
    }
    else
    {
      // The drawings tab produces a single list regardless of the category combos.
      templateCount = 1;
    }

    int checkedSheets = _sheetChecked.Count(c => c);
    // LayerName already substitutes the default for blank text.
    string layer = LayerName;

    FooterStatusText.Text = UseDrawingScope
      ? $"{templateCount} categorias  ·  {checkedSheets} folhas  ·  destino {layer}"
      : $"{templateCount} categorias  ·  destino {layer}";
  }

  private void ScopeChanged(object sender, RoutedEventArgs e)
  {
    // RB_Desenhos/Folhas já construiu a lista lazy via RbDrawing_Checked.
    UpdateFooterStatus();
  }

  private void FilterNegChanged(object sender, RoutedEventArgs e)
  {
    // Recalcula a prévia das series para refletir a remocao (ou nao) de
    // negativos (ED/ET/OS) e mostra o aviso de risco.
    int neg = _sample.Count(r => IsNegInt(r.SinglePartMark) || IsNegInt(r.MainPartMark));
    UpdateNegCountText(neg);
    // Each warning is tied to its own checkbox and appears only while that filter is on.
    if (WarnComposite != null)
      WarnComposite.Visibility = (ChkFilterNegComposite?.IsChecked == true)
        ? Visibility.Visible : Visibility.Collapsed;
    if (WarnGeneral != null)
      WarnGeneral.Visibility = (ChkFilterNegGeneral?.IsChecked == true)
        ? Visibility.Visible : Visibility.Collapsed;
  }

  private void UpdateNegCountText(int negTotal)
  {
    if (NegCountText == null) return;
    // The localized format string receives the count as its argument.
    NegCountText.Text = negTotal > 0
      ? string.Format(LocalizationManager.Get("Bom_NegInModel"), negTotal)
      : LocalizationManager.Get("Bom_NegNone");
  }

  private static bool IsNegInt(string s)
  {
    // Integer style allows surrounding whitespace and a leading sign. A value too large for int
    // fails to parse and is treated as not negative.
    return !string.IsNullOrWhiteSpace(s)
      && int.TryParse(s.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int v)
      && v < 0;
  }

  /// <summary>
  /// Also hides the sheet panel when drawing scope is off. The sheet rows are built only when
  /// drawing scope is on and there are sheets.
  /// </summary>
  private void RbDrawing_Checked(object sender, RoutedEventArgs e)
  {
    // Events can fire while InitializeComponent is still creating the named controls.
    if (SheetsPanel == null) return;   // durante InitializeComponent
    bool drawingMode = RbDrawing.IsChecked == true;
    bool hasData = _drawings.Count > 0;
    SheetsPanel.Visibility = drawingMode ? Visibility.Visible : Visibility.Collapsed;
    NoDrawingsText.Visibility = (drawingMode && !hasData)
      ? Visibility.Visible : Visibility.Collapsed;
    if (drawingMode && hasData) RebuildSheetList();
    UpdateFooterStatus();
  }

  // clicar num combo = focar nele (prévia mostra só o combo em foco)
  private void CategoryFocus(object sender, RoutedEventArgs e)
  {
    // The combo's Tag must be the exact name of a BomCategory member; any other tag is ignored.
    if (sender is ComboBox cb && cb.Tag is string tag &&
        Enum.TryParse(tag, out BomAggregator.BomCategory cat))
    {
      _focused = cat;
      RenderPreview();
    }
  }

  private void CategoryChanged(object sender, SelectionChangedEventArgs e)
  {
    // Even when the tag does not parse, the preview and footer are refreshed for the new
    // selection.
    if (sender is ComboBox cb && cb.Tag is string tag &&
        Enum.TryParse(tag, out BomAggregator.BomCategory cat))
      _focused = cat;
    RenderPreview();
    UpdateFooterStatus();
  }

  private void StyleChanged(object sender, SelectionChangedEventArgs e)
  {
    SyncStyleFromUI();
  }

  private void StyleToggleChanged(object sender, RoutedEventArgs e)
  {
    SyncStyleFromUI();
  }

  /// <summary>
  /// May fire before both panels exist, in which case nothing is done.
  /// </summary>
  private void CategoriesTab_Changed(object sender, SelectionChangedEventArgs e)
  {
    // toggla Visibility dos painéis internos a cada aba
    if (PanelListasGerais != null && PanelListasDesenhos != null)
    {
      // Tab index 1 is the drawing list; any other index shows the category templates.
      bool isDraw = IsDrawingsTab;
      PanelListasGerais.Visibility  = isDraw ? Visibility.Collapsed : Visibility.Visible;
      PanelListasDesenhos.Visibility = isDraw ? Visibility.Visible : Visibility.Collapsed;
      RenderPreview();
      UpdateFooterStatus();
      return;
    }
    // chamado antes do padrão da janela construir os internos; ignora.
  }

  private void DrawListChanged(object sender, RoutedEventArgs e)
  {
    RenderPreview();
  }

  /// <summary>
  /// Background colors are written only when enabled, so choosing "Sem fundo" keeps the previous
  /// color in Style and changes only its enabled flag.
  /// </summary>
  private void SyncStyleFromUI()
  {
    if (_initializing) return;
    var (tEnabled, tColor) = BgFromCombo(CmbTitleBg, Style.TitleBg);
    Style.TitleBgEnabled = tEnabled;
    if (tEnabled) Style.TitleBg = tColor;

    var (hEnabled, hColor) = BgFromCombo(CmbHeaderBg, Style.HeaderBg);
    Style.HeaderBgEnabled = hEnabled;
    if (hEnabled) Style.HeaderBg = hColor;

    var (totEnabled, totColor) = BgFromCombo(CmbTotalBg, Style.TotalBg);
    Style.TotalBgEnabled = totEnabled;
    if (totEnabled) Style.TotalBg = totColor;

    Style.TitleFg     = ColorFromCombo(CmbTitleFg);
    Style.HeaderFg    = ColorFromCombo(CmbHeaderFg);
    Style.TotalFg     = ColorFromCombo(CmbTotalFg);
    Style.BorderColor = ColorFromCombo(CmbBorder);
    Style.DataFg      = ColorFromCombo(CmbDataFg);
    Style.HorizontalLinesOnly = ChkHorizontalOnly.IsChecked == true;
    Style.LayerName = LayerName;
  }

  private void BtnResetStyle_Click(object sender, RoutedEventArgs e)
  {
    // Reloads the controls from the built-in defaults; the final SyncStyleFromUI copies all of
    // them into Style at once.
    var d = TableStylePreset.Default();
    InitBgColorCombo(CmbTitleBg,  d.TitleBg,  d.TitleBgEnabled);
    InitColorCombo  (CmbTitleFg,  d.TitleFg);
    InitBgColorCombo(CmbHeaderBg, d.HeaderBg, d.HeaderBgEnabled);
    InitColorCombo  (CmbHeaderFg, d.HeaderFg);
    InitBgColorCombo(CmbTotalBg,  d.TotalBg,  d.TotalBgEnabled);
    InitColorCombo  (CmbTotalFg,  d.TotalFg);
    InitColorCombo  (CmbBorder,   d.BorderColor);
    InitColorCombo  (CmbDataFg,   d.DataFg);
    ChkHorizontalOnly.IsChecked   = d.HorizontalLinesOnly;
    TxtLayer.Text                 = d.LayerName;
    SyncStyleFromUI();
    // The reset changes Style in memory only; the file is written by the insert button or the
    // Closed handler.
    PresetSourceText.Text = "Padrão restaurado (não salvo ainda).";
    PresetSourceText.Foreground = (Brush)FindResource("Warn");
  }

  /// <summary>
  /// Shows one table as plain text: on the drawings tab it uses the chosen list kind and
  /// description; otherwise it uses the template of the focused category. Any exception is shown in
  /// the preview instead of propagating.
  /// </summary>
  private void RenderPreview()
  {
    if (PreviewText == null) return;
    try
    {
      if (IsDrawingsTab)
      {
        // Lista de Desenhos (Peças / Conjuntos)
        var k = ChosenDrawingList;
        var d = ChosenDrawingListDesc;
        PreviewLabel.Text = $"Fabricação  ·  {k}  ·  Descrição: {d}";
        var drawingTables = BomAggregator.BuildDrawingsTab(k, d, _sample);
        if (drawingTables.Count == 0)
        {
          PreviewText.Text = "(prévia indisponível: as colunas de Nº DO DESENHO só são preenchidas ao inserir, varrendo todas as folhas SP/MP do projeto.)";
        }
        else
        {
          RenderTablesToPreview(drawingTables);
        }
        return;
      }

      // CategoryChoices always holds all five categories, so indexing by _focused cannot miss.
      var tpl = CategoryChoices()[_focused];
      PreviewLabel.Text = $"Categoria em foco: {_focused}  ·  Template: {tpl}";

      if (tpl == BomAggregator.BomCategoryTemplate.NaoInserir)
      {
        PreviewText.Text = "(esta categoria não será inserida)";
        return;
      }

      var tables = BomAggregator.BuildForCategory(tpl, _sample);
      if (tables.Count == 0)
      {
        PreviewText.Text = "(sem dados no modelo para este template)";
        return;
      }
      RenderTablesToPreview(tables);
    }
    catch (Exception ex)
    {
      PreviewText.Text = "(prévia indisponível: " + ex.Message + ")";
    }
  }

  /// <summary>
  /// Callers pass only non-empty lists. Only the first table and its first 10 rows are shown.
  /// Example: 25 rows and 3 tables add "... (+15 linha(s))" and "(+2 tabela(s) neste template)".
  /// </summary>
  private void RenderTablesToPreview(List<BomTable> tables)
  {
    var t = tables[0];
    var sb = new System.Text.StringBuilder();
    sb.AppendLine(t.Title);
    sb.AppendLine(string.Join(" | ", t.Headers));
    sb.AppendLine(new string('-', 60));
    foreach (var r in t.Rows.Take(10))
      sb.AppendLine(string.Join(" | ", r));
    if (t.Rows.Count > 10) sb.AppendLine($"... (+{t.Rows.Count - 10} linha(s))");
    if (t.TotalRow != null) sb.AppendLine(string.Join(" | ", t.TotalRow));
    if (tables.Count > 1) sb.AppendLine($"\n(+{tables.Count - 1} tabela(s) neste template)");
    PreviewText.Text = sb.ToString();
  }

  /// <summary>
  /// Validation order: at least one template on the category tab, then at least one sheet when
  /// drawing scope is on; either failure keeps the dialog open with Confirmed false.
  /// </summary>
  private void BtnInsert_Click(object sender, RoutedEventArgs e)
  {
    // trava de UX: a Lista de Desenhos não usa templates → só cheque os
    // templates quando estiver na aba de Templates.
    if (!IsDrawingsTab)
    {
      bool any = CategoryChoices().Values.Any(
        t => t != BomAggregator.BomCategoryTemplate.NaoInserir);
      if (!any)
      {
        MessageBox.Show(LocalizationManager.Get("Bom_MsgSelectTemplate"),
          "RalviLia",
          MessageBoxButton.OK, MessageBoxImage.Information);
        return;
      }
    }

    if (UseDrawingScope && SelectedDrawings().Count == 0)
    {
      MessageBox.Show(LocalizationManager.Get("Bom_MsgSelectSheet"),
        "RalviLia",
        MessageBoxButton.OK, MessageBoxImage.Information);
      return;
    }

    // Style is synced and saved before Close so the preset file reflects exactly what the caller
    // will use.
    SyncStyleFromUI();
    Style.Save();                 // o preset vale da próxima vez
    SnapshotConfig().Save();      // grava as escolhas
    Confirmed = true;
    Close();
  }

  private void BtnClose_Click(object sender, RoutedEventArgs e)
  {
    Close();
  }

  /// <summary>
  /// Window chrome buttons: minimize, toggle maximize and close.
  /// </summary>
  private void OnChromeMinimize(object sender, RoutedEventArgs e) =>
    WindowState = WindowState.Minimized;

  private void OnChromeMaximize(object sender, RoutedEventArgs e) =>
    WindowState = WindowState == WindowState.Maximized
      ? WindowState.Normal : WindowState.Maximized;

  private void OnChromeClose(object sender, RoutedEventArgs e) =>
    Close();

  // helpers para restaurar seleção dos combos a partir do config salvo
  internal static void Sel(ComboBox cb, int i)
  {
    if (cb != null && i >= 0 && i < cb.Items.Count) cb.SelectedIndex = i;
  }

  /// <summary>
  /// A missing combo reads as 0; an empty selection is stored as -1, which Sel later ignores.
  /// </summary>
  internal static int Idx(ComboBox cb) => cb?.SelectedIndex ?? 0;

/// <summary>
/// The drawing-list tab is the second tab.
/// </summary>
public bool IsDrawingsTab =>
  CategoriesTab != null && CategoriesTab.SelectedIndex == 1;

public BomAggregator.DrawingListKind ChosenDrawingList =>
  RbDrawConjuntos?.IsChecked == true ? BomAggregator.DrawingListKind.Conjuntos : BomAggregator.DrawingListKind.Pecas;

/// <summary>
/// Only index 1 selects the assembly description; index 0, no selection or a missing combo all give
/// the model role.
/// </summary>
public BomAggregator.DrawingListDescKind ChosenDrawingListDesc =>
  CmbDrawListDesc?.SelectedIndex == 1
    ? BomAggregator.DrawingListDescKind.Assembly
    : BomAggregator.DrawingListDescKind.ModelRole;

/// <summary>Nome da camada escolhido pelo usuário (default RalviLia_Tables).</summary>
public string LayerName =>
  string.IsNullOrWhiteSpace(TxtLayer.Text) ? "RalviLia_Tables" : TxtLayer.Text.Trim();

  /// <summary>
  /// Loaded by the property initializer, which runs before the constructor body, so the
  /// constructor's style setup can already read it.
  /// </summary>
  public TableStylePreset Style { get; } = TableStylePreset.Load();
}
