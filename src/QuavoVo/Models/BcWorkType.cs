using System.Text.Json.Serialization;

namespace Fenlevex.TimeClient.Models;

public class BcWorkType
{
    [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
    [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;

    public override string ToString() => string.IsNullOrEmpty(Code) ? Description : $"{Code} - {Description}";
}
