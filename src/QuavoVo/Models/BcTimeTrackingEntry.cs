using System.Text.Json.Serialization;

namespace Fenlevex.TimeClient.Models;

public class BcTimeTrackingEntry
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("date")] public DateOnly Date { get; set; }
    [JsonPropertyName("timeStart")] public string TimeStart { get; set; } = string.Empty;
    [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
    [JsonPropertyName("extendedDescription")] public string ExtendedDescription { get; set; } = string.Empty;
    [JsonPropertyName("lineType")] public string LineType { get; set; } = string.Empty;
    [JsonPropertyName("customerNo")] public string CustomerNo { get; set; } = string.Empty;
    [JsonPropertyName("customerName")] public string CustomerName { get; set; } = string.Empty;
    [JsonPropertyName("projectNo")] public string ProjectNo { get; set; } = string.Empty;
    [JsonPropertyName("projectDescription")] public string ProjectDescription { get; set; } = string.Empty;
    [JsonPropertyName("taskNo")] public string TaskNo { get; set; } = string.Empty;
    [JsonPropertyName("taskDescription")] public string TaskDescription { get; set; } = string.Empty;
    [JsonPropertyName("workTypeCode")] public string WorkTypeCode { get; set; } = string.Empty;
    [JsonPropertyName("workItemNo")] public string WorkItemNo { get; set; } = string.Empty;
    [JsonPropertyName("resourceNo")] public string ResourceNo { get; set; } = string.Empty;
    [JsonPropertyName("resourceGroupNo")] public string ResourceGroupNo { get; set; } = string.Empty;
    /// <summary>Time tracked so far, not counting a run in progress.</summary>
    [JsonPropertyName("trackedDurationInMilliseconds")] public long TrackedDurationInMilliseconds { get; set; }
    [JsonPropertyName("running")] public bool Running { get; set; }
    /// <summary>UTC start of the run in progress, while <see cref="Running"/>.</summary>
    [JsonPropertyName("runningSince")] public DateTime? RunningSince { get; set; }
}
