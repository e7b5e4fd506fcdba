namespace RalviLia.Models
{
    /// <summary>
    /// IFC schema versions on offer.
    /// </summary>
    public enum IfcVersion
    {
        IFC4,

        IFC2x3
    }
}
