using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using RalviLia.Models;

namespace RalviLia.Services.Ifc;

/// <summary>
/// One property the export can write: its property set, id, default name, the group the window
/// lists it under, and whether its value is calculated by the program ("[auto]").
/// </summary>
public sealed class IfcPropDef
{
    public string PsetId { get; }
    public string PropId { get; }
    public string DefaultName { get; }
    public string Group { get; }
    public bool IsAuto { get; }

    /// <summary>Whether the property is exported when the mapping holds no choice for it.</summary>
    internal bool DefaultEnabled { get; }
    /// <summary>IFC measure type of the value: IFCLABEL, IFCLENGTHMEASURE, IFCMASSMEASURE, IFCAREAMEASURE.</summary>
    internal string ValueType { get; }
    /// <summary>Reads the value (string or double) from the element or the project data.</summary>
    internal Func<ElementRecord, ProjectData?, object?> Read { get; }

    internal IfcPropDef(string psetId, string propId, string defaultName, string group, bool isAuto,
                        string valueType, Func<ElementRecord, ProjectData?, object?> read, bool defaultEnabled = true)
    {
        PsetId = psetId; PropId = propId; DefaultName = defaultName; Group = group; IsAuto = isAuto;
        ValueType = valueType; Read = read; DefaultEnabled = defaultEnabled;
    }
}

/// <summary>
/// Which catalog properties are exported and under which names (property-set and property
/// aliases). Holds only the user's choices; anything absent falls back to the catalog defaults.
/// Carried in the export prefs as JSON.
/// </summary>
public sealed class IfcPropertyMapping
{
    private const string PsetRalviLia = "RalviLiaData";

    private const string Label = "IFCLABEL", Length = "IFCLENGTHMEASURE", Mass = "IFCMASSMEASURE", AreaM = "IFCAREAMEASURE";

    private static IfcPropDef P(string group, string propId, string name, bool auto, string type,
                                Func<ElementRecord, object?> read, bool on = true)
        => new IfcPropDef(PsetRalviLia, propId, name, group, auto, type, (r, _) => read(r), on);

    private static IfcPropDef Proj(string propId, string name, Func<ProjectData, string> read)
        => new IfcPropDef(PsetRalviLia, propId, name, "PROJETO", true, Label, (_, p) => p == null ? null : read(p));

    /// <summary>Every property on offer, in the order the window lists them.</summary>
    public static IReadOnlyList<IfcPropDef> Catalog { get; } = new List<IfcPropDef>
    {
        P("IDENTIFICAÇÃO", "SinglePartMark", "Marca da peça",      false, Label, r => r.SinglePartMark),
        P("IDENTIFICAÇÃO", "MainPartMark",   "Marca do conjunto",  false, Label, r => r.MainPartMark),
        P("IDENTIFICAÇÃO", "Category",       "Categoria",          true,  Label, r => r.Category),
        P("IDENTIFICAÇÃO", "ElementName",    "Nome",               false, Label, r => r.ElementName),
        P("IDENTIFICAÇÃO", "ModelRole",      "Função",             false, Label, r => r.ModelRole),
        P("IDENTIFICAÇÃO", "Profile",        "Perfil",             false, Label, r => r.Profile),
        P("MATERIAL",      "Material",       "Material",           false, Label, r => r.Material),
        P("MATERIAL",      "Coating",        "Revestimento",       false, Label, r => r.Coating),
        P("GEOMETRIA",     "LengthNet",      "Comprimento",        true,  Length, r => r.LengthNet),
        P("GEOMETRIA",     "Width",          "Largura",            true,  Length, r => r.Width),
        P("GEOMETRIA",     "Thickness",      "Espessura",          true,  Length, r => r.Thickness),
        P("GEOMETRIA",     "WeightKg",       "Peso",               true,  Mass,   r => r.WeightKg),
        P("GEOMETRIA",     "PaintArea",      "Área de pintura",    true,  AreaM,  r => r.PaintAreaM2),
        P("DESENHOS",      "SpDrawings",     "Desenho da peça",    true,  Label, r => string.Join(", ", r.SpDrawingNumbers ?? new List<string>())),
        P("DESENHOS",      "MpDrawings",     "Desenho do conjunto", true, Label, r => string.Join(", ", r.MpDrawingNumbers ?? new List<string>())),
        Proj("Projeto",       "Projeto",           p => p.Projeto),
        Proj("NumeroProjeto", "Nº do projeto",     p => p.NumeroProjeto),
        Proj("Cliente",       "Cliente",           p => p.Cliente),
        // AWP and INFO are locked in the window below the Industrial plan; they start off so a
        // locked row is never exported by default.
        P("AWP",  "Cwa", "CWA", false, Label, r => r.Cwa, on: false),
        P("AWP",  "Cwp", "CWP", false, Label, r => r.Cwp, on: false),
        P("AWP",  "Iwp", "IWP", false, Label, r => r.Iwp, on: false),
        P("INFO", "AwpInfo1",  "Info 1",  false, Label, r => r.AwpInfo1,  on: false),
        P("INFO", "AwpInfo2",  "Info 2",  false, Label, r => r.AwpInfo2,  on: false),
        P("INFO", "AwpInfo3",  "Info 3",  false, Label, r => r.AwpInfo3,  on: false),
        P("INFO", "AwpInfo4",  "Info 4",  false, Label, r => r.AwpInfo4,  on: false),
        P("INFO", "AwpInfo5",  "Info 5",  false, Label, r => r.AwpInfo5,  on: false),
        P("INFO", "AwpInfo6",  "Info 6",  false, Label, r => r.AwpInfo6,  on: false),
        P("INFO", "AwpInfo7",  "Info 7",  false, Label, r => r.AwpInfo7,  on: false),
        P("INFO", "AwpInfo8",  "Info 8",  false, Label, r => r.AwpInfo8,  on: false),
        P("INFO", "AwpInfo9",  "Info 9",  false, Label, r => r.AwpInfo9,  on: false),
        P("INFO", "AwpInfo10", "Info 10", false, Label, r => r.AwpInfo10, on: false),
    };

    /// <summary>Keyed by Key(psetId, propId).</summary>
    public Dictionary<string, bool> Enabled { get; set; } = new();
    /// <summary>Property-set name overrides, keyed by psetId.</summary>
    public Dictionary<string, string> PsetNames { get; set; } = new();
    /// <summary>Property name overrides, keyed by Key(psetId, propId).</summary>
    public Dictionary<string, string> PropNames { get; set; } = new();

    public static IfcPropertyMapping Default() => new IfcPropertyMapping();

    public static string Key(string psetId, string propId) => psetId + "." + propId;

    public bool IsEnabled(string psetId, string propId)
    {
        if (Enabled.TryGetValue(Key(psetId, propId), out bool on)) return on;
        return Find(psetId, propId)?.DefaultEnabled ?? false;
    }

    public string GetPsetName(string psetId)
        => PsetNames.TryGetValue(psetId, out var n) && !string.IsNullOrEmpty(n) ? n : psetId;

    public string GetPropName(string psetId, string propId)
    {
        if (PropNames.TryGetValue(Key(psetId, propId), out var n) && !string.IsNullOrEmpty(n)) return n;
        return Find(psetId, propId)?.DefaultName ?? propId;
    }

    private static IfcPropDef? Find(string psetId, string propId)
        => Catalog.FirstOrDefault(d => d.PsetId == psetId && d.PropId == propId);

    public string ToJson() => JsonSerializer.Serialize(this);

    /// <summary>Null when the text is not a mapping.</summary>
    public static IfcPropertyMapping? FromJson(string json)
    {
        try
        {
            var m = JsonSerializer.Deserialize<IfcPropertyMapping>(json);
            if (m == null) return null;
            m.Enabled ??= new();
            m.PsetNames ??= new();
            m.PropNames ??= new();
            return m;
        }
        catch { return null; }
    }
}
