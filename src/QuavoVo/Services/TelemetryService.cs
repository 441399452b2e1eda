using System.Reflection;
using Microsoft.ApplicationInsights;
using Microsoft.ApplicationInsights.Extensibility;

namespace Fenlevex.TimeClient.Services;

/// <summary>
/// Minimal Application Insights telemetry.
///
/// Every event goes out with a fixed cloud role name and role instance and a fixed location IP,
/// so the machine name and the client address are not reported.
///
/// An empty connection string, or one starting with '&lt;', means telemetry is disabled -
/// nothing is initialized and nothing is sent.
///
/// The first successful Business Central call is always sent. After that, only calls that fail
/// or are slow are recorded, since those are the ones worth tracing.
/// </summary>
public sealed class TelemetryService
{
    /// <summary>
    /// A value starting with '&lt;' counts as not configured, so as written the constructor returns
    /// early and no telemetry is ever sent.
    /// </summary>
    private const string ConnectionString = "<app-insights-connection-string>";

    private readonly TelemetryConfiguration? _configuration;
    private readonly TelemetryClient? _client;
    private bool _connectionSuccessSent;
    private readonly object _connectionLock = new();

    public TelemetryService()
    {
        // When returning here _client stays null, and every public method checks that and does
        // nothing.
        if (string.IsNullOrEmpty(ConnectionString) || ConnectionString.StartsWith('<'))
            return;   // Not configured: stay silent and do nothing at all.

        // Set before the configuration is created so the default setup picks it up.
        Environment.SetEnvironmentVariable("AKS_ARM_NAMESPACE_ID", "none");

        var config = TelemetryConfiguration.CreateDefault();
        try
        {
            config.ConnectionString = ConnectionString;
            config.EnableLiveMetrics = false;

            _client = new TelemetryClient(config);
            // Role name from the entry assembly instead of anything machine-specific.
            _client.Context.Cloud.RoleName = Assembly.GetEntryAssembly()?.GetName().Name ?? "QuavoVo";
            // Fixed role instance instead of the machine name.
            _client.Context.Cloud.RoleInstance = "client";

            // Fixed IP so no client address is recorded or geolocated.
            _client.Context.Location.Ip = "0.0.0.0";
            _configuration = config;
        }
        catch
        {
            // A client that could not be created must not leak a configuration we never use.
            config.Dispose();
            // Rethrows after cleanup, so a failed setup shows up in the caller and isn't hidden
            // behind a silent, half-built service.
            throw;
        }
    }

    public void TrackBcCall(string operation, bool success, long elapsedMs, string resultCode)
    {
        if (_client == null) return;

        // A call over 1000 ms counts as slow; exactly 1000 ms is not sent.
        var send = !success || elapsedMs > 1000;
        if (success)
        {
            // The first successful call is always sent.
            lock (_connectionLock)
            {
                if (!_connectionSuccessSent)
                {
                    _connectionSuccessSent = true;
                    send = true;
                }
            }
        }
        if (!send) return;

        var duration = TimeSpan.FromMilliseconds(elapsedMs);
        _client.TrackDependency(
            "HTTP",
            "businesscentral.dynamics.com",
            operation,
            data: null,
            startTime: DateTimeOffset.UtcNow - duration,
            duration: duration,
            resultCode: resultCode,
            success: success);
    }

    /// <summary>
    /// Flushes queued telemetry before the app closes, with a hard time limit. Application
    /// Insights sends asynchronously and telemetry still sitting in the buffer when we exit is
    /// simply lost. The 5 second cap is to prevent a slow machine waiting for it.
    /// </summary>
    public void Flush()
    {
        // Flush disposes the configuration, so after it the client can't be used; call it once, at
        // shutdown.
        if (_client == null || _configuration == null) return;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(5));
            _client.FlushAsync(cts.Token).GetAwaiter().GetResult();
        }
        finally
        {
            // Disposed in finally so it is released even if the flush is cancelled after 5 seconds
            // or throws.
            _configuration.Dispose();
        }
    }
}
