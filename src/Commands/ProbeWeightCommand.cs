/*
 * Prints to the command line the weight figures of one picked Advance Steel object. The object is
 * mapped from its AutoCAD entity and sent to a probe for beams, gratings or plates, or else to a
 * reflection-based probe for any other type. Each probe calls GetWeight with 0 and 1 and reports
 * the values in grams and kilograms. The beam and plate probes also compare the two values. All
 * calls go through a small Try wrapper so that one failing call prints an error line and the rest
 * continue.
 */
using System;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Modelling;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Transaction = Autodesk.AutoCAD.DatabaseServices.Transaction;

namespace RalviLia.Commands
{
    /// <summary>
    /// Nothing is written to disk, and only read-only objects are opened.
    /// </summary>
    public class ProbeWeightCommand
    {
        [CommandMethod("STEELXPROBEWEIGHT", CommandFlags.Modal)]
        public void Run()
        {
            Document doc = Application.DocumentManager.MdiActiveDocument;
            Database db = doc.Database;
            Editor ed = doc.Editor;

            ed.WriteMessage("\n=== RalviLia: Probe GetWeight (Beam / Plate / SpecialPart) ===\n");

            PromptEntityOptions peo = new PromptEntityOptions(
                "\nSeleciona um Beam, Plate ou SpecialPart (produção): ");
            PromptEntityResult per = ed.GetEntity(peo);
            if (per.Status != PromptStatus.OK) return;

            using (Transaction tr = db.TransactionManager.StartTransaction())
            {
                Entity entity = tr.GetObject(per.ObjectId, OpenMode.ForRead) as Entity;
                if (entity == null) { ed.WriteMessage("\nInválida."); return; }

                ed.WriteMessage($"\nEntidade: {entity.GetType().Name}");
                // The early returns above and below leave the using block without Commit, so the
                // transaction is disposed without committing.
                FilerObject fo = AcadEntityLink.GetFiler(entity);
                if (fo == null) { ed.WriteMessage("\nSem FilerObject."); return; }

                string className = fo.GetType().Name;
                ed.WriteMessage($"\nClasse: {className}");

                // --- Beam ---
                if (fo is Beam beam)
                {
                    // Branch order matters because the first matching type wins; Grating is tested
                    // before PlateBase.
                    ProbeBeamWeight(beam, ed);
                }
                // --- Grating ---
                else if (fo is Grating grating)
                {
                    ProbeGratingWeight(grating, ed);
                }
                // --- PlateBase ---
                else if (fo is PlateBase plate)
                {
                    ProbePlateWeight(plate, ed);
                }
                // --- Genérico: tenta GetWeight via reflection ---
                else
                {
                    ProbeGenericWeight(fo, ed);
                }

                tr.Commit();
            }
        }

        /// <summary>
        /// GetWeight is called several times here, because each Try call recomputes its own values.
        /// </summary>
        private void ProbeBeamWeight(Beam beam, Editor ed)
        {
            ed.WriteMessage($"\n  Perfil: {beam.ProfSectionName}");
            ed.WriteMessage($"\n  Material: {((AtomicElement)beam).Material}");
            ed.WriteMessage($"\n  SysLength: {beam.SysLength:F2} mm");

            Try(ed, "GetLength()", () => $"{beam.GetLength():F2} mm");
            Try(ed, "GetWeight(0)", () => $"{beam.GetWeight(0):F4} g = {(beam.GetWeight(0)/1000.0):F4} kg");
            Try(ed, "GetWeight(1)", () => $"{beam.GetWeight(1):F4} g = {(beam.GetWeight(1)/1000.0):F4} kg");
            Try(ed, "GetWeightPerMeter()", () => $"{beam.GetWeightPerMeter():F4}");

            // Compara 0 vs 1
            double w0 = 0, w1 = 0;
            // These calls are repeated outside Try so their values can be compared, and a failing
            // call leaves its value at 0, which skips the comparison.
            try { w0 = beam.GetWeight(0); } catch { }
            try { w1 = beam.GetWeight(1); } catch { }

            if (w0 > 0 && w1 > 0)
            {
                double diff = w0 - w1;
                // The difference is taken as a percentage of GetWeight(0). For example, w0 = 12000
                // g and w1 = 11400 g give a diff of 0.6000 kg and 5.00%.
                double pct = (diff / w0) * 100;
                ed.WriteMessage($"\n  Diff (0-1): {(diff/1000.0):F4} kg ({pct:F2}%)");
                // The 0.01 threshold is in the same gram units that GetWeight returns.
                if (Math.Abs(diff) < 0.01)
                    ed.WriteMessage("\n  >> IGUAIS — viga sem recortes/features");
                else
                    ed.WriteMessage("\n  >> DIFERENTES — viga tem recortes/features");
            }

            // Dump de overloads
            ProbeAllWeightOverloads(beam, ed);
        }

        private void ProbePlateWeight(PlateBase plate, Editor ed)
        {
            ed.WriteMessage($"\n  Material: {((AtomicElement)plate).Material}");
            Try(ed, "Thickness", () => $"{plate.Thickness:F2} mm");
            Try(ed, "Width", () => $"{plate.Width:F2} mm");
            Try(ed, "GetArea()", () => $"{plate.GetArea():F2} mm²");
            Try(ed, "GetWeight(0)", () => $"{plate.GetWeight(0):F4} g = {(plate.GetWeight(0)/1000.0):F4} kg");
            Try(ed, "GetWeight(1)", () => $"{plate.GetWeight(1):F4} g = {(plate.GetWeight(1)/1000.0):F4} kg");

            double w0 = 0, w1 = 0;
            try { w0 = plate.GetWeight(0); } catch { }
            try { w1 = plate.GetWeight(1); } catch { }

            // The message is chosen by which value is larger. For example, w0 = 5000 and w1 = 4800
            // print 0.2000 kg and the "0=bruto" line.
            if (w0 > 0 && w1 > 0)
            {
                ed.WriteMessage($"\n  Diff (0-1): {((w0-w1)/1000.0):F4} kg");
                if (w0 > w1)
                    ed.WriteMessage("\n  >> GetWeight(0) > GetWeight(1) — 0=bruto, 1=líquido");
                else if (w1 > w0)
                    ed.WriteMessage("\n  >> GetWeight(1) > GetWeight(0) — 1=bruto, 0=líquido (INVERTIDO!)");
                else
                    ed.WriteMessage("\n  >> IGUAIS — chapa sem recortes");
            }

            ProbeAllWeightOverloads(plate, ed);
        }

        private void ProbeGratingWeight(Grating grating, Editor ed)
        {
            ed.WriteMessage($"\n  Material: {((AtomicElement)grating).Material}");
            // The grating's weight is read through its PlateBase GetWeight.
            Try(ed, "GetWeight(0)", () => $"{((PlateBase)grating).GetWeight(0):F4} g = {(((PlateBase)grating).GetWeight(0)/1000.0):F4} kg");
            Try(ed, "GetWeight(1)", () => $"{((PlateBase)grating).GetWeight(1):F4} g = {(((PlateBase)grating).GetWeight(1)/1000.0):F4} kg");
            ProbeAllWeightOverloads(grating, ed);
        }

        /// <summary>
        /// Looks up GetWeight(int) and parameterless GetWeight() by exact signature. Only a double
        /// result gets the g/kg formatting, and any other result is printed with ToString.
        /// </summary>
        private void ProbeGenericWeight(FilerObject fo, Editor ed)
        {
            Type t = fo.GetType();
            // GetWeight(int)
            var gw = t.GetMethod("GetWeight",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                null, new[] { typeof(int) }, null);
            if (gw != null)
            {
                Try(ed, "GetWeight(0) [reflection]", () =>
                {
                    object r = gw.Invoke(fo, new object[] { 0 });
                    if (r is double wd) return $"{wd:F4} g = {(wd/1000.0):F4} kg";
                    return $"{r}";
                });
                Try(ed, "GetWeight(1) [reflection]", () =>
                {
                    object r = gw.Invoke(fo, new object[] { 1 });
                    if (r is double wd) return $"{wd:F4} g = {(wd/1000.0):F4} kg";
                    return $"{r}";
                });
            }
            // GetWeight() sem arg
            var gwNoArg = t.GetMethod("GetWeight",
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public,
                null, Type.EmptyTypes, null);
            if (gwNoArg != null)
            {
                Try(ed, "GetWeight() [sem arg]", () =>
                {
                    object r = gwNoArg.Invoke(fo, null);
                    if (r is double wd) return $"{wd:F4} g = {(wd/1000.0):F4} kg";
                    return $"{r}";
                });
            }
            // A message is printed only when neither signature exists.
            if (gw == null && gwNoArg == null)
                ed.WriteMessage("\n  (nenhum método GetWeight encontrado)");
        }

        /// <summary>
        /// Lists the signature of every public GetWeight overload on the runtime type without
        /// calling any of them.
        /// </summary>
        private void ProbeAllWeightOverloads(AtomicElement elem, Editor ed)
        {
            ed.WriteMessage("\n  --- Overloads GetWeight via reflection ---");
            var t = elem.GetType();
            foreach (var m in t.GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            {
                if (m.Name != "GetWeight") continue;
                var ps = m.GetParameters();
                string pstr = string.Join(", ", Array.ConvertAll(ps, p => p.ParameterType.Name + " " + p.Name));
                ed.WriteMessage($"\n  overload: GetWeight({pstr}) → {m.ReturnType.Name}");
            }
        }

        /// <summary>
        /// Runs one probe and prints "label = value". An exception becomes an ERRO line, so later
        /// probes still run.
        /// </summary>
        private void Try(Editor ed, string label, Func<string> action)
        {
            try { ed.WriteMessage("\n  " + label + " = " + action()); }
            catch (System.Exception ex)
            {
                // The inner message is preferred because reflective calls wrap the real exception.
                ed.WriteMessage("\n  " + label + " → ERRO: " + (ex.InnerException?.Message ?? ex.Message));
            }
        }
    }
}
