using System.Text.Json.Serialization;

namespace Fenlevex.TimeClient.Models;

/// <summary>One member of a work type set: the set's code and one work type in it.</summary>
public class BcWorkTypeSet
{
    [JsonPropertyName("code")] public string Code { get; set; } = string.Empty;
    [JsonPropertyName("workTypeCode")] public string WorkTypeCode { get; set; } = string.Empty;
}
