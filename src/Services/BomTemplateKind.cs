namespace RalviLia.Services;

/// <summary>Qual template a planilha BOM deve usar.</summary>
public enum BomTemplateKind
{
    /// <summary>
    /// Template kinds for the BOM spreadsheet.
    /// </summary>
    Summary,
    SubAssembly,
    DrawingList
}
