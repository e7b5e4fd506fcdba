// Stand-in for the CAD host's API: the drawing file. A drawing is written and read as a JSON document of the
// stand-in's own: well-known ids, state (current layout, CVPORT, custom properties), every live object by
// handle, and a top-level "steel" property owned by the steel side's hooks.
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices;

/// <summary>Converts ids and typed values to and from their JSON form within one database.</summary>
internal sealed class JsonCtx
{
    internal readonly Database Db;
    internal JsonCtx(Database db) { Db = db; }

    internal string? H(ObjectId id) => id.Resolve() is { } o && o.Db == Db && !o.Erased ? o.HandleValue.ToString("X") : null;

    internal ObjectId Id(JsonNode? n)
        => n is JsonValue v && v.TryGetValue<string>(out var s) && Db.Objects.TryGetValue(Convert.ToInt64(s, 16), out var o) ? o.Id : default;

    internal JsonArray Values(IEnumerable<TypedValue> values)
    {
        var a = new JsonArray();
        foreach (var tv in values)
        {
            (string kind, JsonNode? val) = tv.Value switch
            {
                string s => ("s", (JsonNode?)s),
                double d => ("d", d),
                short h => ("i16", h),
                int i => ("i32", i),
                long l => ("i64", l),
                ObjectId id => ("id", H(id)),
                Point3d p => ("p", new JsonArray(p.X, p.Y, p.Z)),
                null => ("null", null),
                var x => ("s", x.ToString()),
            };
            a.Add(new JsonArray(tv.TypeCode, kind, val));
        }
        return a;
    }

    internal IEnumerable<TypedValue> Values(JsonArray a)
        => a.Select(n =>
        {
            var e = (JsonArray)n!;
            int code = (int)e[0]!;
            object value = (string)e[1]! switch
            {
                "d" => (double)e[2]!,
                "i16" => (short)e[2]!,
                "i32" => (int)e[2]!,
                "i64" => (long)e[2]!,
                "id" => Id(e[2]),
                "p" => new Point3d((double)e[2]![0]!, (double)e[2]![1]!, (double)e[2]![2]!),
                "null" => null!,
                _ => (string)e[2]!,
            };
            return new TypedValue(code, value);
        }).ToList();
}

internal static class Persistence
{
    const string Format = "RalviLia stand-in drawing 1";

    internal static void Save(Database db, string path)
    {
        var c = new JsonCtx(db);
        var objects = new JsonArray();
        foreach (var obj in db.Objects.Values.Where(o => !o.Erased).OrderBy(o => o.HandleValue))
        {
            var o = new JsonObject { ["handle"] = obj.HandleValue.ToString("X"), ["type"] = obj.GetType().Name };
            if (c.H(obj.Owner) is { } owner) o["owner"] = owner;
            obj.Write(o, c);
            objects.Add(o);
        }
        var custom = new JsonObject();
        foreach (var kv in db.CustomProperties) custom[kv.Key] = kv.Value;
        var root = new JsonObject
        {
            ["format"] = Format,
            ["handseed"] = db.NextHandle.ToString("X"),
            ["ids"] = new JsonObject
            {
                ["namedObjects"] = c.H(db.NamedObjectsDictionaryId), ["blockTable"] = c.H(db.BlockTableId),
                ["layerTable"] = c.H(db.LayerTableId), ["textStyleTable"] = c.H(db.TextStyleTableId),
                ["layouts"] = c.H(db.LayoutDictionaryId), ["tableStyles"] = c.H(db.TableStyleDictionaryId),
                ["tablestyle"] = c.H(db.Tablestyle), ["textstyle"] = c.H(db.Textstyle),
            },
            ["currentLayout"] = db.CurrentLayoutName,
            ["cvport"] = db.Cvport,
            ["customProperties"] = custom,
            ["objects"] = objects,
        };
        if (Database.SaveSteel?.Invoke(db) is { } steel) root["steel"] = steel;
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    internal static Database Load(string path)
    {
        var root = JsonNode.Parse(File.ReadAllText(path)) as JsonObject
                   ?? throw new InvalidDataException($"Not a drawing file: {path}");
        // Only files written by Save load here. A DWG file, or JSON without this format string,
        // throws InvalidDataException, whereas the host would read the DWG.
        if ((string?)root["format"] != Format) throw new InvalidDataException($"Not a drawing file: {path}");
        var db = new Database { Filename = Path.GetFullPath(path) };
        var c = new JsonCtx(db);
        var list = (JsonArray?)root["objects"] ?? new JsonArray();
        var pairs = new List<(DBObject Obj, JsonObject Json)>();
        foreach (JsonObject? o in list)
        {
            string type = (string)o!["type"]!;
            var t = typeof(Database).Assembly.GetType("Autodesk.AutoCAD.DatabaseServices." + type)
                    ?? throw new InvalidDataException($"Unknown object type '{type}' in {path}");
            var obj = (DBObject)Activator.CreateInstance(t, nonPublic: true)!;
            db.AddLoaded(obj, Convert.ToInt64((string)o["handle"]!, 16));
            pairs.Add((obj, o));
        }
        var ids = root["ids"] as JsonObject ?? new JsonObject();
        db.NamedObjectsDictionaryId = c.Id(ids["namedObjects"]);
        db.BlockTableId = c.Id(ids["blockTable"]);
        db.LayerTableId = c.Id(ids["layerTable"]);
        db.TextStyleTableId = c.Id(ids["textStyleTable"]);
        db.LayoutDictionaryId = c.Id(ids["layouts"]);
        db.TableStyleDictionaryId = c.Id(ids["tableStyles"]);
        db.Tablestyle = c.Id(ids["tablestyle"]);
        db.Textstyle = c.Id(ids["textstyle"]);
        foreach (var (obj, o) in pairs) { obj.Owner = c.Id(o["owner"]); obj.Read(o, c); }
        if (root["handseed"] is JsonNode hs) db.NextHandle = Math.Max(db.NextHandle, Convert.ToInt64((string)hs!, 16));
        db.CurrentLayoutName = (string?)root["currentLayout"] ?? "Model";
        db.Cvport = (short?)root["cvport"] ?? 2;
        if (root["customProperties"] is JsonObject cp)
            foreach (var kv in cp) db.CustomProperties[kv.Key] = (string?)kv.Value ?? "";
        Database.LoadSteel?.Invoke(db, root["steel"]);
        db.Dbmod = 0;
        return db;
    }
}
