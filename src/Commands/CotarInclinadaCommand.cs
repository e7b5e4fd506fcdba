using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using RalviLia.UI.Localization;

using Autodesk.AutoCAD.ApplicationServices;

namespace RalviLia.Commands
{
    /// <summary>
    /// Comando STEELXCOTARINCLINADA — lê geometria no AutoCAD e envia _AstM4CommDetAddSlopeLinearDim.
    ///
    /// Fluxo:
    ///   1. Pick de detail existente → ponto dna.
    ///   2. Modo de cota: Dentro / Eixos / BEB.
    ///   3. Filtro opcional de layer.
    ///   4. Seleciona ≥2 objetos → extents → centróides para slope; → pontos de cota conforme modo.
    ///   5. Pick ponto de cota.
    ///   6. Constrói o comando e envia para o plugin C++ via SendStringToExecute.
    /// </summary>
    public class CotarInclinadaCommand
    {
        private enum CotarMode { Dentro, Eixos, BEB }

        [CommandMethod("STEELXCOTARINCLINADA", CommandFlags.Modal)]
        public void CotarInclinada()
        {
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            var ed  = doc?.Editor;
            if (doc == null || ed == null) return;

            var db = doc.Database;
            // Model space is rejected here; only paper space with the paper viewport active
            // (CVPORT 1, checked next) is accepted, since the detail and dimension points are read
            // in that space.
            if (db.TileMode) { ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_CotarPaperSpace")); return; }
            if ((short)Autodesk.AutoCAD.ApplicationServices.Core.Application.GetSystemVariable("CVPORT") != 1) { ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_CotarPaperSpace")); return; }

            // ── 1. Pick de detail ─────────────────────────────────────────────
            var detOpts = new PromptEntityOptions("\n" + LocalizationManager.Get("Cmd_CotarSelectDetail"));
            detOpts.SetRejectMessage("\n" + LocalizationManager.Get("Cmd_CotarInvalidEntity"));
            detOpts.AllowNone = false;
            var detRes = ed.GetEntity(detOpts);
            if (detRes.Status != PromptStatus.OK) return;

            // Only the picked point is kept; it is sent later as the detail locator, so the picked
            // entity itself is never opened.
            var detPt = detRes.PickedPoint;

            // ── 2. Modo de cota ───────────────────────────────────────────────
            string kwDentro = LocalizationManager.Get("Cmd_CotarKey_Dentro");
            string kwEixos  = LocalizationManager.Get("Cmd_CotarKey_Eixos");
            string kwBeb    = LocalizationManager.Get("Cmd_CotarKey_BEB");
            var modeOpts = new PromptKeywordOptions(
                $"\n{LocalizationManager.Get("Cmd_CotarModePrompt")} [{kwDentro}/{kwEixos}/{kwBeb}]: ",
                $"{kwDentro} {kwEixos} {kwBeb}");
            // Enter with no keyword returns None and falls through to the Dentro default.
            modeOpts.AllowNone = true;
            modeOpts.Keywords.Default = kwDentro;
            var modeRes = ed.GetKeywords(modeOpts);
            if (modeRes.Status != PromptStatus.OK && modeRes.Status != PromptStatus.None) return;

            var mode = CotarMode.Dentro;
            if (modeRes.StringResult == kwEixos) mode = CotarMode.Eixos;
            else if (modeRes.StringResult == kwBeb) mode = CotarMode.BEB;

            // ── 3 & 4. Loop: selecionar objetos → dimensionar → repetir ──────
            var commandsToSend = new List<string>();

            // Each pass builds one command; ESC at any prompt ends the loop and sends everything
            // queued so far, so earlier chains are not lost.
            while (true)
            {
                // Filtro de layer (solicitado a cada iteração)
                HashSet<string>? layerFilter = null;
                {
                    var layerOpts = new PromptSelectionOptions { AllowDuplicates = false };
                    layerOpts.MessageForAdding = "\n" + LocalizationManager.Get("Cmd_CotarLayerPrompt");
                    var layerSel = ed.GetSelection(layerOpts);

                    if (layerSel.Status == PromptStatus.Cancel)
                        break; // ESC → termina loop

                    // An empty or non-OK layer selection means no filter, and every selected
                    // object counts.
                    if (layerSel.Status == PromptStatus.OK && layerSel.Value.Count > 0)
                    {
                        layerFilter = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        using var ltr = db.TransactionManager.StartTransaction();
                        foreach (ObjectId id in layerSel.Value.GetObjectIds())
                            if (ltr.GetObject(id, OpenMode.ForRead) is Entity le)
                                layerFilter.Add(le.Layer);
                        ltr.Commit();

                        ed.WriteMessage("\n" + string.Format(
                            LocalizationManager.Get("Cmd_CotarLayerResult"),
                            string.Join(", ", layerFilter)));
                    }
                    else
                    {
                        ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_CotarNoFilter"));
                    }
                }

                // Seleciona ≥2 objetos (ESC = encerra loop)
                var selOpts = new PromptSelectionOptions();
                selOpts.MessageForAdding = "\n" + LocalizationManager.Get("Cmd_CotarSelectObjects");
                var selRes = ed.GetSelection(selOpts);

                if (selRes.Status == PromptStatus.Cancel)
                    break; // ESC → termina loop
                if (selRes.Status != PromptStatus.OK)
                    continue;

                var extents = new List<Extents3d>();
                // Objects without computable extents throw on GeometricExtents and are skipped
                // silently.
                using (var tr = db.TransactionManager.StartTransaction())
                {
                    foreach (ObjectId id in selRes.Value.GetObjectIds())
                    {
                        if (tr.GetObject(id, OpenMode.ForRead) is not Entity ent) continue;
                        if (layerFilter != null && !layerFilter.Contains(ent.Layer)) continue;
                        try { extents.Add(ent.GeometricExtents); } catch { }
                    }
                    tr.Commit();
                }

                // The count compares kept extents against the whole selection, so skipped objects
                // without extents also show up as filtered.
                if (layerFilter != null && extents.Count < selRes.Value.Count)
                    ed.WriteMessage("\n" + string.Format(
                        LocalizationManager.Get("Cmd_CotarLayerFiltered"),
                        extents.Count, selRes.Value.Count));

                // At least two extents are needed because the slope direction comes from the first
                // two.
                if (extents.Count < 2)
                {
                    ed.WriteMessage("\n" + LocalizationManager.Get("Cmd_CotarMin2"));
                    continue; // repete sem incluir com <2
                }

                // Pick ponto de cota
                var dimOpts = new PromptPointOptions("\n" + LocalizationManager.Get("Cmd_CotarInclinadaDimPos"));
                dimOpts.AllowNone = false;
                var dimRes = ed.GetPoint(dimOpts);

                if (dimRes.Status == PromptStatus.Cancel)
                    break; // ESC no pick de cota → encerra loop
                if (dimRes.Status != PromptStatus.OK)
                    continue;

                var dimLinePt = dimRes.Value;

                // ── 5. Calcula slope e chain ──────────────────────────────────
                var (slope, chain) = ComputeSlopeAndChain(extents, mode);
                // Guards the indexing in BuildCommand, which reads chain[0], chain[1] and
                // slope[0..1] unconditionally.
                if (chain.Count < 2 || slope.Count != 2) continue;

                // ── 6. Monta e empilha o comando ──────────────────────────────
                var cmd = BuildCommand(detPt, slope, chain, dimLinePt);
                commandsToSend.Add(cmd);

                ed.WriteMessage("\n" + string.Format(
                    LocalizationManager.Get("Cmd_CotarChainDone"),
                    chain.Count, "slope"));
            }

            // ── Envia todos os comandos para o plugin C++ ─────────────────────
            foreach (var cmd in commandsToSend)
                doc.SendStringToExecute(cmd, activate: true, wrapUpInactiveDoc: false, echoCommand: false);

            if (commandsToSend.Count > 0)
                ed.WriteMessage("\n" + string.Format(LocalizationManager.Get("Cmd_CotarSending"), commandsToSend.Count));
        }

        // ── Lógica de slope e chain ───────────────────────────────────────────

        /// <summary>
        /// Slope = centróides dos dois primeiros objetos da seleção.
        /// Chain depende do modo:
        ///   Dentro — ambos os cantos projetados em cada objeto
        ///   Eixos  — apenas centróides
        ///   BEB    — config mista (cantos nas pontas)
        /// </summary>
        private static (List<Point3d> slope, List<Point3d> chain) ComputeSlopeAndChain(
            List<Extents3d> extents, CotarMode mode)
        {
            // Slope mede a direção entre os 2 primeiros objetos selecionados.
            var ci = Centroid(extents[0]);
            // Order follows selection order, not position, so the slope runs from the first picked
            // object to the second.
            var cf = Centroid(extents[1]);

            var slope = new List<Point3d> { ci, cf };

            // Direção: do primeiro para o segundo objeto
            var dir = new Vector2d(cf.X - ci.X, cf.Y - ci.Y);
            // Coincident centroids give a zero vector that cannot be normalised; horizontal is
            // used instead.
            if (dir.Length < 1e-9) dir = new Vector2d(1, 0); // fallback: horizontal
            dir = dir.GetNormal();

            // Ordena todos os objetos por posição na direção do slope
            var ordered = extents
                .OrderBy(e => Dot(Centroid(e), dir))
                .ToList();

            var chain = new List<Point3d>();

            // Dentro yields 2 points per object, Eixos 1, BEB n+2 for n objects (n ≥ 2); e.g. 3
            // objects in BEB give corner, centroid, centroid, centroid, corner.
            for (int i = 0; i < ordered.Count; i++)
            {
                var e = ordered[i];
                switch (mode)
                {
                    case CotarMode.Dentro:
                        // Sempre 2 pontos: cantos mais extremo e mais oposto do objeto
                        chain.Add(MinProjCorner(e, dir));
                        chain.Add(MaxProjCorner(e, dir));
                        break;

                    case CotarMode.Eixos:
                        // Sempre 1 ponto: centróide de cada objeto
                        chain.Add(Centroid(e));
                        break;

                    case CotarMode.BEB:
                        // Unreachable from the command, which needs two extents, but keeps the
                        // method valid for a single input.
                        if (ordered.Count == 1)
                        {
                            // Degenerado: com 1 objeto, cantos nas duas pontas
                            chain.Add(MinProjCorner(e, dir));
                            chain.Add(MaxProjCorner(e, dir));
                        }
                        else if (i == 0)
                        {
                            // Primeiro com mais: canto | centróide
                            chain.Add(MinProjCorner(e, dir));
                            chain.Add(Centroid(e));
                        }
                        else if (i == ordered.Count - 1)
                        {
                            // Último com mais: centróide | canto
                            chain.Add(Centroid(e));
                            chain.Add(MaxProjCorner(e, dir));
                        }
                        else
                        {
                            // Intermediários: só centróide
                            chain.Add(Centroid(e));
                        }
                        break;
                }
            }

            return (slope, chain);
        }

        /// <summary>
        /// Z is dropped to 0; all chain and slope math is 2D in the detail plane.
        /// </summary>
        private static Point3d Centroid(Extents3d e)
            => new Point3d(CenterX(e), CenterY(e), 0);

        private static double Dot(Point3d p, Vector2d dir)
            => p.X * dir.X + p.Y * dir.Y;

        /// <summary>
        /// Only the four XY corners are used, so the box is treated as flat.
        /// </summary>
        private static Point3d[] Corners(Extents3d e) => new[]
        {
            new Point3d(e.MinPoint.X, e.MinPoint.Y, 0),
            new Point3d(e.MinPoint.X, e.MaxPoint.Y, 0),
            new Point3d(e.MaxPoint.X, e.MinPoint.Y, 0),
            new Point3d(e.MaxPoint.X, e.MaxPoint.Y, 0),
        };

        /// <summary>Canto do bounding box com menor projeção na direção dir (mais "início" do slope).</summary>
        private static Point3d MinProjCorner(Extents3d e, Vector2d dir)
            => Corners(e).OrderBy(c => Dot(c, dir)).First();

        /// <summary>Canto do bounding box com maior projeção na direção dir (mais "fim" do slope).</summary>
        private static Point3d MaxProjCorner(Extents3d e, Vector2d dir)
            => Corners(e).OrderBy(c => Dot(c, dir)).Last();

        // ── Monta o comando _AstM4CommDetAddSlopeLinearDim ───────────────────

        private static string BuildCommand(
            Point3d detPt,
            List<Point3d> slope,
            List<Point3d> chain,
            Point3d dimLinePt)
        {
            // Argument order is fixed: detail point, slope start/end, first two chain points,
            // dimension line point, then remaining chain points.
            var sb = new StringBuilder();
            sb.Append("_AstM4CommDetAddSlopeLinearDim ");

            sb.AppendFormat("{0},{1} ", F(detPt.X), F(detPt.Y));          // dna
            sb.AppendFormat("{0},{1} ", F(slope[0].X), F(slope[0].Y));    // start
            sb.AppendFormat("{0},{1} ", F(slope[1].X), F(slope[1].Y));    // end
            sb.AppendFormat("{0},{1} ", F(chain[0].X), F(chain[0].Y));    // pt1
            sb.AppendFormat("{0},{1} ", F(chain[1].X), F(chain[1].Y));    // pt2
            sb.AppendFormat("{0},{1} ", F(dimLinePt.X), F(dimLinePt.Y));  // dimPt

            for (int i = 2; i < chain.Count; i++)                         // pt3, pt4...
                sb.AppendFormat("{0},{1} ", F(chain[i].X), F(chain[i].Y));

            // The trailing blank lines end the point input of the sent command.
            sb.Append("\n\n");
            return sb.ToString();
        }

        // ── Helpers ───────────────────────────────────────────────────────────

        private static double CenterX(Extents3d e) => (e.MinPoint.X + e.MaxPoint.X) / 2.0;
        private static double CenterY(Extents3d e) => (e.MinPoint.Y + e.MaxPoint.Y) / 2.0;

        /// <summary>
        /// Invariant culture with four decimals keeps "." as separator, so "x,y" pairs are not
        /// broken by a comma decimal; e.g. 12.5 → "12.5000".
        /// </summary>
        private static string F(double v) => v.ToString("F4", CultureInfo.InvariantCulture);
    }
}
