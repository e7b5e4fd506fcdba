using System;
using System.Collections.Generic;
using RalviLia.Models;

namespace RalviLia.Services.Ifc;

/// <summary>
/// Maps ElementRecord (C# data) to IFC entities (IfcBeam, IfcFastener, IfcPlate, etc.)
/// Creates all entity instances and writes spatial containment.
/// </summary>
internal class IfcElementMapper
{
    public List<int> ElementIds { get; } = new();
    public Dictionary<string, int> HandleToId { get; } = new();

    private readonly IfcStepWriter _w;
    private readonly IfcHierarchyBuilder _hier;
    private readonly IfcVersion _version;
    private readonly IfcGeometryWriter _geomWriter;
    private readonly IfcStyleBuilder _styleBuilder;
    private readonly bool _includeColors;
    private IfcRoleMapping? _roleMapping;

    public IfcElementMapper(IfcStepWriter w, IfcHierarchyBuilder hier,
                            IfcVersion version, bool includeColors = true,
                            IfcExportOptions? options = null)
    {
        _w = w;
        _hier = hier;
        _version = version;
        _includeColors = includeColors;
        _geomWriter = new IfcGeometryWriter(w, hier.ContextId, 
            options?.BasePointX ?? 0, options?.BasePointY ?? 0, options?.BasePointZ ?? 0,
            options?.DestX ?? 0, options?.DestY ?? 0, options?.DestZ ?? 0, options?.RotationZDeg ?? 0);
        _styleBuilder = new IfcStyleBuilder(w, version == IfcVersion.IFC4);
    }

    /// <summary>
    /// Creates IFC entity for a single ElementRecord.
    /// Returns the IfcBeam/IfcFastener/IfcPlate/IfcMember entity ID.
    /// </summary>
    public int MapElement(ElementRecord rec, IfcGeometryExtractor.BrepMesh? mesh = null)
    {
        string ifcType = GetIfcType(rec);
        // The chosen IFC type is written back onto the record so later steps can see how it was
        // exported.
        rec.IfcType = ifcType;

        // GlobalId comes from the handle, so the same element keeps its ID across exports; a record
        // without a handle gets a random one, as a value derived from "" would be shared.
        string gid = IfcStepWriter.Str(string.IsNullOrEmpty(rec.Handle)
            ? IfcStepWriter.GlobalIdRandom() : IfcStepWriter.GlobalIdFromHandle(rec.Handle));

        // LocalPlacement
        int localPlacementId = _hier.BuildLocalPlacement(_w, 0);

        // Geometry representation
        int shapeRepId;
        int faceSetId = -1;
        List<int>? styledFaceIds = null;

        if (mesh != null && mesh.IsValid)
        {
            shapeRepId = _geomWriter.WriteFacetedBrep(mesh, out faceSetId, out styledFaceIds);
        }
        else
        {
            // Fallback: bounding box (Box type, is 3D by itself)
            shapeRepId = BuildBoundingBoxShape(rec);
        }

        // Apply surface colors to each styled face
        if (_includeColors && styledFaceIds != null)
        {
            foreach (int fid in styledFaceIds)
                _styleBuilder.ApplyColor(fid, rec.Layer, rec.ColorR, rec.ColorG, rec.ColorB);
        }

        // Element name/description
        string elemName = !string.IsNullOrEmpty(rec.SinglePartMark)
            ? rec.SinglePartMark
            : (!string.IsNullOrEmpty(rec.ElementName) ? rec.ElementName : rec.Category);
        string desc = BuildDescription(rec);

        // Write entity
        int elemId = _w.NextId();

        string predefType = GetPredefinedType(rec);
        // IFC4 IfcBeam, IfcColumn, IfcMember, IfcPlate, IfcSlab, IfcFooting, IfcWallStandardCase,
        // IfcFastener and IfcBuildingElementProxy all take 9 attributes, PredefinedType after Tag.
        // In IFC2X3 IfcBeam, IfcColumn, IfcMember, IfcPlate and IfcWall stop at Tag (8); IfcSlab
        // and IfcFooting add PredefinedType, IfcBuildingElementProxy CompositionType ($), and
        // IfcMechanicalFastener NominalDiameter and NominalLength ($,$).
        if (_version == IfcVersion.IFC2X3)
        {
            string extra = ifcType switch
            {
                "IFCSLAB" or "IFCFOOTING" => $",{predefType}",
                "IFCBUILDINGELEMENTPROXY" => ",$",
                "IFCMECHANICALFASTENER" => ",$,$",
                _ => ""
            };
            _w.AddEntity(elemId, ifcType,
                $"{gid},{IfcStepWriter.Ref(_hier.OwnerHistoryId)}," +
                $"{IfcStepWriter.Str(elemName)}," +
                $"{IfcStepWriter.Str(desc)}," +
                $"$," +
                $"{IfcStepWriter.Ref(localPlacementId)}," +
                $"{IfcStepWriter.Ref(shapeRepId)}," +
                $"{IfcStepWriter.Str(rec.SinglePartMark)}" +
                extra);
        }
        else
        {
            _w.AddEntity(elemId, ifcType,
                $"{gid},{IfcStepWriter.Ref(_hier.OwnerHistoryId)}," +
                $"{IfcStepWriter.Str(elemName)}," +
                $"{IfcStepWriter.Str(desc)}," +
                $"$," +
                $"{IfcStepWriter.Ref(localPlacementId)}," +
                $"{IfcStepWriter.Ref(shapeRepId)}," +
                $"{IfcStepWriter.Str(rec.SinglePartMark)}," +
                $"{predefType}");
        }

        ElementIds.Add(elemId);
        
        // Only records with a handle can be found later by assembly building; later duplicates
        // overwrite earlier ones.
        if (!string.IsNullOrEmpty(rec.Handle))
        {
            HandleToId[rec.Handle] = elemId;
        }

        return elemId;
    }

    /// <summary>
    /// Writes IFCRELCONTAINEDINSPATIALSTRUCTURE relating all Steel elements to the IfcBuildingStorey.
    /// </summary>
    public void WriteContainment(int? storeyIdOverride = null)
    {
        // An empty containment relation would carry an empty reference list, so none is written.
        if (ElementIds.Count == 0) return;

        // A caller-supplied storey overrides the hierarchy's default storey.
        int parentStoreyId = storeyIdOverride ?? _hier.StoreyId;
        int relId = _w.NextId();
        _w.AddEntity(relId, "IFCRELCONTAINEDINSPATIALSTRUCTURE",
            $"{IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom())}," +
            $"{IfcStepWriter.Ref(_hier.OwnerHistoryId)},{"$"},{"$"}," +
            $"{IfcStepWriter.RefList(ElementIds)}," +
            $"{IfcStepWriter.Ref(parentStoreyId)}");
    }

    // ─── Helpers ────────────────────────────────────────

    private IfcRoleMapping RoleMapping =>
        _roleMapping ??= IfcRoleMapping.Load();

    private string GetIfcType(ElementRecord rec)
    {
        switch (rec.Category)
        {
            case "Parafuso":
            case "Chumbador":
                // IFC4 uses IfcFastener while IFC2X3 uses IfcMechanicalFastener; both fastener
                // categories map the same way.
                return _version != IfcVersion.IFC2X3 ? "IFCFASTENER" : "IFCMECHANICALFASTENER";
            case "Chapa":
                return "IFCPLATE";
            case "Grelha":
                return "IFCPLATE";
            case "Viga":
            case "Madeira":
            case "Concreto":
                // Linear members take their IFC type from the role mapping, loaded lazily on first
                // use.
                return RoleMapping.GetIfcTypeForRole(rec.PureRole);
            case "Peça Especial":
            case "Outros":
                return "IFCBUILDINGELEMENTPROXY";
            case "Concreto - Laje":
                return "IFCSLAB";
            case "Concreto - Parede":
                // The wall type differs by schema: IFC4 writes IfcWallStandardCase, IFC2X3 writes
                // IfcWall.
                return _version != IfcVersion.IFC2X3 ? "IFCWALLSTANDARDCASE" : "IFCWALL";
            case "Concreto - Fundação":
                return "IFCFOOTING";
            default:
                return "IFCBUILDINGELEMENTPROXY";
        }
    }

    private string GetPredefinedType(ElementRecord rec)
    {
        switch (rec.Category)
        {
            case "Parafuso":           return IfcStepWriter.Enum("USERDEFINED");
            case "Chumbador":          return IfcStepWriter.Enum("USERDEFINED");

            // IfcPlateTypeEnum (IFC4): CURTAIN_PANEL, SHEET, USERDEFINED, NOTDEFINED.
            case "Chapa":
                return GetPlateSubtype(rec);                  // CURTAIN_PANEL (else branch)
            case "Grelha":
                return IfcStepWriter.Enum("USERDEFINED");

            // Beams / members — ROLE-BASED
            case "Viga":
            case "Madeira":
            case "Concreto":
                // Dots are stripped from the mapped value because Enum adds its own delimiters.
                return IfcStepWriter.Enum(RoleMapping.GetPredefinedTypeForRole(rec.PureRole).Trim('.'));
            case "Peça Especial":
            case "Outros":
                return IfcStepWriter.Enum("NOTDEFINED");
            case "Concreto - Laje":
                return IfcStepWriter.Enum("NOTDEFINED");   // IfcSlabTypeEnum NOTDEFINED (IfcSlab is IFC2X3+)
            case "Concreto - Parede":
                return IfcStepWriter.Enum("NOTDEFINED");   // IfcWallType/StandardCaseType NOTDEFINED
            case "Concreto - Fundação":
                return IfcStepWriter.Enum("NOTDEFINED");   // IfcFootingTypeEnum NOTDEFINED
            default:
                return IfcStepWriter.Enum("NOTDEFINED");
        }
    }

    private string GetPlateSubtype(ElementRecord rec)
    {
        // PureRole is preferred, with ModelRole as fallback; the match is case-insensitive
        // substring. BASE_PLATE, GUSSET_PLATE and STIFFENER_PLATE are IFC4X3 values, not in the
        // IFC4 IfcPlateTypeEnum, so base plates, gussets and stiffeners are written NOTDEFINED.
        string role = (rec.PureRole ?? rec.ModelRole ?? "").ToUpperInvariant();
        if (role.Contains("BASE") || role.Contains("GUSSET") || role.Contains("STIFFENER"))
            return IfcStepWriter.Enum("NOTDEFINED");
        // Anything unmatched becomes CURTAIN_PANEL.
        return IfcStepWriter.Enum("CURTAIN_PANEL");                                     // valid IFC4 + IFC2X3
    }

    private string BuildDescription(ElementRecord rec)
    {
        var parts = new List<string>();
        // The type name is skipped when it only repeats the category.
        if (!string.IsNullOrEmpty(rec.AsTypeName) && rec.AsTypeName != rec.Category)
            parts.Add(rec.AsTypeName);
        if (!string.IsNullOrEmpty(rec.Profile))
            parts.Add(rec.Profile);
        if (!string.IsNullOrEmpty(rec.Material))
            parts.Add(rec.Material);
        if (rec.LengthNet > 0)
            parts.Add($"L={Math.Round(rec.LengthNet, 0)}mm");
        // Thickness is shown only for elements without a net length, such as plates; for example,
        // 12.5 mm thick with no length gives "t=12.5mm".
        if (rec.Thickness > 0 && rec.LengthNet == 0)
            parts.Add($"t={Math.Round(rec.Thickness, 1)}mm");
        if (rec.WeightKg > 0)
            parts.Add($"{Math.Round(rec.WeightKg, 1)}kg");
        // Parts join with " | ", e.g. "HEA200 | S355 | L=6000mm | 254.4kg".
        return parts.Count > 0 ? string.Join(" | ", parts) : "";
    }

    /// <summary>
    /// Fallback when BREP is not available: write an IfcBoundingBox-based representation (always 3D).
    /// </summary>
    private int BuildBoundingBoxShape(ElementRecord rec)
    {
        // Estimate bounding box from record data
        double dx = 100, dy = 100, dz = 100;
        if (rec.Category == "Viga" || rec.Category == "Concreto" ||
            rec.Category == "Madeira")
        {
            // Linear members lie along Z with their net length, defaulting to 1000 mm; the 200 mm
            // section size is only a placeholder.
            dz = rec.LengthNet > 0 ? rec.LengthNet : 1000;
            dx = 200;  // generic
            dy = 200;  // generic
        }
        else if (rec.Category == "Chapa" || rec.Category == "Grelha" ||
                 rec.Category == "Concreto - Laje")
        {
            dx = rec.Width > 0 ? rec.Width : 500;
            dy = rec.Thickness > 0 ? rec.Thickness : 10;
            dz = 500;
        }
        else if (rec.Category == "Concreto - Parede")
        {
            dx = rec.Width > 0 ? rec.Width : 3000;
            dy = rec.Thickness > 0 ? rec.Thickness : 200;
            dz = 3000;
        }
        else if (rec.Category == "Concreto - Fundação")
        {
            dx = rec.Width > 0 ? rec.Width : 1000;
            dy = rec.Thickness > 0 ? rec.Thickness : 500;
            dz = 1000;
        }
        else if (rec.Category == "Parafuso" || rec.Category == "Chumbador")
        {
            // Bolts become a square box of the diameter by the length, defaulting to 20 by 100 mm.
            double d = rec.BoltDiameter > 0 ? rec.BoltDiameter : 20;
            dx = d; dy = d;
            dz = rec.BoltLength > 0 ? rec.BoltLength : 100;
        }

        // IfcBoundingBox: corner=(0,0,0), XDim,YDim,ZDim → proper 3D volume
        int cornerPt = _w.NextId();
        // The box starts at the local origin, so it extends only in positive X, Y and Z from the
        // element placement.
        _w.AddEntity(cornerPt, "IFCCARTESIANPOINT", "(0.,0.,0.)");
        int bboxId = _w.NextId();
        _w.AddEntity(bboxId, "IFCBOUNDINGBOX",
            $"{IfcStepWriter.Ref(cornerPt)}," +
            $"{IfcStepWriter.Real(dx)},{IfcStepWriter.Real(dy)},{IfcStepWriter.Real(dz)}");

        // IfcShapeRepresentation: identifier "Box", type "BoundingBox"
        int shapeId = _w.NextId();
        _w.AddEntity(shapeId, "IFCSHAPEREPRESENTATION",
            $"{IfcStepWriter.Ref(_hier.ContextId)}," +
            $"{IfcStepWriter.Str("Box")},{IfcStepWriter.Str("BoundingBox")}," +
            $"({IfcStepWriter.Ref(bboxId)})");

        int defId = _w.NextId();
        // The product shape wraps a single "Box" representation with no name or description.
        _w.AddEntity(defId, "IFCPRODUCTDEFINITIONSHAPE",
            $"{"$"},{"$"},({IfcStepWriter.Ref(shapeId)})");
        return defId;
    }
}
