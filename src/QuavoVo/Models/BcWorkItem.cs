using System.Text.Json.Serialization;

namespace Fenlevex.TimeClient.Models;

public class BcWorkItem
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("no")] public string No { get; set; } = string.Empty;
    [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;

    public override string ToString() => string.IsNullOrEmpty(No) ? Description : $"{No} - {Description}";
}
