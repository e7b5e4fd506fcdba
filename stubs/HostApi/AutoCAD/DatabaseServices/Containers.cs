// Stand-in for the CAD host's API: Autodesk.AutoCAD.DatabaseServices containers (block table records, symbol
// tables and their records, dictionaries, xrecords, layouts, styles).
using System.Collections;
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable
{
    internal readonly List<ObjectId> Entities = new();
    internal override string DxfName => "BLOCK_RECORD";

    public bool IsLayout => !LayoutId.IsNull;
    internal ObjectId LayoutId;

    /// <summary>
    /// No check is made that the record was opened for write. The host requires that before
    /// AppendEntity, SymbolTable.Add or DBDictionary.SetAt and throws eNotOpenForWrite when it is
    /// missing.
    /// </summary>
    public ObjectId AppendEntity(Entity entity)
    {
        // Failures here raise InvalidOperationException or KeyNotFoundException, with the status
        // name in the message. The host throws Autodesk.AutoCAD.Runtime.Exception with an
        // ErrorStatus instead, so a catch clause written for one does not catch the other.
        if (Db == null) throw new InvalidOperationException("eNoDatabase");
        var id = Db.AddObject(entity, Id);
        Entities.Add(id);
        return id;
    }

    public IEnumerator GetEnumerator() => Entities.Where(e => !e.IsErased).ToList().GetEnumerator();

    internal override void RemoveChild(ObjectId id) => Entities.Remove(id);

    internal override void Write(JsonObject o, JsonCtx c)
    {
        base.Write(o, c);
        if (!LayoutId.IsNull) o["layout"] = c.H(LayoutId);
        o["entities"] = new JsonArray(Entities.Where(e => !e.IsErased).Select(e => (JsonNode?)c.H(e)).ToArray());
    }
    internal override void Read(JsonObject o, JsonCtx c)
    {
        base.Read(o, c);
        LayoutId = c.Id(o["layout"]);
        Entities.Clear();
        if (o["entities"] is JsonArray a) Entities.AddRange(a.Select(c.Id).Where(i => !i.IsNull));
    }
}

/// <summary>A named table of records (layers, blocks, text styles); names compare case-insensitively.</summary>
public abstract class SymbolTable : DBObject
{
    internal readonly List<ObjectId> Records = new();

    public bool Has(string key) => Find(key) != null;

    public ObjectId this[string key] => Find(key)?.ObjectId ?? throw new KeyNotFoundException($"eKeyNotFound: {key}");

    public ObjectId Add(SymbolTableRecord value)
    {
        if (Db == null) throw new InvalidOperationException("eNoDatabase");
        if (Has(value.Name)) throw new InvalidOperationException($"eDuplicateRecordName: {value.Name}");
        var id = Db.AddObject(value, Id);
        Records.Add(id);
        return id;
    }

    internal SymbolTableRecord? Find(string key)
        => Records.Select(r => r.Resolve()).OfType<SymbolTableRecord>()
                  .FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, key, StringComparison.OrdinalIgnoreCase));

    internal override void RemoveChild(ObjectId id) => Records.Remove(id);

    internal override void Write(JsonObject o, JsonCtx c)
    {
        base.Write(o, c);
        o["records"] = new JsonArray(Records.Where(r => !r.IsErased).Select(r => (JsonNode?)c.H(r)).ToArray());
    }
    internal override void Read(JsonObject o, JsonCtx c)
    {
        base.Read(o, c);
        Records.Clear();
        if (o["records"] is JsonArray a) Records.AddRange(a.Select(c.Id).Where(i => !i.IsNull));
    }
}

public abstract class SymbolTableRecord : DBObject
{
    public string Name { get; set; } = "";
    internal override void Write(JsonObject o, JsonCtx c) { base.Write(o, c); o["name"] = Name; }
    internal override void Read(JsonObject o, JsonCtx c) { base.Read(o, c); Name = (string?)o["name"] ?? ""; }
}

internal sealed class BlockTable : SymbolTable
{
    internal override string DxfName => "TABLE";
}

public sealed class LayerTable : SymbolTable
{
    internal override string DxfName => "TABLE";
}

public sealed class LayerTableRecord : SymbolTableRecord
{
    internal override string DxfName => "LAYER";
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    internal override void Write(JsonObject o, JsonCtx c) { base.Write(o, c); o["color"] = Color.Encode(); }
    internal override void Read(JsonObject o, JsonCtx c) { base.Read(o, c); Color = o["color"] is { } n ? Color.Decode((string)n!) : Color.FromColorIndex(ColorMethod.ByAci, 7); }
}

internal sealed class TextStyleTable : SymbolTable
{
    internal override string DxfName => "TABLE";
}

internal sealed class TextStyleTableRecord : SymbolTableRecord
{
    internal override string DxfName => "STYLE";
}

/// <summary>A table style (kept by name in the table-style dictionary).</summary>
internal sealed class TableStyle : DBObject
{
    internal override string DxfName => "TABLESTYLE";
}

public struct DBDictionaryEntry
{
    internal DBDictionaryEntry(string key, ObjectId value) { Key = key; Value = value; }
    public string Key { get; }
    public ObjectId Value { get; }
}

/// <summary>Named entries pointing at objects; keys compare case-insensitively and keep their insertion order.</summary>
public sealed class DBDictionary : DBObject, IEnumerable
{
    internal readonly List<(string Key, ObjectId Value)> Entries = new();
    internal override string DxfName => "DICTIONARY";

    public int Count => Live.Count();
    IEnumerable<(string Key, ObjectId Value)> Live => Entries.Where(e => !e.Value.IsErased);
    int IndexOf(string key) => Entries.FindIndex(e => !e.Value.IsErased && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase));

    public bool Contains(string entryName) => IndexOf(entryName) >= 0;

    public ObjectId GetAt(string entryName)
    {
        int i = IndexOf(entryName);
        return i >= 0 ? Entries[i].Value : throw new KeyNotFoundException($"eKeyNotFound: {entryName}");
    }

    public ObjectId SetAt(string searchKey, DBObject newValue)
    {
        if (Db == null) throw new InvalidOperationException("eNoDatabase");
        var id = newValue.Db == null ? Db.AddObject(newValue, Id) : newValue.Id;
        int i = IndexOf(searchKey);
        if (i >= 0)
        {
            if (!Entries[i].Value.Equals(id)) Entries[i].Value.Resolve()?.Erase();
            Entries[i] = (Entries[i].Key, id);
        }
        else Entries.Add((searchKey, id));
        Db.Touch();
        return id;
    }

    public ObjectId Remove(string key)
    {
        int i = IndexOf(key);
        if (i < 0) throw new KeyNotFoundException($"eKeyNotFound: {key}");
        var id = Entries[i].Value;
        Entries.RemoveAt(i);
        Db?.Touch();
        return id;
    }

    public IEnumerator GetEnumerator() => Live.Select(e => new DBDictionaryEntry(e.Key, e.Value)).ToList().GetEnumerator();

    internal override void RemoveChild(ObjectId id) => Entries.RemoveAll(e => e.Value.Equals(id));

    internal override void Write(JsonObject o, JsonCtx c)
    {
        base.Write(o, c);
        var e = new JsonObject();
        foreach (var (k, v) in Live) e[k] = c.H(v);
        o["entries"] = e;
    }
    internal override void Read(JsonObject o, JsonCtx c)
    {
        base.Read(o, c);
        Entries.Clear();
        if (o["entries"] is JsonObject e)
            foreach (var kv in e) Entries.Add((kv.Key, c.Id(kv.Value)));
    }
}

public sealed class Xrecord : DBObject
{
    ResultBuffer? _data;
    internal override string DxfName => "XRECORD";

    public ResultBuffer? Data
    {
        get => _data == null ? null : new ResultBuffer(_data.AsArray());
        set { _data = value == null ? null : new ResultBuffer(value.AsArray()); Db?.Touch(); }
    }

    internal override void Write(JsonObject o, JsonCtx c) { base.Write(o, c); if (_data != null) o["data"] = c.Values(_data.Values); }
    internal override void Read(JsonObject o, JsonCtx c) { base.Read(o, c); _data = o["data"] is JsonArray a ? new ResultBuffer(c.Values(a).ToArray()) : null; }
}

public sealed class Layout : DBObject
{
    internal override string DxfName => "LAYOUT";
    /// <summary>
    /// The host's Layout lets callers set LayoutName and TabOrder. Here both setters are internal,
    /// so a layout cannot be renamed or reordered through this stub.
    /// </summary>
    public string LayoutName { get; internal set; } = "";
    public int TabOrder { get; internal set; }
    public bool ModelType { get; internal set; }
    public ObjectId BlockTableRecordId { get; internal set; }

    internal override void Write(JsonObject o, JsonCtx c)
    {
        base.Write(o, c);
        o["name"] = LayoutName; o["tabOrder"] = TabOrder; o["model"] = ModelType; o["block"] = c.H(BlockTableRecordId);
    }
    internal override void Read(JsonObject o, JsonCtx c)
    {
        base.Read(o, c);
        LayoutName = (string?)o["name"] ?? ""; TabOrder = (int?)o["tabOrder"] ?? 0; ModelType = (bool?)o["model"] ?? false;
        BlockTableRecordId = c.Id(o["block"]);
    }
}
