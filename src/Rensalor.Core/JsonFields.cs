using System.Text.Json;

namespace Rensalor.Core;

internal static class JsonFields
{
    /// <summary>
    /// Returns the field's element, or `JsonValueKind.Undefined` when `json` isn't an object or the
    /// field is absent.
    /// </summary>
    public static JsonElement Field(this JsonElement json, string name)
        => json.ValueKind == JsonValueKind.Object && json.TryGetProperty(name, out var value)
            ? value
            : default;

    /// <summary>
    /// Returns null for any non-string value, such as a number or JSON null, as well as for an
    /// absent field.
    /// </summary>
    public static string? Text(this JsonElement json, string name)
        => json.Field(name).ValueKind == JsonValueKind.String ? json.Field(name).GetString() : null;
}
