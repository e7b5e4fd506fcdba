namespace RalviLia.Services.Ifc;

/// <summary>Builds IFC material definitions and associations.</summary>
internal class IfcMaterialBuilder
{
    private readonly IfcStepWriter _w;
    private readonly int _ownerHistoryId;
    /// <summary>IFC4 IFCMATERIAL has Name, Description and Category; IFC2X3 only Name.</summary>
    private readonly bool _isIfc4;
    /// <summary>
    /// Maps a material name to its IFCMATERIAL ID, so each name is written once per builder.
    /// </summary>
    private readonly Dictionary<string, int> _materialCache = new();

    public IfcMaterialBuilder(IfcStepWriter w, int ownerHistoryId, bool isIfc4)
    {
        _w = w;
        _ownerHistoryId = ownerHistoryId;
        _isIfc4 = isIfc4;
    }

    /// <summary>Get or create an IFC material, then optionally associate it with an element.</summary>
    public void AssociateMaterial(int elementId, string materialName)
    {
        // Null or empty names create neither a material nor an association.
        if (string.IsNullOrEmpty(materialName)) return;

        if (!_materialCache.TryGetValue(materialName, out int matId))
        {
            matId = _w.NextId();
            _w.AddEntity(matId, "IFCMATERIAL", IfcStepWriter.Str(materialName) + (_isIfc4 ? ",$,$" : ""));
            _materialCache[materialName] = matId;
        }

        // Each call writes a new association relation, so calling twice for one element associates
        // the material twice.
        int relId = _w.NextId();
        _w.AddEntity(relId, "IFCRELASSOCIATESMATERIAL",
            $"{IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom())},{IfcStepWriter.Ref(_ownerHistoryId)},{"$"},{"$"},({IfcStepWriter.Ref(elementId)}),{IfcStepWriter.Ref(matId)}");
    }
}
