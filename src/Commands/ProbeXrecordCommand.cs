/*
 * Runs a before pass, a write pass and an after pass over one picked entity inside a single
 * transaction. Every stage is dumped to a UTF-8 text file in the temp folder, which is overwritten
 * on each run and opened through the shell at the end. Each read and write helper catches its own
 * exceptions and records them in the file, so the sequence always reaches Commit even when a write
 * failed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Runtime;
using RalviLia.Licensing;
using RalviLia.Models;
using Application = Autodesk.AutoCAD.ApplicationServices.Application;

namespace RalviLia.Commands;

/// <summary>
/// Diagnostic command that reads and writes test RalviLia_AWP data on an entity, both as an Xrecord
/// in its extension dictionary and as XData, logging each step to a StreamWriter.
/// </summary>
public class ProbeXrecordCommand
{
    /// <summary>
    /// The dictionary key and the XData application name share one value, so both stores are found
    /// under the same text.
    /// </summary>
    const string DictKey = "RalviLia_AWP";
    const string RegAppName = "RalviLia_AWP";

    [CommandMethod("STEELXPROBEXRECORD")]
    public void Run()
    {
        Document doc = Application.DocumentManager.MdiActiveDocument;
        Database db = doc.Database;
        Editor ed = doc.Editor;

        ed.WriteMessage("\n=== RalviLia: Probe Xrecord / XData ===\n");

        PromptEntityOptions peo = new PromptEntityOptions("\nSeleciona a entidade: ");
        PromptEntityResult per = ed.GetEntity(peo);
        // A cancelled or failed pick ends the command before any file is created.
        if (per.Status != PromptStatus.OK) return;

        string dumpPath = Path.Combine(Path.GetTempPath(), "ralvilia_xrecord.txt");

        // Both usings close before the file is opened, so by then the writer is flushed and its
        // file released.
        using (Transaction tr = db.TransactionManager.StartTransaction())
        using (StreamWriter sw = new StreamWriter(dumpPath, false, System.Text.Encoding.UTF8))
        {
            // Opened for write up front because the write helpers may create the extension
            // dictionary and replace XData within this same transaction.
            Entity ent = (Entity)tr.GetObject(per.ObjectId, OpenMode.ForWrite);
            sw.WriteLine($"Entidade: {ent.GetType().Name}  Handle={ent.Handle}");

            sw.WriteLine("\n=== Leitura (antes) ===");
            ReadXrecord(tr, ent, sw);
            ReadXData(ent, sw);

            sw.WriteLine("\n=== Gravação ===");
            WriteXrecord(tr, ent, sw);
            WriteXData(ent, sw);

            sw.WriteLine("\n=== Leitura (depois) ===");
            ReadXrecord(tr, ent, sw);
            ReadXData(ent, sw);

            // Commit runs even when a helper logged an error, keeping whatever writes succeeded.
            tr.Commit();
        }

        ed.WriteMessage($"\nDump: {dumpPath}");
        Process.Start(new ProcessStartInfo { FileName = dumpPath, UseShellExecute = true });
    }

    bool ReadXrecord(Transaction tr, Entity ent, StreamWriter sw)
    {
        try
        {
            var extDict = ent.ExtensionDictionary;
            if (extDict.IsNull)
            {
                sw.WriteLine("  ✗ Sem ExtensionDictionary");
                return false;
            }

            var dict = (DBDictionary)tr.GetObject(extDict, OpenMode.ForRead);
            if (!dict.Contains(DictKey))
            {
                sw.WriteLine($"  ✗ Xrecord '{DictKey}' não encontrado no ExtDict");
                return false;
            }

            var xrecObj = (Xrecord)tr.GetObject(dict.GetAt(DictKey), OpenMode.ForRead);
            // A found Xrecord with null Data still counts as present and returns true.
            if (xrecObj.Data == null)
            {
                sw.WriteLine("  ⚠ Xrecord encontrado mas Data é null");
                return true;
            }

            sw.WriteLine("  ✓ Xrecord encontrado! Dados:");
            foreach (TypedValue tv in xrecObj.Data)
                sw.WriteLine($"    TypeCode={tv.TypeCode}  Value=\"{tv.Value}\"");
            return true;
        }
        catch (System.Exception ex)
        {
            sw.WriteLine($"  ✗ ERRO ao ler Xrecord: {ex.Message}");
            return false;
        }
    }

    bool ReadXData(Entity ent, StreamWriter sw)
    {
        try
        {
            // Returns only this application's XData group, or null when the entity has none.
            var resBuf = ent.GetXDataForApplication(RegAppName);
            if (resBuf == null)
            {
                sw.WriteLine($"  ✗ XData '{RegAppName}' não encontrado");
                return false;
            }

            sw.WriteLine("  ✓ XData encontrado! Dados:");
            foreach (TypedValue tv in resBuf)
                sw.WriteLine($"    TypeCode={tv.TypeCode}  Value=\"{tv.Value}\"");
            return true;
        }
        catch (System.Exception ex)
        {
            sw.WriteLine($"  ✗ ERRO ao ler XData: {ex.Message}");
            return false;
        }
    }

    void WriteXrecord(Transaction tr, Entity ent, StreamWriter sw)
    {
        try
        {
            if (ent.ExtensionDictionary.IsNull)
            {
                // Creating the dictionary needs the entity open for write, which Run already
                // arranged.
                ent.CreateExtensionDictionary();
                sw.WriteLine("  Criou ExtensionDictionary");
            }

            var dict = (DBDictionary)tr.GetObject(ent.ExtensionDictionary, OpenMode.ForWrite);

            var xrec = new Xrecord();
            // Local time at second resolution; it lets the after pass tell this write apart from
            // earlier ones.
            var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            xrec.Data = new ResultBuffer(
                new TypedValue((int)DxfCode.Text, "v1"),
                new TypedValue((int)DxfCode.Text, "CWA=AREA-01"),
                new TypedValue((int)DxfCode.Text, "CWP=PKG-A"),
                new TypedValue((int)DxfCode.Text, "IWP=INST-001"),
                new TypedValue((int)DxfCode.Text, "Custom1=ValorTeste"),
                new TypedValue((int)DxfCode.Text, $"Timestamp={ts}"));

            // SetAt replaces any entry under the key, so repeated runs leave one Xrecord holding
            // the newest timestamp.
            dict.SetAt(DictKey, xrec);
            // Registers the new Xrecord with the transaction so it is committed along with the
            // entity.
            tr.AddNewlyCreatedDBObject(xrec, true);
            sw.WriteLine($"  ✓ Xrecord gravado (6 campos, ts={ts})");
        }
        catch (System.Exception ex)
        {
            sw.WriteLine($"  ✗ ERRO ao gravar Xrecord: {ex.Message}");
            sw.WriteLine($"    {ex.StackTrace}");
        }
    }

    void WriteXData(Entity ent, StreamWriter sw)
    {
        try
        {
            var ts = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Assigning XData replaces the group of the application named in the first value. Here
            // that name is followed by six strings, which is why the log counts seven fields
            // against six for the Xrecord.
            ent.XData = new ResultBuffer(
                new TypedValue((int)DxfCode.ExtendedDataRegAppName, RegAppName),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "v1"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "CWA=AREA-01"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "CWP=PKG-A"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "IWP=INST-001"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, "Custom1=ValorTeste"),
                new TypedValue((int)DxfCode.ExtendedDataAsciiString, $"Timestamp={ts}"));
            sw.WriteLine($"  ✓ XData gravado (7 campos, ts={ts})");
        }
        catch (System.Exception ex)
        {
            sw.WriteLine($"  ✗ ERRO ao gravar XData: {ex.Message}");
            sw.WriteLine($"    {ex.StackTrace}");
        }
    }
}
