// Stand-in for the CAD host's API: the steel model of each drawing (the objects the steel add-on keeps, each linked
// to the drawing entity that represents it), the factory tests use to build a model, and the "steel" part of the
// drawing JSON file (Database.SaveSteel / LoadSteel).
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using Autodesk.AdvanceSteel.Connection;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AdvanceSteel.CADAccess;

/// <summary>
/// Keeps each drawing's steel objects in memory, keyed by the Database, and saves them as JSON
/// inside the drawing file. The steel add-on instead stores its objects in the DWG as its own
/// custom entities. Here each part is drawn as a plain Solid3d box of its extents, and each
/// connection as a ProxyEntity.
/// </summary>
internal static class SteelModel
{
    sealed class Store
    {
        internal readonly List<FilerObject> Items = new();
        internal readonly Dictionary<Autodesk.AutoCAD.DatabaseServices.ObjectId, FilerObject> ByRepr = new();
    }

    static readonly ConditionalWeakTable<Database, Store> Stores = new();
    static Store StoreOf(Database db) => Stores.GetValue(db, _ => new Store());

#pragma warning disable CA2255 // the drawing side calls these hooks; they must be set before any drawing is read
    [ModuleInitializer]
#pragma warning restore CA2255
    internal static void Init()
    {
        Database.SaveSteel = Save;
        Database.LoadSteel = Load;
    }

    internal static Database? ActiveDatabase => Application.DocumentManager.MdiActiveDocument?.Database;

    /// <summary>
    /// Registers the object in the drawing's steel model and creates the entity that represents it in model space:
    /// a Solid3d with extents Min..Max on the object's layer (a ProxyEntity for a connection).
    /// </summary>
    internal static T Add<T>(Database db, T obj) where T : FilerObject
    {
        if (obj.Db != null) throw new InvalidOperationException("eAlreadyInDb");
        Point3d a = obj.Min, b = obj.Max;
        obj.Min = new Point3d(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Min(a.Z, b.Z));
        obj.Max = new Point3d(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y), Math.Max(a.Z, b.Z));
        Entity repr = obj is ConnectionObject ? new ProxyEntity { OriginalClassName = obj.GetType().Name } : new Solid3d();
        Link(db, obj, AddSolid(db, repr, obj.Min, obj.Max, obj.Layer));
        return obj;
    }

    /// <summary>Adds a connection joining the given parts; objects whose Connection is it are its driven objects.</summary>
    internal static ConnectionObject Connect(Database db, params FilerObject[] drivers)
    {
        var c = new ConnectionObject();
        c.Drivers.AddRange(drivers);
        return Add(db, c);
    }

    /// <summary>The drawing's live steel objects (representing entity not erased), in the order they were added.</summary>
    internal static IReadOnlyList<FilerObject> Objects(Database db)
        => Stores.TryGetValue(db, out var s) ? s.Items.Where(o => o.IsLive).ToList() : new List<FilerObject>();

    /// <summary>The live steel object represented by this drawing entity, or null.</summary>
    internal static FilerObject? Find(Autodesk.AutoCAD.DatabaseServices.ObjectId reprId)
    {
        if (reprId.Resolve() is not { IsErased: false, Db: { } db }) return null;
        return Stores.TryGetValue(db, out var s) && s.ByRepr.TryGetValue(reprId, out var o) ? o : null;
    }

    /// <summary>Appends the entity to model space (creating its layer if missing) in its own, possibly nested, drawing transaction.</summary>
    internal static Autodesk.AutoCAD.DatabaseServices.ObjectId AddSolid(Database db, Entity e, Point3d min, Point3d max, string layer)
    {
        using var tr = db.TransactionManager.StartTransaction();
        var ms = (BlockTableRecord)tr.GetObject(SymbolUtilityServices.GetBlockModelSpaceId(db), OpenMode.ForWrite);
        // the steel add-on creates the layers its objects go on
        var lt = (LayerTable)tr.GetObject(db.LayerTableId, OpenMode.ForRead);
        if (!string.IsNullOrEmpty(layer) && !lt.Has(layer))
        {
            lt.UpgradeOpen();
            lt.Add(new LayerTableRecord { Name = layer });
        }
        e.Layer = string.IsNullOrEmpty(layer) ? "0" : layer;
        // The extents are set directly on the entity here. In AutoCAD, GeometricExtents is
        // read-only and is computed from the entity's geometry.
        if (e is not ProxyEntity) e.GeometricExtents = new Extents3d(min, max);
        var id = ms.AppendEntity(e);
        tr.AddNewlyCreatedDBObject(e, true);
        tr.Commit();
        return id;
    }

    static void Link(Database db, FilerObject obj, Autodesk.AutoCAD.DatabaseServices.ObjectId reprId)
    {
        var s = StoreOf(db);
        obj.Db = db;
        obj.ReprId = reprId;
        s.Items.Add(obj);
        s.ByRepr[reprId] = obj;
    }

    // ---- the "steel" property of the drawing file ----

    static JsonNode? Save(Database db)
    {
        var items = Objects(db);
        if (items.Count == 0) return null;
        var arr = new JsonArray();
        foreach (var obj in items)
        {
            var o = new JsonObject { ["type"] = obj.GetType().Name, ["handle"] = obj.Handle };
            var proto = (FilerObject)Activator.CreateInstance(obj.GetType(), nonPublic: true)!;
            foreach (var p in Persisted(obj.GetType()))
            {
                var v = ToJson(p.GetValue(obj));
                if (v != null && v.ToJsonString() != ToJson(p.GetValue(proto))?.ToJsonString()) o[p.Name] = v;
            }
            arr.Add(o);
        }
        return new JsonObject { ["objects"] = arr };
    }

    static void Load(Database db, JsonNode? steel)
    {
        if (steel?["objects"] is not JsonArray arr) return;
        var types = typeof(FilerObject).Assembly.GetTypes()
            .Where(t => t.IsSubclassOf(typeof(FilerObject)) && !t.IsAbstract)
            .ToDictionary(t => t.Name);
        var loaded = new List<(FilerObject Obj, JsonObject Json)>();
        var byHandle = new Dictionary<string, FilerObject>(StringComparer.OrdinalIgnoreCase);
        foreach (var node in arr)
        {
            if (node is not JsonObject o || !types.TryGetValue((string?)o["type"] ?? "", out var t)) continue;
            string handle = (string?)o["handle"] ?? "";
            if (!long.TryParse(handle, System.Globalization.NumberStyles.HexNumber, null, out long h)
                || !db.Objects.TryGetValue(h, out var ent) || ent is not Entity) continue;
            var obj = (FilerObject)Activator.CreateInstance(t, nonPublic: true)!;
            Link(db, obj, ent.ObjectId);
            loaded.Add((obj, o));
            byHandle[handle] = obj;
        }
        foreach (var (obj, o) in loaded)
            foreach (var p in Persisted(obj.GetType()))
                if (o[p.Name] is { } v) FromJson(obj, p, v, byHandle);
    }

    /// <summary>The values a steel object keeps: settable properties and its attribute/driver collections.</summary>
    static IEnumerable<PropertyInfo> Persisted(Type type)
    {
        var seen = new HashSet<string>();
        for (var t = type; t != null && t != typeof(object); t = t.BaseType)
            foreach (var p in t.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (p.GetIndexParameters().Length > 0 || !seen.Add(p.Name)) continue;
                var pt = p.PropertyType;
                if (pt == typeof(Dictionary<int, string>) || pt == typeof(List<FilerObject>)) { yield return p; continue; }
                if (p.SetMethod == null) continue;
                var u = Nullable.GetUnderlyingType(pt) ?? pt;
                if (u == typeof(string) || u == typeof(double) || u == typeof(int) || u == typeof(bool) || u.IsEnum
                    || u == typeof(double[]) || u == typeof(Point3d) || typeof(FilerObject).IsAssignableFrom(u))
                    yield return p;
            }
    }

    static JsonNode? ToJson(object? v) => v switch
    {
        null => null,
        string s => s,
        double d => d,
        int i => i,
        bool b => b,
        Enum e => e.ToString(),
        double[] a => new JsonArray(a.Select(x => (JsonNode?)x).ToArray()),
        Point3d p => new JsonArray(p.X, p.Y, p.Z),
        Dictionary<int, string> d => new JsonObject(d.OrderBy(kv => kv.Key).Select(kv => KeyValuePair.Create(kv.Key.ToString(), (JsonNode?)kv.Value))),
        List<FilerObject> l => new JsonArray(l.Where(f => f.IsLive).Select(f => (JsonNode?)f.Handle).ToArray()),
        FilerObject f => f.IsLive ? f.Handle : null,
        _ => null,
    };

    static void FromJson(FilerObject obj, PropertyInfo p, JsonNode v, Dictionary<string, FilerObject> byHandle)
    {
        var pt = Nullable.GetUnderlyingType(p.PropertyType) ?? p.PropertyType;
        if (p.GetValue(obj) is Dictionary<int, string> dict && v is JsonObject jo)
        {
            foreach (var kv in jo) dict[int.Parse(kv.Key)] = (string?)kv.Value ?? "";
            return;
        }
        if (p.GetValue(obj) is List<FilerObject> list && v is JsonArray ja)
        {
            foreach (var h in ja) if (byHandle.TryGetValue((string?)h ?? "", out var f)) list.Add(f);
            return;
        }
        object? value =
            pt == typeof(string) ? (string?)v :
            pt == typeof(double) ? (double)v :
            pt == typeof(int) ? (int)v :
            pt == typeof(bool) ? (bool)v :
            pt.IsEnum ? Enum.Parse(pt, (string)v!) :
            pt == typeof(double[]) ? ((JsonArray)v).Select(x => (double)x!).ToArray() :
            pt == typeof(Point3d) ? new Point3d((double)v[0]!, (double)v[1]!, (double)v[2]!) :
            byHandle.TryGetValue((string?)v ?? "", out var r) && pt.IsInstanceOfType(r) ? r : null;
        if (value != null) p.SetMethod?.Invoke(obj, new[] { value });
    }
}
