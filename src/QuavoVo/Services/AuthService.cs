using Microsoft.Identity.Client;

namespace Fenlevex.TimeClient.Services;

/// <summary>
/// Signs the user in to Microsoft Entra ID with MSAL: a silent token for the signed-in account,
/// else the device-code flow. Concurrent callers wait for the one sign-in under way.
/// </summary>
public class AuthService
{
    private static readonly string[] Scopes = ["https://api.businesscentral.dynamics.com/.default"];
    private readonly IPublicClientApplication _app;
    private readonly SemaphoreSlim _signIn = new(1, 1);

    /// <summary>Gets the user code and the verification URL when a device code arrives, and ("", "") once the flow is over.</summary>
    public Func<string, string, Task>? OnDeviceCode { get; set; }

    public string? CurrentUserName { get; private set; }

    public AuthService(AppConfig config)
    {
        _app = PublicClientApplicationBuilder.Create(config.AzureAd.ClientId)
            .WithAuthority(config.AzureAd.Instance.TrimEnd('/') + "/" + config.AzureAd.TenantId)
            .WithInstanceDiscovery(false)
            .Build();
    }

    public async Task<string> GetAccessTokenAsync()
    {
        await _signIn.WaitAsync();
        try
        {
            AuthenticationResult result;
            try
            {
                var account = (await _app.GetAccountsAsync()).FirstOrDefault();
                result = await _app.AcquireTokenSilent(Scopes, account).ExecuteAsync();
            }
            catch (MsalUiRequiredException)
            {
                try
                {
                    result = await _app.AcquireTokenWithDeviceCode(Scopes, code =>
                        OnDeviceCode?.Invoke(code.UserCode, code.VerificationUrl) ?? Task.CompletedTask).ExecuteAsync();
                }
                finally
                {
                    if (OnDeviceCode is { } onDeviceCode)
                        await onDeviceCode(string.Empty, string.Empty);
                }
            }
            CurrentUserName = result.Account?.Username;
            return result.AccessToken;
        }
        finally
        {
            _signIn.Release();
        }
    }
}
