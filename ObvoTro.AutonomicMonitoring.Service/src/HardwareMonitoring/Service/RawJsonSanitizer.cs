using System.Text.Json;

namespace ObvoTro.HardwareMonitoring.Service;

/// <summary>
/// Keeps credentials out of what the agent stores and uploads: tool output and event data lose
/// every property whose name carries a password, secret, token or key material.
/// </summary>
internal static class RawJsonSanitizer
{
    private static readonly string[] ForbiddenFragments =
    [
        "password", "passwd", "passphrase", "secret", "token", "credential",
        "privatekey", "apikey", "accesskey", "securitykey", "encryptionkey", "keymaterial"
    ];

    /// <summary>
    /// Compares letters and digits only, so "Api-Key", "api_key" and "APIKEY" are all forbidden.
    /// </summary>
    public static bool IsForbiddenProperty(string name)
    {
        var normalized = new string(name.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        return ForbiddenFragments.Any(normalized.Contains);
    }

    /// <summary>
    /// Parses a tool's JSON output and returns it without forbidden properties, at any depth.
    /// </summary>
    public static JsonElement Sanitize(string json)
    {
        using var document = JsonDocument.Parse(json);
        using var buffer = new MemoryStream();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            Write(writer, document.RootElement);
        }

        using var sanitized = JsonDocument.Parse(buffer.ToArray());
        return sanitized.RootElement.Clone();
    }

    private static void Write(Utf8JsonWriter writer, JsonElement element)
    {
        switch (element.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var property in element.EnumerateObject().Where(property => !IsForbiddenProperty(property.Name)))
                {
                    writer.WritePropertyName(property.Name);
                    Write(writer, property.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in element.EnumerateArray())
                {
                    Write(writer, item);
                }
                writer.WriteEndArray();
                break;
            default:
                element.WriteTo(writer);
                break;
        }
    }
}
