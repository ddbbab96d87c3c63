using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace MiriTo.Sync.Windows;

/// <summary>Where MiriTo Sync lives depending on how it was installed. Running
/// from source keeps the data next to the exe and reaches the CLI as a
/// sibling; a packaged install keeps data in the package
/// and reaches the CLI through its stub app execution alias.</summary>
public static class AppPackage
{
    /// <summary>The alias every install shape registers for the CLI, inside
    /// the App Execution Alias directory when packaged and the CLI sitting
    /// next to the exes when not - so one tasks.xml value runs on either.</summary>
    public const string CliAlias = "MiriToSync.Cli.exe";

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetCurrentPackageFamilyName(ref uint packageFamilyNameLength, StringBuilder packageFamilyName);

    /// <summary>
    /// The native lookup runs once per process; IsPackaged, LocalState and CliPath all reuse that
    /// first answer.
    /// </summary>
    private static readonly Lazy<string?> FamilyNameLazy = new(ReadFamilyName);

    /// <summary>The package family name, or null when running from source.</summary>
    public static string? FamilyName => FamilyNameLazy.Value;

    public static bool IsPackaged => FamilyName is not null;

    /// <summary>The package's own storage - dedicated, stable across reinstalls
    /// and version upgrades. Null when not packaged.</summary>
    public static string? LocalState => FamilyName is { } f
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Packages", f, "LocalState")
        : null;

    /// <summary>The CLI to put in tasks.xml. Packaged: the stub alias - a static
    /// path no installer rewrites, which is what makes upgrades need no task
    /// repair. Running from source: the plain build output beside these exes.</summary>
    public static string CliPath => IsPackaged
        ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", CliAlias)
        : Path.Combine(AppContext.BaseDirectory, CliAlias);

    private static string? ReadFamilyName()
    {
        try
        {
            uint length = 0;
            // A first call with a null buffer and zero length only asks for the required length,
            // which includes the terminating null. 15700 means the process has no package
            // identity, so the app runs unpackaged.
            if (GetCurrentPackageFamilyName(ref length, null) == 15700 /*APPMODEL_ERROR_NO_PACKAGE*/ || length == 0)
                return null;
            // The capacity comes straight from the length the first call reported.
            var sb = new StringBuilder((int)length);
            // Any non-zero result also counts as unpackaged rather than throwing.
            return GetCurrentPackageFamilyName(ref length, sb) == 0 /*ERROR_SUCCESS*/ ? sb.ToString() : null;
        }
        // Windows versions without this API cannot run a packaged app anyway.
        catch (EntryPointNotFoundException) { return null; }
    }
}
