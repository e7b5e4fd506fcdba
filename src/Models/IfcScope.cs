namespace RalviLia.Models
{
    /// <summary>
    /// Whether the whole model or only the current selection is covered.
    /// </summary>
    public enum IfcScope
    {
        EntireModel,

        Selection,

        /// <summary>Other name of <see cref="EntireModel"/>, used by the export window.</summary>
        Model = EntireModel
    }
}
