/*
 * Registers STEELXLISTAS, which turns model records into bill-of-materials tables. It reads
 * records through the shared cache, shows an options window and, once that is confirmed, takes its
 * record base from one of three scopes: the whole cached model, an interactive Advance Steel
 * selection, or the parts bound to chosen drawings. Every scope passes through the same negative
 * filter. Depending on the options, records are tagged with drawing numbers and built into
 * per-category tables or a drawings list. Those tables are inserted into the current document or,
 * in the drawing scope, into each chosen sheet's own file.
 */
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Interop;
using RalviLia.Services;
using RalviLia.UI;
using RalviLia.UI.Localization;

namespace RalviLia.Commands
{
    public class BomListCommand
    {
        [CommandMethod("STEELXLISTAS", CommandFlags.Modal)]
        public void OpenBomList()
        {
            var doc = Application.DocumentManager.MdiActiveDocument;
            var ed = doc?.Editor;

            // Both are required, because later steps write to the editor without a null check and
            // read doc.Database.
            if (doc == null || ed == null) return;
            if (!RalviLia.Licensing.LicenseGuard.Check(ed)) return;

            RalviLia.Services.TelemetryService.TrackCommand("STEELXLISTAS", true, 0);

            // The build stamp is the assembly file's last write time. It stays "?" when the
            // location is empty or reading the file throws, and the empty catch keeps that failure
            // from stopping the command.
            string buildStamp = "?";
            try
            {
                string asmPath = typeof(BomListCommand).Assembly.Location;
                if (!string.IsNullOrEmpty(asmPath))
                    buildStamp = System.IO.File.GetLastWriteTime(asmPath).ToString("yyyy-MM-dd HH:mm");
            }
            catch { }
            ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_BuildStamp"), "STEELXLISTAS", buildStamp));
            ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_ReadingModel"));

            var t0 = DateTime.Now;
            System.Collections.Generic.List<Services.ElementRecord> records;
            bool hitCache;
            int revision;

            try
            {
                // Reads the model once — or not at all, if the revision counter says
                // nothing changed since the last run.
                records = ModelCache.GetOrCollect(doc, out hitCache, out revision);
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_ReadingModelError"), ex.Message));
                return;
            }

            var readMs = (DateTime.Now - t0).TotalMilliseconds;
            // hitCache only chooses which message is printed; both messages report the record
            // count.
            ed.WriteMessage(hitCache
                ? "\n" + string.Format(LocalizationManager.Get("Cmd_CacheHit"), records.Count)
                : "\n" + string.Format(LocalizationManager.Get("Cmd_CacheMiss"), records.Count));

            // Runs before any tagging, because the tag helpers below add to whatever DrawingNumber
            // and SP/MP lists the cached records already hold.
            ModelCache.ResetDrawingFields(records);

            // Drawings are listed from the document's file name and feed the options window, the
            // tagging helpers and the drawing-scope branch.
            var drawings = DrawingScopeService.ListDrawings(doc.Database.Filename);
            ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_SheetsFound"), drawings.Count));

            BomListWindow window;
            try
            {
                window = new BomListWindow(records.Count, drawings, records, revision);

                // The host process's main window handle becomes the dialog owner, and the Process
                // object is disposed when the try block ends.
                using var self = Process.GetCurrentProcess();
                IntPtr hwnd = self.MainWindowHandle;
                new WindowInteropHelper(window).Owner = hwnd;

                window.ShowDialog();
            }
            catch (Exception ex)
            {
                ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_WindowError"), ex.Message));
                return;
            }

            // Closing or cancelling the window ends the command without a message.
            if (!window.Confirmed)
                return;

            try
            {
                // For each category, WHICH template was picked — the user can still
                // turn off any whole category. The drawings tab always builds its table.
                bool drawingsTab = window.IsDrawingsTab;
                var categorias = window.CategoryChoices();
                // True on the drawings tab, or when at least one category has a template other
                // than None. If every category is None on the category tab, the command stops just
                // below.
                bool anyTable = drawingsTab || categorias.Values.Any(t => t != BomAggregator.BomCategoryTemplate.None);

                // General can list the whole drawing set too.
                bool geralDrawingsSingle = !drawingsTab
                    && categorias[BomAggregator.BomCategory.Geral] == BomAggregator.BomCategoryTemplate.Geral_ListaDesenhos;

                if (!anyTable)
                {
                    ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_NothingChosen"));
                    return;
                }

                // Holds the records that tables are built from. It starts as the filtered cache,
                // and the selection or drawing-scope branch may replace it.
                List<Services.ElementRecord> base_;

                if (drawingsTab)
                {
                    // Tags each part with EVERY drawing it sits in (SP and MP bags are
                    // separate columns, so both sets matter for the grid).
                    var spCount = TagSpDrawingNumbers(records, drawings);
                    var mpCount = TagMpDrawingNumbers(records, drawings);
                    // Uses the same case-insensitive type comparison as TagDrawingsByType, so
                    // these counts describe the same drawings that were tagged.
                    var spDrawingCount = drawings.Count(d => string.Equals(d.Type, "SP", StringComparison.OrdinalIgnoreCase));
                    var mpDrawingCount = drawings.Count(d => string.Equals(d.Type, "MP", StringComparison.OrdinalIgnoreCase));
                    ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_DrawingListStats"),
                        spDrawingCount, mpDrawingCount, spCount, mpCount));
                }

                // geralDrawingsSingle is false whenever drawingsTab is true, so at most one of the
                // two tagging styles runs.
                if (geralDrawingsSingle)
                {
                    // Counts every part-drawing match, including matches whose number was already
                    // present in DrawingNumber.
                    var tagged = TagDrawingNumbersAllSheets(records, drawings);
                    ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_DrawingListLinked"), drawings.Count, tagged));
                }

                // Default base: all cached records minus what the two negative-filter flags
                // exclude.
                base_ = BomAggregator.ApplyNegativeFilter(records, window.FilterNegComposite, window.FilterNegGeneral);

                // Selection Filter — opens the picker and builds the list from what the
                // user picks instead of the whole AWP. Negative filter still applies.
                if (window.UseSelection)
                {
                    ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_SelectObjectsPrompt"));
                    // The selection does not come from the cache, so records picked here get
                    // the same drawing tags as above.
                    var picked = ModelDataService.CollectFromAsSelection(); // ← agora retorna List<ElementRecord>
                    if (drawingsTab) { TagSpDrawingNumbers(picked, drawings); TagMpDrawingNumbers(picked, drawings); }
                    if (geralDrawingsSingle) TagDrawingNumbersAllSheets(picked, drawings);
                    // The negative filter here runs on the picked list alone; the cache-based
                    // base_ from above is discarded.
                    base_ = BomAggregator.ApplyNegativeFilter(
            picked,
            window.FilterNegComposite, window.FilterNegGeneral);

                    // An empty result covers both nothing picked and everything picked being
                    // removed by the negative filter.
                    if (base_.Count == 0)
                    {
                        ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_NoAsSelected"));
                        return;
                    }

                    ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_AsSelectedCount"), base_.Count));
                }
                // Drawing List scope: keep only the model elements bound to the chosen
                // drawings.
                else if (window.UseDrawingScope)
                {
                    var selectedDrawings = window.SelectedDrawings();
                    // Choosing the drawing scope with no sheet ticked stops before any table is
                    // built.
                    if (selectedDrawings.Count == 0)
                    {
                        ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_NoSheetSelected"));
                        return;
                    }

                    // Monta um MAPA de cada handle do modelo para a sheet escolhida que o
                    // contém (HandlesFor / DrawingScopeService). Todo registro cujo handle
                    // estiver no mapa entra na seleção.
                    var handleToDraw = new System.Collections.Generic.Dictionary<string, string>();
                    // Each drawing is queried separately so the map remembers where a handle came
                    // from. The order of selectedDrawings decides the winner: a handle found in
                    // sheets A and B maps to A when A is listed first.
                    foreach (var d in selectedDrawings)
                    {
                        foreach (var h in DrawingScopeService.HandlesFor(new[] { d }))
                        {
                            if (!handleToDraw.ContainsKey(h))
                                handleToDraw[h] = d.Number; // primeira ocorrência vence
                        }
                    }

                    // Keeps only records whose non-empty handle is in the map, then applies the
                    // negative filter.
                    base_ = BomAggregator.ApplyNegativeFilter(
                        records
                            .Where(r => !string.IsNullOrEmpty(r.Handle) && handleToDraw.ContainsKey(r.Handle))
                            .ToList(),
                        window.FilterNegComposite,
                        window.FilterNegGeneral);

                    if (base_.Count == 0)
                    {
                        // The message gives both the sheet count and the mapped-handle count, so
                        // finding no handles can be told apart from handles that match no record.
                        ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_NoMatchModel"), selectedDrawings.Count, handleToDraw.Count));
                        return;
                    }

                    // Carimba cada registro com a sheet que o contém; se uma Part estiver
                    // em duas sheets, vai na primeira que a contiver.
                    foreach (var r in base_)
                    {
                        // Overwrites any DrawingNumber set earlier, such as one from the
                        // all-sheets tagging, with the single first-matching sheet number.
                        if (handleToDraw.TryGetValue(r.Handle, out var dn) && !string.IsNullOrEmpty(dn))
                            r.DrawingNumber = dn; // seta o número do desenho
                    }

                    ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_ScopeResult"), selectedDrawings.Count, base_.Count));

                    // Groups by trimmed main part mark, with blank marks under one shared key. The
                    // filter below repeats this key expression and must stay identical to it, or
                    // kept records would be dropped.
                    var grupos = base_
                        .GroupBy(r => string.IsNullOrWhiteSpace(r.MainPartMark)
                            ? "(sem conjunto)"
            : r.MainPartMark.Trim())
                        .OrderBy(g => g.Key)
                        .ToList();

                    // Shows at most the first eight keys, in sorted order.
                    ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_DistinctAssemblies"), grupos.Count, string.Join(", ", grupos.Select(g => g.Key).Take(8))));
                    // Assembly Filter: with more than one assembly, the user picks which
                    // marks stay.
                    if (grupos.Count > 1)
                    {
                        // The picker receives each mark with its record count. With one group or
                        // none, the picker is skipped and every record stays.
                        var pick = new AssemblyPickWindow(grupos.Select(g => new KeyValuePair<string, int>(g.Key, g.Count())));
                        using (var self = Process.GetCurrentProcess())
                            new WindowInteropHelper(pick).Owner = self.MainWindowHandle;
                        pick.ShowDialog();
                        // Cancelling the picker ends the whole command, not just the assembly
                        // filter.
                        if (!pick.Confirmed)
                        {
                            ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_AssemblySelectionCancelled"));
                            return;
                        }
                        var keep = pick.SelectedMarks();
                        base_ = base_.Where(r => keep.Contains(string.IsNullOrWhiteSpace(r.MainPartMark)
                            ? "(sem conjunto)"
            : r.MainPartMark.Trim())).ToList();
                        ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_FilterResult"), keep.Count, base_.Count));
                    }

                    // Insert into each selected sheet (when asked) instead of one general
                    // table.
                    if (window.InsertIntoSheets)
                    {
                        // ok and fail count sheets written and failed. A sheet with nothing to
                        // list is skipped without adding to either.
                        int ok = 0, fail = 0;
                        string firstPath = null;
                        // Each sheet re-queries its own handles, so a part in two sheets lands in
                        // both subsets, unlike the first-wins map above.
                        foreach (var d in selectedDrawings)
                        {
                            if (string.IsNullOrEmpty(d.DwgPath))
                            {
                                ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_SheetDwgNotFound"), d.Label));
                                fail++;
                                continue;
                            }

                            var handles = DrawingScopeService.HandlesFor(new[] { d });
                            var subset = base_.Where(r => !string.IsNullOrEmpty(r.Handle) && handles.Contains(r.Handle)).ToList();
                            // cada sheet só recebe as Parts com o número dela.
                            foreach (var r in subset)
                                r.DrawingNumber = d.Number;
                            // DrawingNumber is reassigned on shared record objects just before the
                            // tables are built, so each sheet's tables see that sheet's number.
                            // After the loop, a part found in several sheets carries the last
                            // sheet's number.
                            var tables = drawingsTab
                                ? BomAggregator.BuildDrawingsTab(window.ChosenDrawingList, window.ChosenDrawingListDesc, subset)
                                : BuildAllChosen(categorias, subset);
                            if (tables.Count == 0)
                            {
                                ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_SheetNothingToList"), d.Label));
                                continue;
                            }
                            // The boolean result of inserting into the sheet's DWG path decides
                            // between ok and fail.
                            if (BomTableService.InsertIntoSheet(d.DwgPath, tables, ed, d.Label, null, window.Style))
                            {
                                ok++;
                                if (firstPath == null) firstPath = d.DwgPath;
                            }
                            else fail++;
                        }
                        ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_BatchResult"), ok, fail));
                        return; // early return — skip the normal single-table insert below
                    }
                }
                // Reached by the default and selection scopes, and by the drawing scope when
                // inserting into sheets is off.
                var tabelas = drawingsTab
                    ? BomAggregator.BuildDrawingsTab(window.ChosenDrawingList, window.ChosenDrawingListDesc, base_)
                    : BuildAllChosen(categorias, base_);
                if (tabelas.Count == 0)
                {
                    ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_NothingToList"));
                    return;
                }

                // Inserts into the active document; a zero return is reported as a cancelled
                // insert.
                var inseridas = BomTableService.Insert(doc, tabelas, window.Style);

                if (inseridas == 0)
                    ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_InsertCancelled"));
            }
            catch (System.Exception ex)
            {
                // Keeps the real type + message visible.
                var inner = ex.InnerException ?? ex;
                ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_GenericError"), inner.GetType().Name, inner.Message));
            }
        }

        // Builds one table per chosen category (Geral, Chapas, Parafusos, Chumbadores,
        // Perfis), in that fixed order.
        private static System.Collections.Generic.List<Services.BomTable> BuildAllChosen(
            System.Collections.Generic.Dictionary<BomAggregator.BomCategory, BomAggregator.BomCategoryTemplate> choices,
            System.Collections.Generic.List<Services.ElementRecord> records)
        {
            // A category can add several tables, since BuildForCategory returns a collection that
            // is appended whole.
            var result = new System.Collections.Generic.List<Services.BomTable>();
            var order = new[]
            {
                BomAggregator.BomCategory.Geral,
                BomAggregator.BomCategory.Chapas,
                BomAggregator.BomCategory.Parafusos,
                BomAggregator.BomCategory.Chumbadores,
                BomAggregator.BomCategory.Perfis,
            };
            // Categories missing from choices or set to None add nothing, and categories outside
            // this array are never built.
            foreach (var cat in order)
            {
                if (choices.TryGetValue(cat, out var template) && template != BomAggregator.BomCategoryTemplate.None)
                    result.AddRange(BomAggregator.BuildForCategory(template, records));
            }
            return result;
        }

        // SP columns: tag every part with every SP drawing it sits in.
        private static int TagSpDrawingNumbers(System.Collections.Generic.List<Services.ElementRecord> all, System.Collections.Generic.List<Services.DrawingDbEntry> drawings)
        {
            return TagDrawingsByType(all, drawings, "SP", r => r.SpDrawingNumbers);
        }

        // MP columns: same mechanism, kept in a separate bag from the SP one.
        private static int TagMpDrawingNumbers(System.Collections.Generic.List<Services.ElementRecord> all, System.Collections.Generic.List<Services.DrawingDbEntry> drawings)
        {
            return TagDrawingsByType(all, drawings, "MP", r => r.MpDrawingNumbers);
        }

        // General variant: every drawing counts, SP and MP alike, appended to the
        // part's drawing number.
        private static int TagDrawingNumbersAllSheets(System.Collections.Generic.List<Services.ElementRecord> all, System.Collections.Generic.List<Services.DrawingDbEntry> drawings)
        {
            int count = 0;
            foreach (var d in drawings)
            {
                // HandlesFor runs once per drawing and every record is scanned against it, so the
                // work grows with drawings times records.
                var handles = DrawingScopeService.HandlesFor(new[] { d });
                foreach (var r in all)
                {
                    if (string.IsNullOrEmpty(r.Handle) || !handles.Contains(r.Handle)) continue;
                    // Numbers are joined into a comma-space list, and the split and trim check
                    // stops duplicates. For example, DrawingNumber "10" plus drawing 12 becomes
                    // "10, 12", and a later match with 12 leaves it unchanged but is still
                    // counted.
                    if (string.IsNullOrEmpty(r.DrawingNumber)) r.DrawingNumber = d.Number;
                    else if (!r.DrawingNumber.Split(',').Select(s => s.Trim()).Contains(d.Number))
                        r.DrawingNumber = r.DrawingNumber + ", " + d.Number;
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Shared worker for the SP and MP helpers. bag chooses which list on the record receives
        /// labels, and drawings whose Type differs from typeFilter, compared case-insensitively,
        /// are skipped.
        /// </summary>
        private static int TagDrawingsByType(System.Collections.Generic.List<Services.ElementRecord> all, System.Collections.Generic.List<Services.DrawingDbEntry> drawings, string typeFilter, System.Func<Services.ElementRecord, System.Collections.Generic.List<string>> bag)
        {
            int count = 0;
            foreach (var d in drawings)
            {
                if (!string.Equals(d.Type, typeFilter, StringComparison.OrdinalIgnoreCase)) continue;
                var handles = DrawingScopeService.HandlesFor(new[] { d });
                // The label is BaseName when it is present, otherwise Number. For example, a blank
                // BaseName with Number "SP-3" stores "SP-3".
                var label = string.IsNullOrWhiteSpace(d.BaseName) ? d.Number : d.BaseName;
                foreach (var r in all)
                {
                    if (string.IsNullOrEmpty(r.Handle) || !handles.Contains(r.Handle)) continue;
                    // bag must return a non-null list belonging to the record, because labels are
                    // added to it directly.
                    var list = bag(r);
                    // An existing label is skipped without counting, so two drawings sharing one
                    // label add it once and the total counts only new entries.
                    if (list.Contains(label)) continue;
                    list.Add(label);
                    count++;
                }
            }
            return count;
        }
    }
}
