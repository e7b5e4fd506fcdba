namespace RalviLia.Models
{
    /// <summary>
    /// IFC schema versions on offer.
    /// </summary>
    public enum IfcVersion
    {
        IFC4,

        IFC2x3,

        /// <summary>Other name of <see cref="IFC2x3"/>, used by the IFC services.</summary>
        IFC2X3 = IFC2x3
    }
}
