/*
 * Prints to the command line the values of the public members whose names contain MainPart on the
 * Advance Steel object behind one picked entity. Both readable non-indexed properties and
 * parameterless methods with a return value are read by reflection and sorted by name. Each read
 * has its own try, so a failing member shows its error and the others still print.
 */
using System.Collections;
using System.Collections.Generic;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
namespace RalviLia.Commands
{
    public class ProbeMainPartCommand
    {
        [CommandMethod("STEELXPROBEMAINPART", CommandFlags.Modal)]
        public void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n=== RalviLia: Probe MainPart ===\n");

            PromptEntityOptions peo = new PromptEntityOptions("\nSeleciona uma peça: ");
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity entity = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                // When the picked object is not an Entity, the command returns inside the using
                // block, so the transaction is disposed uncommitted.
                if (entity == null) { ed.WriteMessage("\nInválida."); return; }

                var fo = Autodesk.AdvanceSteel.CADAccess.AcadEntityLink.GetFiler(entity);
                if (fo == null) { ed.WriteMessage("\nSem FilerObject."); return; }
                ed.WriteMessage($"\nClasse: {fo.GetType().Name}  Handle={fo.Handle}");

                // Propriedades e métodos sem parâmetro cujo nome contém "MainPart"
                var flags = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public;
                // string.Contains is case-sensitive here, so a member spelt Mainpart would not be
                // listed.
                foreach (var p in fo.GetType().GetProperties(flags)
                                      .Where(x => x.Name.Contains("MainPart") && x.CanRead && x.GetIndexParameters().Length == 0)
                                      .OrderBy(x => x.Name))
                {
                    try { ed.WriteMessage($"\n  {p.Name} = {FormatValue(p.GetValue(fo))}"); }
                    catch (System.Exception ex) { ed.WriteMessage($"\n  {p.Name} → ERRO: {ex.InnerException?.Message ?? ex.Message}"); }
                }
                // IsSpecialName drops property getters, which the loop above has already covered.
                foreach (var m in fo.GetType().GetMethods(flags)
                                      .Where(x => x.Name.Contains("MainPart") && !x.IsSpecialName && x.GetParameters().Length == 0 && x.ReturnType != typeof(void))
                                      .OrderBy(x => x.Name))
                {
                    try { ed.WriteMessage($"\n  {m.Name}() = {FormatValue(m.Invoke(fo, null))}"); }
                    catch (System.Exception ex) { ed.WriteMessage($"\n  {m.Name}() → ERRO: {ex.InnerException?.Message ?? ex.Message}"); }
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// Lists are capped at five items, so eight ids print the first five and then a "..."
        /// marker. Floats, like doubles, get six significant digits.
        /// </summary>
        private static string FormatValue(object? v)
        {
            if (v == null) return "(null)";
            if (v is string s) return string.IsNullOrEmpty(s) ? "(vazio)" : $"\"{s}\"";
            if (v is bool b) return b ? "TRUE" : "FALSE";
            if (v is double d) return d.ToString("G6");
            if (v is float f) return f.ToString("G6");
            if (v is IEnumerable ie && v is not string)
            {
                var items = new List<string>();
                foreach (var item in ie) { if (items.Count >= 5) { items.Add("..."); break; } items.Add(item?.ToString() ?? "(null)"); }
                return $"[{string.Join(", ", items)}]";
            }
            return v.ToString() ?? "(null)";
        }
    }
}
