using System.Text.Json.Serialization;

namespace Fenlevex.TimeClient.Models;

public class BcCompany
{
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;
    [JsonPropertyName("displayName")] public string DisplayName { get; set; } = string.Empty;
}
