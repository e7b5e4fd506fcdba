// Stand-in for the CAD host's API: Autodesk.AutoCAD.DatabaseServices base objects (DBObject, Entity and the
// simple entities), with extension dictionaries, XData and persistent reactors.
using System.Text.Json.Nodes;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public abstract class DBObject
{
    internal Database? Db;
    internal long HandleValue;
    internal ObjectId Id;
    internal ObjectId Owner;
    internal ObjectId ExtDictId;
    internal bool Erased;
    internal readonly List<ObjectId> Reactors = new();
    // XData by application name, in the order the applications were added
    internal readonly List<(string App, List<TypedValue> Values)> XDataApps = new();

    internal ObjectId ObjectId => Id;
    public Handle Handle => new(HandleValue);
    public Database Database => Db!;
    public ObjectId OwnerId => Owner;
    public bool IsErased => Erased;
    public ObjectId ExtensionDictionary => ExtDictId;

    /// <summary>
    /// Erase runs on any object without the open-for-write check the host makes, which throws
    /// eNotOpenForWrite; the XData setter skips the same check.
    /// </summary>
    public void Erase()
    {
        if (Erased) return;
        Db?.TransactionManager.Top?.Erased.Add(this);
        Erased = true;
        Db?.Touch();
    }

    public void UpgradeOpen() => Db?.TransactionManager.Top?.Snapshot(this);

    public void CreateExtensionDictionary()
    {
        if (!ExtDictId.IsNull && ExtDictId.Resolve() is { IsErased: false }) return;
        if (Db == null) throw new InvalidOperationException("eNoDatabase");
        Db.TransactionManager.Top?.Snapshot(this);
        ExtDictId = Db.AddObject(new DBDictionary(), Id);
    }

    /// <summary>All XData, application by application (each group starts with its 1001 name); null when none.</summary>
    public ResultBuffer? XData
    {
        get => XDataApps.Count == 0 ? null : new ResultBuffer(XDataApps.SelectMany(a => a.Values).ToArray());
        set
        {
            if (value == null) return;
            // each application named in the buffer gets its values replaced; a name with no values drops it
            string? app = null; List<TypedValue>? cur = null;
            void Flush()
            {
                if (app == null) return;
                int i = XDataApps.FindIndex(a => a.App == app);
                if (cur!.Count <= 1) { if (i >= 0) XDataApps.RemoveAt(i); }
                else if (i >= 0) XDataApps[i] = (app, cur);
                else XDataApps.Add((app, cur));
            }
            foreach (var tv in value.Values)
            {
                if (tv.TypeCode == (short)DxfCode.ExtendedDataRegAppName) { Flush(); app = tv.Value?.ToString() ?? ""; cur = new() { tv }; }
                else cur?.Add(tv);
            }
            Flush();
            Db?.Touch();
        }
    }

    public ResultBuffer? GetXDataForApplication(string applicationName)
    {
        var a = XDataApps.FirstOrDefault(x => string.Equals(x.App, applicationName, StringComparison.OrdinalIgnoreCase));
        return a.Values == null ? null : new ResultBuffer(a.Values.ToArray());
    }

    /// <summary>
    /// The class name is built from the .NET type name, so Solid3d gives AcDbSolid3d and
    /// DBDictionary gives AcDbDBDictionary. The host reports AcDb3dSolid and AcDbDictionary for
    /// these.
    /// </summary>
    public RXClass GetRXClass() => new("AcDb" + GetType().Name, DxfName);

    public ObjectIdCollection GetPersistentReactorIds() => new(Reactors);

    internal virtual string DxfName => GetType().Name.ToUpperInvariant();

    /// <summary>Drops a child (an entry, an entity, a record) when its addition is undone.</summary>
    internal virtual void RemoveChild(ObjectId id) { }

    internal virtual void Write(JsonObject o, JsonCtx c)
    {
        if (!ExtDictId.IsNull) o["extDict"] = c.H(ExtDictId);
        if (Reactors.Count > 0) o["reactors"] = new JsonArray(Reactors.Select(r => (JsonNode?)c.H(r)).ToArray());
        if (XDataApps.Count > 0) o["xdata"] = c.Values(XDataApps.SelectMany(a => a.Values));
    }

    internal virtual void Read(JsonObject o, JsonCtx c)
    {
        ExtDictId = c.Id(o["extDict"]);
        Reactors.Clear();
        if (o["reactors"] is JsonArray ra) Reactors.AddRange(ra.Select(c.Id));
        XDataApps.Clear();
        if (o["xdata"] is JsonArray xa) XData = new ResultBuffer(c.Values(xa).ToArray());
    }
}

public abstract class Entity : DBObject
{
    string _layer = "0";
    Extents3d? _extents;

    public string Layer
    {
        get => _layer;
        internal set => _layer = value;
    }

    /// <summary>
    /// The host's LayerId also has a getter, and its Layer, Visible and Color have public setters.
    /// Here only the LayerId setter is public, so callers can change the layer only through it and
    /// cannot change Visible or Color.
    /// </summary>
    public ObjectId LayerId
    {
        set { if (value.Resolve() is LayerTableRecord r) _layer = r.Name; }
    }

    public bool Visible { get; internal set; } = true;

    public Color Color { get; internal set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

    /// <summary>The entity's bounding box; throws when the entity has none.</summary>
    public Extents3d GeometricExtents
    {
        get => ComputeExtents() ?? throw new InvalidOperationException("eInvalidExtents");
        internal set => _extents = value;
    }

    internal virtual Extents3d? ComputeExtents() => _extents;

    internal override void Write(JsonObject o, JsonCtx c)
    {
        base.Write(o, c);
        o["layer"] = _layer;
        if (!Visible) o["visible"] = false;
        o["color"] = Color.Encode();
        if (_extents is { } e) o["extents"] = new JsonArray(e.MinPoint.X, e.MinPoint.Y, e.MinPoint.Z, e.MaxPoint.X, e.MaxPoint.Y, e.MaxPoint.Z);
    }

    internal override void Read(JsonObject o, JsonCtx c)
    {
        base.Read(o, c);
        _layer = (string?)o["layer"] ?? "0";
        Visible = (bool?)o["visible"] ?? true;
        Color = o["color"] is { } col ? Color.Decode((string)col!) : Color.FromColorIndex(ColorMethod.ByLayer, 256);
        _extents = o["extents"] is JsonArray a
            ? new Extents3d(new Point3d((double)a[0]!, (double)a[1]!, (double)a[2]!), new Point3d((double)a[3]!, (double)a[4]!, (double)a[5]!))
            : null;
    }
}

public sealed class Solid3d : Entity
{
    internal override string DxfName => "3DSOLID";
    /// <summary>Mass properties of the solid (taken as the box of its extents).</summary>
    public Solid3dMassProperties MassProperties
    {
        get
        {
            var e = GeometricExtents; var d = e.MaxPoint - e.MinPoint;
            return new Solid3dMassProperties(Math.Abs(d.X * d.Y * d.Z));
        }
    }
}

public struct Solid3dMassProperties
{
    internal Solid3dMassProperties(double volume) { Volume = volume; }
    public double Volume { get; }
}

public sealed class BlockReference : Entity
{
    internal override string DxfName => "INSERT";
    public ObjectId BlockTableRecord { get; internal set; }
    public string Name => (BlockTableRecord.Resolve() as BlockTableRecord)?.Name ?? "";
    internal override void Write(JsonObject o, JsonCtx c) { base.Write(o, c); o["block"] = c.H(BlockTableRecord); }
    internal override void Read(JsonObject o, JsonCtx c) { base.Read(o, c); BlockTableRecord = c.Id(o["block"]); }
}

public sealed class ProxyEntity : Entity
{
    internal override string DxfName => "ACAD_PROXY_ENTITY";
    public string OriginalClassName { get; internal set; } = "";
    internal override void Write(JsonObject o, JsonCtx c) { base.Write(o, c); o["originalClass"] = OriginalClassName; }
    internal override void Read(JsonObject o, JsonCtx c) { base.Read(o, c); OriginalClassName = (string?)o["originalClass"] ?? ""; }
}
