using System.Buffers.Text;
using System.Text.Json;

namespace Fenlevex.TimeClient.Services;

/// <summary>
/// The program's settings: which tenant and app to sign in with and which BC company to talk to.
/// Kept as JSON in <see cref="SettingsFilePath"/>, written from a setup link.
/// </summary>
public class AppConfig
{
    public AzureAdSettings AzureAd { get; set; } = new();
    public BusinessCentralSettings BusinessCentral { get; set; } = new();

    public static string SettingsFilePath => Path.Combine(DataFolder("FenlevexGo"), "settings.json");

    private static string DataFolder(string name) =>
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData, System.Environment.SpecialFolderOption.DoNotVerify), name);

    private bool IsComplete =>
        !string.IsNullOrEmpty(AzureAd.TenantId) && !string.IsNullOrEmpty(AzureAd.ClientId)
        && !string.IsNullOrEmpty(BusinessCentral.Environment) && !string.IsNullOrEmpty(BusinessCentral.CompanyId);

    /// <summary>The saved settings, or null when there are none or they are incomplete.</summary>
    public static AppConfig? Load()
    {
        try
        {
            var config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(SettingsFilePath));
            return config is { IsComplete: true } ? config : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            return null;
        }
    }

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsFilePath)!);
        File.WriteAllText(SettingsFilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Reads "quavovo://setup?windowsToken=T&amp;serverUrl=U": T is the settings JSON in base64url, U
    /// (optional) the BC server. Null for any other link or a token without complete settings.
    /// </summary>
    public static AppConfig? ParseDeepLink(string url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || !uri.Scheme.Equals("quavovo", StringComparison.OrdinalIgnoreCase)
            || !uri.Host.Equals("setup", StringComparison.OrdinalIgnoreCase))
            return null;

        var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
        if (query["windowsToken"] is not { Length: > 0 } token)
            return null;
        try
        {
            var config = JsonSerializer.Deserialize<AppConfig>(Base64Url.DecodeFromChars(token.TrimEnd('=')));
            if (config is not { IsComplete: true })
                return null;
            if (query["serverUrl"] is { Length: > 0 } serverUrl)
                config.BusinessCentral.ServerUrl = serverUrl;
            return config;
        }
        catch (Exception ex) when (ex is FormatException or JsonException)
        {
            return null;
        }
    }

    /// <summary>Moves the data folder of the program's earlier name to the current one, once.</summary>
    public static void MigrateLegacyDataFolder()
    {
        var legacy = DataFolder("QuavoVo");
        var current = DataFolder("FenlevexGo");
        if (Directory.Exists(legacy) && !Directory.Exists(current))
            Directory.Move(legacy, current);
    }
}

public class AzureAdSettings
{
    public string Instance { get; set; } = "https://login.microsoftonline.com/";
    public string TenantId { get; set; } = string.Empty;
    public string ClientId { get; set; } = string.Empty;
}

public class BusinessCentralSettings
{
    public string ServerUrl { get; set; } = "https://api.businesscentral.dynamics.com";
    public string Environment { get; set; } = string.Empty;
    public string CompanyId { get; set; } = string.Empty;
}
