// Stand-in for the CAD host's API: Autodesk.AutoCAD.DatabaseServices ids, handles, typed values and small
// enums. An ObjectId is a process-wide number that resolves to the object added under it.
using System.Collections;
using Autodesk.AutoCAD.Runtime;

namespace Autodesk.AutoCAD.DatabaseServices;

public struct ObjectId : IEquatable<ObjectId>
{
    readonly long _id;
    public ObjectId(IntPtr value) { _id = (long)value; }
    internal ObjectId(long id) { _id = id; }

    public bool IsNull => _id == 0;
    public bool IsErased => Resolve()?.IsErased ?? false;
    public RXClass ObjectClass => Resolve()?.GetRXClass()!;

    /// <summary>The native pointer value (what the steel side's ObjectId.AsOldId() hands back).</summary>
    internal IntPtr OldIdPtr => new(_id);
    internal DBObject? Resolve() => ObjectRegistry.Get(_id);

    public bool Equals(ObjectId other) => _id == other._id;
    public override bool Equals(object? obj) => obj is ObjectId o && o._id == _id;
    public override int GetHashCode() => _id.GetHashCode();
    public override string ToString() => $"({_id})";
}

/// <summary>All objects ever added to any database of the process, by id.</summary>
internal static class ObjectRegistry
{
    static readonly Dictionary<long, DBObject> Map = new();
    static long _next = 0x2A000;
    internal static ObjectId Register(DBObject obj)
    {
        lock (Map) { long id = ++_next; Map[id] = obj; return new ObjectId(id); }
    }
    internal static DBObject? Get(long id) { lock (Map) return Map.TryGetValue(id, out var o) ? o : null; }
}

public struct Handle
{
    public Handle(long value) { Value = value; }
    public long Value { get; }
    public override string ToString() => Value.ToString("X");
}

public struct TypedValue
{
    public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
    public short TypeCode { get; }
    public object Value { get; }
    public override string ToString() => $"({TypeCode},{Value})";
}

public sealed class ResultBuffer : IEnumerable
{
    internal readonly List<TypedValue> Values = new();
    public ResultBuffer(params TypedValue[] values) { Values.AddRange(values); }
    internal TypedValue[] AsArray() => Values.ToArray();
    public IEnumerator GetEnumerator() => Values.GetEnumerator();
}

public sealed class ObjectIdCollection : IEnumerable
{
    internal readonly List<ObjectId> Ids;
    internal ObjectIdCollection(IEnumerable<ObjectId> ids) { Ids = ids.ToList(); }
    public int Count => Ids.Count;
    public IEnumerator GetEnumerator() => Ids.GetEnumerator();
}

public enum DxfCode
{
    Start = 0,
    Text = 1,
    ExtendedDataAsciiString = 1000,
    ExtendedDataRegAppName = 1001,
}

public enum OpenMode
{
    ForRead = 0,
    ForWrite = 1,
}

public enum DwgVersion
{
    Current = 36,
}
