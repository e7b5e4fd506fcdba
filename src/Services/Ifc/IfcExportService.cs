/*
 * Collects Advance Steel model objects, either the whole model or an interactive selection, into
 * element records. It can also extract real B-rep meshes keyed by each record's handle, assigns
 * main parts and enriches SP/MP numbers. It then writes them as an IFC STEP file. Export first
 * builds the spatial hierarchy, because every later builder reads its OwnerHistoryId and StoreyId.
 * It then writes one product per element with its property sets and material, optional assemblies,
 * and named containments and groups that keep steel, concrete and loose fasteners apart. The
 * header goes out last. Static diagnostic counters on IfcGeometryExtractor are reset at the start
 * of each collection method, filled during collection and read after Export to build the summary
 * text. ModelDataService.LastConflictLogPath is read the same way.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using RalviLia.Models;

namespace RalviLia.Services.Ifc
{
    /// <summary>
    /// Holds no fields; all state lives in the writer and builders created inside each Export call,
    /// plus the static counters read from other classes.
    /// </summary>
    internal static class IfcExportService
    {
        /// <summary>
        /// Compatibilidade — export sem geometria real.
        /// </summary>
        public static string Export(
            string outputPath,
            IfcExportOptions options,
            List<ElementRecord> elements)
            => Export(outputPath, options, elements, null);

        /// <summary>
        /// Gera o arquivo IFC com dados coletados.
        /// Delega toda a lógica de serialização para IfcStepWriter.
        /// </summary>
        public static string Export(
            string outputPath,
            IfcExportOptions options,
            List<ElementRecord> elements,
            Dictionary<string, IfcGeometryExtractor.BrepMesh>? meshes)
        {
            // When every category flag is on, FilterByCategory hands back the caller's own list
            // instance, so nothing below may change it.
            var filtered = FilterByCategory(elements, options);

            // Entities accumulate in the writer until WriteFile at the end; the using declaration
            // disposes it when the method returns.
            using var writer = new IfcStepWriter(outputPath);

            // -- Estrutura espacial (Project > Site > Building > Storey)
            var hierarchy = new IfcHierarchyBuilder();
            // Must run before the mapper and builders are created, because they take
            // OwnerHistoryId and StoreyId from the hierarchy.
            hierarchy.Build(writer, options);

            // -- Mapear elementos
            var mapper = new IfcElementMapper(writer, hierarchy, options.Version, options.IncludeColors, options);
            var propBuilder = new IfcPropertySetBuilder(writer, hierarchy.OwnerHistoryId, options);
            // The flag passed is true only for IFC4, so every other schema version gets false.
            var matBuilder = new IfcMaterialBuilder(writer, hierarchy.OwnerHistoryId, options.Version == IfcVersion.IFC4);

            // Rastreamento das peças de concreto para o grupo "Elementos Concreto".
            // Inclui categoria "Concreto*" E também chapas cujo material contém "concret".
            var concreteIds = new List<int>();

            // Per element, the product is mapped first, because its returned entity id is what the
            // concrete list, property sets and material association all refer to.
            foreach (var elem in filtered)
            {
                // The mesh stays null unless real geometry is on, a mesh dictionary was given and
                // the handle is non-empty; the compatibility overload always passes null.
                // TryGetValue also leaves null on a miss, so the mapper gets null then too.
                IfcGeometryExtractor.BrepMesh? mesh = null;
                if (options.IncludeRealGeometry && meshes != null && !string.IsNullOrEmpty(elem.Handle))
                    meshes.TryGetValue(elem.Handle, out mesh);

                int productId = mapper.MapElement(elem, mesh);

                // Decide se é elemento de concreto: pela categoria ou material.
                bool isConcreteCategory = elem.Category != null && elem.Category.StartsWith("Concreto");
                bool isConcrete = isConcreteCategory;
                if (!isConcreteCategory && elem.Category == "Chapa" &&
                    elem.Material != null &&
                    elem.Material.IndexOf("concret", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    isConcrete = true;
                }
                if (isConcrete) concreteIds.Add(productId);

                propBuilder.WritePropertySets(productId, elem);
                matBuilder.AssociateMaterial(productId, elem.Material);
            }

            // -- Agrupar assemblies (ancorados) e coletar fixadores avulsos (flutuantes)
            List<int>? looseFixIds = null;
            // The assembly builder sees the filtered records and the mapper's handle-to-id map. It
            // reports the fasteners that it did not place in any assembly as LooseFixadoresIds.
            if (options.GroupByAssembly)
            {
                var assemblyBuilder = new IfcAssemblyBuilder(
                    writer: writer,
                    ownerHistoryId: hierarchy.OwnerHistoryId,
                    storeyId: hierarchy.StoreyId);

                assemblyBuilder.BuildAssemblies(filtered, mapper.HandleToId, mapper.ElementIds);
                looseFixIds = assemblyBuilder.LooseFixadoresIds;
            }

            // Adiciona fixadores avulsos ao conjunto de elementos (terão containment no Storey)
            if (looseFixIds != null && looseFixIds.Count > 0)
                mapper.ElementIds.AddRange(looseFixIds);

            // -- Containment e grupos IfcGroup: "Conjunto", "Elementos Concreto"
            // + "Fixadores de Montagem" (se houver). Distingue elementos de aço,
            // concreto e fixadores flutuantes.
            var concreteSet = concreteIds.Count > 0 ? new HashSet<int>(concreteIds) : null;
            var fixSet = (looseFixIds != null && looseFixIds.Count > 0) ? new HashSet<int>(looseFixIds) : null;
            var structElements = mapper.ElementIds
                .Where(id => concreteSet == null || !concreteSet.Contains(id))
                .Where(id => fixSet == null || !fixSet.Contains(id))
                .ToList();

            // 1. Containment dedicado
            WriteNamedContainment(writer, hierarchy, "Conjunto", structElements);
            // Each helper returns early on an empty list, so a model without concrete or loose
            // fasteners writes no empty containment or group. A concrete part that went into an
            // assembly is contained through its assembly, so it is left out here.
            var containedIds = new HashSet<int>(mapper.ElementIds);
            // Only concrete ids also present in ElementIds are contained here. With concreteIds
            // {11,15} and ElementIds lacking 15, only 11 is written.
            WriteNamedContainment(writer, hierarchy, "Elementos Concreto", concreteIds.Where(containedIds.Contains).ToList());
            if (looseFixIds != null)
                WriteNamedContainment(writer, hierarchy, "Fixadores de Montagem", looseFixIds);

            // 2. Grupos explícitos (IfcGroup)
            // IFCRELASSIGNSTOGROUP has the same seven attributes in IFC4 and IFC2X3, so the groups
            // are written the same way for both schemas.
            WriteGroup(writer, hierarchy.OwnerHistoryId, "Conjunto", structElements);
            // Unlike the containment above, the group takes every concrete id, including those
            // whose part sits inside an assembly.
            WriteGroup(writer, hierarchy.OwnerHistoryId, "Elementos Concreto", concreteIds);
            if (looseFixIds != null)
                WriteGroup(writer, hierarchy.OwnerHistoryId, "Fixadores de Montagem", looseFixIds);

            // -- Escrever arquivo via IfcHeaderBuilder
            var content = IfcHeaderBuilder.Build(options);
            writer.WriteFile(content);
            // Returns the path it was given unchanged; callers wanting counts use ExportModel or
            // ExportSelection.
            return outputPath;
        }

        /// <summary>
        /// Coleta elementos do modelo INTEIRO (todo o banco de dados) e exporta.
        /// </summary>
        public static string ExportModel(string outputPath, IfcExportOptions options)
        {
            // The stopwatch covers collection, enrichment and Export, and is stopped only before
            // the summary is built.
            var sw = Stopwatch.StartNew();
            // These counters are static and are incremented during geometry extraction, so they
            // are zeroed here to make the summary reflect only this run.
            IfcGeometryExtractor.DiagTotal = 0;
            IfcGeometryExtractor.DiagExtracted = 0;
            IfcGeometryExtractor.DiagFailed = 0;
            IfcGeometryExtractor.DiagSatOk = 0;
            IfcGeometryExtractor.DiagAcisOk = 0;
            IfcGeometryExtractor.DiagSatFaceEntities = 0;
            IfcGeometryExtractor.DiagSatFacesExtracted = 0;
            IfcGeometryExtractor.DiagLastError = "";
            var allElements = new List<ElementRecord>();
            var meshes = new Dictionary<string, IfcGeometryExtractor.BrepMesh>();

            // Dados de assemblies: edges (main ↔ subpart) e sub-parts órfãos
            List<(string MainHandle, string SubHandle)>? assemblyEdges = null;
            Dictionary<string, string>? orphanSubParts = null;

            // The document stays locked for the whole collection; the finally block below unlocks
            // it even if anything throws.
            Autodesk.AdvanceSteel.DocumentManagement.DocumentManager.LockCurrentDocument();
            var tr = Autodesk.AdvanceSteel.CADAccess.TransactionManager.StartTransaction();
            // Any exception escaping this block aborts tr. The method still goes on with whatever
            // records were collected so far.
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                // Without an active document nothing is collected, tr is still committed, and
                // Export writes a file holding only the hierarchy.
                if (doc != null)
                {
                    // This AutoCAD transaction is the one handed to TryBuild and to geometry
                    // extraction; it is committed before the Advance Steel transaction.
                    using var acTr = doc.Database.TransactionManager.StartTransaction();

                    var filter = new Autodesk.AdvanceSteel.CADAccess.ClassTypeFilter();
                    filter.AcceptAllFirst();
                    Autodesk.AdvanceSteel.CADAccess.DatabaseManager.GetModelObjectIds(
                        out Autodesk.AdvanceSteel.CADLink.Database.ObjectId[] ids, filter);

                    // A null id array skips collection and the assembly edges, leaving them null
                    // for AssignMainPartHandles.
                    if (ids != null)
                    {
                        // The progress meter is optional. If creating it fails it becomes null,
                        // and every later call uses ?. inside its own try, so meter errors never
                        // stop the export.
                        Autodesk.AutoCAD.Runtime.ProgressMeter? meter = null;
                        try
                        {
                            meter = new Autodesk.AutoCAD.Runtime.ProgressMeter();
                            meter.Start("RalviLia — Exportando IFC...");
                            meter.SetLimit(ids.Length);
                        }
                        catch { meter = null; }

                        int progCounter = 0;
                        foreach (var objId in ids)
                        {
                            // Each object has its own try, so one failing object is skipped and
                            // the loop carries on with the next id.
                            try
                            {
                                progCounter++;
                                try { meter?.MeterProgress(); } catch { }

                                var obj = Autodesk.AdvanceSteel.CADAccess.DatabaseManager.Open(objId);
                                if (obj == null) continue;

                                // TryBuild returns null for objects it does not turn into records;
                                // those are skipped without geometry.
                                var record = ModelDataService.TryBuild(obj, acTr);
                                if (record == null) continue;

                                // Filtro de mark negativa com contexto de tipo:
                                // diferencia vigas (StraightBeam / CompoundStraightBeam) das demais
                                // peças pelo tipo concreto do objeto antes de descartar.
                                string? markCheck = record.SinglePartMark?.Trim();
                                if (!string.IsNullOrEmpty(markCheck) &&
                                    markCheck.StartsWith("-") &&
                                    int.TryParse(markCheck, out int markValue) &&
                                    markValue < 0)
                                {
                                    // The runtime type name is compared exactly, so any type with
                                    // another name counts as a non-beam piece.
                                    string comTypeName = obj.GetType().Name;
                                    bool isFinalComposite = comTypeName == "StraightBeam" ||
                                                            comTypeName == "CompoundStraightBeam";
                                    // The two flags act independently. With only
                                    // FilterNegativeComposite on, a beam marked "-3" is dropped
                                    // while a plate marked "-3" is kept.
                                    if (options.FilterNegativeComposite && isFinalComposite)
                                        continue; // descarta só vigas
                                    if (options.FilterNegativeGeneral && !isFinalComposite)
                                        continue; // descarta chapas, grelhas, etc.
                                }

                                // The record is added before geometry is tried, so a failed
                                // extraction still exports the element, just without a mesh.
                                allElements.Add(record);

                                if (options.IncludeRealGeometry && !string.IsNullOrEmpty(record.Handle))
                                {
                                    try
                                    {
                                        IfcGeometryExtractor.BrepMesh? mesh = null;
                                        // AtomicElement objects go through Extract and anything
                                        // else through ExtractViaReflection. Only valid meshes are
                                        // stored, keyed by the handle that Export looks up, and a
                                        // repeated handle overwrites the earlier mesh.
                                        if (obj is Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement ae)
                                            mesh = IfcGeometryExtractor.Extract(ae, acTr, doc.Database);
                                        else
                                            mesh = IfcGeometryExtractor.ExtractViaReflection(obj, acTr, doc.Database);

                                        if (mesh != null && mesh.IsValid)
                                            meshes[record.Handle] = mesh;
                                    }
                                    catch { }
                                }
                            }
                            catch { }
                        }

                        try
                        {
                            meter?.Stop();
                            meter?.Dispose();
                        }
                        catch { }

                        // Captura edges (main ↔ subpart) + sub-parts órfãos para feature de Assembly
                        (assemblyEdges, orphanSubParts) = ModelDataService.BuildAssemblyEdges(ids);
                    }

                    acTr.Commit();
                }

                tr.Commit();
            }
            catch { try { tr.Abort(); } catch { } }
            finally
            {
                try { Autodesk.AdvanceSteel.DocumentManagement.DocumentManager.UnlockCurrentDocument(); }
                catch { }
            }

            // Detecta/atribui o main part de cada assembly ANTES da filtragem por categoria.
            ModelDataService.AssignMainPartHandles(allElements, assemblyEdges, orphanSubParts);

            // Enriquece SP / MP com números do desenho.
            try
            {
                // The document is fetched again because the earlier one was scoped inside the try.
                // Enrichment uses the database file name, and any failure is ignored so the export
                // still happens.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    DrawingScopeService.EnrichSpMpNumbers(allElements, doc.Database.Filename);
            }
            catch { /* enrichment é opcional */ }

            // Passa com meshes (geometria real condicional)
            Export(outputPath, options, allElements, meshes);

            // The counters were filled during collection. For example, 40 of 50 extracted, with 30
            // by SAT, 10 by ACIS and 10 failed, reads "Geometria: 40/50 extraídos (SAT=30,
            // ACIS=10, falhas=10)".
            string geoMsg = options.IncludeRealGeometry
                ? $"\nGeometria: {IfcGeometryExtractor.DiagExtracted}/{IfcGeometryExtractor.DiagTotal} extraídos " +
                  $"(SAT={IfcGeometryExtractor.DiagSatOk}, ACIS={IfcGeometryExtractor.DiagAcisOk}, " +
                  $"falhas={IfcGeometryExtractor.DiagFailed})" +
                  $"\nFaces SAT: {IfcGeometryExtractor.DiagSatFacesExtracted}/{IfcGeometryExtractor.DiagSatFaceEntities}"
                : "\nGeometria: BoundingBox (geometria real desativada)";

            // The last error text is added only when at least one extraction failed.
            if (IfcGeometryExtractor.DiagFailed > 0)
                geoMsg += $"\nÚltimo erro: {IfcGeometryExtractor.DiagLastError}";
            sw.Stop();
            // F1 rounds to one decimal, so 12.34 seconds shows as "12.3s".
            string perfMsg = $"\nTempo: {sw.Elapsed.TotalSeconds:F1}s";

            string conflictMsg = "";
            // A non-empty conflict log path from ModelDataService adds the warning about
            // assemblies with two or more main parts.
            if (!string.IsNullOrEmpty(ModelDataService.LastConflictLogPath))
                conflictMsg = $"\n\n⚠ AVISO: assemblies com 2+ main parts detectados." +
                              $"\nLog: {ModelDataService.LastConflictLogPath}";

            // The count is of collected records, taken before FilterByCategory drops any category,
            // so it can exceed the number of products written.
            return $"{allElements.Count} elementos exportados para:\n{outputPath}{geoMsg}{perfMsg}{conflictMsg}";
        }

        /// <summary>
        /// Coleta elementos selecionados interativamente e exporta.
        /// </summary>
        public static string ExportSelection(string outputPath, IfcExportOptions options)
        {
            // Counters are reset as in ExportModel so the summary covers only this selection.
            var sw = Stopwatch.StartNew();
            IfcGeometryExtractor.DiagTotal = 0;
            IfcGeometryExtractor.DiagExtracted = 0;
            IfcGeometryExtractor.DiagFailed = 0;
            IfcGeometryExtractor.DiagSatOk = 0;
            IfcGeometryExtractor.DiagAcisOk = 0;
            IfcGeometryExtractor.DiagSatFaceEntities = 0;
            IfcGeometryExtractor.DiagSatFacesExtracted = 0;
            IfcGeometryExtractor.DiagLastError = "";
            List<Autodesk.AdvanceSteel.CADLink.Database.ObjectId> objIds;
            try
            {
                // If selection throws or returns nothing, an empty export is written. A file with
                // only the hierarchy is created, and the bare path is returned without the summary
                // text.
                objIds = Autodesk.AdvanceSteel.CADAccess.UserInteraction.SelectObjects();
            }
            catch
            {
                return Export(outputPath, options, new List<ElementRecord>());
            }

            if (objIds == null || objIds.Count == 0)
                return Export(outputPath, options, new List<ElementRecord>());

            var elements = new List<ElementRecord>();
            var meshes = new Dictionary<string, IfcGeometryExtractor.BrepMesh>();

            // Dados de assemblies: edges (main ↔ subpart) e sub-parts órfãos
            List<(string MainHandle, string SubHandle)>? assemblyEdges = null;
            Dictionary<string, string>? orphanSubParts = null;

            // Same lock, transaction and unlock pattern as ExportModel; an exception aborts tr and
            // export still runs with what was collected.
            Autodesk.AdvanceSteel.DocumentManagement.DocumentManager.LockCurrentDocument();
            var tr = Autodesk.AdvanceSteel.CADAccess.TransactionManager.StartTransaction();
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                {
                    using var acTr = doc.Database.TransactionManager.StartTransaction();

                    // Barra de progresso para muitos objetos selecionados
                    Autodesk.AutoCAD.Runtime.ProgressMeter? meter = null;
                    try
                    {
                        meter = new Autodesk.AutoCAD.Runtime.ProgressMeter();
                        meter.Start("RalviLia — Exportando IFC...");
                        meter.SetLimit(objIds.Count);
                    }
                    catch { meter = null; }

                    foreach (var objId in objIds)
                    {
                        try
                        {
                            // Unlike ExportModel, this loop applies no negative-mark filter, so
                            // every record TryBuild returns is kept.
                            try { meter?.MeterProgress(); } catch { }
                            var obj = Autodesk.AdvanceSteel.CADAccess.DatabaseManager.Open(objId);
                            if (obj == null) continue;
                            var record = ModelDataService.TryBuild(obj, acTr);
                            if (record == null) continue;

                            elements.Add(record);

                            // Only AtomicElement objects with a handle get geometry here; there is
                            // no reflection fallback, so other objects are exported without a
                            // mesh.
                            if (options.IncludeRealGeometry)
                            {
                                if (obj is Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement ae && !string.IsNullOrEmpty(record.Handle))
                                {
                                    try
                                    {
                                        var mesh = IfcGeometryExtractor.Extract(ae, acTr, doc.Database);
                                        if (mesh != null && mesh.IsValid)
                                            meshes[record.Handle] = mesh;
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch { }
                    }

                    try
                    {
                        meter?.Stop();
                        meter?.Dispose();
                    }
                    catch { }

                    // Captura edges (main ↔ subpart) + sub-parts órfãos para feature de Assembly
                    (assemblyEdges, orphanSubParts) = ModelDataService.BuildAssemblyEdges(objIds.ToArray());

                    acTr.Commit();
                }

                tr.Commit();
            }
            catch { try { tr.Abort(); } catch { } }
            finally
            {
                try { Autodesk.AdvanceSteel.DocumentManagement.DocumentManager.UnlockCurrentDocument(); }
                catch { }
            }

            // Detecta/atribui o main part ANTES da filtragem por categoria — garante main
            // parts de Chapa/Grelha entram no output como pai lógico dos sub-parts.
            ModelDataService.AssignMainPartHandles(elements, assemblyEdges, orphanSubParts);

            // Enriquece SP/MP (mesmo fluxo do export do modelo) — antes do Export.
            try
            {
                // Same optional enrichment as ExportModel, run before Export so the SP/MP numbers
                // reach the property sets.
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (doc != null)
                    DrawingScopeService.EnrichSpMpNumbers(elements, doc.Database.Filename);
            }
            catch { /* enrichment é opcional */ }

            // O Export filtra por ExportBeams/Plates/etc conforme opções do usuario
            Export(outputPath, options, elements, meshes);

            string geoMsg = options.IncludeRealGeometry
                ? $"\nGeometria: {IfcGeometryExtractor.DiagExtracted}/{IfcGeometryExtractor.DiagTotal} extraídos " +
                  $"(SAT={IfcGeometryExtractor.DiagSatOk}, ACIS={IfcGeometryExtractor.DiagAcisOk}, " +
                  $"falhas={IfcGeometryExtractor.DiagFailed})" +
                  $"\nFaces SAT: {IfcGeometryExtractor.DiagSatFacesExtracted}/{IfcGeometryExtractor.DiagSatFaceEntities}"
                : "\nGeometria: BoundingBox (geometria real desativada)";

            if (IfcGeometryExtractor.DiagFailed > 0)
                geoMsg += $"\nÚltimo erro: {IfcGeometryExtractor.DiagLastError}";
            sw.Stop();
            string perfMsg = $"\nTempo: {sw.Elapsed.TotalSeconds:F1}s";

            string conflictMsg = "";
            if (!string.IsNullOrEmpty(ModelDataService.LastConflictLogPath))
                conflictMsg = $"\n\n⚠ AVISO: assemblies com 2+ main parts detectados." +
                              $"\nLog: {ModelDataService.LastConflictLogPath}";

            // As in ExportModel, this counts collected records before category filtering.
            return $"{elements.Count} elementos exportados para:\n{outputPath}{geoMsg}{perfMsg}{conflictMsg}";
        }

        /// <summary>Cria um IfcRelContainedInSpatialStructure nomeado que relaciona os elementos ao Storey.</summary>
        private static void WriteNamedContainment(IfcStepWriter w, IfcHierarchyBuilder hier, string name, List<int> elementIds)
        {
            // An empty or null list writes nothing, so no empty relationship appears in the file.
            if (elementIds == null || elementIds.Count == 0) return;
            int relId = w.NextId();
            // Attribute order: a fresh random GlobalId, owner history, the given name, no
            // description, the element list, and the storey as the relating structure.
            w.AddEntity(relId, "IFCRELCONTAINEDINSPATIALSTRUCTURE",
                $"{IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom())}," +
                $"{IfcStepWriter.Ref(hier.OwnerHistoryId)}," +
                $"{IfcStepWriter.Str(name)}," +
                "$," +
                $"{IfcStepWriter.RefList(elementIds)}," +
                $"{IfcStepWriter.Ref(hier.StoreyId)}");
        }

        /// <summary>Cria um IfcGroup nomeado e relaciona os membros a ele (IFC4 e IFC2X3).</summary>
        private static void WriteGroup(IfcStepWriter w, int ownerHistoryId, string name, List<int> memberIds)
        {
            // An empty or null member list writes neither the group nor its relationship.
            if (memberIds == null || memberIds.Count == 0) return;
            // The group carries the name, with description and object type left unset; its id is
            // allocated before the relationship's, so the relationship can refer back to it.
            int groupId = w.NextId();
            w.AddEntity(groupId, "IFCGROUP",
                $"{IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom())}," +
                $"{IfcStepWriter.Ref(ownerHistoryId)}," +
                $"{IfcStepWriter.Str(name)}," +
                "$,$");

            // Relacao de atribuicao ao grupo
            // IFC4 e IFC2X3: IFCRELASSIGNSTOGROUP(guid, hist, name, desc, (objs), $, grp)
            int relId = w.NextId();
            // Seven attributes in both schemas: RelatedObjectsType ($) stands between the members
            // and the group.
            w.AddEntity(relId, "IFCRELASSIGNSTOGROUP",
                $"{IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom())}," +
                $"{IfcStepWriter.Ref(ownerHistoryId)}," +
                "$,$," +
                $"{IfcStepWriter.RefList(memberIds)}," +
                "$," +
                $"{IfcStepWriter.Ref(groupId)}");
        }

        // -- Filtro -----------------------------------------------------------

        /// <summary>
        /// Filtra elementos conforme as opções de categoria do usuário.
        /// Quando TODAS as flags estão ativas, retorna lista original (sem alocar nova lista).
        /// Quando alguma está desativada, cria lista filtrada apenas com os elementos desejados.
        /// </summary>
        private static List<ElementRecord> FilterByCategory(List<ElementRecord> elements, IfcExportOptions options)
        {
            // FAST PATH: nenhuma categoria foi desmarcada → evita iterar e alocar lista nova.
            if (options.ExportBeams && options.ExportPlates && options.ExportBolts &&
                options.ExportAnchors && options.ExportGratings && options.ExportConcrete &&
                options.ExportTimber && options.ExportSpecialParts && options.ExportOther)
                return elements;

            // Capacity is the input count, the largest the filtered list can reach, so adding
            // never forces a reallocation.
            var result = new List<ElementRecord>(elements.Count);
            foreach (var el in elements)
            {
                // Categories are matched exactly and case-sensitively. "Concreto - Outro" is not
                // listed and falls to default, so it depends on ExportOther, yet Export's prefix
                // test still adds it to the concrete group.
                switch (el.Category)
                {
                    case "Viga":              if (options.ExportBeams)        result.Add(el); break;
                    case "Chapa":             if (options.ExportPlates)       result.Add(el); break;
                    case "Parafuso":          if (options.ExportBolts)        result.Add(el); break;
                    case "Chumbador":         if (options.ExportAnchors)      result.Add(el); break;
                    case "Grelha":            if (options.ExportGratings)     result.Add(el); break;
                    case "Concreto":
                    case "Concreto - Laje":
                    case "Concreto - Parede":
                    case "Concreto - Fundação":
                                              if (options.ExportConcrete)     result.Add(el); break;
                    case "Madeira":           if (options.ExportTimber)       result.Add(el); break;
                    case "Peça Especial":     if (options.ExportSpecialParts) result.Add(el); break;
                    // Any unlisted category, including a null one, is kept only when ExportOther
                    // is on.
                    default:                  if (options.ExportOther)        result.Add(el); break;
                }
            }
            return result;
        }
    }
}
