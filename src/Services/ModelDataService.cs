/*
 * Reads the model objects of the active Advance Steel document into ElementRecord rows, then
 * groups the structural rows into shop assemblies. Both public collectors lock the document and
 * open an Advance Steel transaction and an AutoCAD transaction. Each opened object goes through
 * TryBuild, which picks a type-specific builder that ends in FillAtomicFields. BuildAssemblyEdges
 * runs while both transactions are still open. After unlocking, AssignMainPartHandles runs a
 * union-find over those edges, so each structural row gets the handle of its group's main part,
 * and each in-shop bolt or anchor gets it through the fastener map. Every grouping pass resets the
 * static LastConflictLogPath, and sets it again when a group holds two or more main parts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using System.Reflection;
using RalviLia.Models;
using ObjectId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace RalviLia.Services
{
    /// <summary>
    /// All members are static and work on whichever document is active when they are called; the
    /// only state kept between calls is LastConflictLogPath.
    /// </summary>
    internal static class ModelDataService
    {
        /// <summary>
        /// Gathers every id that the accept-all class filter returns. An object that fails to open,
        /// returns null, builds no record or throws is skipped on its own. When includeNegatives is
        /// false, rows whose single part mark parses as a negative integer are also dropped. Edges
        /// are still built from the full id array, so a dropped bolt can still appear in the
        /// fastener map, but only listed rows receive a MainPartHandle.
        /// </summary>
        public static List<ElementRecord> CollectElements(bool includeNegatives = false)
        {
            var list = new List<ElementRecord>();
            // These stay null when no document is active or an exception escapes before edge
            // collection; AssignMainPartHandles then groups without edges, and every row ends up
            // with its own handle.
            List<(string, string)>? assemblyEdges = null;
            Dictionary<string, string>? fastenerMap = null;

            // The finally block releases the lock on every path, including after an abort.
            DocumentManager.LockCurrentDocument();
            Autodesk.AdvanceSteel.CADAccess.Transaction tr = Autodesk.AdvanceSteel.CADAccess.TransactionManager.StartTransaction();
            try
            {
                var acadDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (acadDoc != null)
                {
                    // Disposed at the end of the if block; the layer-table reads in the builders
                    // run inside it, and if an exception skips the Commit below, disposing ends it
                    // without committing.
                    using var acadTr = acadDoc.Database.TransactionManager.StartTransaction();
                    ClassTypeFilter clsFilter = new ClassTypeFilter();
                    clsFilter.AcceptAllFirst();
                    ObjectId[]? ids;
                    // When the id array comes back null, no rows are built, and BuildAssemblyEdges
                    // returns empty collections for it.
                    DatabaseManager.GetModelObjectIds(out ids, clsFilter);

                    if (ids != null)
                    {
                        foreach (ObjectId id in ids)
                        {
                            try
                            {
                                // An exception from Open or from any builder is caught by the
                                // catch below, and only this object is lost.
                                FilerObject fo = DatabaseManager.Open(id);
                                if (fo == null) continue;
                                var record = TryBuild(fo, acadTr);
                                if (record == null) continue;
                                // Example: a mark of "-2" is dropped here, while "P30" or an empty
                                // mark is kept.
                                if (!includeNegatives && HasNegativeSinglePartMark(record)) continue;
                                list.Add(record);
                            }
                            catch
                            {
                                // FilerObject não suportado
                            }
                        }
                    }

                    // Coleta arestas de assembly antes de confirmar as transações.
                    (assemblyEdges, fastenerMap) = BuildAssemblyEdges(ids);
                    // Committed only after edge collection, so every object opened for edges is
                    // also read under both transactions.
                    acadTr.Commit();
                }

                // Also reached when no document is active; the list is then empty, and an Advance
                // Steel transaction that did no work is committed.
                tr.Commit();
            }
            catch
            {
                // An exception that escapes the per-object catch, for example from the id query,
                // lands here; rows gathered so far are still grouped and returned.
                tr.Abort();
            }
            finally
            {
                DocumentManager.UnlockCurrentDocument();
            }

            // Runs after the document is unlocked; it works only on the in-memory rows and may
            // write a diagnostic log file.
            AssignMainPartHandles(list, assemblyEdges, fastenerMap);
            return list;
        }

        /// <summary>
        /// Coleta elementos a partir da seleção atual do usuário (objetos não selecionados são ignorados).
        /// </summary>
        public static List<ElementRecord> CollectFromAsSelection()
        {
            var list = new List<ElementRecord>();

            List<ObjectId> selected;
            try
            {
                // A selection call that throws returns an empty list before the document is locked
                // or a transaction starts; a null result counts as no selection.
                selected = UserInteraction.SelectObjects() ?? new List<ObjectId>();
            }
            catch
            {
                return list;
            }
            if (selected.Count == 0) return list;

            List<(string, string)>? assemblyEdges = null;
            Dictionary<string, string>? fastenerMap = null;

            DocumentManager.LockCurrentDocument();
            Autodesk.AdvanceSteel.CADAccess.Transaction tr = Autodesk.AdvanceSteel.CADAccess.TransactionManager.StartTransaction();
            try
            {
                var acadDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                if (acadDoc != null)
                {
                    using var acadTr = acadDoc.Database.TransactionManager.StartTransaction();
                    // Unlike CollectElements, no negative-mark filter is applied here, so rows
                    // with negative single part marks stay in the list.
                    foreach (ObjectId id in selected)
                    {
                        try
                        {
                            FilerObject fo = DatabaseManager.Open(id);
                            if (fo == null) continue;
                            var record = TryBuild(fo, acadTr);
                            if (record != null) list.Add(record);
                        }
                        catch
                        {
                            // FilerObject não suportado
                        }
                    }

                    // Coleta arestas de assembly antes de confirmar as transações.
                    (assemblyEdges, fastenerMap) = BuildAssemblyEdges(selected.ToArray());
                    acadTr.Commit();
                }

                tr.Commit();
            }
            catch
            {
                // Abort and unlock are each wrapped so a failure in either cannot escape; rows
                // gathered so far are still grouped and returned.
                try { tr.Abort(); } catch { }
            }
            finally
            {
                try { DocumentManager.UnlockCurrentDocument(); } catch { }
            }

            AssignMainPartHandles(list, assemblyEdges, fastenerMap);
            return list;
        }

        // ── TryBuild: tenta cada subclasse específica ─────────────────────────

        /// <summary>
        /// Constrói um ElementRecord a partir de qualquer FilerObject do Advance Steel.
        /// Trata em ordem: AnchorPattern, ScrewBoltPattern, Grating, PlateBase, Beam,
        /// e qualquer AtomicElement genérico via reflection.
        /// Retorna null se o objeto não for um elemento estrutural suportado.
        /// </summary>
        internal static ElementRecord? TryBuild(FilerObject obj, Transaction? acadTr = null)
        {
            ElementRecord? result = null;

            // AnchorPattern deve vir antes de ScrewBoltPattern (AnchorPattern herda de ScrewBoltPattern)
            if (obj.IsKindOf(FilerObject.eObjectType.kAnchor))
                result = BuildAnchor(obj as AnchorPattern, acadTr);
            else if (obj.IsKindOf(FilerObject.eObjectType.kScrewBoltPattern))
                result = BuildBolt(obj as ScrewBoltPattern, acadTr);
            else if (obj.IsKindOf(FilerObject.eObjectType.kGrating))
                result = BuildGrating(obj as Grating, acadTr);
            else if (obj.IsKindOf(FilerObject.eObjectType.kPlateBase))
                result = BuildPlate(obj as PlateBase, acadTr);
            else if (obj.IsKindOf(FilerObject.eObjectType.kBeam))
                result = BuildBeam(obj as Beam, acadTr);
            else
            {
                // Elementos de conexão não entram como elementos estruturais.
                if (obj.IsKindOf(FilerObject.eObjectType.kConnectionElement))
                    return null;

                // Fallback genérico: qualquer AtomicElement (cobre Wall, Slab, Footing,
                // TimberBeam, PolyBeam, CompoundStraightBeam, etc.)
                var el = obj as AtomicElement;
                // An AtomicElement reaches this point only if it is not an anchor, bolt pattern,
                // grating, plate, beam or connection element. Anything that is not an
                // AtomicElement goes to BuildFilerObjectGeneric, which can still reject it.
                if (el != null)
                    result = BuildGenericElement(el, acadTr);
                else
                    // Último recurso: objetos que não derivam de AtomicElement
                    result = BuildFilerObjectGeneric(obj, acadTr);
            }

            // Guarda o handle do objeto Advance Steel no registro.
            if (result != null)
            {
                // Uses the same handle text the builders store in Handle, written once here for
                // every builder path; if reading the handle fails, AsObjectId is not set by this
                // method.
                try { result.AsObjectId = obj.Handle.ToString(); }
                catch { }
            }

            // Null when the object is a connection element, when the cast in the chosen builder
            // gave null, or when BuildFilerObjectGeneric found neither Material nor ExportToACIS.
            return result;
        }

        /// <summary>
        /// Preenche os campos gerais de qualquer elemento do Advance Steel.
        /// Layer é lido via CADAccess.FilerObject.Layer.
        /// UserAttr01–10 são os campos de atributo de usuário.
        /// </summary>
        private static void FillAtomicFields(AtomicElement elem, ElementRecord r, Transaction? acadTr = null)
        {
            int prefixPos = 0;

            // AWP Point Data: lido por elemento quando há transação AutoCAD.
            if (acadTr != null)
            {
                // Called only when an AutoCAD transaction is given, and not inside a try. If Read
                // throws, this method exits, and in the collector loops the whole object is
                // skipped.
                var awp = AwpDataService.Read(elem, acadTr);
                r.Cwa = awp.Cwa;
                r.Cwp = awp.Cwp;
                r.Iwp = awp.Iwp;
                r.AwpInfo1 = awp.Info1;
                r.AwpInfo2 = awp.Info2;
                r.AwpInfo3 = awp.Info3;
                r.AwpInfo4 = awp.Info4;
                r.AwpInfo5 = awp.Info5;
                r.AwpInfo6 = awp.Info6;
                r.AwpInfo7 = awp.Info7;
                r.AwpInfo8 = awp.Info8;
                r.AwpInfo9 = awp.Info9;
                r.AwpInfo10 = awp.Info10;
            }

            // Read before the colour block because the layer lookup needs the name; the colour
            // lookup runs only when Layer ends up non-empty.
            try { r.Layer = elem.Layer ?? ""; } catch { }

            // Cor da camada: lida do registro de camada do banco AutoCAD.
            if (acadTr != null)
            {
                try
                {
                    var acadDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                    var db = acadDoc?.Database;
                    if (db != null && !string.IsNullOrEmpty(r.Layer))
                    {
                        // The layer table is opened read-only through the caller's AutoCAD
                        // transaction, so that transaction must still be active when a builder
                        // runs.
                        var lt = (LayerTable)acadTr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        if (lt.Has(r.Layer))
                        {
                            var ltr = (LayerTableRecord)acadTr.GetObject(lt[r.Layer], OpenMode.ForRead);
                            var col = ltr.Color;
                            byte red = 0, green = 0, blue = 0;
                            bool colOk = false;
                            // Resolvemos índice ACI → RGB via tabela estática (mais confiável que
                            // col.Red/Green/Blue, que em alguns contextos retornam 0 para índices ACI).
                            // Uma cor RGB (ByColor) só tem o índice mais próximo, então é lida direto abaixo.
                            if (col.ColorMethod == ColorMethod.ByAci
                                || col.ColorMethod == ColorMethod.ByLayer)
                            {
                                try
                                {
                                    // ColorIndex is truncated to a byte. Index 0 skips the table
                                    // lookup, so the direct Red/Green/Blue read below is tried
                                    // instead.
                                    byte idx = (byte)col.ColorIndex;
                                    if (idx > 0)
                                    {
                                        // LookUpRgb returns a packed integer, and the shifts take
                                        // bits 16–23, 8–15 and 0–7; for example 0x00FF8000 gives
                                        // red 255, green 128 and blue 0.
                                        int rgb = EntityColor.LookUpRgb(idx);
                                        red   = (byte)((rgb >> 16) & 0xFF);
                                        green = (byte)((rgb >>  8) & 0xFF);
                                        blue  = (byte)( rgb        & 0xFF);
                                        colOk = true;
                                    }
                                }
                                catch { }
                            }

                            // Fallback: se falhou acima (ou índice 0), tenta leitura direta do Color
                            if (!colOk)
                            {
                                try
                                {
                                    red   = col.Red;
                                    green = col.Green;
                                    blue  = col.Blue;
                                    // A colour whose three components are all zero counts as not
                                    // found, so a black layer leaves ColorR, ColorG and ColorB
                                    // untouched.
                                    colOk = red > 0 || green > 0 || blue > 0;
                                }
                                catch { }
                            }

                            if (colOk)
                            {
                                // Components are scaled to the range 0–1; green 128 becomes 128 /
                                // 255 ≈ 0.502.
                                r.ColorR = red   / 255.0;
                                r.ColorG = green / 255.0;
                                r.ColorB = blue  / 255.0;
                            }
                        }
                    }
                }
                catch { }
            }

            // Nome do elemento; se vazio, usa a nota.
            try
            {
                // A name that is null or whitespace falls back to Note; if GetName throws, the
                // catch below tries Note on its own.
                string name = elem.GetName(ref prefixPos) ?? "";
                if (string.IsNullOrWhiteSpace(name))
                    name = elem.Note ?? "";
                r.ElementName = name;
            }
            catch
            {
                try { r.ElementName = elem.Note ?? ""; } catch { }
            }

            // Each getter has its own try, so one failing property leaves only its field unset;
            // null values become empty strings.
            try { r.ModelRole  = elem.RoleDescription ?? ""; } catch { }
            try { r.Denotation = elem.Denotation ?? ""; } catch { }
            try { r.Assembly   = elem.Assembly ?? ""; } catch { }
            try { r.ItemNumber = elem.ItemNumber ?? ""; } catch { }
            try { r.Coating    = elem.Coating ?? ""; } catch { }

            // Pure Role: lido via reflection, pois nem todas as versões expõem a propriedade.
            try
            {
                // Looked up on the runtime type, so any element type that declares a public
                // instance PureRole is read; a type without it gets an empty string.
                PropertyInfo? pPureRole = elem.GetType().GetProperty("PureRole",
                    BindingFlags.Public | BindingFlags.Instance);
                r.PureRole = pPureRole?.GetValue(elem)?.ToString() ?? "";
            }
            catch { }

            // Single Part Mark: GetSinglePartPositionNumber() retorna prefixo + número (ex.: "P30").
            try { r.SinglePartMark = elem.GetSinglePartPositionNumber() ?? ""; } catch { }

            // Assembly Mark: GetMainPartPositionNumber()
            try { r.MainPartMark = elem.GetMainPartPositionNumber() ?? ""; } catch { }

            // Preliminary Mark — número de posição preliminar antes da numeração definitiva.
            try { r.PreliminaryPartMark = elem.PreliminaryPartPositionNumber ?? ""; } catch { }

            // IsMainPart — true se este elemento é o elemento principal de um assembly.
            try { r.IsMainPart = elem.IsMainPart; } catch { }

            // UserAttr01–10: atributos de usuário
            try { r.UserAttr01 = elem.GetUserAttribute(1)  ?? ""; } catch { }
            try { r.UserAttr02 = elem.GetUserAttribute(2)  ?? ""; } catch { }
            try { r.UserAttr03 = elem.GetUserAttribute(3)  ?? ""; } catch { }
            try { r.UserAttr04 = elem.GetUserAttribute(4)  ?? ""; } catch { }
            try { r.UserAttr05 = elem.GetUserAttribute(5)  ?? ""; } catch { }
            try { r.UserAttr06 = elem.GetUserAttribute(6)  ?? ""; } catch { }
            try { r.UserAttr07 = elem.GetUserAttribute(7)  ?? ""; } catch { }
            try { r.UserAttr08 = elem.GetUserAttribute(8)  ?? ""; } catch { }
            try { r.UserAttr09 = elem.GetUserAttribute(9)  ?? ""; } catch { }
            try { r.UserAttr10 = elem.GetUserAttribute(10) ?? ""; } catch { }
        }

        // ── Builders privados ─────────────────────────────────────────────────

        private static ElementRecord? BuildBeam(Beam? beam, Transaction? acadTr = null)
        {
            // A null here comes from the "as" cast in TryBuild, and TryBuild then returns null for
            // the object.
            if (beam == null) return null;

            // Campos REF usam o tipo real do AS (ex.: "TimberBeam", "Wall"),
            // categoria usa o mapeador (madeira/concreto agrupados).
            string actualType = beam.GetType().Name;
            // Example: a runtime type named TimberBeam maps to "Madeira" and keeps it. A type name
            // missing from the switch maps to "Outros", which the next line replaces with "Viga".
            string category = MapGenericCategory(actualType);
            if (category == "Outros") category = "Viga"; // fallback defensivo

            var r = new ElementRecord { Category = category, Type = actualType, AsTypeName = actualType };
            // The handle text is the key that union-find and the fastener map use later;
            // AssignMainPartHandles skips a row whose Handle is null or empty.
            try { r.Handle         = beam.Handle.ToString(); } catch { }
            try { r.Material       = beam.Material ?? ""; } catch { }
            try { r.Profile        = beam.ProfSectionName ?? ""; } catch { }
            // Length keeps one decimal, so 6000.04 becomes 6000.0.
            try { r.LengthNet      = Math.Round(beam.GetLength(), 1); } catch { }
            // GetWeight(0) is divided by 1000 and kept to 3 decimals; for example 125430 becomes
            // 125.43. For beams it is stored as the gross weight and also as WeightKg, which the
            // weight columns and assembly totals read.
            try { r.WeightKgGross  = Math.Round(beam.GetWeight(0) / 1000.0, 3); } catch { }
            try { r.WeightKg       = Math.Round(beam.GetWeight(0) / 1000.0, 3); } catch { }
            // WeightPerMeter is stored as the API returns it, rounded to three decimals, without
            // the division by 1000 used for the weights above.
            try { r.WeightPerMeter = Math.Round(beam.GetWeightPerMeter(), 3); } catch { }
            // Paint area is divided by 1e6 and kept to four decimals, so 2,345,678 becomes 2.3457.
            try { r.PaintAreaM2    = Math.Round(beam.GetPaintArea() / 1e6, 4); } catch { }
            // Runs last; it fills layer, colour, names, marks and attributes, and does not touch
            // the weight, profile or length set above.
            FillAtomicFields(beam, r, acadTr);
            return r;
        }

        /// <summary>
        /// Unlike BuildBeam, net weight comes from GetWeight(0) and gross weight from GetWeight(1),
        /// and the plate's own area is stored apart from its paint area.
        /// </summary>
        private static ElementRecord? BuildPlate(PlateBase? plate, Transaction? acadTr = null)
        {
            if (plate == null) return null;
            string actualType = plate.GetType().Name;
            string category = MapGenericCategory(actualType);
            // A plate type name missing from the map is stored as "Chapa".
            if (category == "Outros") category = "Chapa"; // fallback defensivo
            var r = new ElementRecord { Category = category, Type = actualType, AsTypeName = actualType };
            try { r.Handle        = plate.Handle.ToString(); } catch { }
            try { r.Material      = plate.Material ?? ""; } catch { }
            try { r.WeightKg      = Math.Round(plate.GetWeight(0) / 1000.0, 3); } catch { }
            try { r.WeightKgGross = Math.Round(plate.GetWeight(1) / 1000.0, 3); } catch { }
            try { r.PaintAreaM2   = Math.Round(plate.GetPaintArea() / 1e6, 4); } catch { }
            try { r.Thickness     = Math.Round(plate.Thickness, 1); } catch { }
            try { r.Width         = Math.Round(plate.Width, 1); } catch { }
            // GetArea is scaled like paint area, so 1,500,000 gives a PlateAreaM2 of 1.5.
            try { r.PlateAreaM2   = Math.Round(plate.GetArea() / 1e6, 4); } catch { }
            FillAtomicFields(plate, r, acadTr);
            return r;
        }

        /// <summary>
        /// Category is always "Grelha", without consulting MapGenericCategory. The plate values are
        /// read through explicit PlateBase casts; if a cast throws, only that field is skipped.
        /// </summary>
        private static ElementRecord? BuildGrating(Grating? grating, Transaction? acadTr = null)
        {
            if (grating == null) return null;
            var r = new ElementRecord { Category = "Grelha", Type = grating.GetType().Name, AsTypeName = grating.GetType().Name };
            try { r.Handle        = grating.Handle.ToString(); } catch { }
            try { r.Material      = grating.Material ?? ""; } catch { }
            try { r.WeightKg      = Math.Round(((PlateBase)grating).GetWeight(0) / 1000.0, 3); } catch { }
            try { r.WeightKgGross = Math.Round(((PlateBase)grating).GetWeight(1) / 1000.0, 3); } catch { }
            try { r.PaintAreaM2   = Math.Round(((PlateBase)grating).GetPaintArea() / 1e6, 4); } catch { }
            try { r.Thickness     = Math.Round(((PlateBase)grating).Thickness, 1); } catch { }
            try { r.Width         = Math.Round(((PlateBase)grating).Width, 1); } catch { }
            try { r.PlateAreaM2   = Math.Round(((PlateBase)grating).GetArea() / 1e6, 4); } catch { }
            try { r.GratingSize   = grating.GratingSize ?? ""; } catch { }
            try { r.GratingClass  = grating.GratingClass ?? ""; } catch { }
            try { r.GratingType   = grating.GratingType.ToString(); } catch { }
            try { r.GratingCrossBar = grating.CrossBar ?? ""; } catch { }
            // Both bar spacings are kept to one decimal.
            try { r.GratingBearingBarSpacing = Math.Round(grating.BearingBarSpacingDistance, 1); } catch { }
            try { r.GratingCrossBarSpacing   = Math.Round(grating.CrossBarSpacingDistance, 1); } catch { }
            FillAtomicFields(grating, r, acadTr);
            return r;
        }

        /// <summary>
        /// The category "Parafuso" marks the row as a fastener in AssignMainPartHandles. GetWeight
        /// takes no argument here, so bolt rows carry only WeightKg.
        /// </summary>
        private static ElementRecord? BuildBolt(ScrewBoltPattern? bolt, Transaction? acadTr = null)
        {
            if (bolt == null) return null;
            var r = new ElementRecord { Category = "Parafuso", Type = bolt.GetType().Name, AsTypeName = bolt.GetType().Name };
            try { r.Handle         = bolt.Handle.ToString(); } catch { }
            try { r.WeightKg       = Math.Round(bolt.GetWeight() / 1000.0, 3); } catch { }
            try { r.BoltStandard   = bolt.Standard ?? ""; } catch { }
            try { r.BoltDiameter   = Math.Round(bolt.ScrewDiameter, 2); } catch { }
            try { r.BoltLength     = Math.Round(bolt.ScrewLength, 1); } catch { }
            try { r.BoltCount      = bolt.NumberOfScrews; } catch { }
            try { r.BoltGrade      = bolt.Grade ?? ""; } catch { }
            try { r.BoltAssembly   = bolt.BoltAssembly ?? ""; } catch { }
            // Stored as text because AssignMainPartHandles checks it for "InShop" before a bolt
            // can inherit a main part.
            try { r.AssemblyLocation = bolt.AssemblyLocation.ToString(); } catch { }
            FillAtomicFields(bolt, r, acadTr);
            return r;
        }

        /// <summary>Retorna true se o registro é um positioning number negativo (-1, -2, …)
        /// que representa porca, arruela ou acessório vinculado a um parafuso principal.</summary>
        private static bool HasNegativeSinglePartMark(ElementRecord r)
        {
            // Null becomes empty and surrounding spaces are trimmed, so " -1 " is tested as "-1".
            string mark = r.SinglePartMark?.Trim() ?? "";
            if (string.IsNullOrEmpty(mark)) return false;
            // Both checks are needed: "-A" starts with a minus but does not parse, and "-0" parses
            // to zero; both give false.
            return mark.StartsWith("-") && int.TryParse(mark, out int n) && n < 0;
        }

        /// <summary>
        /// Fills the same fields as BuildBolt plus the anchor-specific ones. "Chumbador" is also a
        /// fastener category, so the same InShop rule decides the anchor's main part.
        /// </summary>
        private static ElementRecord? BuildAnchor(AnchorPattern? anchor, Transaction? acadTr = null)
        {
            if (anchor == null) return null;
            var r = new ElementRecord { Category = "Chumbador", Type = anchor.GetType().Name, AsTypeName = anchor.GetType().Name };

            // ScrewBoltPattern
            try { r.Handle           = anchor.Handle.ToString(); }                    catch { }
            try { r.WeightKg         = Math.Round(anchor.GetWeight() / 1000.0, 3); } catch { }
            try { r.BoltStandard     = anchor.Standard ?? ""; }                      catch { }
            try { r.BoltDiameter     = Math.Round(anchor.ScrewDiameter, 2); }         catch { }
            try { r.BoltLength       = Math.Round(anchor.ScrewLength, 1); }           catch { }
            try { r.BoltCount        = anchor.NumberOfScrews; }                        catch { }
            try { r.BoltGrade        = anchor.Grade ?? ""; }                          catch { }
            try { r.BoltAssembly     = anchor.BoltAssembly ?? ""; }                   catch { }
            try { r.AssemblyLocation = anchor.AssemblyLocation.ToString(); }          catch { }

            // Propriedades específicas do AnchorPattern
            try { r.AnchorPartName   = anchor.AnchorPartName ?? ""; }                 catch { }
            try { r.AnchorType       = anchor.AnchorType.ToString(); }                catch { }
            try { r.AnchorNx         = anchor.Nx; }                                   catch { }
            try { r.AnchorNy         = anchor.Ny; }                                   catch { }
            try { r.AnchorLength     = Math.Round(anchor.Length, 1); }                catch { }
            try { r.AnchorHeight     = Math.Round(anchor.Height, 1); }                catch { }
            try { r.AnchorThreadLength = Math.Round(anchor.ThreadLength, 1); }        catch { }

            FillAtomicFields(anchor, r, acadTr);
            return r;
        }

        /// <summary>
        /// Builder genérico para AtomicElement. Usa reflection para acessar campos
        /// definidos apenas em algumas subclasses.
        /// Já o Material é parte do AtomicElement, portanto é usado diretamente.
        /// </summary>
        private static ElementRecord? BuildGenericElement(AtomicElement? elem, Transaction? acadTr = null)
        {
            // An unknown type name keeps the category "Outros". That value is listed in
            // IsStructuralCategory, so the row still joins the union-find.
            if (elem == null) return null;
            string actualType = elem.GetType().Name;
            string category = MapGenericCategory(actualType);
            var r = new ElementRecord { Category = category, Type = actualType, AsTypeName = actualType };

            try { r.Handle      = elem.Handle.ToString(); }      catch { }
            try { r.Material    = elem.Material ?? ""; }         catch { }

            // GetWeight(int) via reflection: 0 = líquido, 1 = bruto.
            try
            {
                // The lookup asks for exactly one int parameter; a type with only another
                // GetWeight signature leaves both weights unset.
                MethodInfo? wm = elem.GetType().GetMethod("GetWeight",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, new Type[] { typeof(int) }, null);
                if (wm != null)
                {
                    var w0 = wm.Invoke(elem, new object[] { 0 });
                    // Only a double result is stored; any other return type leaves the field
                    // unset.
                    if (w0 is double d) r.WeightKg      = Math.Round(d / 1000.0, 3);
                    var w1 = wm.Invoke(elem, new object[] { 1 });
                    if (w1 is double d2) r.WeightKgGross = Math.Round(d2 / 1000.0, 3);
                }
            }
            catch { }

            // GetPaintArea() — via reflection, quando o tipo expõe o método.
            try
            {
                MethodInfo? pM = elem.GetType().GetMethod("GetPaintArea",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (pM != null)
                {
                    var res = pM.Invoke(elem, null);
                    if (res is double d) r.PaintAreaM2 = Math.Round(d / 1e6, 4);
                }
            }
            catch { }

            // ProfSectionName — apenas tipos de viga expõem
            try
            {
                PropertyInfo? pProfSection = elem.GetType().GetProperty("ProfSectionName",
                    BindingFlags.Public | BindingFlags.Instance);
                // A type without ProfSectionName, or one whose value is null, gets an empty
                // Profile.
                r.Profile = pProfSection?.GetValue(elem)?.ToString() ?? "";
            }
            catch { }

            // LengthNet — apenas tipos que expõem GetLength() sem parâmetros.
            try
            {
                // Only a parameterless GetLength counts; overloads with parameters are not
                // considered.
                MethodInfo? gL = elem.GetType().GetMethod("GetLength",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (gL != null)
                {
                    var res = gL.Invoke(elem, null);
                    if (res is double d) r.LengthNet = Math.Round(d, 1);
                }
            }
            catch { }

            // Thickness / Width — quando o tipo expõe as propriedades.
            try
            {
                // Thickness and Width are stored only when the property exists and returns a
                // double, each kept to one decimal.
                PropertyInfo? pThick = elem.GetType().GetProperty("Thickness", BindingFlags.Public | BindingFlags.Instance);
                if (pThick != null)
                {
                    var res = pThick.GetValue(elem);
                    if (res is double d) r.Thickness = Math.Round(d, 1);
                }
            }
            catch { }
            try
            {
                PropertyInfo? pWidth = elem.GetType().GetProperty("Width", BindingFlags.Public | BindingFlags.Instance);
                if (pWidth != null)
                {
                    var res = pWidth.GetValue(elem);
                    if (res is double d) r.Width = Math.Round(d, 1);
                }
            }
            catch { }

            // Runs last, so any element type gets the same layer, colour, name, mark and attribute
            // handling as the typed builders.
            FillAtomicFields(elem, r, acadTr);
            return r;
        }

        /// <summary>
        /// Builder genérico para qualquer FilerObject que NÃO derive de AtomicElement.
        /// Usa reflection para acessar propriedades comuns mesmo em objetos sem essa hierarquia.
        ///
        /// Heurística de aceitação: dispara apenas quando o objeto expõe `Material` ou
        /// `ExportToACIS`; os demais objetos ficam fora da lista.
        /// </summary>
        private static ElementRecord? BuildFilerObjectGeneric(FilerObject? obj, Transaction? acadTr = null)
        {
            // A null object gives a null record, the same as a rejection by the guard below.
            if (obj == null) return null;
            Type t = obj.GetType();
            string typeName = t.Name;

            // Guarda de viabilidade: precisa ser reconhecivelmente um elemento de construção.
            bool hasMaterial    = t.GetProperty("Material", BindingFlags.Public | BindingFlags.Instance) != null;
            // Either member is enough. An object with neither returns null, and TryBuild then
            // drops it.
            bool hasExportACIS  = t.GetMethod("ExportToACIS",
                                     BindingFlags.Public | BindingFlags.Instance,
                                     null, new[] { typeof(string) }, null) != null;
            if (!hasMaterial && !hasExportACIS) return null;

            // Unknown type names give "Outros", which still counts as structural during grouping.
            string category = MapGenericCategory(typeName);
            var r = new ElementRecord { Category = category, Type = typeName, AsTypeName = typeName };

            try { r.Handle = obj.Handle.ToString(); } catch { }

            try
            {
                PropertyInfo? pMat = t.GetProperty("Material", BindingFlags.Public | BindingFlags.Instance);
                // Material is read by reflection and turned into text; a missing property or null
                // value gives an empty string.
                r.Material = pMat?.GetValue(obj)?.ToString() ?? "";
            }
            catch { }

            try
            {
                MethodInfo? gW = t.GetMethod("GetWeight",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, new[] { typeof(int) }, null);
                if (gW != null)
                {
                    var w0 = gW.Invoke(obj, new object[] { 0 });
                    if (w0 is double d) r.WeightKg      = Math.Round(d / 1000.0, 3);
                    var w1 = gW.Invoke(obj, new object[] { 1 });
                    if (w1 is double d2) r.WeightKgGross = Math.Round(d2 / 1000.0, 3);
                }
            }
            catch { }

            try
            {
                MethodInfo? pp = t.GetMethod("GetPaintArea",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (pp != null)
                {
                    var res = pp.Invoke(obj, null);
                    if (res is double d) r.PaintAreaM2 = Math.Round(d / 1e6, 4);
                }
            }
            catch { }

            try
            {
                PropertyInfo? pProfSection = t.GetProperty("ProfSectionName", BindingFlags.Public | BindingFlags.Instance);
                r.Profile = pProfSection?.GetValue(obj)?.ToString() ?? "";
            }
            catch { }

            try
            {
                MethodInfo? gL = t.GetMethod("GetLength",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, Type.EmptyTypes, null);
                if (gL != null)
                {
                    var res = gL.Invoke(obj, null);
                    if (res is double d) r.LengthNet = Math.Round(d, 1);
                }
            }
            catch { }

            try
            {
                PropertyInfo? pThick = t.GetProperty("Thickness", BindingFlags.Public | BindingFlags.Instance);
                if (pThick != null)
                {
                    var res = pThick.GetValue(obj);
                    if (res is double d) r.Thickness = Math.Round(d, 1);
                }
            }
            catch { }
            try
            {
                PropertyInfo? pWidth = t.GetProperty("Width", BindingFlags.Public | BindingFlags.Instance);
                if (pWidth != null)
                {
                    var res = pWidth.GetValue(obj);
                    if (res is double d) r.Width = Math.Round(d, 1);
                }
            }
            catch { }

            // Metadados similares ao FillAtomicFields, lidos no domínio público do FilerObject.
            try
            {
                // Layer is read by reflection on the runtime type; when it is missing or empty,
                // the colour lookup below is skipped.
                PropertyInfo? pLayer = t.GetProperty("Layer", BindingFlags.Public | BindingFlags.Instance);
                r.Layer = pLayer?.GetValue(obj)?.ToString() ?? "";
            }
            catch { }

            // Resolves the colour the same way as FillAtomicFields: the ACI index through the
            // lookup table first, then the direct components, with all zeros treated as not found.
            if (acadTr != null && !string.IsNullOrEmpty(r.Layer))
            {
                try
                {
                    var acadDoc = Autodesk.AutoCAD.ApplicationServices.Application.DocumentManager.MdiActiveDocument;
                    var db = acadDoc?.Database;
                    if (db != null)
                    {
                        var lt = (LayerTable)acadTr.GetObject(db.LayerTableId, OpenMode.ForRead);
                        if (lt.Has(r.Layer))
                        {
                            var ltr = (LayerTableRecord)acadTr.GetObject(lt[r.Layer], OpenMode.ForRead);
                            var col = ltr.Color;
                            byte red = 0, green = 0, blue = 0;
                            bool colOk = false;
                            if (col.ColorMethod == ColorMethod.ByAci
                                || col.ColorMethod == ColorMethod.ByLayer)
                            {
                                try
                                {
                                    byte idx = (byte)col.ColorIndex;
                                    if (idx > 0)
                                    {
                                        int rgb = EntityColor.LookUpRgb(idx);
                                        red   = (byte)((rgb >> 16) & 0xFF);
                                        green = (byte)((rgb >>  8) & 0xFF);
                                        blue  = (byte)( rgb        & 0xFF);
                                        colOk = true;
                                    }
                                }
                                catch { }
                            }
                            if (!colOk)
                            {
                                try
                                {
                                    red   = col.Red;
                                    green = col.Green;
                                    blue  = col.Blue;
                                    colOk = red > 0 || green > 0 || blue > 0;
                                }
                                catch { }
                            }
                            if (colOk)
                            {
                                r.ColorR = red   / 255.0;
                                r.ColorG = green / 255.0;
                                r.ColorB = blue  / 255.0;
                            }
                        }
                    }
                }
                catch { }
            }

            // Single Part Mark: concatena SinglePartPrefix + SinglePartNumber quando expostos.
            try
            {
                var pPrefix = t.GetProperty("SinglePartPrefix", BindingFlags.Public | BindingFlags.Instance);
                var pNumber = t.GetProperty("SinglePartNumber", BindingFlags.Public | BindingFlags.Instance);
                // Both properties must exist. For example, prefix "P" and number 30 give "P30"; a
                // null value adds empty text.
                if (pPrefix != null && pNumber != null)
                    r.SinglePartMark = (pPrefix.GetValue(obj)?.ToString() ?? "")
                                     + (pNumber.GetValue(obj)?.ToString() ?? "");
            }
            catch { }

            try
            {
                PropertyInfo? pRole = t.GetProperty("RoleDescription", BindingFlags.Public | BindingFlags.Instance);
                r.ModelRole = pRole?.GetValue(obj)?.ToString() ?? "";
            }
            catch { }

            // No element name, assembly mark, IsMainPart or user attributes are read here, so
            // IsMainPart keeps the record's default value.
            return r;
        }

        // ── Mapeador genérico de tipos derivados de AtomicElement ────────────

        private static string MapGenericCategory(string typeName)
        {
            // Matches the runtime type name exactly and case-sensitively. Every result, including
            // "Outros", appears in IsStructuralCategory.
            switch (typeName)
            {
                case "Wall":
                    return "Concreto - Parede";
                case "Slab":
                    return "Concreto - Laje";
                case "FootingIsolated":
                    return "Concreto - Fundação";
                case "ConcreteBeam":
                case "ConcreteBentBeam":
                    return "Concreto";
                case "TimberBeam":
                    return "Madeira";
                case "SpecialPart":
                    return "Peça Especial";
                case "PolyBeam":
                case "CompoundStraightBeam":
                case "BeamTapered":
                    return "Viga";
                default:
                    return "Outros";
            }
        }

        // ── Arestas de assembly para o algoritmo de MainPart ──
        // Cada ConnectionElement, ScrewBoltPattern ou AnchorPattern montado em
        // fábrica (InShop) liga os estruturais conectados no mesmo grupo da union-find.

        internal static (List<(string, string)> edges, Dictionary<string, string> fastenerMap) BuildAssemblyEdges(ObjectId[]? ids)
        {
            // Returns two things: pairs of structural handles that share an in-shop connection,
            // and a map from each fastener handle to the first structural it connects to.
            var edges = new List<(string, string)>();
            // Keys compare case-insensitively, the same way as the union-find dictionaries that
            // later read them.
            var fastenerMap = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (ids == null) return (edges, fastenerMap);

            // Filled in its own first pass over all ids, so a connection handled early in the
            // second pass can already see structurals that come later in the array.
            var structuralHandles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Shared by every call below, so each connection's pairs are added at most once per
            // run.
            var processedConns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (ObjectId id in ids)
            {
                try
                {
                    FilerObject? fo = DatabaseManager.Open(id);
                    if (fo != null && IsStructuralFilerObject(fo))
                        structuralHandles.Add(fo.Handle.ToString());
                }
                catch { }
            }

            // --- PASSA 1: ConnectionElement + AnchorPattern + ScrewBoltPattern ---
            foreach (ObjectId id in ids)
            {
                // Each id is opened again here; a failed open skips only this id.
                FilerObject? fo = null;
                try { fo = DatabaseManager.Open(id); }
                catch { continue; }
                if (fo == null) continue;

                // Connection elements pass a null map, so they add edges but never a fastener
                // entry.
                if (fo.IsKindOf(FilerObject.eObjectType.kConnectionElement))
                {
                    try
                    {
                        AddEdgesFromConnectionElement(fo, structuralHandles, processedConns, edges, null);
                    }
                    catch { }
                }
                else if (fo.IsKindOf(FilerObject.eObjectType.kScrewBoltPattern))
                {
                    // Parafusos — vinculam ao elemento conectado.
                    try
                    {
                        // An anchor may already match the bolt-pattern check here. The anchor
                        // branch below makes the same call, so either branch gives the same
                        // result.
                        AddEdgesFromConnectionElement(fo, structuralHandles, processedConns, edges, fastenerMap);
                    }
                    catch { }
                }
                else if (fo.IsKindOf(FilerObject.eObjectType.kAnchor))
                {
                    // Chumbador — tratado como fastener.
                    try
                    {
                        AddEdgesFromConnectionElement(fo, structuralHandles, processedConns, edges, fastenerMap);
                    }
                    catch { }
                }
            }

            return (edges, fastenerMap);
        }

        /// <summary>Extrai arestas de uma conexão: para cada par de estruturais
        /// conectados, adiciona uma aresta (bidirecional na union-find).</summary>
        private static void AddEdgesFromConnectionElement(FilerObject fo,
            HashSet<string> structuralHandles, HashSet<string> processedConns,
            List<(string, string)> edges, Dictionary<string, string>? fastenerMap)
        {
            // Filtro InShop: parafusos de montagem em campo não são assembly de fábrica
            PropertyInfo? alp = FindPropertyInHierarchy(fo.GetType(), "AssemblyLocation");
            // An object without an AssemblyLocation property anywhere in its type hierarchy adds
            // nothing.
            if (alp == null) return;
            string loc = alp.GetValue(fo)?.ToString() ?? "";
            // This is a substring test on the value's text, so any location whose text contains
            // InShop passes; every other location ends here.
            if (!loc.Contains("InShop")) return;

            // GetConnection is looked up with no parameters on the runtime type; if it is missing
            // or returns null, nothing is added.
            MethodInfo? getConn = fo.GetType().GetMethod("GetConnection",
                BindingFlags.Public | BindingFlags.Instance,
                null, Type.EmptyTypes, null);
            if (getConn == null) return;

            object? connRaw = getConn.Invoke(fo, null);
            if (connRaw == null) return;

            string conn_handle = "";
            // A connection that is not a FilerObject, or whose handle is empty, is never marked as
            // processed. Its pairs are then added on every call, and repeating Union on the same
            // pair changes nothing.
            bool already = false;
            if (connRaw is FilerObject connFiler)
            {
                try { conn_handle = connFiler.Handle.ToString(); }
                catch { }
                // HashSet.Add returns false on a repeat, which marks a connection already handled
                // through an earlier fastener. Its pairs are then skipped, but the fastener map
                // below is still filled for this fastener.
                if (!string.IsNullOrEmpty(conn_handle) && !processedConns.Add(conn_handle))
                    already = true;
            }

            // Handles dos estruturais ligados à conexão; cada par vira uma aresta
            // (Union é idempotente para o mesmo par).
            var structs = ExtractStructuralHandlesFromConnection(connRaw, structuralHandles);
            if (!already)
            {
                // Each unordered pair is added once; three structurals A, B and C give (A,B),
                // (A,C) and (B,C).
                for (int i = 0; i < structs.Count; i++)
                    for (int j = i + 1; j < structs.Count; j++)
                        edges.Add((structs[i], structs[j]));
            }

            // Mapeia cada fastener → primeiro estrutural (para herdar MainPartHandle)
            if (fastenerMap != null && structs.Count > 0)
            {
                string fh = "";
                try { fh = fo.Handle.ToString(); }
                catch { }
                // The first entry for a fastener handle wins. Example: for structs [B, C] the
                // fastener maps to B, and since B and C are unioned in the same group, the main
                // part it inherits is the same.
                if (!string.IsNullOrEmpty(fh) && !fastenerMap.ContainsKey(fh))
                    fastenerMap[fh] = structs[0];
            }
        }

        /// <summary>Extrai os handles de objetos estruturais conectados a uma conexão.
        /// Usa reflection para acessar NumberOfDrivenConObj, GetDrivenConObj
        /// e Drivers — estas propriedades/métodos variam entre versões do AS.</summary>
        private static List<string> ExtractStructuralHandlesFromConnection(object conn, HashSet<string> structuralHandles)
        {
            var result = new List<string>();
            Type t = conn.GetType();

            // Número de objetos "driven" na conexão
            int drivenCount = 0;
            try
            {
                PropertyInfo? pNum = FindPropertyInHierarchy(t, "NumberOfDrivenConObj");
                // A missing property leaves the count at zero; a failing read or conversion
                // returns the empty list at once.
                if (pNum != null)
                    drivenCount = Convert.ToInt32(pNum.GetValue(conn));
            }
            catch { return result; }

            // A count of zero or below ends here with no handles.
            if (drivenCount <= 0) return result;

            // GetDrivenConObj aceita int ou uint conforme a versão.
            MethodInfo? getDriven = t.GetMethod("GetDrivenConObj",
                BindingFlags.Public | BindingFlags.Instance,
                null, new Type[] { typeof(int) }, null)
                ?? t.GetMethod("GetDrivenConObj",
                    BindingFlags.Public | BindingFlags.Instance,
                    null, new Type[] { typeof(uint) }, null);

            if (getDriven == null) return result;

            for (int i = 0; i < drivenCount; i++)
            {
                // The index is boxed as uint when the chosen overload takes uint, because
                // MethodInfo.Invoke does not convert an int argument into a uint parameter.
                try
                {
                    // Detectar assinatura por GetParameters()[0].ParameterType
                    object idxArg = (getDriven.GetParameters()[0].ParameterType == typeof(uint))
                        ? (object)(uint)i
                        : (object)i;
                    // A null driven object, or one without a Drivers property, skips only this
                    // index.
                    object? driven = getDriven.Invoke(conn, new object[] { idxArg });
                    if (driven == null) continue;

                    // Drivers: os estruturais anexados a esta conexão.
                    object? drivers = driven.GetType()
                        .GetProperty("Drivers",
                            BindingFlags.Public | BindingFlags.Instance)
                        ?.GetValue(driven);
                    if (drivers == null) continue;

                    // Suporta List<ObjectId> (tipo tipado do AS) ou IList untyped.
                    var driverIds = new List<ObjectId>();
                    // A typed list is used directly. Any other IList is filtered down to its
                    // ObjectId items, and other collection kinds give no ids.
                    if (drivers is List<ObjectId> typedDrivers)
                    {
                        driverIds = typedDrivers;
                    }
                    else if (drivers is System.Collections.IList genericList)
                    {
                        foreach (var item in genericList)
                        {
                            if (item is ObjectId oid)
                                driverIds.Add(oid);
                        }
                    }

                    foreach (ObjectId sid in driverIds)
                    {
                        try
                        {
                            FilerObject? sobj = DatabaseManager.Open(sid);
                            if (sobj == null) continue;

                            string sh = sobj.Handle.ToString();
                            // Keeps only handles found as structural in BuildAssemblyEdges, so
                            // objects outside the id array never enter an edge. One handle can be
                            // added twice through two driven objects, and the equal-handle pair
                            // that results does nothing in Union.
                            if (structuralHandles.Contains(sh))
                            {
                                result.Add(sh);
                            }
                        }
                        catch { }
                    }
                }
                catch { }
            }

            return result;
        }

        /// <summary>Filtra objetos estruturais (viga/chapa/grelha) e ignora
        /// elementos de conexão/ancoragem.</summary>
        private static bool IsStructuralFilerObject(FilerObject fo)
        {
            // Beams, plates and gratings are accepted first. Any other AtomicElement counts unless
            // it is a connection element, bolt pattern or anchor.
            if (fo.IsKindOf(FilerObject.eObjectType.kBeam)) return true;
            if (fo.IsKindOf(FilerObject.eObjectType.kPlateBase)) return true;
            if (fo.IsKindOf(FilerObject.eObjectType.kGrating)) return true;
            if (fo is AtomicElement &&
                !fo.IsKindOf(FilerObject.eObjectType.kConnectionElement) &&
                !fo.IsKindOf(FilerObject.eObjectType.kScrewBoltPattern) &&
                !fo.IsKindOf(FilerObject.eObjectType.kAnchor))
                return true;
            return false;
        }

        /// <summary>Localiza uma PropertyInfo na hierarquia de tipos (própria e bases).</summary>
        private static PropertyInfo? FindPropertyInHierarchy(Type type, string name)
        {
            // Walks from the runtime type up toward object and asks each level only for the
            // properties it declares itself. The most-derived declaration wins, and a redeclared
            // property does not make one flattened lookup ambiguous.
            for (Type? t = type; t != null; t = t.BaseType)
            {
                var p = t.GetProperty(name,
                    BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
                if (p != null) return p;
            }
            // Reached only when no level declares the name; the flattened public lookup is tried
            // once more.
            return type.GetProperty(name, BindingFlags.Public | BindingFlags.Instance);
        }

        // ── Atribuição de MainPartHandle ───────────

        /// <summary>
        /// Agrupa os estruturais via union-find sobre as arestas de assembly e atribui
        /// a cada registro o handle do MainPart do seu grupo. Fasteners InShop herdam
        /// o MainPart do estrutural conectado; os demais ficam com o próprio handle.
        /// </summary>
        internal static void AssignMainPartHandles(
            List<ElementRecord> records,
            List<(string, string)>? assemblyEdges,
            Dictionary<string, string>? fastenerMap = null)
        {
            // ── 1. Monta os grupos via union-find ──────────
            var uf = new UnionFind();

            // Inicializa todos os handles estruturais como raízes isoladas
            foreach (var r in records)
            {
                // A row with no handle gets no set and is never given a MainPartHandle by this
                // method.
                if (string.IsNullOrEmpty(r.Handle)) continue;
                if (IsStructuralCategory(r.Category))
                    uf.MakeSet(r.Handle);
            }

            // Aplica cada aresta: une os dois handles no mesmo grupo
            if (assemblyEdges != null)
            {
                // A handle in an edge that had no MakeSet is created on demand by Find inside
                // Union.
                foreach (var (h1, h2) in assemblyEdges)
                    uf.Union(h1, h2);
            }

            // Diagnóstico de grupos com mais de um MainPart (apenas log).
            LastConflictLogPath = null;
            // Runs after every union and before main parts are chosen; it only writes a log and
            // sets LastConflictLogPath.
            DetectMultiMainPartClusters(records, uf, assemblyEdges);

            // ── 2. Localiza a raiz MainPart de cada grupo ─────────────────────
            var mainPartByRoot = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var r in records)
            {
                // When a group holds several main parts, the one that comes last in records
                // overwrites the earlier ones, and its handle is assigned to the whole group.
                if (!r.IsMainPart || string.IsNullOrEmpty(r.Handle) || !IsStructuralCategory(r.Category)) continue;
                string root = uf.Find(r.Handle);
                mainPartByRoot[root] = r.Handle;
            }

            // ── 3. Atribui MainPartHandle ────
            // Estruturais: herdam o MainPart do grupo.
            // Fastener (parafuso/chumbador): herda do estrutural conectado.
            // Demais: próprio handle.
            foreach (var r in records)
            {
                if (string.IsNullOrEmpty(r.Handle)) continue;
                if (IsStructuralCategory(r.Category))
                {
                    // Example: A (main part), B and C with edges (A,B) and (B,C). Union(A,B) makes
                    // A the root with rank 1, and Union(B,C) puts C under A, so all three get A.
                    // In a group with no main part, each row keeps its own handle.
                    string root = uf.Find(r.Handle);
                    if (mainPartByRoot.TryGetValue(root, out string? mpHandle))
                        r.MainPartHandle = mpHandle;
                    else
                        r.MainPartHandle = r.Handle; // sem main part no grupo
                }
                else if (IsFastenerCategory(r.Category))
                {
                    // Só fasteners em conexões InShop herdam o MainPart.
                    if ((r.AssemblyLocation ?? "").Contains("InShop") &&
                        fastenerMap != null && fastenerMap.TryGetValue(r.Handle, out string? driverHandle))
                    {
                        // A fastener mapped to structural B looks up B's root, so it takes the
                        // group's main part; when the group has none, it takes B's handle rather
                        // than its own.
                        string root = uf.Find(driverHandle);
                        if (mainPartByRoot.TryGetValue(root, out string? mpHandle))
                            r.MainPartHandle = mpHandle;
                        else
                            r.MainPartHandle = driverHandle;
                    }
                    else
                    {
                        // Field fasteners, and in-shop ones with no connected structural found,
                        // keep their own handle.
                        r.MainPartHandle = r.Handle; // fastener de campo
                    }
                }
                else
                {
                    // Any other category keeps its own handle.
                    r.MainPartHandle = r.Handle;
                }
            }
        }

        /// <summary>Categorias de fasteners: Parafuso, Chumbador.</summary>
        private static bool IsFastenerCategory(string category)
        {
            return category == "Parafuso" || category == "Chumbador";
        }

        /// <summary>
        /// Must list every non-fastener category the builders can produce; a category missing here
        /// gets no union-find set and keeps its own handle.
        /// </summary>
        private static bool IsStructuralCategory(string category) =>
            category == "Viga"        ||
            category == "Chapa"       ||
            category == "Madeira"     ||
            category == "Outros"      ||
            category == "Grelha"      ||
            category == "Concreto"    ||
            category == "Concreto - Laje"   ||
            category == "Concreto - Parede"  ||
            category == "Concreto - Fundação" ||
            category == "Peça Especial";

        // ── Union-Find simples para particionar os grupos ──────────
        private class UnionFind
        {
            /// <summary>
            /// Maps each handle to its parent, and a root maps to itself. The case-insensitive
            /// comparer puts handle texts that differ only in case into the same set.
            /// </summary>
            private readonly Dictionary<string, string> _parent =
                new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            /// <summary>
            /// Rank is an upper bound on tree height and is read only for roots, to hang the
            /// shorter tree under the taller one.
            /// </summary>
            private readonly Dictionary<string, int> _rank =
                new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            public void MakeSet(string x)
            {
                // A second MakeSet for the same handle keeps its parent and rank, so a handle
                // already merged is not split off again.
                if (!_parent.ContainsKey(x))
                {
                    _parent[x] = x;
                    _rank[x] = 0;
                }
            }

            public string Find(string x)
            {
                // An unknown handle is registered as its own root, so Find, and Union through it,
                // always finds a rank entry.
                if (!_parent.ContainsKey(x))
                {
                    MakeSet(x);
                    return x;
                }
                // Path compression: after the recursive call, each node on the path points
                // straight at the root, so a chain C→B→A becomes C→A.
                if (_parent[x] != x)
                    _parent[x] = Find(_parent[x]); // compressão de caminho
                return _parent[x];
            }

            public void Union(string a, string b)
            {
                string ra = Find(a), rb = Find(b);
                if (ra == rb) return;
                // Union by rank: the lower-rank root goes under the higher one; on a tie, rb goes
                // under ra and ra's rank rises by one.
                if (_rank[ra] < _rank[rb])
                    _parent[ra] = rb;
                else if (_rank[ra] > _rank[rb])
                    _parent[rb] = ra;
                else
                {
                    _parent[rb] = ra;
                    _rank[ra]++;
                }
            }
        }

        // ── Diagnóstico de multi-main-part clusters ─────────────────────

        /// <summary>
        /// Caminho do último arquivo de diagnóstico gerado (ou null se nenhum).
        /// </summary>
        public static string? LastConflictLogPath { get; private set; }

        /// <summary>
        /// Detecta clusters de union-find que contêm 2+ MainParts e escreve log
        /// com evidências para diagnóstico. Não modifica estado do modelo.
        /// </summary>
        private static void DetectMultiMainPartClusters(
            List<ElementRecord> records,
            UnionFind uf,
            List<(string, string)>? assemblyEdges)
        {
            // The whole body sits in one try, so any I/O or other failure ends the diagnosis
            // quietly and AssignMainPartHandles carries on.
            try
            {
                // Agrupa MainPart handles pelo root do cluster
                var clusters = new Dictionary<string, List<(string handle, string spm, string amm)>>(StringComparer.OrdinalIgnoreCase);
                foreach (var r in records)
                {
                    // Uses the same filter as the main-part step in AssignMainPartHandles, so the
                    // clusters logged are exactly the groups where that step overwrites one main
                    // part with another.
                    if (!r.IsMainPart || string.IsNullOrEmpty(r.Handle) || !IsStructuralCategory(r.Category)) continue;
                    string root = uf.Find(r.Handle);
                    if (!clusters.ContainsKey(root))
                        clusters[root] = new List<(string, string, string)>();
                    clusters[root].Add((r.Handle, r.SinglePartMark ?? "", r.MainPartMark ?? ""));
                }

                // Returns without creating a folder or file when no group has two main parts;
                // LastConflictLogPath then keeps the null set by the caller.
                var problemClusters = clusters.Where(kvp => kvp.Value.Count > 1).ToList();
                if (problemClusters.Count == 0) return;

                // Indexa diretamente: handle -> set de handles conectados
                var adj = new Dictionary<string, HashSet<string>>(StringComparer.OrdinalIgnoreCase);
                if (assemblyEdges != null)
                {
                    foreach (var (h1, h2) in assemblyEdges)
                    {
                        if (!adj.ContainsKey(h1)) adj[h1] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        if (!adj.ContainsKey(h2)) adj[h2] = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        adj[h1].Add(h2);
                        adj[h2].Add(h1);
                    }
                }

                // Escreve log
                string logDir = Path.Combine(Path.GetTempPath(), "RalviLia");
                // Creates the folder under the user's temp path if it is missing.
                Directory.CreateDirectory(logDir);
                // The name carries the local time to the second. Two conflicting runs in the same
                // second share one file, and the second run replaces it because the writer opens
                // without append.
                string logPath = Path.Combine(logDir, $"assembly_conflicts_{DateTime.Now:yyyyMMdd_HHmmss}.log");
                LastConflictLogPath = logPath;

                using var sw = new StreamWriter(logPath, false, Encoding.UTF8);
                sw.WriteLine("[RalviLia] AVISO: Detectados {0} cluster(s) com 2+ MainParts — possível merge incorreto de assemblies", problemClusters.Count);
                sw.WriteLine("Timestamp: {0:yyyy-MM-dd HH:mm:ss}", DateTime.Now);
                sw.WriteLine("Se for problema real, use ProbeFasteners no modelo e volte para implementar separação via BFS.");
                sw.WriteLine(new string('=', 70));
                foreach (var kvp in problemClusters)
                {
                    sw.WriteLine();
                    sw.WriteLine("Cluster root={0} ({1} main parts):", kvp.Key, kvp.Value.Count);
                    for (int i = 0; i < kvp.Value.Count; i++)
                    {
                        var (h, spm, amm) = kvp.Value[i];
                        sw.WriteLine("  MainPart {0}: handle={1}  SinglePartMark={2}  AssemblyMark={3}", i + 1, h, spm, amm);
                    }

                    // Lista as arestas que ligam diretamente os main parts do cluster
                    var clusterHandles = new HashSet<string>(kvp.Value.Select(x => x.handle), StringComparer.OrdinalIgnoreCase);
                    // Prints only edges whose two ends are both main parts of this cluster; groups
                    // joined through other structurals get the indirect-connection line instead.
                    sw.WriteLine("  Edges kInShop que conectam esses main parts:");
                    bool foundEdge = false;
                    if (assemblyEdges != null)
                    {
                        foreach (var (h1, h2) in assemblyEdges)
                        {
                            if (clusterHandles.Contains(h1) && clusterHandles.Contains(h2))
                            {
                                sw.WriteLine("    {0} <-> {1}", h1, h2);
                                foundEdge = true;
                            }
                        }
                    }
                    if (!foundEdge)
                    {
                        sw.WriteLine("    (conexão indireta — os main parts não têm edge direta entre si)");
                    }
                }
            }
            catch
            {
                // Diagnóstico não pode afetar o fluxo principal
            }
        }
    }
}
