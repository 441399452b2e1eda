/*
 * Represents a Business Central project task read from JSON, with a check on its task type and a
 * display string.
 */
using System.Text.Json.Serialization;

namespace Fenlevex.TimeClient.Models;

public class BcTask
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("projectNo")] public string ProjectNo { get; set; } = string.Empty;
    [JsonPropertyName("taskNo")] public string TaskNo { get; set; } = string.Empty;
    [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
    [JsonPropertyName("defaultWorkTypeCode")] public string DefaultWorkTypeCode { get; set; } = string.Empty;
    /// <summary>
    /// The JSON field "allowedWorkTypes" maps to a property with a different name.
    /// </summary>
    [JsonPropertyName("allowedWorkTypes")] public string AllowedWorkTypeSetCode { get; set; } = string.Empty;
    [JsonPropertyName("jobTaskType")] public string JobTaskType { get; set; } = string.Empty;

    /// <summary>
    /// An empty task type counts as posting just like "Posting"; any other value does not.
    /// </summary>
    public bool IsPostingTask => JobTaskType is "" or "Posting";

    /// <summary>
    /// For example, TaskNo "100" with Description "Design" gives "100 - Design"; an empty TaskNo
    /// gives only the description.
    /// </summary>
    public override string ToString() =>
        string.IsNullOrEmpty(TaskNo) ? Description : $"{TaskNo} - {Description}";
}
