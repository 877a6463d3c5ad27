/*
 * Holds two shared System.Text.Json option sets and thin serialize and deserialize helpers over
 * them. Default writes camelCase names and leaves out nulls. Permissive has the same settings but
 * writes property names as declared. Both match names case-insensitively on read, so the two
 * differ only in what they write.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PelviTra.Contracts.Json;

public static class PelviTraJson
{
    public static readonly JsonSerializerOptions Default = BuildDefault();

    public static readonly JsonSerializerOptions Permissive = BuildPermissive();

    /// <summary>
    /// Dictionary keys keep their own spelling. Numbers may arrive as JSON strings, and comments
    /// and trailing commas are tolerated on read. Enums are written as camelCase strings, and
    /// integer values are still accepted on read.
    /// </summary>
    private static JsonSerializerOptions BuildDefault()
        => new(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = null,
            PropertyNameCaseInsensitive = true,
            WriteIndented = false,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true),
            },
        };

    private static JsonSerializerOptions BuildPermissive()
    {
        // A fresh instance from BuildDefault takes the naming change, so Default keeps its
        // camelCase policy.
        var options = BuildDefault();
        options.PropertyNamingPolicy = null;
        return options;
    }

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Default);

    public static T? Deserialize<T>(string json) => JsonSerializer.Deserialize<T>(json, Default);

    public static T? DeserializePermissive<T>(string json)
        => JsonSerializer.Deserialize<T>(json, Permissive);
}
