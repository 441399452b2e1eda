/*
 * Holds the setup record read from Business Central JSON, with each property bound to a camel-case
 * field name, covering extension versions, language, extended description and the company's UTC
 * offset.
 */
using System.Text.Json.Serialization;

namespace Fenlevex.TimeClient.Models;

public class BcQuavoVoSetup
{
    [JsonPropertyName("extDescEnabled")] public bool ExtDescEnabled { get; set; }
    [JsonPropertyName("translations")] public string? Translations { get; set; }
    [JsonPropertyName("language")] public string? Language { get; set; }
    /// <summary>The UTC offset BC reports for this company, at the time of the query.</summary>
    [JsonPropertyName("utcOffsetMinutes")] public int? UtcOffsetMinutes { get; set; }

    /// <summary>
    /// These version strings default to empty rather than null, so a field missing from the JSON
    /// still reads as an empty string.
    /// </summary>
    [JsonPropertyName("ptVersion")] public string PtVersion { get; set; } = string.Empty;
    [JsonPropertyName("ptOnPgsVersion")] public string PtOnPgsVersion { get; set; } = string.Empty;
    [JsonPropertyName("projWorkVersion")] public string ProjWorkVersion { get; set; } = string.Empty;
}
