/*
 * Watches the source folders of profiles that are set to run on file change and whose licence
 * check returns null. Each profile gets a one-shot timer that restarts on every event, so a run
 * starts only after a quiet period. Runs pass one at a time through a single-slot semaphore, which
 * Busy reads. Start stores the shared state and window, and must come before runs can find
 * profiles. Refresh rebuilds all watchers, then adds or removes the tray icon and the per-user
 * autostart entry. While any watcher exists, closing the window hides it to the tray; Exit sets a
 * flag so shutdown proceeds.
 */
using System.IO;
using MiriTo.Sync.Core.Licensing;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.App.ViewModels;
using MiriTo.Sync.Windows;
using MiriTo.Sync.Windows.Licensing;
using Forms = System.Windows.Forms;
using Wpf = System.Windows;

namespace MiriTo.Sync.App.Services;

public static class FileWatchAgent
{
    /// <summary>
    /// Debounce delay. For example, with 2 minutes, saves at 0s and 90s lead to one run at 3m30s.
    /// </summary>
    public static TimeSpan Quiet { get; set; } = TimeSpan.FromMinutes(2);

    /// <summary>
    /// Keyed by profile id; Refresh disposes both the watcher and the timer of each entry before
    /// rebuilding.
    /// </summary>
    private static readonly Dictionary<string, (FileSystemWatcher Watcher, Timer Timer)> Watchers = new();
    private static Forms.NotifyIcon? _tray;
    private static Wpf.Window? _window;
    private static AppState? _state;
    private static readonly SemaphoreSlim Gate = new(1, 1);
    /// <summary>
    /// Set only by Exit, so the Closing handler stops cancelling and the window can really close.
    /// </summary>
    private static bool _exiting;

    public static void Start(AppState state, Wpf.Window window)
    {
        _state = state;
        _window = window;
        window.Closing += (_, e) =>
        {
            // closing while watching hides to tray instead of quitting
            if (Watchers.Count > 0 && !_exiting)
            {
                e.Cancel = true;
                window.Hide();
                _tray?.ShowBalloonTip(4000, "MiriTo Sync", Loc.I["Tray.StillWatching"], Forms.ToolTipIcon.Info);
            }
        };
        Refresh(state);
    }

    /// <summary>
    /// True while a run holds the gate.
    /// </summary>
    public static bool Busy => Gate.CurrentCount == 0;

    public static void Exit()
    {
        _exiting = true;
        RemoveTray();
        Wpf.Application.Current.Shutdown();
    }

    public static void Refresh(AppState state)
    {
        // Stale watchers are disposed first, so removed or changed profiles stop triggering runs.
        foreach (var (watcher, timer) in Watchers.Values)
        {
            watcher.Dispose();
            timer.Dispose();
        }
        Watchers.Clear();

        foreach (var p in state.Db.Profiles().Where(p => p.Schedule.Mode == ScheduleMode.OnFileChange && LicenceGate.CheckAutoSync(LicenceService.For(state.Db, p)) is null))
        {
            try
            {
                string dir, pattern;
                // A single-file source watches its parent folder, filtered to the file name. For
                // example, C:\Data\a.xlsx gives the folder C:\Data and the pattern a.xlsx.
                if (p.Source.Mode != SourceMode.File)
                {
                    dir = p.Source.Path;
                    pattern = p.Source.Pattern;
                }
                else
                {
                    dir = Path.GetDirectoryName(p.Source.Path)!;
                    pattern = Path.GetFileName(p.Source.Path);
                }
                // A profile whose folder is missing gets no watcher until the next Refresh.
                if (!Directory.Exists(dir)) continue;

                var profileId = p.Id;
                // Created disarmed, and the returned task is discarded, so exceptions from
                // RunAsync are not seen here.
                var timer = new Timer(_ => _ = RunAsync(profileId), null, Timeout.Infinite, Timeout.Infinite);
                FileSystemEventHandler trigger = (_, e) =>
                {
                    if (e.Name?.StartsWith("~$") == true) return; // Office lock files
                    // Restarts the countdown with an infinite period, so a burst of events fires
                    // the timer once.
                    timer.Change(Quiet, Timeout.InfiniteTimeSpan);
                };
                var watcher = new FileSystemWatcher(dir, pattern)
                {
                    NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
                    EnableRaisingEvents = true,
                };
                watcher.Changed += trigger;
                watcher.Created += trigger;
                // Renamed uses a different delegate type, so it is wrapped in a lambda to reuse
                // the same trigger.
                watcher.Renamed += (s, e) => trigger(s, e);
                Watchers[profileId] = (watcher, timer);
            }
            catch { }
        }

        if (Watchers.Count > 0) EnsureTray(); else RemoveTray();
        SetAutostart(Watchers.Count > 0);
    }

    private static async Task RunAsync(string profileId)
    {
        if (_state is null) return;
        // Waits instead of skipping, so triggers from several profiles queue and then run in turn.
        await Gate.WaitAsync();
        try
        {
            var profile = _state.Db.Profile(profileId);
            if (profile is null) return;
            var outcome = await UnattendedRun.ExecuteAsync(_state.Db, profile, "file");
            // The timer callback runs off the UI thread, so the balloon is marshalled through the
            // dispatcher; skipped runs show nothing.
            if (outcome.Status != "skipped")
                Wpf.Application.Current.Dispatcher.Invoke(() =>
                    _tray?.ShowBalloonTip(6000, "MiriTo Sync · " + profile.Name, outcome.Message,
                        outcome.NeedsAttention ? Forms.ToolTipIcon.Warning : Forms.ToolTipIcon.Info));
        }
        finally { Gate.Release(); }
    }

    /// <summary>App-wide tray notification; false without a tray icon.</summary>
    public static bool Notify(string title, string text)
    {
        if (_tray is null) return false;
        _tray.ShowBalloonTip(8000, title, text, Forms.ToolTipIcon.Info);
        return true;
    }

    private static void EnsureTray()
    {
        // Calling this again keeps the existing icon and its menu handlers.
        if (_tray is not null) return;
        var iconStream = Wpf.Application.GetResourceStream(new Uri("pack://application:,,,/Resources/Images/app.ico"))?.Stream;
        _tray = new Forms.NotifyIcon
        {
            Icon = iconStream is not null ? new System.Drawing.Icon(iconStream) : System.Drawing.SystemIcons.Application,
            Text = "MiriTo Sync",
            Visible = true,
            ContextMenuStrip = new()
        };
        _tray.ContextMenuStrip.Items.Add(Loc.I["Tray.Open"], null, (_, _) => ShowWindow());
        _tray.ContextMenuStrip.Items.Add(Loc.I["Tray.Exit"], null, (_, _) => Exit());
        _tray.DoubleClick += (_, _) => ShowWindow();
    }

    private static void ShowWindow()
    {
        if (_window is null) return;
        _window.Show();
        _window.WindowState = Wpf.WindowState.Normal;
        _window.Activate();
    }

    private static void RemoveTray()
    {
        if (_tray is null) return;
        _tray.Visible = false;
        _tray.Dispose();
        _tray = null;
    }

    private static void SetAutostart(bool on)
    {
        try
        {
            using var run = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run");
            var exe = Environment.ProcessPath;
            // The entry starts the app with --tray; the false argument makes removing an absent
            // entry quietly do nothing.
            if (on && exe is not null)
                run.SetValue("MiriTo Sync", $"\"{exe}\" --tray");
            else
                run.DeleteValue("MiriTo Sync", false);
        }
        catch { }
    }
}
