namespace RalviLia.Models;

/// <summary>
/// Tiers de licença.
/// </summary>
public enum LicenseTier
{
    /// <summary>
    /// Licence tiers; Unknown is kept as a separate value.
    /// </summary>
    IFC,
    BIM,
    Industrial,
    Unknown
}
