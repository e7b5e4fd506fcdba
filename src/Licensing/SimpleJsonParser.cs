using System.Text.Json;

namespace RalviLia.Licensing;

/// <summary>
/// Leitura mínima de JSON: valores de texto de chaves do objeto raiz.
/// </summary>
internal static class SimpleJsonParser
{
    /// <summary>
    /// The string value of <paramref name="key"/> in the root object; null when the key is absent,
    /// its value is not a string, or the text is not a JSON object.
    /// </summary>
    public static string? GetString(string json, string key)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return null;
            return doc.RootElement.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
        }
        catch
        {
            return null;
        }
    }
}
