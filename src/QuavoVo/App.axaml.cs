/*
 * Sets up the desktop app at startup. It builds the timer window's view model with an API service
 * when a config loads, or without one otherwise, and wires the device-code login prompt, the macOS
 * menu and deep-link activation. A watcher on the settings file restarts the app whenever that
 * file is created or written. Before shutting down, it hands Program's single-instance mutex to
 * the new process. If the respawn fails, the mutex is retaken and watching resumes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Data.Core.Plugins;
using Avalonia.Markup.Xaml;
using Avalonia.Platform;
using Avalonia.Threading;
using Fenlevex.TimeClient.Services;
using Fenlevex.TimeClient.ViewModels;
using Fenlevex.TimeClient.Views;

namespace Fenlevex.TimeClient;

public class App : Application
{
	private FileSystemWatcher? _configWatcher;

	public override void Initialize()
	{
		AvaloniaXamlLoader.Load(this);
		if (OperatingSystem.IsMacOS())
			NativeMenu.SetMenu(this, CreateMacAppMenu());
	}

	public override void OnFrameworkInitializationCompleted()
	{
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
		{
			DisableAvaloniaDataAnnotationValidation();

			var config = AppConfig.Load();

			// Telemetry is created regardless of config state.
			var telemetry = new TelemetryService();

			TimerWindowViewModel vm;

			// A null config yields a view model with no API service, but the watcher below still
			// runs, so saving a config later can restart the app into this configured branch.
			if (config != null)
			{
				// Configured install — create services and load data.
				var authService = new AuthService(config);
				var bcApi = new BcApiService(authService, config, telemetry);
				vm = new TimerWindowViewModel(bcApi);

				// Device code flow: copy the code to the clipboard, tell the user what
				// to do with it, then open the verification page in the browser.
				authService.OnDeviceCode = async (userCode, verificationUrl) =>
				{
					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						// An empty code clears the login message and skips both the clipboard and
						// the browser.
						if (string.IsNullOrEmpty(userCode))
						{
							vm.LoginMessage = null;
							return;
						}
						// With no main window or no clipboard, the message falls back to asking
						// the user to type the code.
						var clipboard = TopLevel.GetTopLevel(desktop.MainWindow)?.Clipboard;
						bool copied = false;
						if (clipboard != null)
						{
							await clipboard.SetTextAsync(userCode);
							copied = true;
						}

						vm.LoginMessage = copied
							? $"Code {userCode} copied to clipboard — paste it in the browser tab that just opened."
							: $"Enter code {userCode} at the browser tab that just opened.";
						Process.Start(new ProcessStartInfo(verificationUrl) { UseShellExecute = true });
					});
				};
			}
			else
			{
				// Unconfigured install — no API service.
				vm = new TimerWindowViewModel(null);
			}

			StartConfigWatcher();

			// macOS delivers the quavovo:// URL through the Activated lifetime event
			// (its registered URL-type scheme) rather than as a process argument.
			if (OperatingSystem.IsMacOS() && this.TryGetFeature<IActivatableLifetime>() is { } activatable)
				activatable.Activated += OnActivated;

			var mainWindow = new TimerWindow
			{
				DataContext = vm,
			};
			desktop.MainWindow = mainWindow;

			// LoadEntriesAsync runs after the window has opened, so the window is
			// shown before any network call is made.
			mainWindow.Opened += async (_, _) => await vm.LoadEntriesAsync();

			// Flush any unsent telemetry before the process exits.
			desktop.Exit += (_, _) => telemetry.Flush();
		}

		base.OnFrameworkInitializationCompleted();
	}

	private NativeMenu CreateMacAppMenu()
	{
		var about = new NativeMenuItem($"About {Name}");
		about.Click += (_, _) =>
		{
			// The About dialog shares the main window's view model and is skipped when no main
			// window exists yet.
			var owner = (ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow;
			if (owner is null) return;
			new AboutWindow { DataContext = owner.DataContext }.ShowDialog(owner);
		};

		var menu = new NativeMenu();
		menu.Add(about);
		return menu;
	}

	private static void OnActivated(object? sender, ActivatedEventArgs e)
	{
		// Only URI activations that parse as a deep link are saved; anything else is ignored.
		if (e is ProtocolActivatedEventArgs { Kind: ActivationKind.OpenUri } proto &&
			AppConfig.ParseDeepLink(proto.Uri.OriginalString) is { } config)
			config.Save();
	}

	private void StartConfigWatcher()
	{
		var path = AppConfig.SettingsFilePath;
		// Creating the directory first lets the watcher start before any settings file exists, so
		// the first save raises Created.
		var dir  = Path.GetDirectoryName(path)!;
		if (!Directory.Exists(dir))
			Directory.CreateDirectory(dir);

		_configWatcher = new FileSystemWatcher(dir, Path.GetFileName(path))
		{
			EnableRaisingEvents = true,
			NotifyFilter        = NotifyFilters.FileName | NotifyFilters.LastWrite,
		};
		_configWatcher.Created += OnConfigFileChanged;
		_configWatcher.Changed += OnConfigFileChanged;
	}

	private void OnConfigFileChanged(object sender, FileSystemEventArgs e)
	{
		// Disposing before posting stops further events, so a write that raises several Created or
		// Changed events does not normally queue repeated restarts.
		_configWatcher?.Dispose();
		_configWatcher = null;

		Dispatcher.UIThread.Post(() =>
		{
			bool spawned = false;
			if (Environment.ProcessPath is { } exe)
			{
				try
				{
					// The mutex must be released before the new process starts, because its Main
					// exits at once if it finds the mutex still held.
					Program.ReleaseSingleInstanceMutex();
					StartNewInstance(exe);
					spawned = true;
				}
				catch
				{
					// Respawn failed — keep running instead of shutting down, still as
					// the one instance and still watching the settings file.
					Program.RetakeSingleInstanceMutex();
					StartConfigWatcher();
				}
			}
			// Shutdown happens only after a successful spawn; when ProcessPath is null the app
			// keeps running, with no watcher.
			if (spawned)
				(ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.Shutdown();
		});
	}

	private static void StartNewInstance(string exe)
	{
		// macOS: launch via `open` on the enclosing .app bundle (two levels up from
		// Contents/MacOS); falls back to the direct binary if the expected bundle
		// layout isn't present.
		if (OperatingSystem.IsMacOS())
		{
			// Example: an exe in /X.app/Contents/MacOS has directory Contents/MacOS, and going two
			// levels up resolves to /X.app.
			var bundle = Path.GetFullPath(Path.Combine(Path.GetDirectoryName(exe)!, "..", ".."));
			if (bundle.EndsWith(".app", StringComparison.OrdinalIgnoreCase))
			{
				var openPsi = new ProcessStartInfo("open");
				openPsi.ArgumentList.Add("-n");
				openPsi.ArgumentList.Add(bundle);
				Process.Start(openPsi);
				return;
			}

			Process.Start(new ProcessStartInfo(exe));
			return;
		}

		var psi = new ProcessStartInfo(exe) { UseShellExecute = true };
		Process.Start(psi);
	}

	private void DisableAvaloniaDataAnnotationValidation()
	{
		// ToArray copies the matches first, since removing from the collection while enumerating
		// it would fail.
		foreach (var plugin in BindingPlugins.DataValidators.OfType<DataAnnotationsValidationPlugin>().ToArray())
			BindingPlugins.DataValidators.Remove(plugin);
	}
}
