using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace MiriTo.Sync.Tests;

/// <summary>The built programs the tests start: the store stand-in and the command line.</summary>
internal static class Programs
{
    public static string Repo { get; } = FindRepo();

    static string FindRepo()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "MiriTo.Sync.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    /// <summary>A project's program, built in the configuration the tests were built in.</summary>
    static string Built(string project, string dll) => Path.Combine(Repo, project, "bin",
        new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent!.Name, "net10.0", dll);

    public static Process Start(string project, string dll, IEnumerable<string> args, string? home = null)
    {
        var si = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        si.ArgumentList.Add(Built(project, dll));
        foreach (var a in args) si.ArgumentList.Add(a);
        // Without `home` the child inherits this process's environment, where `TestHome`'s module
        // initializer has already set the same variable to its root.
        if (home is not null) si.Environment["MIRITO_SYNC_HOME"] = home;
        return Process.Start(si)!;
    }

    /// <summary>Runs the command line with its data in <paramref name="home"/>.</summary>
    public static (int Code, string Out, string Err) Cli(string home, params string[] args)
    {
        using var p = Start("src/MiriTo.Sync.Cli", "MiriToSync.Cli.dll", args, home);
        // Closing input lets a child that reads standard input see its end instead of waiting.
        p.StandardInput.Close();
        // Both streams are drained concurrently before waiting, so neither pipe can fill and stall
        // the child.
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        // Waits up to 120 seconds, then kills the whole process tree and fails the test.
        if (!p.WaitForExit(120_000)) { p.Kill(true); throw new TimeoutException("The command line did not end."); }
        return (p.ExitCode, output.Result, error.Result);
    }
}

/// <summary>The store stand-in (stubs/StoreStandIn) on a free port of 127.0.0.1, with the sample catalogue or another.</summary>
public sealed class StandIn : IDisposable
{
    readonly Process _process;

    public string Url { get; }
    public string Code { get; }

    public StandIn(string? catalogue = null)
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Url = $"http://127.0.0.1:{port}";
        _process = Programs.Start("stubs/StoreStandIn", "StoreStandIn.dll",
            [port.ToString(), catalogue ?? Path.Combine(Programs.Repo, "stubs/StoreStandIn/catalogue.json")]);
        string? line;
        // Lines before the pairing code line are read and discarded.
        while ((line = _process.StandardOutput.ReadLine()) is not null && !line.StartsWith("Pairing code: ")) { }
        Code = line?["Pairing code: ".Length..].Trim() ?? throw new InvalidOperationException(_process.StandardError.ReadToEnd());
        _ = _process.StandardOutput.ReadToEndAsync();
        _ = _process.StandardError.ReadToEndAsync();
    }

    public void Dispose()
    {
        _process.Kill(true);
        _process.Dispose();
    }
}
