// Stand-in for the CAD host's API: the steel add-on's parts base class (Autodesk.AdvanceSteel.ConstructionTypes):
// marks, names, roles, material, user attributes and the SAT export of the part's solid.
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.Connection;

namespace Autodesk.AdvanceSteel.ConstructionTypes;

public abstract class AtomicElement : FilerObject
{
    /// <summary>Where a fastener or connection part is assembled; "InShop" in the name means shop assembly.</summary>
    public enum eAssemblyLocation { kOnSite, kInShop }

    public string Material { get; internal set; } = "";
    public string Note { get; internal set; } = "";
    public string RoleDescription { get; internal set; } = "";
    public string PureRole { get; internal set; } = "";
    public string Denotation { get; internal set; } = "";
    public string Assembly { get; internal set; } = "";
    public string ItemNumber { get; internal set; } = "";
    public string Coating { get; internal set; } = "";
    public string PreliminaryPartPositionNumber { get; internal set; } = "";
    public bool IsMainPart { get; internal set; }

    internal string Name { get; set; } = "";
    internal string SinglePartMark { get; set; } = "";
    internal string MainPartMark { get; set; } = "";
    /// <summary>User attributes 1..10 (a missing one reads as "").</summary>
    internal Dictionary<int, string> UserAttributes { get; } = new();
    /// <summary>The connection that created this object (it is then one of the connection's driven objects).</summary>
    internal ConnectionObject? Connection { get; set; }

    internal List<CADLink.Database.ObjectId> ConnectedParts()
        => Connection?.Drivers.Where(d => d.IsLive).Select(d => d.Id).ToList() ?? new();

    public string GetName(ref int prefixPos) => Name;
    public string GetSinglePartPositionNumber() => SinglePartMark;
    public string GetMainPartPositionNumber() => MainPartMark;

    public string GetUserAttribute(int index)
        => index is >= 1 and <= 10
            ? (UserAttributes.TryGetValue(index, out var s) ? s : "")
            : throw new ArgumentOutOfRangeException(nameof(index));

    /// <summary>Writes the part's solid as a SAT text file; 1 on success.</summary>
    public int ExportToACIS(string path) => ExportBox(path);

    /// <summary>Adds the part's solid to model space as a drawing solid.</summary>
    public void CreateACIS() => CreateBoxSolid();
}
