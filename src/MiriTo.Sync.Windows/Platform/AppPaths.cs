namespace MiriTo.Sync.Windows;

/// <summary>Where this Windows machine keeps its state. Under %LOCALAPPDATA%\MiriTo Sync.
/// DPAPI-protected device keys live here too; the protection is what stops
/// another local account reading them.</summary>
public static class AppPaths
{
    public static string Root
    {
        get
        {
            // MIRITO_SYNC_HOME overrides everything, and a blank or whitespace-only value is
            // ignored. Otherwise AppPackage.LocalState is used, and LocalApplicationData only when
            // that is null.
            var env = Environment.GetEnvironmentVariable("MIRITO_SYNC_HOME");
            if (!string.IsNullOrWhiteSpace(env)) return env;
            return AppPackage.LocalState ?? System.IO.Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MiriTo Sync");
        }
    }

    public static string Database => System.IO.Path.Combine(Root, "sync.db");
    public static string Keys => System.IO.Path.Combine(Root, "keys");
    public static string Logs => System.IO.Path.Combine(Root, "logs");
}
