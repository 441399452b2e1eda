using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using BcStandIn;
using Fenlevex.TimeClient;
using Fenlevex.TimeClient.Services;
using Fenlevex.TimeClient.ViewModels;

[assembly: Avalonia.Headless.AvaloniaTestApplication(typeof(QuavoVo.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace QuavoVo.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    // The settings file goes to a folder of the test run, not the user's own.
    [ModuleInitializer]
    internal static void UseOwnSettingsFolder() =>
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Directory.CreateTempSubdirectory("quavovo-tests").FullName);
}

/// <summary>The stand-in, started once for the whole run, and the program's services pointed at it.</summary>
public static class Bc
{
    private static readonly Lazy<StandIn> Started = new(() => Task.Run(async () =>
    {
        var standIn = new StandIn(["--urls", "https://127.0.0.1:0"]);
        await standIn.App.StartAsync();
        return standIn;
    }).GetAwaiter().GetResult());

    private static AuthService? _auth;

    public static StandIn StandIn => Started.Value;

    public static AppConfig Config => AppConfig.ParseDeepLink(StandIn.SetupLink())!;

    public static AuthService Auth => _auth ??= new AuthService(Config);

    public static BcApiService NewApi() => new(Auth, Config, new TelemetryService());

    /// <summary>A view model over a fresh API service, with the setup and today's entries loaded.</summary>
    public static async Task<TimerWindowViewModel> LoadedViewModelAsync(BcApiService? api = null)
    {
        var vm = new TimerWindowViewModel(api ?? NewApi());
        await vm.LoadEntriesAsync();
        return vm;
    }
}
