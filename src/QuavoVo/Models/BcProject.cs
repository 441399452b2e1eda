using System.Text.Json.Serialization;

namespace Fenlevex.TimeClient.Models;

public class BcProject
{
    [JsonPropertyName("id")] public Guid Id { get; set; }
    [JsonPropertyName("no")] public string No { get; set; } = string.Empty;
    [JsonPropertyName("description")] public string Description { get; set; } = string.Empty;
    [JsonPropertyName("sellToCustomerNo")] public string SellToCustomerNo { get; set; } = string.Empty;
    [JsonPropertyName("resourceGroupEditable")] public bool ResourceGroupEditable { get; set; }
    [JsonPropertyName("systemRowVersion")] public ulong SystemRowVersion { get; set; }

    public override string ToString() => string.IsNullOrEmpty(No) ? Description : $"{No} - {Description}";
}
