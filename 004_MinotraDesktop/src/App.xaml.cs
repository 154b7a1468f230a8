using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Minotra.Desktop.Hosting;
using Minotra.Desktop.Services;
using Minotra.Desktop.ViewModels;
using Telemetry.Core;
using Talredex.Licensing;

namespace Minotra.Desktop;

public partial class App : Application
{
    private const string SingleInstanceMutexName = "DefinitiveSimRacingStrategy-SingleInstance";
    private Mutex? mutex;
    private AppServices? services;
    private TrayService? tray;
    private MainWindow? window;
    internal static bool QuitRequested { get; set; }
    private MainViewModel? mainViewModel;

    private const string DevUnlockEnv = "WNDSIMSUITE_DEV_UNLOCK";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // The first instance owns this named mutex until OnExit disposes it, so any later launch
        // sees createdNew as false and exits.
        mutex = new Mutex(true, SingleInstanceMutexName, out var createdNew);
        if (!createdNew)
        {
            // Another MINOTRA is already running (likely minimised to the tray) — don't start a duplicate.
            AppLog.Warn("Second launch ignored — another instance is already running (check the tray).");
            MessageBox.Show("MINOTRA is already running — check the system tray near the clock.", "MINOTRA",
                MessageBoxButton.OK, MessageBoxImage.Information);
            Shutdown();
            return;
        }

        // We manage the lifetime ourselves (tray minimise vs. exit), so don't let closing the last
        // window shut the app down implicitly.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        // The licence gate runs before any services exist, so a refused licence shuts down with
        // nothing started.
        if (!EnsureLicensed(e.Args, out var licSnapshot)) { Shutdown(); return; }

        services = StrategyBootstrapper.CreateServices();
        AppLog.Milestone($"App startup v{typeof(App).Assembly.GetName().Version}");
        StrategyBootstrapper.ApplyTheme(services);

        _ = StartServicesAsync();

        tray = new TrayService(ShowMainWindow, ExitApp);

        mainViewModel = new MainViewModel(services);
        mainViewModel.SetLicenceTrial(licSnapshot.State == LicenceState.Trial, licSnapshot.Until);
        AppLog.Info($"Licence state: {licSnapshot.State}{(licSnapshot.State == LicenceState.Trial ? $" ({mainViewModel.TrialDaysText} to go)" : "")}");
        CheckForLicenceUpdatesAsync(mainViewModel);
        window = CreateMainWindow();
        BindTitle(window, mainViewModel);
        ApplyStartupArgs(e.Args, window, mainViewModel);
        window.Show();

        // Keep the app alive when the last window closes — we manage shutdown explicitly
        // (tray Exit / Close to tray) so the tray user isn't left with a phantom process.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
    }

    // Licence gate: if not active, show the licence window (trial start / enter key / still in grace) before building the app.
    // Honours a dev override env var so developers aren't locked out.
    private static bool EnsureLicensed(string[] args, out LicenceSnapshot snapshot)
    {
        var unlocks = (Environment.GetEnvironmentVariable(DevUnlockEnv) ?? "")
            .Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
        // The list splits on commas, semicolons or spaces. "talredex-sim-suite" must match
        // exactly, while the product name matches in any case.
        if (unlocks.Any(p => p == "talredex-sim-suite" || p.Equals(LicenceClient.DefaultProduct, StringComparison.OrdinalIgnoreCase)))
        {
            AppLog.Warn("Licence gate bypassed via WNDSIMSUITE_DEV_UNLOCK — not for release builds.");
            snapshot = new LicenceSnapshot(LicenceClient.DefaultProduct, LicenceState.Dev, null, "", "", "", "Developer unlock active.");
            return true;
        }

        // An active licence is used as it stands and refreshed in the background; otherwise the licence window
        // lets the user start a trial, enter a key or sign in to the account.
        var account = new TalredexAccount();
        var client = new LicenceClient(LicenceClient.DefaultProduct, sessionTokenProvider: () => account.SessionToken);
        var existing = client.Current();
        if (existing.IsActive)
        {
            // The session carries on with the existing snapshot. A refresh that reports the
            // licence inactive is only logged, and a faulted refresh is ignored.
            _ = client.RefreshAsync().ContinueWith(t =>
            {
                if (t.IsCompletedSuccessfully && !t.Result.IsActive)
                    AppLog.Warn($"Licence no longer active after refresh — {t.Result.State}: {t.Result.Message}");
            }, TaskScheduler.Default);
            snapshot = existing;
            return true;
        }

        var win = new LicenceWindow(client, "TALREDEX SimSuite", null,
            () => account.SessionToken, () => account.SignInAsync());

        // This is the value after "--test", or null when "--test" is absent or is the last
        // argument.
        var startAt = Array.IndexOf(args, "--test") is var _ti && _ti >= 0 && _ti + 1 < args.Length ? args[_ti + 1] : null;
        if (startAt is not null)
        {
            var parts = startAt.Split(',');
            // Only X and Y are used here, so "100.5,200,1280,720" places the dialog at 100.5,200.
            // Invariant culture keeps "." as the decimal point on any locale.
            if (parts.Length >= 2
                && double.TryParse(parts[0], System.Globalization.CultureInfo.InvariantCulture, out var x)
                && double.TryParse(parts[1], System.Globalization.CultureInfo.InvariantCulture, out var y))
            {
                win.WindowStartupLocation = WindowStartupLocation.Manual;
                win.Left = x;
                win.Top = y;
                // Unattended marketing runs bring this modal up over the capture — don't yank focus off the visible app.
                win.ShowActivated = false;
            }
        }

        win.ShowDialog();
        AppLog.Info($"Licence gate closed — {win.Result.State}");
        snapshot = win.Result;
        // Closing the dialog without an active result returns false, and startup then shuts the
        // app down.
        return win.Result.IsActive;
    }

    // Licence may have changed server-side since the last launch — read what we have and sync, independent of app services.
    private static void CheckForLicenceUpdatesAsync(MainViewModel vm)
    {
        _ = Task.Run(async () =>
        {
            try
            {
                var account = new TalredexAccount();
                var client = new LicenceClient(LicenceClient.DefaultProduct, sessionTokenProvider: () => account.SessionToken);
                var snap = await client.RefreshAsync().ConfigureAwait(false);
                // RefreshAsync resumes on a pool thread, so the update is marshalled to the UI
                // dispatcher. Current can be null if the app has already exited.
                _ = Application.Current?.Dispatcher.BeginInvoke(() => vm.SetLicenceTrial(snap.State == LicenceState.Trial, snap.Until));
            }
            catch (Exception ex) { AppLog.Warn($"Licence refresh failed: {ex.Message}"); }
        });
    }

    // Keep the window title in step with licence state: set it now and again whenever the trial state changes.
    private static void BindTitle(Window win, MainViewModel vm)
    {
        void UpdateTitle()
        {
            win.Title = vm.IsTrial
                ? (string.IsNullOrEmpty(vm.TrialDaysText) ? "TALREDEX SimSuite" : $"TALREDEX SimSuite — Trial ({vm.TrialDaysText} to go)")
                : "TALREDEX SimSuite";
        }
        UpdateTitle();
        vm.PropertyChanged += (_, a) =>
        {
            if (a.PropertyName is nameof(MainViewModel.IsTrial) or nameof(MainViewModel.TrialDaysText))
                win.Dispatcher.BeginInvoke(new Action(UpdateTitle));
        };
    }

    // Headless test/marketing hooks: --test X,Y,W,H places and sizes the main window; --page <id> opens that page; --set <value> applies test strategy data.
    private static void ApplyStartupArgs(string[] args, Window win, MainViewModel vm)
    {
        // Every flag takes the following argument as its value, so a flag given last is ignored.
        for (var i = 0; i + 1 < args.Length; i++)
        {
            if (args[i] == "--test")
            {
                // Any part that fails to parse becomes NaN, which rejects the whole flag. For
                // example, "0,0,1920,1080" is accepted, but "0,0,1920" or "0,0,x,1080" is not.
                var parts = args[i + 1].Split(',').Select(s => double.TryParse(s, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : double.NaN).ToArray();
                if (parts.Length == 4 && !parts.Any(double.IsNaN))
                {
                    win.WindowStartupLocation = WindowStartupLocation.Manual;
                    win.WindowState = WindowState.Normal;
                    win.Left = parts[0]; win.Top = parts[1]; win.Width = parts[2]; win.Height = parts[3];
                    // Marketing/test screenshot runs: don't pull the window forward over whatever the PC is showing.
                    win.ShowActivated = false;
                }
            }
            else if (args[i] == "--page")
            {
                // "strategy" is an alias for the "strategy-home" page. An unknown id leaves the
                // selection unchanged.
                var page = vm.Pages.FirstOrDefault(p => p.Id == (args[i + 1] == "strategy" ? "strategy-home" : args[i + 1]));
                if (page is not null) vm.SelectedPage = page;
            }
            else if (args[i] == "--set")
            {
                AppServices.Instance?.Strategy.ApplyTest(args[i + 1]);
            }
        }
    }

    private MainWindow CreateMainWindow()
    {
        var w = new MainWindow { DataContext = mainViewModel };
        w.Closing += (_, e) =>
        {
            // Close-to-tray: keep the app (and its plugin) running; minimise the window instead of exiting.
            if (services!.Settings.MinimizeToTray && !QuitRequested)
            {
                // Cancelling keeps the same window object, so Closed does not fire and the window
                // field stays set.
                e.Cancel = true;
                w.WindowState = WindowState.Minimized;
            }
        };
        w.Closed += (_, _) => window = null; // re-create it if it was closed while minimised to tray
        w.Closed += (_, _) => w.DataContext = null; // its shell lets go of the cached page, so the next window can show it
        return w;
    }

    private async Task StartServicesAsync()
    {
        await StrategyBootstrapper.StartServicesAsync(services!);
        // tray is assigned after this task starts, so it may still be null if services finish
        // synchronously.
        if (services!.LastServerUrl != "") tray?.ShowBalloon($"SimHub link active → {services.LastServerUrl}");
    }

    private void ShowMainWindow()
    {
        // Never silently fail: recreate the window if the app was started with none (e.g. an earlier creation threw).
        if (window is null)
        {
            window = CreateMainWindow();
            window.Show();
        }
        // Restore from the minimised state that close-to-tray leaves the window in.
        window.WindowState = WindowState.Normal;
        window.Activate();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        AppLog.Milestone("App exit.");
        // Wait at most three seconds for shutdown.
        StrategyBootstrapper.Shutdown(mainViewModel, services, TimeSpan.FromSeconds(3));
        tray?.Dispose();
        mutex?.Dispose();
        base.OnExit(e);
    }

    private void ExitApp()
    {
        // Set the flag before Shutdown closes the window, otherwise the Closing handler would
        // cancel the close. Invoke runs Shutdown on the UI thread when the tray calls this from
        // another thread.
        QuitRequested = true; // a genuine quit, not a close-to-tray — let the main window close
        Current.Dispatcher.Invoke(Shutdown);
    }
}
