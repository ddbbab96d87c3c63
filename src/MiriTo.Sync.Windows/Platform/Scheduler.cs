using System.Diagnostics;
using System.Globalization;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Windows;

/// <summary>Runs profiles unattended through the Windows Task Scheduler instead of
/// keeping the interface process alive: a scheduled task starts, syncs, exits, and
/// survives sign-out, sleep, and reboots. Tasks live under a "MiriTo Sync" folder in
/// Task Scheduler Library.</summary>
public static class Scheduler
{
    private const string Folder = "MiriTo Sync";

    /// <summary>
    /// Apply and Remove both build the name here, so a profile's task is always found under the
    /// same folder and id.
    /// </summary>
    public static string TaskName(Profile p) => $"{Folder}\\{p.Id}";

    /// <summary>The CLI the scheduled action runs - the path recorded in tasks.xml, which
    /// must stay valid across upgrades and reinstalls. Packaged installs get a
    /// stub app execution alias (AppPackage.CliPath); running from source the CLI sits
    /// next to the exes. Resolved at the moment of saving the task.</summary>
    public static string CliPath => AppPackage.CliPath;

    /// <summary>Install, replace, or remove the task for a profile. Returns true on success.</summary>
    public static (bool Ok, string Message) Apply(Profile p)
    {
        // These modes have no task. Removing any task left from an earlier schedule mode keeps it
        // from firing; Remove ignores the exit code, so a missing task does no harm.
        if (p.Schedule.Mode is ScheduleMode.Manual or ScheduleMode.OnFileChange)
        {
            Remove(p);
            return (true, p.Schedule.Mode == ScheduleMode.Manual ? "No scheduled task." : "Watched by the tray agent while you are signed in.");
        }

        // No days selected means every day ("*"). Otherwise each day becomes its first three
        // letters upper-cased, so Monday gives MON.
        var days = p.Schedule.Days.Count == 0
            ? "*"
            : string.Join(",", p.Schedule.Days.Select(d => d.ToString()[..3].ToUpperInvariant()));
        var args = new List<string>
        {
            "/Create", "/F",
            "/TN", TaskName(p),
            "/TR", $"\"{CliPath}\" run --profile {p.Id} --scheduled",
            "/SC", "WEEKLY",
            "/D", days,
            "/ST", p.Schedule.At,
        };
        if (p.Schedule.Mode == ScheduleMode.EveryHours)
        {
            var start = TimeSpan.Parse(p.Schedule.At, CultureInfo.InvariantCulture);
            var end = TimeSpan.Parse(p.Schedule.WindowEnd, CultureInfo.InvariantCulture);
            // A window that crosses midnight wraps: At 22:00 with WindowEnd 02:00 gives 24 - 22 +
            // 2 = 4 hours. Equal start and end gives a full 24 hours.
            var duration = end > start ? end - start : TimeSpan.FromHours(24) - start + end;
            args.AddRange(new[]
            {
                "/RI", (Math.Max(1, p.Schedule.EveryHours) * 60).ToString(),
                "/DU", $"{(int)duration.TotalHours:00}:{duration.Minutes:00}",
            });
        }

        var (code, output) = Run("schtasks.exe", args);
        return (code == 0, code == 0 ? "Scheduled task saved." : output.Trim());
    }

    public static void Remove(Profile p)
    {
        Run("schtasks.exe", new[] { "/Delete", "/F", "/TN", TaskName(p) });
    }

    private static (int Code, string Output) Run(string exe, IEnumerable<string> args)
    {
        var si = new ProcessStartInfo(exe)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
        };
        foreach (var a in args) si.ArgumentList.Add(a);
        using var p = Process.Start(si)!;
        var output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
        p.WaitForExit(15000);
        return (p.ExitCode, output);
    }
}
