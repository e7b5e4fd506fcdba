using RalviLia.UI.Localization;

namespace RalviLia.Services;

/// <summary>
/// Metadata for a column of the list/table, bound 1:1 to a property of <see cref="ElementRecord"/>.
/// </summary>
public class ColumnMeta
{
    /// <summary>Property name in <see cref="ElementRecord"/> (= internal key in the selection dictionary).</summary>
    public string PropertyName { get; }

    /// <summary>
    /// Localization key; Header resolves it each time it is read, so it follows the current
    /// language.
    /// </summary>
    public string HeaderKey { get; }
    public string Header => LocalizationManager.Get(HeaderKey);

    public string GroupKey { get; }
    public string GroupLabel => LocalizationManager.Get(GroupKey);

    public bool DefaultVisible { get; }

    /// <summary>Category values that a part has to belong to for this column to apply.</summary>
    public string[] Categories { get; }

    /// <summary>
    /// The categories are kept as passed; with none, the array is empty rather than null.
    /// </summary>
    public ColumnMeta(string prop, string headerKey, bool defaultVis, string groupKey, params string[] categories)
    {
        PropertyName = prop;
        HeaderKey = headerKey;
        DefaultVisible = defaultVis;
        GroupKey = groupKey;
        Categories = categories;
    }
}
