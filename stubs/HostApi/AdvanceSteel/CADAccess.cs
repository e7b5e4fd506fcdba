// Stand-in for the CAD host's API: the steel add-on's access layer (Autodesk.AdvanceSteel.CADAccess):
// DatabaseManager, its transactions, the class filter, object selection and the entity-to-object link.
using Autodesk.AutoCAD.ApplicationServices;
using AcadEntity = Autodesk.AutoCAD.DatabaseServices.Entity;
using ObjectId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;

namespace Autodesk.AdvanceSteel.CADAccess;

public static class DatabaseManager
{
    /// <summary>Every live object of the active drawing, in the order they were added (none unless the filter accepts all).</summary>
    public static void GetModelObjectIds(out ObjectId[] ids, ClassTypeFilter filter)
    {
        var db = SteelModel.ActiveDatabase;
        ids = db == null || filter == null || !filter.AcceptsAll
            ? Array.Empty<ObjectId>()
            : SteelModel.Objects(db).Select(o => o.Id).ToArray();
    }

    /// <summary>The steel object with this id, or null when there is none (or it was erased).</summary>
    public static FilerObject Open(ObjectId id) => SteelModel.Find(id.Repr)!;

    /// <summary>Id of the drawing entity that represents the object.</summary>
    public static ObjectId GetReprId(FilerObject obj) => obj?.Id ?? default;
}

public static class TransactionManager
{
    public static Transaction StartTransaction() => new();
}

/// <summary>A steel transaction. The callers only read steel objects, so ending it has nothing to commit or undo.</summary>
public sealed class Transaction
{
    internal Transaction() { }
    public void Commit() { }
    public void Abort() { }
}

public sealed class ClassTypeFilter
{
    internal bool AcceptsAll;
    public void AcceptAllFirst() => AcceptsAll = true;
}

public static class UserInteraction
{
    /// <summary>
    /// Asks for objects, as the drawing side's prompts do: the next input line (echoed) holds hex handles of drawing
    /// entities, spaces or commas between; the steel objects those entities represent are returned, once each.
    /// An empty line, "~", "&lt;esc&gt;" or the end of input selects nothing (empty list).
    /// </summary>
    public static List<ObjectId> SelectObjects()
    {
        var result = new List<ObjectId>();
        Console.Out.Write("\nSelect objects: ");
        string? line = HostInput.ReadLine();
        if (line == null) { Console.Out.WriteLine("*Cancel*"); return result; }
        line = line.Trim();
        Console.Out.WriteLine(line);
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc == null || line is "" or "~" || line.Equals("<esc>", StringComparison.OrdinalIgnoreCase)) return result;
        foreach (var entId in doc.Editor.ResolveHandles(line))
            if (SteelModel.Find(entId) is { } obj && !result.Contains(obj.Id)) result.Add(obj.Id);
        return result;
    }
}

public static class AcadEntityLink
{
    /// <summary>The steel object the drawing entity represents, or null.</summary>
    public static FilerObject GetFiler(AcadEntity entity) => (entity == null ? null : SteelModel.Find(entity.ObjectId))!;
}
