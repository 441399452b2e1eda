/*
 * Process entry point: it records the platform-version source, migrates legacy data and saves any
 * setup deep link passed as an argument. It then runs the Avalonia app only when it obtains the
 * named single-instance mutex. The deep link is saved before the mutex check, so a second launch
 * still stores its config before exiting.
 */
using System;
using Windows.ApplicationModel;
using Avalonia;
using Avalonia.Logging;
using System.Linq;
using System.Threading;
using Fenlevex.TimeClient.Services;

namespace Fenlevex.TimeClient;

sealed class Program
{
	// One instance only: held for the whole run; a second launch sees it's taken
	// and exits.
	private static Mutex? _singleInstanceMutex;
	private const string SingleInstanceMutexName = "QuavoVo.TimerApp.SingleInstance";

	// Called by App.OnConfigFileChanged before spawning the replacement instance.
	public static void ReleaseSingleInstanceMutex()
	{
		// Release and Dispose are both needed, because the new process's check reports createdNew
		// only once no handle to the named mutex remains open.
		_singleInstanceMutex?.ReleaseMutex();
		_singleInstanceMutex?.Dispose();
		_singleInstanceMutex = null;
	}

	// Called by App.OnConfigFileChanged when the replacement instance could not be started.
	public static void RetakeSingleInstanceMutex() =>
		_singleInstanceMutex ??= new Mutex(true, SingleInstanceMutexName, out _);

	[STAThread]
	public static void Main(string[] args)
	{
		// Supply the platform version from the package identity.
		BcApiService.PlatformVersionProvider = () =>
		{
			// This runs inside the delegate, so the package identity is read only when the
			// provider is invoked.
			var v = Package.Current.Id.Version;
			return $"{v.Major}.{v.Minor}.{v.Build}.{v.Revision}";
		};

		// Runs before ParseDeepLink below, so the legacy data folder is migrated
		// before any config is saved.
		AppConfig.MigrateLegacyDataFolder();

		// URL handler launch: "quavovo://setup?windowsToken=...&serverUrl=..."
		if (args.FirstOrDefault(a => a.StartsWith("quavovo://", StringComparison.OrdinalIgnoreCase)) is { } protocolArg
			&& AppConfig.ParseDeepLink(protocolArg) is { } config)
			config.Save();

		_singleInstanceMutex = new Mutex(true, SingleInstanceMutexName, out bool createdNew);
		if (!createdNew)
		{
			_singleInstanceMutex.Dispose();
			_singleInstanceMutex = null;
			return;
		}

		try
		{
			AppBuilder.Configure<App>()
				.UsePlatformDetect()
				.WithInterFont()
				.LogToTrace(LogEventLevel.Warning)
				.StartWithClassicDesktopLifetime(args);
		}
		finally
		{
			// This is null here when the mutex was already handed to a replacement instance.
			_singleInstanceMutex?.Dispose();
			_singleInstanceMutex = null;
		}
	}

	// Avalonia configuration, also used by Avalonia's designer
	public static AppBuilder BuildAvaloniaApp()
		=> AppBuilder.Configure<App>()
			.UsePlatformDetect()
			.WithInterFont()
			.LogToTrace();
}
