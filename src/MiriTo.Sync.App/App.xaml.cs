using MiriTo.Sync.App.Services;
using MiriTo.Sync.App.ViewModels;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Windows;
using MiriTo.Sync.Windows.Licensing;
using System.IO;
using System.Windows;

namespace MiriTo.Sync.App;

public partial class App : Application
{
    private bool _showingError;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Hooked before anything else runs on the dispatcher, so a failure in theme, language or
        // window setup is logged too.
        DispatcherUnhandledException += OnUnhandled;
        var db = new LocalStore(AppPaths.Database);
        // A missing or unparsable theme_mode falls back to default(ThemeMode).
        ThemeManager.Apply(db.Get("theme") ?? ThemeManager.DefaultKey,
            Enum.TryParse<ThemeMode>(db.Get("theme_mode"), out var m) ? m : default);
        Loc.I.SetLanguage(db.Get("language") ?? "en");

        var state = new AppState(db);
        var vm = new MainViewModel(state);
        var main = new MainWindow { DataContext = vm };
        MainWindow = main;

        // Smoke mode: always shows the window and runs the smoke test; never starts in the tray.
        var smoke = Environment.GetEnvironmentVariable("MIRITO_SYNC_SMOKE");
        if (!string.IsNullOrEmpty(smoke))
        {
            main.ContentRendered += async (_, _) => await SmokeTest.RunAsync(main, vm, smoke);
            main.Show();
            return;
        }

        // "--tray" is the argument the autostart entry in FileWatchAgent adds; with it only the
        // tray icon shows until the user opens the window.
        if (!e.Args.Contains("--tray"))
        {
            main.Show();
        }

        // Licence validation runs on the ThreadPool, so it never blocks the UI thread.
        FileWatchAgent.Start(state, main);
        UpdateNotifier.Start(db, vm, main);
        // Start has already built the watchers from the stored licences; this second Refresh
        // applies the validated ones, because only profiles whose licence allows auto sync are
        // watched.
        _ = Task.Run(async () =>
        {
            await LicenceService.ValidateAllAsync(db);
            // The agent belongs to the dispatcher, so refresh there.
            Dispatcher.Invoke(() => FileWatchAgent.Refresh(state));
        });
    }

    private void OnUnhandled(object? s, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Marked handled so one failed action does not end the process.
        e.Handled = true;

        // Always leave a trail, so a failing user action is diagnosable afterwards.
        try
        {
            Directory.CreateDirectory(AppPaths.Logs);
            File.AppendAllText(Path.Combine(AppPaths.Logs, "app.log"), $"{DateTimeOffset.Now:u} {e.Exception}{Environment.NewLine}");
        }
        catch { /* never let logging take the UI down */ }

        // MessageBox pumps messages, so another exception while it is open re-enters here; the
        // flag keeps that to one box, and smoke mode never shows one.
        if (_showingError || !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MIRITO_SYNC_SMOKE")))
        {
            return;
        }

        _showingError = true;
        try
        {
            System.Windows.MessageBox.Show(e.Exception.Message, "MiriTo Sync", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            _showingError = false;
        }
    }
}
