using MiriTo.Sync.Connectors;
using MiriTo.Sync.Core.Storage;

/// <summary>What the commands share: an option's value, and the store a --site address names.</summary>
static class CliArgs
{
    /// <summary>
    /// Value after the first occurrence of the option; null when the option is absent or is the
    /// last argument. With "--site --run x" the site value is "--run".
    /// </summary>
    public static string? Arg(string[] args, string name)
    {
        var index = Array.IndexOf(args, name);
        return index < 0 || index + 1 >= args.Length ? null : args[index + 1];
    }

    /// <summary>The id of the paired store at <paramref name="url"/> (or with that id); null when none is given.</summary>
    public static string? Site(LocalStore db, string? url) => url is null ? null
        : db.Stores().FirstOrDefault(s => s.SiteId == url || WooConnector.SameSite(s.SiteUrl, WooConnector.NormaliseSiteUrl(url)))?.SiteId
          ?? throw new InvalidOperationException($"No store is paired at {url} (see: stores).");

    /// <summary>
    /// Missing options end the command with a message naming the option, which Main prints before
    /// exiting with 2.
    /// </summary>
    public static string Required(string[] args, string name, string what) =>
        Arg(args, name) ?? throw new InvalidOperationException($"Give {name} <{what}>.");
}
