using System.Diagnostics;
using MiriTo.Sync.App.ViewModels;
using MiriTo.Sync.Core.Licensing;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Windows.Licensing;
using Wpf = System.Windows;

namespace MiriTo.Sync.App.Services;

/// <summary>The start-up look for a newer build: off the UI thread, and the banner only for a version
/// worth announcing.</summary>
public static class UpdateNotifier
{
    public static void Start(LocalStore db, MainViewModel vm, Wpf.Window window)
    {
        _ = Task.Run(async () =>
        {
            UpdateInstaller.CleanUp();
            var found = await UpdateCheck.CheckIfDueAsync(db, atStart: true);
            if (found is not null && UpdateCheck.ShouldAnnounce(db, found))
                window.Dispatcher.Invoke(() =>
                {
                    vm.Update = found;
                    if (!window.IsVisible) FileWatchAgent.Notify("MiriTo Sync", vm.UpdateText);
                });
        });
    }

    /// <summary>Opens the download page of <paramref name="info"/> in the browser.</summary>
    public static void Download(UpdateInfo? info)
    {
        if (info is null || !Uri.TryCreate(info.DownloadUrl, UriKind.Absolute, out var url) || url.Scheme != Uri.UriSchemeHttps) return;
        Process.Start(new ProcessStartInfo(url.AbsoluteUri) { UseShellExecute = true });
    }
}
