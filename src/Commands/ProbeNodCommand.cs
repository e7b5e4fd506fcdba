/*
 * Writes a text report on the drawing's Named Object Dictionary (NOD) and opens it in the system's
 * default viewer. One command asks for a list of top-level keys, or none for all of them. It
 * writes every key, then the type, DXF name and handle of each requested entry, and hands each
 * entry to a recursive dumper that walks nested dictionaries and prints Xrecord values. All
 * objects are opened read-only inside one transaction. The report file is closed before the viewer
 * is launched.
 */
using System;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace RalviLia.Commands
{
    public class ProbeNodCommand
    {
        [CommandMethod("STEELXPROBENOD", CommandFlags.Modal)]
        public void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n=== RalviLia: Probe Named Object Dictionary (NOD) ===\n");

            PromptStringOptions pso = new PromptStringOptions(
                "\nKeys separadas por vírgula (ex: ACAD_PLOTSTYLENAME,SUBENTRES) — deixa vazio para todas: ");
            // With spaces disallowed, a space ends the prompt the way Enter does, so a list such
            // as "A,B" must be typed with no spaces after the commas.
            pso.AllowSpaces = false;
            PromptResult prDict = ed.GetString(pso);
            if (prDict.Status != PromptStatus.OK) return;

            // The report always goes to the same file in the temp folder and is overwritten on
            // each run, because the writer below opens it with append set to false.
            string dumpPath = System.IO.Path.Combine(
                System.IO.Path.GetTempPath(), "ralvilia_nod.txt");

            using (Transaction tr = db.TransactionManager.StartTransaction())
            using (System.IO.StreamWriter sw = new System.IO.StreamWriter(dumpPath, false, System.Text.Encoding.UTF8))
            {
                // The NOD is the root dictionary of the drawing, and its entries are the top-level
                // keys the user can choose from.
                DBDictionary nod = (DBDictionary)tr.GetObject(
                    db.NamedObjectsDictionaryId, OpenMode.ForRead);

                sw.WriteLine($"NOD Count: {nod.Count}");
                sw.WriteLine("Todas as keys:");
                foreach (DBDictionaryEntry entry in nod)
                    sw.WriteLine("  " + entry.Key);

                sw.WriteLine();

                // An empty answer selects every key in the NOD. Split with RemoveEmptyEntries
                // drops empty pieces, so "A,,B" becomes A and B, and each piece is trimmed again
                // inside the loop.
                string prDictInput = (prDict.StringResult ?? "").Trim();
                string[] dictsToDump = string.IsNullOrEmpty(prDictInput)
                    ? nod.Cast<DBDictionaryEntry>().Select(e => e.Key).ToArray()
                    : prDictInput.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (string dictKey in dictsToDump)
                {
                    string dk = dictKey.Trim();
                    // A requested key that is absent is reported and skipped instead of being
                    // passed to GetAt.
                    if (!nod.Contains(dk))
                    {
                        sw.WriteLine($"KEY '{dk}' — NÃO ENCONTRADA no NOD");
                        continue;
                    }

                    sw.WriteLine($"===== KEY: {dk} =====");
                    ObjectId entryId = nod.GetAt(dk);
                    DBObject entryObj = tr.GetObject(entryId, OpenMode.ForRead);
                    sw.WriteLine($"  Type: {entryObj.GetType().Name}");
                    sw.WriteLine($"  DXF: {TryDxf(entryObj)}");
                    sw.WriteLine($"  Handle: {entryObj.Handle}");
                    sw.WriteLine();
                    // A depth of 5 lets the entry and four levels of nested dictionaries be
                    // listed. A sixth nested dictionary prints "(max depth)" instead of its
                    // contents.
                    DumpDictionary(tr, entryObj, sw, "  ", 5); // max depth 5
                    sw.WriteLine();
                }

                tr.Commit();
            }

            ed.WriteMessage($"\nDump: {dumpPath}");
            // This runs after the using block has closed the writer, so the viewer opens the
            // finished file.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = dumpPath,
                UseShellExecute = true
            });
        }

        /// <summary>
        /// Falls back to "?" when the runtime class or its DXF name cannot be read, so one odd
        /// object does not stop the report.
        /// </summary>
        private static string TryDxf(DBObject obj)
        {
            try { return obj.GetRXClass().DxfName; }
            catch { return "?"; }
        }

        /// <summary>
        /// Each nested dictionary level calls this method again with the indent two spaces deeper
        /// and maxDepth one lower. Entries that are neither dictionaries nor Xrecords get only
        /// their type and handle.
        /// </summary>
        private static void DumpDictionary(Transaction tr, DBObject obj,
            System.IO.StreamWriter sw, string indent, int maxDepth)
        {
            if (maxDepth <= 0) { sw.WriteLine(indent + "(max depth)"); return; }

            DBDictionary dict = obj as DBDictionary;
            if (dict != null)
            {
                foreach (DBDictionaryEntry entry in dict)
                {
                    // A failure to open or print one entry is written as an ERRO line, and the
                    // loop moves on to the next entry.
                    try
                    {
                        DBObject subObj = tr.GetObject(entry.Value, OpenMode.ForRead);
                        sw.WriteLine($"{indent}[{entry.Key}] Type={subObj.GetType().Name} Handle={subObj.Handle}");

                        Xrecord xr = subObj as Xrecord;
                        if (xr != null && xr.Data != null)
                        {
                            int count = 0;
                            foreach (TypedValue tv in xr.Data)
                            {
                                // Only the first 30 values are printed. When a 31st value exists,
                                // a truncation line is written in its place and the loop stops.
                                if (++count > 30) { sw.WriteLine(indent + "  ... (truncado)"); break; }
                                sw.WriteLine($"{indent}  Code={tv.TypeCode} Value=\"{tv.Value}\"");
                            }
                        }
                        else if (subObj is DBDictionary)
                        {
                            DumpDictionary(tr, subObj, sw, indent + "  ", maxDepth - 1);
                        }
                    }
                    catch (System.Exception ex)
                    {
                        sw.WriteLine($"{indent}[{entry.Key}] ERRO: {ex.Message}");
                    }
                }
            }
            else
            {
                // This branch handles an entry that is itself an Xrecord. Its values are printed
                // at the current indent with the same 30-value cap.
                Xrecord xr = obj as Xrecord;
                if (xr != null && xr.Data != null)
                {
                    int count = 0;
                    foreach (TypedValue tv in xr.Data)
                    {
                        if (++count > 30) { sw.WriteLine(indent + "... (truncado)"); break; }
                        sw.WriteLine($"{indent}Code={tv.TypeCode} Value=\"{tv.Value}\"");
                    }
                }
            }
        }
    }
}
