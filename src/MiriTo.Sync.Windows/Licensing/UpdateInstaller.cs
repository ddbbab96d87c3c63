using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using MiriTo.Sync.Core.Licensing;

namespace MiriTo.Sync.Windows.Licensing;

/// <summary>
/// Fetching a verified release and starting the setup program over this install — the part that changes the disk,
/// kept apart from asking for it (<see cref="UpdateCheck"/>).
/// </summary>
/// <remarks>
/// The manifest comes out of a signed token (see <see cref="UpdateCheck"/>), and the file is hashed and
/// size-checked here before the setup program is started.
/// </remarks>
public static class UpdateInstaller
{
    /// <summary>The largest setup program this device will fetch.</summary>
    private const long MaxSize = 400L * 1024 * 1024;

    private static readonly Lazy<HttpClient> Http = new(() =>
    {
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd($"MiriToSync/{Stores.AppVersion}");
        return c;
    });

    /// <summary>Where downloads sit between fetching and the hand-off.</summary>
    public static string Folder => Path.Combine(AppPaths.Root, "updates");

    /// <summary>
    /// Whether <paramref name="u"/> is one this device can fetch and act on: a downloadable installer, one that
    /// carries both checksum and <b>size</b>, and a build where installing is allowed at all.
    /// </summary>
    public static bool CanInstall(UpdateInfo u)
        => UpdateCheck.Supported && u.DownloadUrl is not null
           && u.Sha256 is { Length: 64 } h && h.All(Uri.IsHexDigit)
           && u.Size is { } size && size > 0 && size <= MaxSize;

    /// <summary>
    /// True while the command-line sync (the scheduled task) is running — installing over it would take it down.
    /// </summary>
    public static bool ScheduledSyncRunning()
    {
        // Each returned Process holds a handle, released straight away; only the count is used.
        var runs = Process.GetProcessesByName("MiriToSync.Cli");
        foreach (var p in runs) p.Dispose();
        return runs.Length > 0;
    }

    /// <summary>
    /// Download the release into the update folder, checked against the signed checksum as it streams. A file that
    /// is already there and checks out is used as-is. Downloads finish under a <c>.part</c> name, so nothing is
    /// taken for a complete setup until it is one.
    /// </summary>
    /// <remarks>
    /// The name comes from the version, which the signature covers.
    /// </remarks>
    public static async Task<string> DownloadAsync(UpdateInfo u, IProgress<double>? progress = null,
        CancellationToken ct = default)
    {
        if (!CanInstall(u)) throw new InvalidOperationException("This release can't be installed from the app.");
        // CanInstall has already required 64 hex digits, so this yields the 32 bytes of a SHA-256
        // hash, and Size is known to be positive.
        var expected = Convert.FromHexString(u.Sha256!);
        var size = u.Size!.Value;
        Directory.CreateDirectory(Folder);
        var target = Path.Combine(Folder, $"MiriToSync-Setup-{Safe(u.Version)}.exe");
        var part = target + ".part";
        // The length is compared first, so a file of the wrong size is never hashed.
        if (File.Exists(target) && new FileInfo(target).Length == size && Matches(target, expected))
            return target;

        // The finally removes the .part file on every exit; after a successful move it no longer
        // exists.
        try
        {
            // HttpCompletionOption.ResponseHeadersRead leaves the body streamed, so the program is checked while
            // it arrives and only one block of it is ever in memory at a time.
            using var res = await Http.Value.GetAsync(u.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct)
                                      .ConfigureAwait(false);
            res.EnsureSuccessStatusCode();

            // Only the release host is accepted as where the download ends up.
            var landed = res.RequestMessage?.RequestUri;
            // RequestUri is the address after redirects were followed, so this tests where the
            // bytes actually came from.
            if (landed is not null && !landed.Host.Equals("download.mirito.app", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The download was redirected to another site.");

            await using (var src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false))
            await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 65536, true))
            using (var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256))
            {
                var buf = new byte[65536];
                long got = 0;
                int n;
                while ((n = await src.ReadAsync(buf, ct).ConfigureAwait(false)) > 0)
                {
                    got += n;
                    // The size is tested before the block is written, so an oversized body is
                    // stopped before the file exceeds the signed size.
                    if (got > size) throw new InvalidDataException("The download is larger than the release says.");
                    hash.AppendData(buf, 0, n);
                    await dst.WriteAsync(buf.AsMemory(0, n), ct).ConfigureAwait(false);
                    // Size is above zero, so this never divides by zero; 100 MiB received of a 400
                    // MiB release reports 0.25.
                    progress?.Report((double)got / size);
                }
                // A body that ends early fails here, before the hash is compared.
                if (got != size) throw new InvalidDataException("The download is incomplete.");
                if (!CryptographicOperations.FixedTimeEquals(hash.GetHashAndReset(), expected))
                    throw new InvalidDataException("The download doesn't match the signed release.");
            }
            // The file takes the final name only after both size and hash have matched, so the
            // reuse check above only ever sees a finished download or one placed there by other
            // means.
            File.Move(part, target, true);
            return target;
        }
        finally { TryDelete(part); }
    }

    /// <summary>
    /// Start the setup program and return — the caller closes this one. Silent, run from the download folder,
    /// with <c>/relaunch=1</c>.
    /// </summary>
    /// <remarks>
    /// The caller owns <b>when</b> this happens, not whether it should.
    /// </remarks>
    public static void Launch(string setup)
    {
        var psi = new ProcessStartInfo(setup,
                   "/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /relaunch=1")
            { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(setup)! };
        // Disposing releases only this process's handle; the setup program keeps running.
        Process.Start(psi)?.Dispose();
    }

    /// <summary>
    /// Tidy the update folder on the next start-up: every file in it is deleted, best-effort.
    /// </summary>
    public static void CleanUp()
    {
        try
        {
            if (!Directory.Exists(Folder)) return;
            // Every file goes, including a setup that was downloaded but never run, so that
            // release is fetched again next time.
            foreach (var f in Directory.EnumerateFiles(Folder))
                TryDelete(f);
        }
        catch (IOException) { } catch (UnauthorizedAccessException) { }   // tidying is best-effort
    }

    private static bool Matches(string path, byte[] expected)
    {
        using var fs = File.OpenRead(path);
        return CryptographicOperations.FixedTimeEquals(SHA256.HashData(fs), expected);
    }

    /// <summary>The name reaching a path is one the manifest chose; only keep what can be a version.</summary>
    private static string Safe(string v)
        => new(v.Where(c => char.IsLetterOrDigit(c) || c is '-' or '.').ToArray());

    /// <summary>
    /// Failures are ignored; a file still in use stays until a later clean-up.
    /// </summary>
    private static void TryDelete(string f) { try { File.Delete(f); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
}
