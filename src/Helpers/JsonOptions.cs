/*
 * Shared serializer settings: indented output, camelCase names, and accented and other non-ASCII
 * characters written unescaped.
 */
using System.Text.Encodings.Web;
using System.Text.Json;

namespace KayakAudioguide.Helpers;

public static class JsonOptions
{
    public static readonly JsonSerializerOptions Pretty = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };
}
