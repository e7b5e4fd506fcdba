// Stand-in for the CAD host's API: the steel add-on's connections (Autodesk.AdvanceSteel.Connection). A connection
// joins its driver parts; the objects it created (bolts, welds...) are its driven objects.
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.ConstructionTypes;
using ObjectId = Autodesk.AdvanceSteel.CADLink.Database.ObjectId;

namespace Autodesk.AdvanceSteel.Connection;

public sealed class ConnectionObject : FilerObject
{
    /// <summary>The parts the connection joins.</summary>
    internal List<FilerObject> Drivers { get; } = new();

    List<AtomicElement> Driven()
        => Db == null ? new() : SteelModel.Objects(Db).OfType<AtomicElement>().Where(o => o.Connection == this).ToList();

    /// <summary>Number of live objects this connection created.</summary>
    public int NumberOfDrivenConObj => Driven().Count;

    /// <summary>The i-th driven object with the drivers it joins.</summary>
    public DrivenConnectionObject GetDrivenConObj(int index)
    {
        var driven = Driven();
        if (index < 0 || index >= driven.Count) throw new ArgumentOutOfRangeException(nameof(index));
        return new DrivenConnectionObject(driven[index].ConnectedParts());
    }
}

public sealed class DrivenConnectionObject
{
    internal DrivenConnectionObject(List<ObjectId> drivers) { Drivers = drivers; }
    /// <summary>The parts the driven object joins.</summary>
    public List<ObjectId> Drivers { get; }
}
