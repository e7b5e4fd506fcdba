/*
 * Lets the user view and set CWA, CWP, IWP and Info 1–10 values, with their include flags, on a
 * set of selected Advance Steel objects. The constructor reads each object's stored data through
 * AwpDataService inside a locked document and open transactions, and keeps a copy per object. A
 * field shows a value only when every object read agrees on it, and its box is ticked when at
 * least half of them include it. Apply builds one AwpData from the form and writes it to every
 * object; mixed fields left empty are instead written per object from the values kept at load.
 * Clear deletes the data, and the template buttons save and load field text to small JSON files
 * parsed by regex.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.DocumentManagement;
using RalviLia.Models;
using RalviLia.Services;
using RalviLia.UI.Localization;
using MsgBox = System.Windows.MessageBox;
using MsgBoxBtn = System.Windows.MessageBoxButton;
using MsgBoxIcon = System.Windows.MessageBoxImage;

namespace RalviLia.UI;

public partial class AwpAssignWindow : Window
{
    /// <summary>
    /// Never null after construction, since a null list becomes empty; Apply and Clear act on every
    /// id here, including ids whose read failed.
    /// </summary>
    private readonly List<ObjectId> _selectedIds;
    /// <summary>Each part's stored values, and which fields (CWA, CWP, IWP, Info 1–10) differed between the parts.</summary>
    private readonly Dictionary<ObjectId, AwpData> _stored = new();
    /// <summary>
    /// One flag per field in the order CWA, CWP, IWP, Info1…Info10 (13 in all), true when the
    /// objects read held more than one distinct value; BtnApply_Click indexes it alongside arrays
    /// in that same order, so the orders must stay aligned.
    /// </summary>
    private readonly bool[] _mixed;

    public AwpAssignWindow(List<ObjectId> selectedIds)
    {
        InitializeComponent();
        _selectedIds = selectedIds ?? new List<ObjectId>();

        int total = _selectedIds.Count;
        // Only AtomicElement objects add to mainParts or attached, so total can exceed their sum.
        int mainParts = 0, attached = 0, withAwp = 0;

        // Distinct values per field; null is stored as "", so null and empty count as one value.
        var cwaValues = new HashSet<string>();
        var cwpValues = new HashSet<string>();
        var iwpValues = new HashSet<string>();
        var infoValueSets = new HashSet<string>[10];
        for (int k = 0; k < 10; k++) infoValueSets[k] = new HashSet<string>();
        // Each count holds the parts whose include flag is set; countTotal counts parts actually
        // read and is the base for the majority test below.
        int countCwa = 0, countCwp = 0, countIwp = 0;
        var countInfo = new int[10];
        int countTotal = 0;

        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;

        // The document stays locked for the whole read and is unlocked in finally even on failure;
        // both transactions are committed only after the loop finishes.
        DocumentManager.LockCurrentDocument();
        var docTrans = TransactionManager.StartTransaction();
        try
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            foreach (var oid in _selectedIds)
            {
                // A part that fails to open or read is skipped silently: it gets no _stored entry
                // and is not in countTotal, though an AtomicElement has already been counted as
                // main or attached.
                try
                {
                    var obj = DatabaseManager.Open(oid);
                    if (obj is AtomicElement part)
                    {
                        if (part.IsMainPart) mainParts++;
                        else attached++;
                    }

                    if (obj != null)
                    {
                        var awp = AwpDataService.Read(obj, tr);
                        _stored[oid] = awp;
                        // Only CWA, CWP and IWP decide whether a part counts as having AWP; Info
                        // fields do not.
                        if (!string.IsNullOrEmpty(awp.Cwa) || !string.IsNullOrEmpty(awp.Cwp) ||
                            !string.IsNullOrEmpty(awp.Iwp))
                            withAwp++;

                        cwaValues.Add(awp.Cwa ?? "");
                        cwpValues.Add(awp.Cwp ?? "");
                        iwpValues.Add(awp.Iwp ?? "");

                        var tvs = new[] { awp.Info1, awp.Info2, awp.Info3, awp.Info4, awp.Info5,
                                          awp.Info6, awp.Info7, awp.Info8, awp.Info9, awp.Info10 };
                        var incs = new[] { awp.IncludeInfo1, awp.IncludeInfo2, awp.IncludeInfo3, awp.IncludeInfo4, awp.IncludeInfo5,
                                           awp.IncludeInfo6, awp.IncludeInfo7, awp.IncludeInfo8, awp.IncludeInfo9, awp.IncludeInfo10 };
                        for (int k = 0; k < 10; k++)
                        {
                            infoValueSets[k].Add(tvs[k] ?? "");
                            if (incs[k]) countInfo[k]++;
                        }

                        if (awp.IncludeCwa) countCwa++;
                        if (awp.IncludeCwp) countCwp++;
                        if (awp.IncludeIwp) countIwp++;
                        countTotal++;
                    }
                }
                catch { }
            }
            tr.Commit();
            docTrans.Commit();
        }
        catch
        {
            // Abort errors are swallowed so the unlock in finally still runs.
            try { docTrans.Abort(); } catch { }
        }
        finally
        {
            DocumentManager.UnlockCurrentDocument();
        }

        // Se todos compartilham o mesmo valor, mostrar no campo; caso contrário deixar vazio e mostrar múltiplos valores no ToolTip
        TxtCwa.Text = cwaValues.Count == 1 ? cwaValues.First() : "";
        TxtCwp.Text = cwpValues.Count == 1 ? cwpValues.First() : "";
        TxtIwp.Text = iwpValues.Count == 1 ? iwpValues.First() : "";
        if (cwaValues.Count > 1) TxtCwa.ToolTip = "CWA — (vários valores)";
        if (cwpValues.Count > 1) TxtCwp.ToolTip = "CWP — (vários valores)";
        if (iwpValues.Count > 1) TxtIwp.ToolTip = "IWP — (vários valores)";

        // Infos: mesma lógica — valor único se todos iguais, vazio se divergir
        var infoTxts = new[] { TxtInfo1, TxtInfo2, TxtInfo3, TxtInfo4, TxtInfo5,
                               TxtInfo6, TxtInfo7, TxtInfo8, TxtInfo9, TxtInfo10 };
        var infoChks = new[] { ChkInfo1, ChkInfo2, ChkInfo3, ChkInfo4, ChkInfo5,
                               ChkInfo6, ChkInfo7, ChkInfo8, ChkInfo9, ChkInfo10 };
        for (int k = 0; k < 10; k++)
            infoTxts[k].Text = infoValueSets[k].Count == 1 ? infoValueSets[k].First() : "";
        // With zero parts read every set is empty, so all fields show "" and none counts as mixed.
        _mixed = new[] { cwaValues, cwpValues, iwpValues }.Concat(infoValueSets).Select(s => s.Count > 1).ToArray();

        // Majority: check box se maioria das peças já tem esse campo incluído
        int divisor = Math.Max(1, countTotal);
        // A tie ticks the box: with 4 parts and 2 including CWA, 2*2 >= 4 is true; with 3 parts
        // and 1 including it, 2 >= 3 is false; with no parts read every box is ticked.
        ChkCwa.IsChecked = countTotal == 0 || countCwa * 2 >= divisor;
        ChkCwp.IsChecked = countTotal == 0 || countCwp * 2 >= divisor;
        ChkIwp.IsChecked = countTotal == 0 || countIwp * 2 >= divisor;
        for (int k = 0; k < 10; k++)
            infoChks[k].IsChecked = countTotal == 0 || countInfo[k] * 2 >= divisor;

        // The "com AWP" segment is added only when at least one part has AWP values.
        string awpInfo = withAwp > 0 ? $"  •  {withAwp} com AWP" : "";
        TxtStatus.Text = $"{total} peça(s)  •  {mainParts} main part(s)  •  {attached} attached{awpInfo}";
    }

    private void BtnApply_Click(object sender, RoutedEventArgs e)
    {
        // Unticked fields are written as "" with include false; ticked fields take the trimmed
        // text, so a ticked empty field writes an empty value unless the mixed rule below applies.
        var data = new AwpData
        {
            Cwa = ChkCwa.IsChecked == true ? TxtCwa.Text.Trim() : "",
            Cwp = ChkCwp.IsChecked == true ? TxtCwp.Text.Trim() : "",
            Iwp = ChkIwp.IsChecked == true ? TxtIwp.Text.Trim() : "",
            Version = "1.0",
            IncludeCwa = ChkCwa.IsChecked == true,
            IncludeCwp = ChkCwp.IsChecked == true,
            IncludeIwp = ChkIwp.IsChecked == true,
            Info1 = ChkInfo1.IsChecked == true ? TxtInfo1.Text.Trim() : "",
            Info2 = ChkInfo2.IsChecked == true ? TxtInfo2.Text.Trim() : "",
            Info3 = ChkInfo3.IsChecked == true ? TxtInfo3.Text.Trim() : "",
            Info4 = ChkInfo4.IsChecked == true ? TxtInfo4.Text.Trim() : "",
            Info5 = ChkInfo5.IsChecked == true ? TxtInfo5.Text.Trim() : "",
            Info6 = ChkInfo6.IsChecked == true ? TxtInfo6.Text.Trim() : "",
            Info7 = ChkInfo7.IsChecked == true ? TxtInfo7.Text.Trim() : "",
            Info8 = ChkInfo8.IsChecked == true ? TxtInfo8.Text.Trim() : "",
            Info9 = ChkInfo9.IsChecked == true ? TxtInfo9.Text.Trim() : "",
            Info10 = ChkInfo10.IsChecked == true ? TxtInfo10.Text.Trim() : "",
            IncludeInfo1 = ChkInfo1.IsChecked == true,
            IncludeInfo2 = ChkInfo2.IsChecked == true,
            IncludeInfo3 = ChkInfo3.IsChecked == true,
            IncludeInfo4 = ChkInfo4.IsChecked == true,
            IncludeInfo5 = ChkInfo5.IsChecked == true,
            IncludeInfo6 = ChkInfo6.IsChecked == true,
            IncludeInfo7 = ChkInfo7.IsChecked == true,
            IncludeInfo8 = ChkInfo8.IsChecked == true,
            IncludeInfo9 = ChkInfo9.IsChecked == true,
            IncludeInfo10 = ChkInfo10.IsChecked == true,
        };

        // A field whose parts held differing values opens empty; left empty with its box ticked,
        // it keeps each part's own value, so the parts are then written one by one.
        var boxes = new[] { TxtCwa, TxtCwp, TxtIwp, TxtInfo1, TxtInfo2, TxtInfo3, TxtInfo4, TxtInfo5,
                            TxtInfo6, TxtInfo7, TxtInfo8, TxtInfo9, TxtInfo10 };
        var chks = new[] { ChkCwa, ChkCwp, ChkIwp, ChkInfo1, ChkInfo2, ChkInfo3, ChkInfo4, ChkInfo5,
                           ChkInfo6, ChkInfo7, ChkInfo8, ChkInfo9, ChkInfo10 };
        // Maps each kept field to its AwpData property by dropping the "Txt" prefix of the control
        // name, so every TextBox here must be named Txt plus an AwpData property name, or the
        // write fails.
        var kept = Enumerable.Range(0, boxes.Length)
            .Where(k => _mixed[k] && chks[k].IsChecked == true && boxes[k].Text.Trim().Length == 0)
            .Select(k => typeof(AwpData).GetProperty(boxes[k].Name.Substring(3))!)   // TxtCwa → Cwa
            .ToList();
        try
        {
            // With nothing kept, one call writes the same data to all ids.
            if (kept.Count == 0) AwpDataService.Write(_selectedIds, data);
            else
                foreach (var id in _selectedIds)
                {
                    // The same data object is reused: before each single-id write its kept
                    // properties are overwritten from that part's stored values, or "" if the part
                    // was not read. Example: CWA was A1 and A2, left empty and ticked, CWP set to
                    // P; part one gets A1 and P, part two A2 and P.
                    foreach (var p in kept) p.SetValue(data, _stored.TryGetValue(id, out var old) ? p.GetValue(old) : "");
                    AwpDataService.Write(new[] { id }, data);
                }
        }
        catch (Exception ex)
        {
            // On failure the window stays open; in the per-part loop, parts written before the
            // failure keep their new data.
            MsgBox.Show($"{LocalizationManager.Get("Common_Error")}: {ex.Message}", "RalviLia", MsgBoxBtn.OK, MsgBoxIcon.Error);
            return;
        }
        // The count shown is the number of selected ids, not the number actually written.
        MsgBox.Show(
            string.Format(LocalizationManager.Get("Awp_Applied"), _selectedIds.Count), "RalviLia",
            MsgBoxBtn.OK, MsgBoxIcon.Information);
        Close();
    }

    private void BtnCancel_Click(object sender, RoutedEventArgs e) => Close();

    private void BtnClear_Click(object sender, RoutedEventArgs e)
    {
        // The localized text may hold literal backslash-n pairs, which are turned into line breaks
        // here.
        var confirm = MsgBox.Show(
            LocalizationManager.Get("Awp_ConfirmClear").Replace("\\n", "\n"),
            "RalviLia",
            MsgBoxBtn.YesNo, MsgBoxIcon.Warning);

        if (confirm != MessageBoxResult.Yes) return;

        // The window closes after a confirmed clear, showing the count Delete returns.
        int cleared = AwpDataService.Delete(_selectedIds);
        MsgBox.Show(
            string.Format(LocalizationManager.Get("Awp_Cleared"), cleared), "RalviLia",
            MsgBoxBtn.OK, MsgBoxIcon.Information);
        Close();
    }

    // ── AWP template handlers ──

    private void BtnSaveAwp_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "AWP Config (*.awpcfg)|*.awpcfg|JSON (*.json)|*.json",
            DefaultExt = "awpcfg",
            Title = "Salvar template AWP",
        };
        if (dlg.ShowDialog() != true) return;
        // Saves only the trimmed text of the three fields as a flat JSON object escaped by J;
        // include boxes are not saved.
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("{");
        sb.AppendLine($"  \"cwa\": {J(TxtCwa.Text.Trim())},");
        sb.AppendLine($"  \"cwp\": {J(TxtCwp.Text.Trim())},");
        sb.AppendLine($"  \"iwp\": {J(TxtIwp.Text.Trim())}");
        sb.Append("}");
        try { File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8); }
        catch { Warn("Não foi possível salvar o arquivo."); return; }
        MsgBox.Show(LocalizationManager.Get("Awp_TemplateSaved"), "RalviLia", MsgBoxBtn.OK, MsgBoxIcon.Information);
    }

    private void BtnLoadAwp_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "AWP Config (*.awpcfg)|*.awpcfg|JSON (*.json)|*.json|Todos (*.*)|*.*",
            Title = "Carregar template AWP",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            string json = File.ReadAllText(dlg.FileName, System.Text.Encoding.UTF8);
            // The cap counts characters and is checked only after the whole file has been read.
            if (json.Length > 8192) { Warn("Arquivo muito grande."); return; }
            // A missing key yields null and leaves the current text; a key present with "" clears
            // the field.
            TxtCwa.Text = ReadStr(json, "cwa") ?? TxtCwa.Text;
            TxtCwp.Text = ReadStr(json, "cwp") ?? TxtCwp.Text;
            TxtIwp.Text = ReadStr(json, "iwp") ?? TxtIwp.Text;
        }
        catch { Warn("Não foi possível carregar o arquivo."); }
    }

    private void BtnResetAwp_Click(object sender, RoutedEventArgs e)
    {
        // On a mixed field with its box ticked, emptying the text makes Apply keep each part's own
        // value rather than write a blank.
        TxtCwa.Text = TxtCwp.Text = TxtIwp.Text = "";
    }

    // ── Info 1–10 template handlers ──

    private void BtnSaveInfo_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "Info Config (*.infocfg)|*.infocfg|JSON (*.json)|*.json",
            DefaultExt = "infocfg",
            Title = "Salvar template Info 1–10",
        };
        if (dlg.ShowDialog() != true) return;

        var txts = new[] { TxtInfo1, TxtInfo2, TxtInfo3, TxtInfo4, TxtInfo5,
                           TxtInfo6, TxtInfo7, TxtInfo8, TxtInfo9, TxtInfo10 };
        var sb = new System.Text.StringBuilder();
        sb.AppendLine("{");
        for (int k = 0; k < 10; k++)
        {
            // Every entry but the tenth gets a trailing comma, so the object stays valid JSON.
            string sep = k < 9 ? "," : "";
            sb.AppendLine($"  \"info{k + 1}\": {J(txts[k].Text.Trim())}{sep}");
        }
        sb.Append("}");
        try { File.WriteAllText(dlg.FileName, sb.ToString(), System.Text.Encoding.UTF8); }
        catch { Warn("Não foi possível salvar o arquivo."); return; }
        MsgBox.Show(LocalizationManager.Get("Awp_InfoTemplateSaved"), "RalviLia", MsgBoxBtn.OK, MsgBoxIcon.Information);
    }

    private void BtnLoadInfo_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Info Config (*.infocfg)|*.infocfg|JSON (*.json)|*.json|Todos (*.*)|*.*",
            Title = "Carregar template Info 1–10",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            string json = File.ReadAllText(dlg.FileName, System.Text.Encoding.UTF8);
            // The cap is twice the AWP template's, for ten fields instead of three.
            if (json.Length > 16384) { Warn("Arquivo muito grande."); return; }

            var txts = new[] { TxtInfo1, TxtInfo2, TxtInfo3, TxtInfo4, TxtInfo5,
                               TxtInfo6, TxtInfo7, TxtInfo8, TxtInfo9, TxtInfo10 };
            for (int k = 0; k < 10; k++)
            {
                // Keys info1…info10 are looked up one by one; missing keys leave that field's text
                // unchanged.
                string val = ReadStr(json, $"info{k + 1}");
                if (val != null) txts[k].Text = val;
            }
        }
        catch { Warn("Não foi possível carregar o arquivo."); }
    }

    private void BtnResetInfo_Click(object sender, RoutedEventArgs e)
    {
        // As with the AWP reset, emptied mixed fields that stay ticked keep each part's own value
        // on Apply.
        TxtInfo1.Text = TxtInfo2.Text = TxtInfo3.Text = TxtInfo4.Text = TxtInfo5.Text = "";
        TxtInfo6.Text = TxtInfo7.Text = TxtInfo8.Text = TxtInfo9.Text = TxtInfo10.Text = "";
    }

    // ── helpers ──

    /// <summary>JSON string escape + wrap in quotes.</summary>
    private static string J(string s) =>
        "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";

    /// <summary>
    /// Finds the first "key": "value" pair whose value is a quoted string, allowing backslash
    /// escapes inside it, and returns null when there is none or the value is not a string. Each
    /// backslash and the character after it are then replaced by that character, reversing J:
    /// a\"b\\c becomes a"b\c.
    /// </summary>
    private static string? ReadStr(string json, string key)
    {
        var m = System.Text.RegularExpressions.Regex.Match(
            json, "\"" + System.Text.RegularExpressions.Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
        return m.Success ? System.Text.RegularExpressions.Regex.Replace(m.Groups[1].Value, @"\\(.)", "$1") : null;
    }

    private static void Warn(string msg) =>
        MsgBox.Show(msg, "RalviLia", MsgBoxBtn.OK, MsgBoxIcon.Warning);
}
