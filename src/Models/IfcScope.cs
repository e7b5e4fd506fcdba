namespace RalviLia.Models
{
    /// <summary>
    /// Whether the whole model or only the current selection is covered.
    /// </summary>
    public enum IfcScope
    {
        EntireModel,

        Selection
    }
}
