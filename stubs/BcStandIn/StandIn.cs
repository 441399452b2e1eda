// Stand-in for the two servers Fenlevex Go talks to, which can't be had here: Microsoft's sign-in
// (the device-code grant that MSAL runs) and the Business Central API the program calls. It serves
// https on 127.0.0.1 with a self-signed certificate that it adds to the current user's .NET root
// store, approves every device code at once, keeps time entries in memory and reads its master data
// from data.json beside it.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace BcStandIn;

public sealed partial class StandIn
{
    private const string CertificateName = "Fenlevex Go stand-in";
    private readonly JsonObject _data;
    private readonly JsonObject _setup;
    private readonly List<JsonObject> _entries = [];
    private readonly ConcurrentDictionary<string, bool> _tokens = new();
    private readonly object _lock = new();

    /// <summary>The stand-in's clock; a test may move it.</summary>
    public Func<DateTime> UtcNow { get; set; } = () => DateTime.UtcNow;

    public WebApplication App { get; }

    /// <summary>https base address, once started.</summary>
    public string BaseUrl => App.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

    public StandIn(string[] args, string? dataFile = null)
    {
        _data = JsonNode.Parse(File.ReadAllText(dataFile ?? Path.Combine(AppContext.BaseDirectory, "data.json")))!.AsObject();
        foreach (var (_, rows) in _data.Where(p => p.Value is JsonArray).ToList())
            foreach (var row in rows!.AsArray().OfType<JsonObject>().Where(r => r["id"] is null))
                row["id"] = Guid.NewGuid().ToString();
        _setup = _data["setup"]!.AsObject();

        var certificate = TrustedCertificate();
        var builder = WebApplication.CreateSlimBuilder(args);
        builder.WebHost.UseKestrelHttpsConfiguration().ConfigureKestrel(k => k.ConfigureHttpsDefaults(h => h.ServerCertificate = certificate));
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        App = builder.Build();
        App.MapPost("/{tenant}/oauth2/v2.0/devicecode", DeviceCode);
        App.MapPost("/{tenant}/oauth2/v2.0/token", Token);
        App.MapGet("/device", () => Results.Content("<html><body><h1>Stand-in sign-in</h1><p>Every code is approved at once. You can close this tab.</p></body></html>", "text/html"));
        App.Map("/v2.0/{**rest}", (Func<HttpContext, Task<IResult>>)BcApi);
    }

    public static async Task Main(string[] args)
    {
        var standIn = new StandIn(args);
        await standIn.App.StartAsync();
        Console.WriteLine($"Business Central stand-in on {standIn.BaseUrl}");
        Console.WriteLine($"Setup link: {standIn.SetupLink()}");
        await standIn.App.WaitForShutdownAsync();
    }

    /// <summary>The quavovo:// link that sets the program up for this stand-in.</summary>
    public string SetupLink(string? translations = null)
    {
        var settings = new JsonObject
        {
            ["AzureAd"] = new JsonObject { ["Instance"] = BaseUrl + "/", ["TenantId"] = (string?)_data["tenantId"], ["ClientId"] = (string?)_data["clientId"] },
            ["BusinessCentral"] = new JsonObject { ["Environment"] = (string?)_data["environment"], ["CompanyId"] = (string?)_data["company"]!["id"] },
        };
        var token = Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.ToJsonString())).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return $"quavovo://setup?windowsToken={token}&serverUrl={Uri.EscapeDataString(BaseUrl)}";
    }

    /// <summary>The setup record BC serves (ptVersion, translations, …); a test may change it.</summary>
    public JsonObject Setup => _setup;

    /// <summary>A master data table from data.json (customers, projects, …); a test may change it.</summary>
    public JsonArray Table(string name) => _data[name]!.AsArray();

    /// <summary>Forgets an access token it issued, as when a sign-in expires.</summary>
    public void RevokeToken(string accessToken) => _tokens.TryRemove(accessToken, out _);

    // A new self-signed certificate for 127.0.0.1 and localhost, trusted for the current user beside
    // those of other stand-ins still running; expired ones leave the store.
    private static X509Certificate2 TrustedCertificate()
    {
        using var key = RSA.Create(2048);
        // Each certificate has its own subject, so the chain never takes another stand-in's as its issuer.
        var request = new CertificateRequest($"CN={CertificateName} {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        var names = new SubjectAlternativeNameBuilder();
        names.AddIpAddress(IPAddress.Loopback);
        names.AddDnsName("localhost");
        request.CertificateExtensions.Add(names.Build());
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
        using var created = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(30));
        var certificate = X509CertificateLoader.LoadPkcs12(created.Export(X509ContentType.Pfx), null);

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        foreach (var old in store.Certificates.Find(X509FindType.FindBySubjectName, CertificateName, false))
            if (old.NotAfter < DateTime.Now)
                store.Remove(old);
        store.Add(X509CertificateLoader.LoadCertificate(certificate.RawData));
        return certificate;
    }

    // --- Sign-in ---

    private IResult DeviceCode(HttpContext http) => Results.Json(new
    {
        device_code = Guid.NewGuid().ToString("N"),
        user_code = RandomNumberGenerator.GetString("ABCDEFGHJKLMNPQRSTUVWXYZ23456789", 9),
        verification_uri = $"{http.Request.Scheme}://{http.Request.Host}/device",
        expires_in = 900,
        interval = 1,
        message = "The stand-in approves every code at once.",
    });

    private async Task<IResult> Token(HttpContext http, string tenant)
    {
        var form = await http.Request.ReadFormAsync();
        var grant = (string?)form["grant_type"];
        if (grant is not ("urn:ietf:params:oauth:grant-type:device_code" or "device_code" or "refresh_token"))
            return Results.Json(new { error = "unsupported_grant_type", error_description = $"Grant '{grant}' is not supported." }, statusCode: 400);

        var userId = Guid.Parse("0c1d2e3f-4a5b-4c6d-8e7f-9a0b1c2d3e4f").ToString();
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var idToken = Base64Url("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Base64Url(JsonSerializer.Serialize(new Dictionary<string, object>
        {
            ["aud"] = (string)form["client_id"]!, ["iss"] = $"{http.Request.Scheme}://{http.Request.Host}/{tenant}/v2.0",
            ["iat"] = now, ["nbf"] = now, ["exp"] = now + 3600, ["ver"] = "2.0",
            ["oid"] = userId, ["sub"] = userId, ["tid"] = tenant,
            ["preferred_username"] = (string)_data["userName"]!, ["name"] = (string)_data["userName"]!,
        })) + ".";
        var accessToken = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
        _tokens[accessToken] = true;
        return Results.Json(new
        {
            token_type = "Bearer",
            scope = (string?)form["scope"] ?? string.Empty,
            expires_in = 3600,
            ext_expires_in = 3600,
            access_token = accessToken,
            refresh_token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)),
            id_token = idToken,
            client_info = Base64Url(JsonSerializer.Serialize(new { uid = userId, utid = tenant })),
        });
    }

    private static string Base64Url(string text) =>
        Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
