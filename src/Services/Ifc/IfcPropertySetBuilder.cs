using System.Collections.Generic;
using System.Linq;

namespace RalviLia.Services.Ifc;

/// <summary>
/// Writes the property sets of each product from the property mapping: one
/// IFCPROPERTYSINGLEVALUE per enabled property with a value, one IFCPROPERTYSET per property set
/// and one IFCRELDEFINESBYPROPERTIES linking it to the product (the same form in IFC2X3 and IFC4).
/// Empty texts and zero numbers are left out; a property set with nothing left is not written.
/// </summary>
internal class IfcPropertySetBuilder
{
    private readonly IfcStepWriter _w;
    private readonly int _ownerHistoryId;
    private readonly IfcExportOptions _options;
    private readonly IfcPropertyMapping _mapping;

    public IfcPropertySetBuilder(IfcStepWriter writer, int ownerHistoryId, IfcExportOptions options)
    {
        _w = writer;
        _ownerHistoryId = ownerHistoryId;
        _options = options;
        _mapping = options.PropertyMapping ?? IfcPropertyMapping.Default();
    }

    public void WritePropertySets(int productId, ElementRecord elem)
    {
        foreach (var pset in IfcPropertyMapping.Catalog.GroupBy(d => d.PsetId))
        {
            var propIds = new List<int>();
            foreach (var def in pset)
            {
                if (!_mapping.IsEnabled(def.PsetId, def.PropId)) continue;
                string? value = FormatValue(def, def.Read(elem, _options.ProjectData));
                if (value == null) continue;

                int propId = _w.NextId();
                _w.AddEntity(propId, "IFCPROPERTYSINGLEVALUE",
                    $"{IfcStepWriter.Str(_mapping.GetPropName(def.PsetId, def.PropId))},$,{value},$");
                propIds.Add(propId);
            }
            if (propIds.Count == 0) continue;

            int psetId = _w.NextId();
            _w.AddEntity(psetId, "IFCPROPERTYSET",
                $"{IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom())},{IfcStepWriter.Ref(_ownerHistoryId)}," +
                $"{IfcStepWriter.Str(_mapping.GetPsetName(pset.Key))},$,{IfcStepWriter.RefList(propIds)}");

            int relId = _w.NextId();
            _w.AddEntity(relId, "IFCRELDEFINESBYPROPERTIES",
                $"{IfcStepWriter.Str(IfcStepWriter.GlobalIdRandom())},{IfcStepWriter.Ref(_ownerHistoryId)},$,$," +
                $"({IfcStepWriter.Ref(productId)}),{IfcStepWriter.Ref(psetId)}");
        }
    }

    /// <summary>Typed STEP value such as IFCLABEL('S355') or IFCMASSMEASURE(254.4); null when empty.</summary>
    private static string? FormatValue(IfcPropDef def, object? value)
    {
        switch (value)
        {
            case null:
                return null;
            case double d:
                if (d == 0 || double.IsNaN(d) || double.IsInfinity(d)) return null;
                return $"{def.ValueType}({IfcStepWriter.Real(d)})";
            default:
                string s = value.ToString() ?? "";
                if (s.Length == 0) return null;
                return $"IFCLABEL({IfcStepWriter.Str(s)})";
        }
    }
}
