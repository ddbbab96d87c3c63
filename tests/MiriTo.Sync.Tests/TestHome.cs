using System.Runtime.CompilerServices;

namespace MiriTo.Sync.Tests;

/// <summary>Every test run keeps the program's data in a folder of its own (AppPaths reads MIRITO_SYNC_HOME).</summary>
internal static class TestHome
{
    /// <summary>
    /// The random suffix keeps concurrent test runs apart.
    /// </summary>
    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "mirito-tests-" + Guid.NewGuid().ToString("n")[..8]);

    /// <summary>
    /// Runs before any test, so the variable is set before AppPaths reads it.
    /// </summary>
    [ModuleInitializer]
    internal static void Init()
    {
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("MIRITO_SYNC_HOME", Root);
    }

    /// <summary>A new empty folder under the test home.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Root, Guid.NewGuid().ToString("n")[..8]);
        Directory.CreateDirectory(dir);
        return dir;
    }
}
