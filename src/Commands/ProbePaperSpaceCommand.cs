/*
 * Writes a diagnostic report on layouts and paper space to a temp file and opens it. First it
 * lists every layout in the layout dictionary. Then it describes an entity the user picks, along
 * with its owner and, for a block reference, its block record. Finally it searches for the layout
 * named "Desenho 7" and dumps XData and the extension dictionary of each entity in that layout's
 * block record. All reads share one transaction and one writer, and the helpers catch their own
 * errors so that a single bad object only adds an ERRO line. The class also contains helpers for
 * block names, persistent reactors and reflected properties.
 */
using System;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace RalviLia.Commands
{
    /// <summary>
    /// All lines go to the file except the start banner and the final path message, which appear on
    /// the command line.
    /// </summary>
    public class ProbePaperSpaceCommand
    {
        [CommandMethod("STEELXPROBEPS", CommandFlags.Modal)]
        public void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n=== RalviLia: Probe Paper Space / Viewport / Layout ===\n");

            PromptEntityOptions peo = new PromptEntityOptions(
                "\nSeleciona qualquer entidade (para listar todas do mesmo tipo/layout): ");
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            string dumpPath = Path.Combine(Path.GetTempPath(), "ralvilia_ps_probe.txt");

            using (Transaction tr = db.TransactionManager.StartTransaction())
            using (StreamWriter sw = new StreamWriter(dumpPath, false, System.Text.Encoding.UTF8))
            {
                // --- Listar layouts ---
                sw.WriteLine("=== Layouts ===");
                // The layout dictionary is opened once and enumerated twice: once for the summary
                // and once for the name search.
                DBDictionary layoutDict = (DBDictionary)tr.GetObject(db.LayoutDictionaryId, OpenMode.ForRead);
                foreach (DBDictionaryEntry entry in layoutDict)
                {
                    Layout lay = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                    // IsPaperSpace is the negation of ModelType, so the Model layout shows "No"
                    // and every sheet layout shows "Yes".
                    sw.WriteLine($"  '{lay.LayoutName}'  TabOrder={lay.TabOrder}  IsPaperSpace={(lay.ModelType ? "No" : "Yes")}  Handle={lay.Handle}");
                }

                // --- Info da entidade selecionada ---
                sw.WriteLine();
                sw.WriteLine("=== Entidade selecionada ===");
                // The cast returns null for a non-entity, and in that case the whole
                // selected-entity section is skipped.
                Entity selEnt = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                if (selEnt != null)
                {
                    sw.WriteLine($"  Type: {selEnt.GetType().FullName}");
                    sw.WriteLine($"  DXF: {TryGetDxfName(selEnt)}");
                    sw.WriteLine($"  ObjectId Type: {per.ObjectId.ObjectClass.Name}");
                    sw.WriteLine($"  Handle: {selEnt.Handle}");
                    sw.WriteLine($"  Layer: {selEnt.Layer}");
                    // TileMode is read from the entity's database, which is shared by the whole
                    // drawing, so every entity in one drawing prints the same SpaceFlag.
                    sw.WriteLine($"  SpaceFlag: {selEnt.Database.TileMode}");
                    sw.WriteLine($"  OwnerId: {selEnt.OwnerId}");

                    // The owner is usually the block record, such as model space, a layout or a
                    // block definition, that holds the entity.
                    DBObject owner = tr.GetObject(selEnt.OwnerId, OpenMode.ForRead);
                    sw.WriteLine($"  Owner Type: {owner.GetType().FullName}  DXF: {TryGetDxfName(owner)}");

                    // Se é BlockReference, mostra o BlockTableRecord
                    if (selEnt is BlockReference br)
                    {
                        BlockTableRecord btr = (BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead);
                        sw.WriteLine($"  Block Name: {btr.Name}");
                        sw.WriteLine($"  Block IsLayout: {btr.IsLayout}");
                        sw.WriteLine($"  Block Entities Count: {CountEntities(btr)}");
                        sw.WriteLine($"  BlockTableRecord DXF: {TryGetDxfName(btr)}");

                        // IsLayout is true when the referenced block record belongs to a layout
                        // and not to an ordinary block definition.
                        if (btr.IsLayout)
                        {
                            sw.WriteLine("  (É um Layout — For space)");
                        }
                    }
                }

                // --- Procura o layout 'Desenho 7' ---
                sw.WriteLine();
                sw.WriteLine("=== Procurando layout 'Desenho 7' / paper space ativo ===");
                // Procura o layout pelo nome
                Layout activeLayout = null;
                foreach (DBDictionaryEntry entry in layoutDict)
                {
                    Layout lay = (Layout)tr.GetObject(entry.Value, OpenMode.ForRead);
                    // The match is exact and case-sensitive against the literal layout name.
                    if (lay.LayoutName == "Desenho 7")
                    {
                        activeLayout = lay;
                        sw.WriteLine($"  Layout 'Desenho 7' encontrado: Handle={lay.Handle}, BlkReferenceId={lay.BlockTableRecordId}");
                        sw.WriteLine($"  AnyBlockReference count: {CountEntities((BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead))}");

                        // Lista todas as entidades do block record do layout
                        BlockTableRecord layBtr = (BlockTableRecord)tr.GetObject(lay.BlockTableRecordId, OpenMode.ForRead);
                        sw.WriteLine($"  Entidades no layout (paper space):");
                        // Entries that do not cast to Entity are skipped without a line.
                        foreach (ObjectId entId in layBtr)
                        {
                            Entity ent = tr.GetObject(entId, OpenMode.ForRead) as Entity;
                            if (ent != null)
                            {
                                // Pra cada entidade, dump XData completo
                                sw.WriteLine($"    --- {ent.GetType().Name} DXF={TryGetDxfName(ent)} Handle={ent.Handle} Layer={ent.Layer}");
                                sw.WriteLine($"      SpaceFlag: {ent.Database.TileMode}  OwnerId: {ent.OwnerId}");

                                // Dump de XData
                                DumpAllXData(tr, db, ent, sw);

                                // Se tem extension dictionary
                                DumpExtensionDictionary(tr, ent, sw, "      ");
                            }
                        }
                        // The loop stops at the first layout with that name, and activeLayout
                        // being non-null then marks the name as found.
                        break;
                    }
                }
                if (activeLayout == null)
                    sw.WriteLine("  Layout 'Desenho 7' NÃO encontrado");

                // --- Pula linha ---
                sw.WriteLine();

                tr.Commit();
            }

            ed.WriteMessage($"\nDump: {dumpPath}");
            // The writer was closed when the using block ended, so the viewer sees the whole
            // report.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = dumpPath, UseShellExecute = true
            });
        }

        /// <summary>
        /// Returns "(?)" instead of throwing when the DXF name cannot be read.
        /// </summary>
        private static string TryGetDxfName(DBObject obj)
        {
            try { return obj.GetRXClass().DxfName; }
            catch { return "(?)"; }
        }

        /// <summary>
        /// Returns the name of the block record the reference points to, or "(?)" if the record
        /// cannot be opened.
        /// </summary>
        private static string GetBlockName(Transaction tr, BlockReference br)
        {
            try { return ((BlockTableRecord)tr.GetObject(br.BlockTableRecord, OpenMode.ForRead)).Name; }
            catch { return "(?)"; }
        }

        /// <summary>
        /// Counts ids by enumerating the block record, because this loop takes no count property
        /// from it.
        /// </summary>
        private static int CountEntities(BlockTableRecord btr)
        {
            int count = 0;
            foreach (ObjectId id in btr) count++;
            return count;
        }

        /// <summary>
        /// XData is stored as one flat buffer. A registered-application name (code 1001) starts
        /// each group, and the values that follow belong to that application until the next name
        /// appears.
        /// </summary>
        private static void DumpAllXData(Transaction tr, Database db,
            DBObject obj, StreamWriter sw)
        {
            try
            {
                // XData (registered apps)
                ResultBuffer rb = obj.XData;
                if (rb == null)
                {
                    sw.WriteLine("    (nenhum XData)");
                    return;
                }

                // currentApp holds the most recent application name, and each value printed below
                // belongs to it.
                string currentApp = "";
                foreach (TypedValue tv in rb)
                {
                    if (tv.TypeCode == (int)DxfCode.ExtendedDataRegAppName)
                    {
                        currentApp = tv.Value?.ToString() ?? "";
                        sw.WriteLine($"    [App: {currentApp}]");
                    }
                    else
                    {
                        sw.WriteLine($"      Code={tv.TypeCode}  Value=\"{tv.Value}\"");
                    }
                }
            }
            catch (System.Exception ex) { sw.WriteLine("    ERRO: " + ex.Message); }
        }

        /// <summary>
        /// The walk goes only two levels deep: the extension dictionary's entries, then one level
        /// of sub-dictionary entries. Deeper dictionaries are shown by type only.
        /// </summary>
        private static void DumpExtensionDictionary(Transaction tr, DBObject obj,
            StreamWriter sw, string indent)
        {
            try
            {
                // An entity with no extension dictionary has a null id, so the method checks that
                // id before trying to open anything.
                if (obj.ExtensionDictionary.IsNull)
                {
                    sw.WriteLine(indent + "  (sem ExtensionDictionary)");
                    return;
                }

                DBDictionary xdict = (DBDictionary)tr.GetObject(obj.ExtensionDictionary, OpenMode.ForRead);
                sw.WriteLine($"{indent}  Entries ({xdict.Count}):");
                foreach (DBDictionaryEntry entry in xdict)
                {
                    sw.WriteLine($"{indent}    Key=\"{entry.Key}\"  ObjectId={entry.Value}");
                    try
                    {
                        DBObject subObj = tr.GetObject(entry.Value, OpenMode.ForRead);
                        sw.WriteLine($"{indent}      Type: {subObj.GetType().Name}  DXF={TryGetDxfName(subObj)}");

                        // Se for Xrecord, dump data
                        if (subObj is Xrecord xrec && xrec.Data != null)
                        {
                            // Unlike the NOD dumper, this loop puts no cap on the number of
                            // Xrecord values it prints.
                            foreach (TypedValue tv in xrec.Data)
                            {
                                sw.WriteLine($"{indent}        Code={tv.TypeCode}  Value=\"{tv.Value}\"");
                            }
                        }
                        // Se for sub-dictionary, lista as entradas
                        else if (subObj is DBDictionary subDict)
                        {
                            sw.WriteLine($"{indent}      (sub-dictionary com {subDict.Count} entries)");
                            foreach (DBDictionaryEntry subE in subDict)
                            {
                                sw.WriteLine($"{indent}        Key=\"{subE.Key}\"");
                                // Errors at the sub-dictionary level are swallowed silently, so an
                                // entry that fails shows only its Key line.
                                try
                                {
                                    DBObject subSubObj = tr.GetObject(subE.Value, OpenMode.ForRead);
                                    sw.WriteLine($"{indent}          Type={subSubObj.GetType().Name}");
                                    if (subSubObj is Xrecord subXrec && subXrec.Data != null)
                                    {
                                        foreach (TypedValue tv in subXrec.Data)
                                            sw.WriteLine($"{indent}            Code={tv.TypeCode}  Value=\"{tv.Value}\"");
                                    }
                                }
                                catch { }
                            }
                        }
                    }
                    catch (System.Exception ex) { sw.WriteLine($"{indent}      ERRO: {ex.Message}"); }
                }
            }
            catch (System.Exception ex) { sw.WriteLine(indent + "  ERRO: " + ex.Message); }
        }

        /// <summary>
        /// Lists the persistent reactors attached to an object. An id that cannot be opened gets a
        /// "não pôde abrir" line and the loop continues.
        /// </summary>
        private static void DumpReactors(Transaction tr, DBObject obj, StreamWriter sw)
        {
            try
            {
                var reactorIds = obj.GetPersistentReactorIds();
                if (reactorIds == null || reactorIds.Count == 0)
                {
                    sw.WriteLine("    (nenhum reactor)");
                    return;
                }
                sw.WriteLine($"    Persistent reactors ({reactorIds.Count}):");
                foreach (ObjectId rid in reactorIds)
                {
                    try
                    {
                        DBObject reactor = tr.GetObject(rid, OpenMode.ForRead);
                        sw.WriteLine($"      {reactor.GetType().Name} DXF={TryGetDxfName(reactor)} Handle={reactor.Handle}");
                    }
                    catch { sw.WriteLine($"      (não pôde abrir: {rid})"); }
                }
            }
            catch (System.Exception ex) { sw.WriteLine("    ERRO: " + ex.Message); }
        }

        private static void DumpProperties(DBObject obj, StreamWriter sw)
        {
            // Dump de propriedades via reflection
            try
            {
                Type type = obj.GetType();
                // DeclaredOnly restricts this to properties declared on the runtime type itself,
                // not inherited ones. Indexers are dropped because GetValue needs arguments for
                // them. The rest are sorted by name and capped at 30.
                var props = type.GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
                    .Where(p => p.GetIndexParameters().Length == 0)
                    .OrderBy(p => p.Name)
                    .Take(30)
                    .ToList();
                // When the type declares no public properties of its own, a single marker line is
                // written and nothing else.
                if (props.Count == 0) { sw.WriteLine("    (nenhuma propriedade declarada)"); return; }
                foreach (var p in props)
                {
                    string val;
                    try
                    {
                        // Strings are quoted, and byte arrays are printed as hex without dashes,
                        // so bytes 0x0A and 0xFF become "0AFF". Other values use ToString.
                        object v = p.GetValue(obj);
                        if (v == null) val = "(null)";
                        else if (v is string s) val = $"\"{s}\"";
                        else if (v is byte[] bytes) val = BitConverter.ToString(bytes).Replace("-","");
                        else val = v.ToString();
                    }
                    catch (System.Exception ex) { val = $"[ERRO: {ex.InnerException?.Message ?? ex.Message}]"; }
                    // A getter that throws still gets a line, with its error as the value. The
                    // inner message is preferred because reflection wraps the getter's own
                    // exception.
                    sw.WriteLine($"    {p.Name} = {val}");
                }
            }
            catch { }
        }
    }
}
