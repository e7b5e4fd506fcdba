using System.Collections.Generic;
using System.Globalization;

namespace RalviLia.Services.Ifc;

/// <summary>
/// Gives representation items a surface colour. Each (layer, r, g, b) gets one
/// IFCCOLOURRGB → IFCSURFACESTYLERENDERING → IFCSURFACESTYLE chain, reused for later items; each
/// item gets its own IFCSTYLEDITEM. IFC2X3 needs an IFCPRESENTATIONSTYLEASSIGNMENT between the
/// styled item and the surface style; IFC4 refers to the surface style directly.
/// </summary>
internal class IfcStyleBuilder
{
    private readonly IfcStepWriter _w;
    private readonly bool _isIfc4;
    private readonly Dictionary<string, int> _styleCache = new();

    public IfcStyleBuilder(IfcStepWriter w, bool isIfc4)
    {
        _w = w;
        _isIfc4 = isIfc4;
    }

    /// <summary>Colours are 0..1. Returns the IFCSTYLEDITEM id.</summary>
    public int ApplyColor(int representationItemId, string layerName, double r, double g, double b)
    {
        string key = string.Format(CultureInfo.InvariantCulture, "{0}|{1}|{2}|{3}", layerName, r, g, b);
        if (!_styleCache.TryGetValue(key, out int styleId))
        {
            int colourId = _w.NextId();
            _w.AddEntity(colourId, "IFCCOLOURRGB",
                $"$,{IfcStepWriter.Real(r)},{IfcStepWriter.Real(g)},{IfcStepWriter.Real(b)}");

            int renderingId = _w.NextId();
            _w.AddEntity(renderingId, "IFCSURFACESTYLERENDERING",
                $"{IfcStepWriter.Ref(colourId)},0.,$,$,$,$,$,$,.NOTDEFINED.");

            int surfaceStyleId = _w.NextId();
            _w.AddEntity(surfaceStyleId, "IFCSURFACESTYLE",
                $"{IfcStepWriter.Str(layerName)},.BOTH.,({IfcStepWriter.Ref(renderingId)})");

            styleId = surfaceStyleId;
            if (!_isIfc4)
            {
                styleId = _w.NextId();
                _w.AddEntity(styleId, "IFCPRESENTATIONSTYLEASSIGNMENT",
                    $"({IfcStepWriter.Ref(surfaceStyleId)})");
            }
            _styleCache[key] = styleId;
        }

        int styledItemId = _w.NextId();
        _w.AddEntity(styledItemId, "IFCSTYLEDITEM",
            $"{IfcStepWriter.Ref(representationItemId)},({IfcStepWriter.Ref(styleId)}),$");
        return styledItemId;
    }
}
