using Avalonia.Headless.XUnit;
using Fenlevex.TimeClient.Models;
using Fenlevex.TimeClient.Services;
using Xunit;

namespace QuavoVo.Tests;

public class SetupLinkTests
{
    [Fact]
    public void TheStandInsSetupLinkGivesCompleteSettingsForIt()
    {
        var config = AppConfig.ParseDeepLink(Bc.StandIn.SetupLink());

        Assert.NotNull(config);
        Assert.Equal(Bc.StandIn.BaseUrl, config.BusinessCentral.ServerUrl);
        Assert.Equal(Bc.StandIn.BaseUrl + "/", config.AzureAd.Instance);
        Assert.Equal("Production", config.BusinessCentral.Environment);
    }

    /// <summary>
    /// A link for another host, one with no token, one whose token cannot be read and one whose
    /// token is incomplete all give null rather than partial settings.
    /// </summary>
    [Theory]
    [InlineData("quavovo://other?windowsToken=e30")]
    [InlineData("quavovo://setup")]
    [InlineData("quavovo://setup?windowsToken=%%%")]
    [InlineData("quavovo://setup?windowsToken=eyJBenVyZUFkIjp7IlRlbmFudElkIjoidCJ9fQ")]
    public void AnyOtherLinkOrAnIncompleteTokenIsRefused(string link) =>
        Assert.Null(AppConfig.ParseDeepLink(link));

    /// <summary>
    /// Saving and then loading round-trips the company id. A blank ClientId makes the saved
    /// settings incomplete, so Load gives null, as it does for a file that is not JSON.
    /// </summary>
    [Fact]
    public void SavedSettingsLoadBackAndIncompleteOnesDoNot()
    {
        var config = Bc.Config;
        config.Save();
        Assert.Equal(config.BusinessCentral.CompanyId, AppConfig.Load()?.BusinessCentral.CompanyId);

        config.AzureAd.ClientId = string.Empty;
        config.Save();
        Assert.Null(AppConfig.Load());

        File.WriteAllText(AppConfig.SettingsFilePath, "{ not json");
        Assert.Null(AppConfig.Load());
    }
}

public class SignInAndLoadTests
{
    /// <summary>
    /// The entry is created, given project P1001 and started through the API before the view model
    /// loads. The loaded entry must therefore show the running state and the project chip that BC
    /// holds.
    /// </summary>
    [AvaloniaFact]
    public async Task SignInThenLoadingListsTodaysEntriesWithTheirState()
    {
        var api = Bc.NewApi();
        await api.LoadCapabilitiesAsync();
        var id = await api.CreateEntryAsync("Loaded entry");
        await api.UpdateProjectAsync(id, "C10000", "P1001");
        await api.StartEntryAsync(id);

        var vm = await Bc.LoadedViewModelAsync(api);

        var entry = Assert.Single(vm.Entries, e => e.BcId == id);
        Assert.Equal("Loaded entry", entry.Description);
        Assert.True(entry.IsRunning);
        Assert.Equal("P1001", entry.ChipProject);
        Assert.Equal("anna.berg@fenlevex.example", vm.UserName);
        Assert.Equal("CRONUS Standin", vm.CompanyName);
        Assert.True(vm.ExtDescEnabled);
        Assert.False(vm.HasErrorDetails);
    }

    /// <summary>
    /// A random company id that BC does not know makes loading fail, and the failure shows as the
    /// view model's error.
    /// </summary>
    [AvaloniaFact]
    public async Task AFailedLoadShowsTheError()
    {
        var config = Bc.Config;
        config.BusinessCentral.CompanyId = Guid.NewGuid().ToString();
        var vm = await Bc.LoadedViewModelAsync(new BcApiService(Bc.Auth, config, new TelemetryService()));

        Assert.True(vm.HasErrorDetails);
        Assert.Contains("not available", vm.Error!.Message);
    }
}

public class BcErrorTests
{
    /// <summary>
    /// Revoking the token the service will use makes BC answer 401, which is reported with the
    /// restart message.
    /// </summary>
    [Fact]
    public async Task ARejectedTokenIsReportedAsFailedAuthentication()
    {
        var auth = new AuthService(Bc.Config);
        Bc.StandIn.RevokeToken(await auth.GetAccessTokenAsync());

        var error = await Assert.ThrowsAsync<BcApiException>(() => new BcApiService(auth, Bc.Config, new TelemetryService()).GetTodayEntriesAsync());

        Assert.Equal(401, error.StatusCode);
        Assert.Equal("Authentication failed. Please restart the app to sign in again.", error.Message);
    }

    /// <summary>
    /// Deleting an id that does not exist gives 404, which is read as a missing feature, and the
    /// exception keeps the HTTP method.
    /// </summary>
    [Fact]
    public async Task NotFoundIsReportedAsAMissingFeature()
    {
        var error = await Assert.ThrowsAsync<BcApiException>(() => Bc.NewApi().DeleteEntryAsync(Guid.NewGuid()));

        Assert.Equal(404, error.StatusCode);
        Assert.StartsWith("A required feature is not available", error.Message);
        Assert.Equal("DELETE", error.Method);
    }

    /// <summary>
    /// Task 999 is refused. The message is BC's sentence alone, while the correlation id stays in
    /// ResponseBody for the error details.
    /// </summary>
    [Fact]
    public async Task BcsErrorEnvelopeBecomesOneSentenceWithoutItsCorrelationId()
    {
        var api = Bc.NewApi();
        var id = await api.CreateEntryAsync("Refused");

        var error = await Assert.ThrowsAsync<BcApiException>(() => api.UpdateEntryAsync(id, "C10000", "P1001", "999", ""));

        Assert.Equal("The Project Task does not exist. Identification fields and values: Project No.='P1001',Project Task No.='999'.", error.Message);
        Assert.Contains("CorrelationId", error.ResponseBody);
    }

    /// <summary>
    /// Capabilities are loaded while PGS still reports v1.0, and only then is ptOnPgsVersion
    /// cleared. The fallback to PT therefore happens at the projects call itself, not at capability
    /// loading. The setup value is put back in finally.
    /// </summary>
    [Fact]
    public async Task ProjectsComeFromPtWhenThePgsEndpointIsMissing()
    {
        var api = Bc.NewApi();
        await api.LoadCapabilitiesAsync();
        Assert.Equal("v1.0", api.Capabilities.PgsProjectsApiVersion);
        Bc.StandIn.Setup["ptOnPgsVersion"] = "";
        try
        {
            var projects = await api.GetProjectsAsync("C10000");
            Assert.Equal(["P1001", "P1002"], projects.Select(p => p.No));
        }
        finally
        {
            Bc.StandIn.Setup["ptOnPgsVersion"] = "14.1";
        }
    }
}
