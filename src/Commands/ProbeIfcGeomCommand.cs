/*
 * Runs IfcGeometryExtractor on one picked entity, then prints the resulting mesh size and the
 * extractor's diagnostic counters and last error to the command line. The counters are static
 * fields on IfcGeometryExtractor. They are zeroed just before the extraction, so the printed
 * totals describe only this one call.
 */
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using RalviLia.Services.Ifc;

namespace RalviLia.Commands
{
    /// <summary>
    /// Runs the IFC geometry extraction on the picked part and prints IfcGeometryExtractor's
    /// diagnostic counters and last error.
    /// </summary>
    public class ProbeIfcGeomCommand
    {
        [CommandMethod("STEELXPROBEIFCGEOM", CommandFlags.Modal)]
        public void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n=== RalviLia: Probe IFC Geometry ===\n");

            PromptEntityOptions peo = new PromptEntityOptions("\nSeleciona uma peça: ");
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                // When the picked object is not an Entity, the command returns inside the using
                // block, so the transaction is disposed without a commit.
                Entity entity = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                if (entity == null) { ed.WriteMessage("\nInválida."); return; }

                var fo = Autodesk.AdvanceSteel.CADAccess.AcadEntityLink.GetFiler(entity);
                if (fo == null) { ed.WriteMessage("\nSem FilerObject."); return; }
                ed.WriteMessage($"\nClasse: {fo.GetType().Name}  Handle={fo.Handle}");

                IfcGeometryExtractor.DiagTotal = 0;
                IfcGeometryExtractor.DiagExtracted = 0;
                IfcGeometryExtractor.DiagFailed = 0;
                IfcGeometryExtractor.DiagSatOk = 0;
                IfcGeometryExtractor.DiagAcisOk = 0;
                IfcGeometryExtractor.DiagSatFaceEntities = 0;
                IfcGeometryExtractor.DiagSatFacesExtracted = 0;
                IfcGeometryExtractor.DiagLastError = "";

                // AtomicElement parts go through Extract, and any other FilerObject goes through
                // ExtractViaReflection. Both receive the open transaction and the database.
                var mesh = fo is Autodesk.AdvanceSteel.ConstructionTypes.AtomicElement ae
                    ? IfcGeometryExtractor.Extract(ae, tr, db)
                    : IfcGeometryExtractor.ExtractViaReflection(fo, tr, db);

                ed.WriteMessage(mesh == null
                    ? "\n  Mesh: (null)"
                    : $"\n  Mesh: V={mesh.Vertices.Count} F={mesh.Faces.Count} SubMeshes={mesh.SubMeshes.Count} IsValid={mesh.IsValid}");
                ed.WriteMessage($"\n  Total={IfcGeometryExtractor.DiagTotal} Extraídos={IfcGeometryExtractor.DiagExtracted} " +
                                $"Falhas={IfcGeometryExtractor.DiagFailed} SAT={IfcGeometryExtractor.DiagSatOk} ACIS={IfcGeometryExtractor.DiagAcisOk}");
                // Printed as DiagSatFacesExtracted over DiagSatFaceEntities, so with 6 of one and
                // 8 of the other it reads 6/8.
                ed.WriteMessage($"\n  Faces SAT: {IfcGeometryExtractor.DiagSatFacesExtracted}/{IfcGeometryExtractor.DiagSatFaceEntities}");
                ed.WriteMessage($"\n  Último erro: {IfcGeometryExtractor.DiagLastError}");

                tr.Commit();
            }
        }
    }
}
