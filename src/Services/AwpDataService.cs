/*
 * Stores, reads and removes AWP data as an Xrecord of tagged text entries under one key in each
 * Advance Steel object's AutoCAD extension dictionary. Write, Delete and DeleteAll lock the
 * current document, open an Advance Steel transaction and then, where there are ids, an AutoCAD
 * transaction. They map each Advance Steel id to its AutoCAD representation through GetReprId and
 * AsOldId, and commit the AutoCAD transaction before the Advance Steel one. Read instead runs
 * inside a transaction the caller supplies. Per-object failures are swallowed so the rest of a
 * batch continues, and the model cache is invalidated after both commits succeed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using RalviLia.Models;
using DatabaseManager = Autodesk.AdvanceSteel.CADAccess.DatabaseManager;
using DocumentManager = Autodesk.AdvanceSteel.DocumentManagement.DocumentManager;
using CadTransaction = Autodesk.AdvanceSteel.CADAccess.Transaction;
using TransactionManager = Autodesk.AdvanceSteel.CADAccess.TransactionManager;

namespace RalviLia.Services;

/// <summary>
/// Attaches AWP data to Advance Steel entities as an AutoCAD Xrecord
/// inside the entity's ExtensionDictionary.  All AutoCAD-level I/O is done
/// inside an Advance Steel transaction plus an AutoCAD transaction.
/// </summary>
public static class AwpDataService
{
    /// <summary>
    /// Key of the Xrecord in each extension dictionary, shared by every read, write and delete
    /// here; records stored under any other key are invisible to Read and untouched by the delete
    /// methods.
    /// </summary>
    private const string DictKey = "RalviLia_AWP";

    // ------------------------------------------------------------------ //
    //  Read                                                                //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Reads stored AWP data from the entity's ExtensionDictionary.
    /// Must be called inside an open AutoCAD transaction.
    /// </summary>
    public static AwpData Read(FilerObject fo, Autodesk.AutoCAD.DatabaseServices.Transaction acadTr)
    {
        // A default AwpData is the result for null input, an object with no representation, no
        // extension dictionary, no Xrecord under the key, or any exception, so callers cannot tell
        // a missing record from a failed read.
        var result = new AwpData();
        if (fo == null) return result;

        try
        {
            // The Advance Steel object is reached in AutoCAD through its representation id,
            // converted via AsOldId into an AutoCAD ObjectId that the caller's transaction can
            // open.
            var reprId = DatabaseManager.GetReprId(fo);
            // A null representation id means the object has no AutoCAD counterpart that could
            // carry data.
            if (reprId.IsNull()) return result;

            var oid    = new ObjectId(reprId.AsOldId());
            if (oid.IsNull) return result;

            var ent    = (Entity)acadTr.GetObject(oid, OpenMode.ForRead);
            if (ent.ExtensionDictionary.IsNull) return result;

            var extDict = (DBDictionary)acadTr.GetObject(ent.ExtensionDictionary, OpenMode.ForRead);
            if (!extDict.Contains(DictKey)) return result;

            var xr  = (Xrecord)acadTr.GetObject(extDict.GetAt(DictKey), OpenMode.ForRead);
            var rb  = xr.Data;
            if (rb == null) return result;

            // Entries are parsed as "Name=value" strings; non-text entries and unknown names are
            // skipped, and a name that appears twice keeps the later value.
            foreach (TypedValue tv in rb)
            {
                if (tv.TypeCode != (int)DxfCode.Text) continue;
                var s = tv.Value?.ToString() ?? "";

                // Each slice starts right after the prefix's equals sign, so any further '=' stays
                // in the value, e.g. "IWP=A=B" gives "A=B"; prefixes are case-sensitive. Flags are
                // false only for an exact "0", so "IncludeCwa=" and "IncludeCwa=yes" both give
                // true. "Info10=x" never passes the "Info1=" test because its sixth character is
                // '0', not '='.
                if      (s.StartsWith("CWA="))      result.Cwa      = s[4..];
                else if (s.StartsWith("CWP="))      result.Cwp      = s[4..];
                else if (s.StartsWith("IWP="))      result.Iwp      = s[4..];
                else if (s.StartsWith("Version="))  result.Version  = s[8..];
                else if (s.StartsWith("Timestamp=")) result.Timestamp = s[10..];
                else if (s.StartsWith("IncludeCwa="))    result.IncludeCwa    = s[11..] != "0";
                else if (s.StartsWith("IncludeCwp="))    result.IncludeCwp    = s[11..] != "0";
                else if (s.StartsWith("IncludeIwp="))    result.IncludeIwp    = s[11..] != "0";
                else if (s.StartsWith("Info10=")) result.Info10 = s[7..];
                else if (s.StartsWith("Info1=")) result.Info1 = s[6..];
                else if (s.StartsWith("Info2=")) result.Info2 = s[6..];
                else if (s.StartsWith("Info3=")) result.Info3 = s[6..];
                else if (s.StartsWith("Info4=")) result.Info4 = s[6..];
                else if (s.StartsWith("Info5=")) result.Info5 = s[6..];
                else if (s.StartsWith("Info6=")) result.Info6 = s[6..];
                else if (s.StartsWith("Info7=")) result.Info7 = s[6..];
                else if (s.StartsWith("Info8=")) result.Info8 = s[6..];
                else if (s.StartsWith("Info9=")) result.Info9 = s[6..];
                else if (s.StartsWith("IncludeInfo10=")) result.IncludeInfo10 = s[14..] != "0";
                else if (s.StartsWith("IncludeInfo1=")) result.IncludeInfo1 = s[13..] != "0";
                else if (s.StartsWith("IncludeInfo2=")) result.IncludeInfo2 = s[13..] != "0";
                else if (s.StartsWith("IncludeInfo3=")) result.IncludeInfo3 = s[13..] != "0";
                else if (s.StartsWith("IncludeInfo4=")) result.IncludeInfo4 = s[13..] != "0";
                else if (s.StartsWith("IncludeInfo5=")) result.IncludeInfo5 = s[13..] != "0";
                else if (s.StartsWith("IncludeInfo6=")) result.IncludeInfo6 = s[13..] != "0";
                else if (s.StartsWith("IncludeInfo7=")) result.IncludeInfo7 = s[13..] != "0";
                else if (s.StartsWith("IncludeInfo8=")) result.IncludeInfo8 = s[13..] != "0";
                else if (s.StartsWith("IncludeInfo9=")) result.IncludeInfo9 = s[13..] != "0";
            }
        }
        catch { /* read failure is non-fatal */ }

        return result;
    }

    // ------------------------------------------------------------------ //
    //  Write                                                               //
    // ------------------------------------------------------------------ //

    /// <summary>
    /// Writes AwpData to the given entity IDs inside their ExtensionDictionaries. Throws when the
    /// transactions cannot be started or committed, so nothing is reported as stored.
    /// </summary>
    public static void Write(IEnumerable<Autodesk.AdvanceSteel.CADLink.Database.ObjectId> asIds, AwpData data)
    {
        // A null list or no active document returns without touching anything and without
        // throwing, unlike the transaction failures below.
        if (asIds == null) return;

        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return;

        // The document lock is held for the whole batch and released in the finally block, after
        // both transactions have ended.
        DocumentManager.LockCurrentDocument();
        var asTr = TransactionManager.StartTransaction();
        try
        {
            // If an exception escapes before the commits, this transaction is disposed without
            // Commit and its changes are discarded.
            using var tr = doc.Database.TransactionManager.StartTransaction();

            // One local-time stamp is taken per call, so every object written in the batch carries
            // the same Timestamp; data.Timestamp itself is ignored.
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            foreach (var asId in asIds)
            {
                // A failure on one object is swallowed and the loop moves on, so the batch still
                // commits even if some objects were not written.
                try
                {
                    // Each id is opened through the Advance Steel database; ids that open to null
                    // or lack a representation are skipped silently.
                    var fo = DatabaseManager.Open(asId);
                    if (fo == null) continue;

                    var reprId = DatabaseManager.GetReprId(fo);
                    if (reprId.IsNull()) continue;

                    var oid = new ObjectId(reprId.AsOldId());
                    if (oid.IsNull) continue;

                    // The entity is opened for write because CreateExtensionDictionary modifies it
                    // when no dictionary exists yet.
                    var ent = (Entity)tr.GetObject(oid, OpenMode.ForWrite);

                    // Get or create ExtensionDictionary
                    if (ent.ExtensionDictionary.IsNull)
                        ent.CreateExtensionDictionary();

                    var extDict = (DBDictionary)tr.GetObject(ent.ExtensionDictionary, OpenMode.ForWrite);

                    // The entries use the same Name=value prefixes that Read parses; booleans are
                    // stored as "1" or "0", and null strings interpolate as empty, which Read
                    // returns as empty strings.
                    var rb = new ResultBuffer(new[]
                    {
                        new TypedValue((int)DxfCode.Text, $"Version={data.Version}"),
                        new TypedValue((int)DxfCode.Text, $"CWA={data.Cwa}"),
                        new TypedValue((int)DxfCode.Text, $"CWP={data.Cwp}"),
                        new TypedValue((int)DxfCode.Text, $"IWP={data.Iwp}"),
                        new TypedValue((int)DxfCode.Text, $"Timestamp={timestamp}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeCwa={(data.IncludeCwa ? "1" : "0")}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeCwp={(data.IncludeCwp ? "1" : "0")}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeIwp={(data.IncludeIwp ? "1" : "0")}"),
                        new TypedValue((int)DxfCode.Text, $"Info1={data.Info1}"),
                        new TypedValue((int)DxfCode.Text, $"Info2={data.Info2}"),
                        new TypedValue((int)DxfCode.Text, $"Info3={data.Info3}"),
                        new TypedValue((int)DxfCode.Text, $"Info4={data.Info4}"),
                        new TypedValue((int)DxfCode.Text, $"Info5={data.Info5}"),
                        new TypedValue((int)DxfCode.Text, $"Info6={data.Info6}"),
                        new TypedValue((int)DxfCode.Text, $"Info7={data.Info7}"),
                        new TypedValue((int)DxfCode.Text, $"Info8={data.Info8}"),
                        new TypedValue((int)DxfCode.Text, $"Info9={data.Info9}"),
                        new TypedValue((int)DxfCode.Text, $"Info10={data.Info10}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeInfo1={(data.IncludeInfo1 ? "1" : "0")}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeInfo2={(data.IncludeInfo2 ? "1" : "0")}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeInfo3={(data.IncludeInfo3 ? "1" : "0")}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeInfo4={(data.IncludeInfo4 ? "1" : "0")}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeInfo5={(data.IncludeInfo5 ? "1" : "0")}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeInfo6={(data.IncludeInfo6 ? "1" : "0")}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeInfo7={(data.IncludeInfo7 ? "1" : "0")}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeInfo8={(data.IncludeInfo8 ? "1" : "0")}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeInfo9={(data.IncludeInfo9 ? "1" : "0")}"),
                        new TypedValue((int)DxfCode.Text, $"IncludeInfo10={(data.IncludeInfo10 ? "1" : "0")}"),
                    });

                    var xr = new Xrecord();
                    xr.Data = rb;

                    // SetAt replaces any existing entry under the key, so rewriting an object
                    // overwrites its earlier AWP data instead of adding a second record;
                    // AddNewlyCreatedDBObject then registers the new Xrecord with the transaction
                    // so it is saved on commit.
                    extDict.SetAt(DictKey, xr);
                    tr.AddNewlyCreatedDBObject(xr, true);
                }
                catch { /* skip individual failures */ }
            }

            // The AutoCAD transaction commits first, then the Advance Steel one, and the cache is
            // invalidated only when both succeed.
            tr.Commit();
            asTr.Commit();
            // The tags changed without a new handle, so the cached model is dropped.
            ModelCache.Invalidate();
        }
        catch
        {
            // Abort failures are suppressed so that the original exception is the one rethrown to
            // the caller.
            try { asTr.Abort(); } catch { }
            throw;
        }
        finally
        {
            DocumentManager.UnlockCurrentDocument();
        }
    }

    // ------------------------------------------------------------------ //
    //  Delete                                                              //
    // ------------------------------------------------------------------ //

    /// <summary>Removes the RalviLia_AWP Xrecord from each entity in the list.</summary>
    public static int Delete(IEnumerable<Autodesk.AdvanceSteel.CADLink.Database.ObjectId> asIds)
    {
        // Returns the number of objects whose Xrecord was removed; objects without one, or that
        // fail, are not counted.
        if (asIds == null) return 0;

        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return 0;

        // A failed commit resets the count, so only removals that persisted are reported.
        int count = 0;
        DocumentManager.LockCurrentDocument();
        var asTr = TransactionManager.StartTransaction();
        try
        {
            using var tr = doc.Database.TransactionManager.StartTransaction();
            foreach (var asId in asIds)
            {
                try
                {
                    var fo = DatabaseManager.Open(asId);
                    if (fo == null) continue;
                    var reprId = DatabaseManager.GetReprId(fo);
                    if (reprId.IsNull()) continue;
                    var oid = new ObjectId(reprId.AsOldId());
                    if (oid.IsNull) continue;

                    // The entity is only read here; an object with no extension dictionary has
                    // nothing to remove and is skipped without one being created.
                    var ent = (Entity)tr.GetObject(oid, OpenMode.ForRead);
                    if (ent.ExtensionDictionary.IsNull) continue;

                    var extDict = (DBDictionary)tr.GetObject(ent.ExtensionDictionary, OpenMode.ForWrite);
                    if (extDict.Contains(DictKey))
                    {
                        extDict.Remove(DictKey);
                        count++;
                    }
                }
                catch { }
            }
            tr.Commit();
            asTr.Commit();
            ModelCache.Invalidate();
        }
        catch
        {
            // Unlike Write, a commit failure is swallowed here: the count drops to zero and the
            // caller gets no exception.
            count = 0;
            try { asTr.Abort(); } catch { }
        }
        finally
        {
            DocumentManager.UnlockCurrentDocument();
        }
        return count;
    }

    /// <summary>Deletes the AWP Xrecord from every object in the current model.</summary>
    public static int DeleteAll()
    {
        // Works like Delete, but over ids listed from the model instead of a caller-supplied list.
        var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
        if (doc == null) return 0;

        DocumentManager.LockCurrentDocument();
        var asTr = TransactionManager.StartTransaction();
        int count = 0;
        try
        {
            var filter = new ClassTypeFilter();
            filter.AcceptAllFirst();
            Autodesk.AdvanceSteel.CADLink.Database.ObjectId[] allIds;
            DatabaseManager.GetModelObjectIds(out allIds, filter);
            // When no ids come back, no AutoCAD transaction is opened, but the Advance Steel
            // transaction still commits and the cache is still invalidated, returning zero.
            if (allIds != null)
            {
                using var tr = doc.Database.TransactionManager.StartTransaction();
                foreach (var asId in allIds)
                {
                    try
                    {
                        var fo = DatabaseManager.Open(asId);
                        if (fo == null) continue;
                        var reprId = DatabaseManager.GetReprId(fo);
                        if (reprId.IsNull()) continue;
                        var oid = new ObjectId(reprId.AsOldId());
                        if (oid.IsNull) continue;

                        var ent = (Entity)tr.GetObject(oid, OpenMode.ForRead);
                        if (ent.ExtensionDictionary.IsNull) continue;

                        var extDict = (DBDictionary)tr.GetObject(ent.ExtensionDictionary, OpenMode.ForWrite);
                        if (extDict.Contains(DictKey))
                        {
                            extDict.Remove(DictKey);
                            count++;
                        }
                    }
                    catch { }
                }
                tr.Commit();
            }
            asTr.Commit();
            ModelCache.Invalidate();
        }
        catch
        {
            // A failure in the id listing or either commit is swallowed and reported as zero
            // removals.
            count = 0;
            try { asTr.Abort(); } catch { }
        }
        finally
        {
            DocumentManager.UnlockCurrentDocument();
        }
        return count;
    }
}
