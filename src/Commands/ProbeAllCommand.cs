/*
 * Registers STEELXPROBEALL, a diagnostic that lets the user pick one entity and resolves the
 * Advance Steel filer object behind it. It then writes every public, readable, non-indexed
 * instance property of that object to the command line in name order. FormatValue reduces each
 * value to short text: quoted strings, TRUE/FALSE, doubles and floats with six significant digits,
 * and collections cut to their first five items. A getter that throws is reported on its own line,
 * and the loop continues with the next property.
 */
using System.Collections.Generic;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;

namespace RalviLia.Commands
{
    public class ProbeAllCommand
    {
        [CommandMethod("STEELXPROBEALL", CommandFlags.Modal)]
        public void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n=== RalviLia: Probe All (todas as propriedades) ===\n");

            PromptEntityOptions peo = new PromptEntityOptions("\nSeleciona uma peça: ");
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // The `as` cast yields null for a picked object that is not an Entity, which ends
                // the command with a message.
                Entity entity = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                if (entity == null) { ed.WriteMessage("\nInválida."); return; }

                // When GetFiler returns null, the entity has no Advance Steel object to inspect,
                // so the command stops.
                var fo = Autodesk.AdvanceSteel.CADAccess.AcadEntityLink.GetFiler(entity);
                if (fo == null) { ed.WriteMessage("\nSem FilerObject."); return; }
                ed.WriteMessage($"\nClasse: {fo.GetType().Name}  Handle={fo.Handle}");

                foreach (var p in fo.GetType().GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                                      .OrderBy(x => x.Name))
                {
                    // Indexed properties need arguments, so calling GetValue without any would
                    // throw; they are skipped along with write-only ones.
                    if (!p.CanRead || p.GetIndexParameters().Length > 0) continue;
                    try { ed.WriteMessage($"\n  {p.Name} = {FormatValue(p.GetValue(fo))}"); }
                    catch (System.Exception ex)
                    {
                        // Reflection wraps a getter's exception in another exception, so the inner
                        // message is shown when there is one.
                        ed.WriteMessage($"\n  {p.Name} → ERRO: {ex.InnerException?.Message ?? ex.Message}");
                    }
                }

                tr.Commit();
            }
        }

        private static string FormatValue(object v)
        {
            if (v == null) return "(null)";
            if (v is string s) return string.IsNullOrEmpty(s) ? "(vazio)" : $"\"{s}\"";
            if (v is bool b) return b ? "TRUE" : "FALSE";
            if (v is double d) return d.ToString("G6");
            if (v is float f) return f.ToString("G6");
            if (v is System.Collections.IEnumerable ie && !(v is string))
            {
                var items = new List<string>();
                foreach (var item in ie)
                {
                    // The walk stops once five items have been collected. For example, a
                    // collection of eight items prints as five values followed by "...", and its
                    // remaining elements are never enumerated.
                    if (items.Count >= 5) { items.Add("..."); break; }
                    items.Add(item?.ToString() ?? "(null)");
                }
                return $"[{string.Join(", ", items)}]";
            }
            // Any other type falls back to its own ToString text.
            return v.ToString() ?? "(null)";
        }
    }
}
