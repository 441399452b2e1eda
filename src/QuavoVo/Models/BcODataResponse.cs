using System.Text.Json.Serialization;

namespace Fenlevex.TimeClient.Models;

public class BcODataResponse<T>
{
    [JsonPropertyName("value")] public T[] Value { get; set; } = [];
}
