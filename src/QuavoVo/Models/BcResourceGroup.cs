using System.Text.Json.Serialization;

namespace Fenlevex.TimeClient.Models;

public class BcResourceGroup
{
    [JsonPropertyName("no")] public string No { get; set; } = string.Empty;
    [JsonPropertyName("name")] public string Name { get; set; } = string.Empty;

    public override string ToString() => string.IsNullOrEmpty(No) ? Name : $"{No} - {Name}";
}
