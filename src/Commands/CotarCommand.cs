/*
 * Adds chained linear dimensions to a paper-space detail by turning the bounding boxes of selected
 * objects into ordered point chains and issuing them as typed command strings. Cotar checks the
 * space, asks once for a detail entity and a mode, then loops over direction, an optional layer
 * filter, object selection and a line position. Each pass calls ComputePoints to sort the boxes
 * and pick edge or centre points, then BuildCommand to format them into one command string that is
 * queued. The queue is sent to the document only after the loop ends, so chains collected before
 * ESC are still executed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RalviLia.UI.Localization;

namespace RalviLia.Commands;

public class CotarCommand
{
    /// <summary>
    /// The mode is picked once per command from translated keywords and selects which points
    /// ComputePoints emits for each box.
    /// </summary>
    private enum CotarMode { Dentro, Eixos, BEB }

    /// <summary>
    /// Runs the whole interaction; the detail pick and mode stay fixed while each loop pass adds at
    /// most one queued chain.
    /// </summary>
    [CommandMethod("STEELXCOTAR")]
    public void Cotar()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        Editor? ed = doc?.Editor;
        // Without an active document there is no editor to prompt, so the command ends silently.
        if (doc == null || ed == null) return;

        var db = doc.Database;
        // Dimensioning needs paper space with the paper-space viewport itself active (CVPORT 1);
        // model space and a model-space viewport in a layout are refused.
        if (db.TileMode || (short)Application.GetSystemVariable("CVPORT") != 1)
        { ed.WriteMessage($"\n{LocalizationManager.Get("Cmd_CotarPaperSpace")}"); return; }

        // 1 — detail selection (ESC cancels the whole command)
        var detReq = new PromptEntityOptions(
            $"\n{LocalizationManager.Get("Cmd_CotarSelectDetail")}");
        detReq.SetRejectMessage($"\n{LocalizationManager.Get("Cmd_CotarInvalidEntity")}");
        detReq.AllowNone = false;
        var detRes = ed.GetEntity(detReq);
        if (detRes.Status != PromptStatus.OK) return;
        // The picked point, not the entity id, is what reaches the command string as its first
        // argument.
        var detPt = detRes.PickedPoint;

        // 2 — dimensioning mode
        // Dentro: both edges of each object
        // Eixos: centre of each object
        // BEB: first edge + centres + last edge
        string kwDentro = LocalizationManager.Get("Cmd_CotarKey_Dentro");
        string kwEixos = LocalizationManager.Get("Cmd_CotarKey_Eixos");
        string kwBeb = LocalizationManager.Get("Cmd_CotarKey_BEB");
        var modeOpt = new PromptKeywordOptions(
            $"\n{LocalizationManager.Get("Cmd_CotarModePrompt")} [{kwDentro}/{kwEixos}/{kwBeb}]: ",
            $"{kwDentro} {kwEixos} {kwBeb}");
        modeOpt.AllowNone = true;
        modeOpt.Keywords.Default = kwDentro;
        // Keywords are localized, so the result is compared against the same translated strings
        // later, never against fixed literals.
        var modeRes = ed.GetKeywords(modeOpt);
        // Enter/Space no input de palavra-chave retorna PromptStatus.None (5000),
        // diferente de PromptStatus.OK (5100). Aceita ambos para não travar
        // o loop quando o usuário pressiona Enter para aceitar o padrão.
        if (modeRes.Status != PromptStatus.OK && modeRes.Status != PromptStatus.None)
            return;

        // Mapeia o keyword exibido para o enum interno
        CotarMode mode = CotarMode.Dentro;
        // Any result other than the Eixos or BEB keyword, including an empty one, leaves the
        // Dentro default.
        if (modeRes.StringResult == kwEixos) mode = CotarMode.Eixos;
        else if (modeRes.StringResult == kwBeb) mode = CotarMode.BEB;

        // 3 — main loop
        var queuedCommands = new List<string>();

        // The loop ends only on a cancel at the direction, layer, selection or point prompt; other
        // non-OK results just restart the pass at the direction prompt.
        while (true)
        {
            // Direction — default Horizontal = series along X
            var dirOpt = new PromptKeywordOptions(
                $"\n{LocalizationManager.Get("Cmd_CotarDirectionPrompt")}",
                "Horizontal Vertical");
            dirOpt.AllowNone = true;
            dirOpt.Keywords.Default = "Horizontal";
            var dirRes = ed.GetKeywords(dirOpt);

            // Enter aceita o padrão (OK/None); qualquer outra saída (ESC)
            // significa que o usuário quer finalizar e enviar a fila acumulada.
            if (dirRes.Status != PromptStatus.OK && dirRes.Status != PromptStatus.None) break;
            // Only the exact literal Vertical turns the series vertical; everything else,
            // including the default, is horizontal.
            bool isHorizontal = dirRes.StringResult != "Vertical"; // enum em inglês intencional — ponto crítico

            // Layer filter (optional) — ENTER without entity = no filter (normal behavior)
            HashSet<string>? allowedLayers = null;
            var layerSelOpts = new PromptSelectionOptions
            {
                AllowDuplicates = false
            };
            layerSelOpts.MessageForAdding = $"\n{LocalizationManager.Get("Cmd_CotarLayerPrompt")}";
            var layerSel = ed.GetSelection(layerSelOpts);
            // The filter is the set of layers of the entities picked here, matched without regard
            // to case; picking two objects on one layer yields a single entry.
            if (layerSel.Status == PromptStatus.OK && layerSel.Value.Count > 0)
            {
                allowedLayers = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (var id in layerSel.Value.GetObjectIds())
                        if (tr.GetObject(id, OpenMode.ForRead) is Entity le)
                            allowedLayers.Add(le.Layer);
                    tr.Commit();
                }
                ed.WriteMessage($"\n{string.Format(LocalizationManager.Get("Cmd_CotarLayerResult"), string.Join(", ", allowedLayers))}");
            }
            else if (layerSel.Status == PromptStatus.Cancel) break;
            else ed.WriteMessage($"\n{LocalizationManager.Get("Cmd_CotarNoFilter")}");

            // Select objects (crossing included; user can Add more)
            var selOpts = new PromptSelectionOptions();
            selOpts.MessageForAdding = $"\n{LocalizationManager.Get("Cmd_CotarSelectObjects")}";
            var sel = ed.GetSelection(selOpts);
            if (sel.Status == PromptStatus.Cancel) break;
            if (sel.Status != PromptStatus.OK) continue;

            // Collect extent boxes, filtering by layer if specified
            var extents = new List<Extents3d>();
            using (var tr = db.TransactionManager.StartTransaction())
            {
                foreach (var id in sel.Value.GetObjectIds())
                {
                    if (tr.GetObject(id, OpenMode.ForRead) is Entity en)
                    {
                        // With no filter every entity passes; with one, only entities whose layer
                        // is in the set contribute a box.
                        if (allowedLayers == null || allowedLayers.Contains(en.Layer))
                        {
                            // Entities whose extents cannot be computed throw here and are
                            // skipped, so they count as filtered out in the message below.
                            try { extents.Add(en.GeometricExtents); } catch { }
                        }
                    }
                }
                tr.Commit();
            }

            // The reported count compares kept boxes with the full selection, so it also includes
            // entities dropped for lacking extents.
            if (allowedLayers != null && extents.Count < sel.Value.Count)
                ed.WriteMessage($"\n{string.Format(LocalizationManager.Get("Cmd_CotarLayerFiltered"), extents.Count, sel.Value.Count)}");

            // A chain needs two boxes; the pass restarts at the direction prompt instead of ending
            // the command.
            if (extents.Count < 2) { ed.WriteMessage($"\n{LocalizationManager.Get("Cmd_CotarMin2")}"); continue; }

            // Dimension line position
            string dirLabel = isHorizontal ? LocalizationManager.Get("Cmd_CotarHorizontal") : LocalizationManager.Get("Cmd_CotarVertical");
            var posRes = ed.GetPoint($"\n{string.Format(LocalizationManager.Get("Cmd_CotarPosition"), dirLabel)}");
            if (posRes.Status == PromptStatus.Cancel) break;
            if (posRes.Status != PromptStatus.OK) continue;
            // This point both places the dimension line and decides in ComputePoints which side of
            // the objects is measured.
            var dimLinePt = posRes.Value;

            // Compute chain of points
            var pts = ComputePoints(extents, mode, isHorizontal, dimLinePt);
            if (pts.Count < 2) continue;

            // Build command string and queue it
            string cmd = BuildCommand(detPt, pts, dimLinePt);
            // Chains are only queued here; nothing is drawn until the loop finishes.
            queuedCommands.Add(cmd);

            ed.WriteMessage($"\n{string.Format(LocalizationManager.Get("Cmd_CotarChainDone"), pts.Count, dirLabel)}");
        }

        // Send all queued commands at once (avoids data-loss on ESC)
        foreach (var cmd in queuedCommands)
            doc.SendStringToExecute(cmd, true, false, false);

        // The count message is skipped when the user cancelled before finishing any chain.
        if (queuedCommands.Count > 0)
            ed.WriteMessage($"\n{string.Format(LocalizationManager.Get("Cmd_CotarSending"), queuedCommands.Count)}");
    }

    // ------------------------------------------------------------------ //

    private static List<Point3d> ComputePoints(
        List<Extents3d> extents, CotarMode mode, bool isHorizontal, Point3d dimPt)
    {
        var pts = new List<Point3d>();

        // Both branches mirror each other with X and Y swapped; all output points get Z = 0.
        if (isHorizontal)
        {
            // Series along X -> one chain for all objects
            var ordered = extents.OrderBy(e => e.MinPoint.X).ToList();
            double avgCenterY = ordered.Average(e => CenterY(e));
            // Example: box centres at Y 5 and 15 average to 10; a line picked at Y -20 is below,
            // so every point uses its box's bottom edge (MinPoint.Y), otherwise the top.
            bool useLowerSide = dimPt.Y < avgCenterY;

            for (int i = 0; i < ordered.Count; i++)
            {
                var e = ordered[i];
                double sideY = useLowerSide ? e.MinPoint.Y : e.MaxPoint.Y;
                // Example for boxes spanning X 0–10, 20–30 and 40–50: Dentro gives
                // 0,10,20,30,40,50; Eixos gives 5,25,45; BEB gives 0,5,25,45,50.
                switch (mode)
                {
                    case CotarMode.Dentro:
                        pts.Add(new Point3d(e.MinPoint.X, sideY, 0));
                        pts.Add(new Point3d(e.MaxPoint.X, sideY, 0));
                        break;
                    case CotarMode.Eixos:
                        pts.Add(new Point3d(CenterX(e), sideY, 0));
                        break;
                    case CotarMode.BEB:
                        // ComputePoints is only reached with two or more boxes, so this single-box
                        // branch is a guard for other callers.
                        if (ordered.Count == 1)
                        {
                            // Single object: treat as Dentro
                            pts.Add(new Point3d(e.MinPoint.X, sideY, 0));
                            pts.Add(new Point3d(e.MaxPoint.X, sideY, 0));
                        }
                        else if (i == 0)
                        {
                            // First: start Dentro + middle Eixos
                            pts.Add(new Point3d(e.MinPoint.X, sideY, 0));
                            pts.Add(new Point3d(CenterX(e), sideY, 0));
                        }
                        else if (i == ordered.Count - 1)
                        {
                            // Last: EIXO + end ponto interno
                            pts.Add(new Point3d(CenterX(e), sideY, 0));
                            pts.Add(new Point3d(e.MaxPoint.X, sideY, 0));
                        }
                        else
                        {
                            // Intermediate: SÓ ponto EIXO — NUNCA ponto interno
                            pts.Add(new Point3d(CenterX(e), sideY, 0));
                        }
                        break;
                }
            }
        }
        else
        {
            // Series along Y (one chain for all objects)
            var ordered = extents.OrderBy(e => e.MinPoint.Y).ToList();
            double avgCenterX = ordered.Average(e => CenterX(e));
            // A line picked left of the average centre X uses each box's left edge, otherwise its
            // right edge.
            bool useLeftSide = dimPt.X < avgCenterX;

            for (int i = 0; i < ordered.Count; i++)
            {
                var e = ordered[i];
                double sideX = useLeftSide ? e.MinPoint.X : e.MaxPoint.X;
                switch (mode)
                {
                    case CotarMode.Dentro:
                        pts.Add(new Point3d(sideX, e.MinPoint.Y, 0));
                        pts.Add(new Point3d(sideX, e.MaxPoint.Y, 0));
                        break;
                    case CotarMode.Eixos:
                        pts.Add(new Point3d(sideX, CenterY(e), 0));
                        break;
                    case CotarMode.BEB:
                        if (ordered.Count == 1)
                        {
                            // Single object: treat as Dentro
                            pts.Add(new Point3d(sideX, e.MinPoint.Y, 0));
                            pts.Add(new Point3d(sideX, e.MaxPoint.Y, 0));
                        }
                        else if (i == 0)
                        {
                            // First: start Dentro + middle Eixos
                            pts.Add(new Point3d(sideX, e.MinPoint.Y, 0));
                            pts.Add(new Point3d(sideX, CenterY(e), 0));
                        }
                        else if (i == ordered.Count - 1)
                        {
                            // Last: EIXO + end ponto interno
                            pts.Add(new Point3d(sideX, CenterY(e), 0));
                            pts.Add(new Point3d(sideX, e.MaxPoint.Y, 0));
                        }
                        else
                        {
                            // Intermediate: SÓ ponto EIXO — NUNCA ponto interno
                            pts.Add(new Point3d(sideX, CenterY(e), 0));
                        }
                        break;
                }
            }
        }

        return pts;
    }

    /// <summary>
    /// Needs at least two points in pts, since the first two are read unconditionally.
    /// </summary>
    private static string BuildCommand(Point3d detPt, List<Point3d> pts, Point3d dimLinePt)
    {
        var sb = new StringBuilder();
        // The leading underscore requests the command by its non-localized name; each value is
        // followed by a space so the command line reads it as a separate input.
        sb.Append("_AstM16CommDetAddUCSLinearDim ");
        sb.AppendFormat("{0},{1} ", F(detPt.X), F(detPt.Y));
        // The dimension-line position is inserted after the first two chain points, and the rest
        // of the chain follows it. Example with five points: detail, p0, p1, line point, p2, p3,
        // p4.
        sb.AppendFormat("{0},{1} ", F(pts[0].X), F(pts[0].Y));
        sb.AppendFormat("{0},{1} ", F(pts[1].X), F(pts[1].Y));
        sb.AppendFormat("{0},{1} ", F(dimLinePt.X), F(dimLinePt.Y));
        for (int i = 2; i < pts.Count; i++)
            sb.AppendFormat("{0},{1} ", F(pts[i].X), F(pts[i].Y));
        // The two newlines end the point input and the command after the last chain point.
        sb.Append("\n\n");

        return sb.ToString();
    }

    // ------------------------------------------------------------------ //

    private static double CenterX(Extents3d e) => (e.MinPoint.X + e.MaxPoint.X) / 2.0;
    private static double CenterY(Extents3d e) => (e.MinPoint.Y + e.MaxPoint.Y) / 2.0;
    /// <summary>
    /// Invariant culture keeps the decimal separator a dot, so it cannot clash with the comma
    /// between X and Y; 12.5 becomes 12.5000.
    /// </summary>
    private static string F(double v) => v.ToString("F4", System.Globalization.CultureInfo.InvariantCulture);
}
