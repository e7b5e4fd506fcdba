// Stand-in for the CAD host's API: Autodesk.AutoCAD.DatabaseServices Database, transactions and services.
// The drawing lives in memory and is saved/opened as a JSON file of the stand-in's own (see Persistence.cs).
using System.IO;
using System.Collections;
using System.Text.Json.Nodes;

namespace Autodesk.AutoCAD.DatabaseServices;

public sealed class Database
{
    /// <summary>Steel side's hooks (assigned by the steel stand-in): write/read the top-level "steel" property.</summary>
    internal static Func<Database, JsonNode?>? SaveSteel;
    internal static Action<Database, JsonNode?>? LoadSteel;

    internal readonly Dictionary<long, DBObject> Objects = new();
    internal long NextHandle = 1;
    internal short Dbmod;
    internal short Cvport = 2;
    internal string CurrentLayoutName = "Model";
    internal readonly Dictionary<string, string> CustomProperties = new();

    /// <summary>
    /// The host's Database has a public constructor taking buildDefaultDrawing and noDocument. Here
    /// the constructor is internal, so drawings come only from CreateEmpty or Persistence.Load.
    /// </summary>
    internal Database()
    {
        TransactionManager = new TransactionManager(this);
    }

    public string Filename { get; internal set; } = "";
    public TransactionManager TransactionManager { get; }
    public ObjectId NamedObjectsDictionaryId { get; internal set; }
    public ObjectId LayoutDictionaryId { get; internal set; }
    public ObjectId LayerTableId { get; internal set; }
    internal ObjectId BlockTableId;
    internal ObjectId TextStyleTableId;
    internal ObjectId TableStyleDictionaryId;
    /// <summary>
    /// The host lets callers set Tablestyle, Textstyle and TileMode; here all three are read-only
    /// outside the stub.
    /// </summary>
    public ObjectId Tablestyle { get; internal set; }
    public ObjectId Textstyle { get; internal set; }
    public Handle Handseed => new(NextHandle);
    public DatabaseSummaryInfo SummaryInfo => new(CustomProperties);

    /// <summary>Model space in the Model tab; the current layout's paper space otherwise.</summary>
    public bool TileMode => CurrentLayoutName.Equals("Model", StringComparison.OrdinalIgnoreCase);

    public ObjectId CurrentSpaceId
        => LayoutsByTab().FirstOrDefault(l => l.LayoutName.Equals(CurrentLayoutName, StringComparison.OrdinalIgnoreCase))?.BlockTableRecordId
           ?? ModelSpaceId;

    /// <summary>
    /// createIfNotFound and identifier are ignored, so an unknown handle always throws. The host
    /// with createIfNotFound set hands back an id instead.
    /// </summary>
    public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        => Objects.TryGetValue(objHandle.Value, out var o) && !o.Erased ? o.Id
           : throw new InvalidOperationException($"eUnknownHandle: {objHandle}");

    /// <summary>
    /// version is ignored, and the file written is this stub's JSON rather than DWG, so the host
    /// cannot open it.
    /// </summary>
    public void SaveAs(string fileName, DwgVersion version)
    {
        Persistence.Save(this, fileName);
        Filename = Path.GetFullPath(fileName);
        Dbmod = 0;
    }

    // ---- plumbing ----

    internal ObjectId ModelSpaceId
        => LayoutsByTab().FirstOrDefault(l => l.ModelType)?.BlockTableRecordId ?? default;

    internal IEnumerable<Layout> LayoutsByTab()
        => LayoutDictionaryId.Resolve() is DBDictionary d
            ? d.Entries.Select(e => e.Value.Resolve()).OfType<Layout>().Where(l => !l.Erased).OrderBy(l => l.TabOrder)
            : Enumerable.Empty<Layout>();

    /// <summary>Adds an object under a new handle, owned by <paramref name="owner"/>; an open transaction can undo it.</summary>
    internal ObjectId AddObject(DBObject obj, ObjectId owner)
    {
        if (obj.Db != null) throw new InvalidOperationException("eAlreadyInDb");
        obj.Db = this;
        obj.HandleValue = NextHandle++;
        obj.Id = ObjectRegistry.Register(obj);
        obj.Owner = owner;
        obj.Erased = false;
        Objects[obj.HandleValue] = obj;
        TransactionManager.Top?.Added.Add(obj);
        Touch();
        return obj.Id;
    }

    /// <summary>Re-adds an object under a known handle (reading a file).</summary>
    internal void AddLoaded(DBObject obj, long handle)
    {
        obj.Db = this; obj.HandleValue = handle; obj.Id = ObjectRegistry.Register(obj);
        Objects[handle] = obj;
        if (handle >= NextHandle) NextHandle = handle + 1;
    }

    internal void Touch() => Dbmod = 1;

    /// <summary>An empty drawing: model space and one paper-space layout, layer "0", the standard styles.</summary>
    internal static Database CreateEmpty()
    {
        var db = new Database();
        var nod = new DBDictionary();
        db.NamedObjectsDictionaryId = db.AddObject(nod, default);
        var bt = new BlockTable();
        db.BlockTableId = db.AddObject(bt, default);
        var lt = new LayerTable();
        db.LayerTableId = db.AddObject(lt, default);
        lt.Add(new LayerTableRecord { Name = "0" });
        var tst = new TextStyleTable();
        db.TextStyleTableId = db.AddObject(tst, default);
        db.Textstyle = tst.Add(new TextStyleTableRecord { Name = "Standard" });
        var layouts = new DBDictionary();
        db.LayoutDictionaryId = nod.SetAt("ACAD_LAYOUT", layouts);
        var styles = new DBDictionary();
        db.TableStyleDictionaryId = nod.SetAt("ACAD_TABLESTYLE", styles);
        db.Tablestyle = styles.SetAt("Standard", new TableStyle());
        db.AddLayout("Model", "*Model_Space", 0, model: true);
        db.AddLayout("Layout1", "*Paper_Space", 1, model: false);
        db.Dbmod = 0;
        return db;
    }

    internal ObjectId AddLayout(string name, string blockName, int tabOrder, bool model)
    {
        var bt = (SymbolTable)BlockTableId.Resolve()!;
        var btr = new BlockTableRecord { Name = blockName };
        var btrId = bt.Add(btr);
        var layout = new Layout { LayoutName = name, TabOrder = tabOrder, ModelType = model, BlockTableRecordId = btrId };
        btr.LayoutId = ((DBDictionary)LayoutDictionaryId.Resolve()!).SetAt(name, layout);
        return btr.LayoutId;
    }
}

public sealed class TransactionManager
{
    readonly Database _db;
    internal readonly List<Transaction> Open = new();
    internal TransactionManager(Database db) { _db = db; }
    internal Transaction? Top => Open.Count > 0 ? Open[^1] : null;

    public Transaction StartTransaction()
    {
        var tr = new Transaction(_db, Top);
        Open.Add(tr);
        return tr;
    }
}

/// <summary>Opens objects, records what it adds, erases and opens for write; Abort (or Dispose without Commit) undoes that.</summary>
public class Transaction : IDisposable
{
    readonly Database _db;
    readonly Transaction? _parent;
    bool _done;
    internal readonly List<DBObject> Added = new();
    internal readonly List<DBObject> Erased = new();
    internal readonly Dictionary<DBObject, JsonObject> Snapshots = new();

    internal Transaction(Database db, Transaction? parent) { _db = db; _parent = parent; }

    public DBObject GetObject(ObjectId id, OpenMode mode)
    {
        if (id.IsNull) throw new InvalidOperationException("eNullObjectId");
        var obj = id.Resolve() ?? throw new InvalidOperationException("eUnknownHandle");
        if (obj.Erased) throw new InvalidOperationException("eWasErased");
        if (mode == OpenMode.ForWrite) Snapshot(obj);
        return obj;
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add)
    {
        if (obj.Db == null) throw new InvalidOperationException("eNoDatabase");
        if (!add) obj.Erase();
    }

    internal void Snapshot(DBObject obj)
    {
        if (obj.Db == null || Snapshots.ContainsKey(obj)) return;
        for (var t = this; t != null; t = t._parent) if (t.Added.Contains(obj)) return;
        var o = new JsonObject();
        obj.Write(o, new JsonCtx(obj.Db));
        Snapshots[obj] = (JsonObject)JsonNode.Parse(o.ToJsonString())!;  // parsed form, as when read from a file
    }

    public void Commit()
    {
        if (_done) throw new InvalidOperationException("eNoActiveTransactions");
        _done = true;
        _db.TransactionManager.Open.Remove(this);
        if (_parent != null)
        {
            _parent.Added.AddRange(Added);
            _parent.Erased.AddRange(Erased);
            foreach (var kv in Snapshots) _parent.Snapshots.TryAdd(kv.Key, kv.Value);
        }
        if (Added.Count > 0 || Erased.Count > 0 || Snapshots.Count > 0) _db.Touch();
    }

    /// <summary>
    /// Abort is public in the host's Transaction. Here it is internal, so callers undo only by
    /// disposing without Commit.
    /// </summary>
    internal void Abort()
    {
        if (_done) return;
        _done = true;
        _db.TransactionManager.Open.Remove(this);
        foreach (var o in Erased) o.Erased = false;
        foreach (var kv in Snapshots) kv.Key.Read(kv.Value, new JsonCtx(kv.Key.Db!));
        for (int i = Added.Count - 1; i >= 0; i--)
        {
            var o = Added[i];
            o.Owner.Resolve()?.RemoveChild(o.Id);
            o.Erased = true;
            _db.Objects.Remove(o.HandleValue);
        }
    }

    public void Dispose() => Abort();
}

public static class SymbolUtilityServices
{
    public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpaceId;
}

public static class HostApplicationServices
{
    /// <summary>Set by a caller; cleared when another drawing becomes active.</summary>
    internal static Database? _working;
    /// <summary>The database new objects take their defaults from; the active drawing's unless set.</summary>
    public static Database WorkingDatabase
    {
        get => _working ?? ApplicationServices.DocumentCollection.Instance.MdiActiveDocument?.Database!;
        set => _working = value;
    }
}

public sealed class DatabaseSummaryInfo
{
    readonly Dictionary<string, string> _custom;
    internal DatabaseSummaryInfo(Dictionary<string, string> custom) { _custom = custom; }
    public IDictionaryEnumerator CustomProperties
    {
        get
        {
            var d = new System.Collections.Specialized.OrderedDictionary();
            foreach (var kv in _custom) d[kv.Key] = kv.Value;
            return d.GetEnumerator();
        }
    }
}
