/*
 * Registers STEELXPROBECOLOR. It prompts for one entity and, inside a read-only transaction,
 * prints its class name, its layer and its color details: the color method, the ACI index and the
 * red, green and blue components.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;

namespace RalviLia.Commands;

public class ProbeColorCommand
{
    [CommandMethod("STEELXPROBECOLOR", CommandFlags.Modal)]
    public void Run()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        Editor ed = doc.Editor;

        ed.WriteMessage("\n=== RalviLia: Probe Color ===\n");

        PromptEntityOptions peo = new PromptEntityOptions("\nSeleciona uma entidade: ");
        PromptEntityResult per = ed.GetEntity(peo);
        if (per.Status != PromptStatus.OK) return;

        using (Transaction tr = db.TransactionManager.StartTransaction())
        {
            // An object that is not an Entity prints "Inválida." and returns; the transaction is
            // then disposed without a commit.
            Entity entity = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
            if (entity == null) { ed.WriteMessage("\nInválida."); return; }

            ed.WriteMessage($"\nEntidade: {entity.GetType().Name}  Layer: {entity.Layer}");
            // All three readings come from this single Color value.
            Color col = entity.Color;
            ed.WriteMessage($"\n  ColorMethod: {col.ColorMethod}");
            ed.WriteMessage($"\n  ColorIndex: {col.ColorIndex}");
            ed.WriteMessage($"\n  RGB: {col.Red}, {col.Green}, {col.Blue}");

            tr.Commit();
        }
    }
}
