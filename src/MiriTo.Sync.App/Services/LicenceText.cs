using System.Diagnostics;
using MiriTo.Sync.Core.Licensing;
using MiriTo.Sync.Windows.Licensing;
using Wpf = System.Windows;

namespace MiriTo.Sync.App.Services;

/// <summary>What the licence says, in the language on screen: the limits the core refuses with, the
/// editions, why a licence stopped counting, and the licensing service's answers.</summary>
public static class LicenceText
{
    /// <summary>
    /// Codes without a translation show the block's English text. ProfileLimit passes Limit then
    /// Value and PerRun the reverse, to match each string's placeholders.
    /// </summary>
    public static string Block(LicenceBlock b) => b.Code switch
    {
        LicenceBlock.StoreNotCovered => Loc.I["Licence.Block.StoreNotCovered"],
        LicenceBlock.ProfileLimit => Loc.F("Licence.Block.ProfileLimit", b.Limit, b.Value),
        LicenceBlock.PerRun => Loc.F("Licence.Block.PerRun", b.Value, b.Limit),
        LicenceBlock.Drafts => Loc.I["Licence.Block.Drafts"],
        LicenceBlock.Variations => Loc.I["Licence.Block.Variations"],
        LicenceBlock.Pictures => Loc.I["Licence.Block.Pictures"],
        LicenceBlock.PricingRules => Loc.I["Licence.Block.PricingRules"],
        LicenceBlock.AutoSync => Loc.I["Licence.Block.AutoSync"],
        LicenceBlock.Cli => Loc.I["Licence.Block.Cli"],
        _ => b.English,
    };

    /// <summary>
    /// One line per block.
    /// </summary>
    public static string Blocks(IEnumerable<LicenceBlock> blocks) => string.Join("\n", blocks.Select(Block));

    /// <summary>Shows why something was refused and offers the page the editions are sold on.</summary>
    public static void OfferUpgrade(string message)
    {
        // The smoke test answers no dialog.
        if (!string.IsNullOrEmpty(Environment.GetEnvironmentVariable("MIRITO_SYNC_SMOKE"))) return;
        // No is the default button, so Enter does not open the browser.
        if (Wpf.MessageBox.Show(message + "\n\n" + Loc.I["Licence.SeeEditions"], "MiriTo Sync",
                Wpf.MessageBoxButton.YesNo, Wpf.MessageBoxImage.Information, Wpf.MessageBoxResult.No) == Wpf.MessageBoxResult.Yes)
            OpenEditions();
    }

    /// <summary>
    /// UseShellExecute hands the URL to the default browser instead of trying to start it as a
    /// program.
    /// </summary>
    public static void OpenEditions() =>
        Process.Start(new ProcessStartInfo(LicenceService.BuyUrl) { UseShellExecute = true });

    /// <summary>
    /// Unknown editions show their raw key.
    /// </summary>
    public static string Edition(string edition) => edition switch
    {
        "free" => Loc.I["Edition.Free"],
        "pro" => Loc.I["Edition.Pro"],
        "business" => Loc.I["Edition.Business"],
        "unlimited" => Loc.I["Edition.Unlimited"],
        _ => edition,
    };

    /// <summary>Why a stored licence no longer counts (<see cref="Entitlement.Problem"/>, or the service's verdict).</summary>
    public static string Problem(string problem) => problem switch
    {
        "unverified" => Loc.I["Licence.Problem.Unverified"],
        "other_store" => Loc.I["Licence.Problem.OtherStore"],
        "other_pc" => Loc.I["Licence.Problem.OtherPc"],
        "expired" => Loc.I["Licence.Problem.Expired"],
        "trial_ended" => Loc.I["Licence.Problem.TrialEnded"],
        "offline_too_long" => Loc.I["Licence.Problem.OfflineTooLong"],
        "revoked" => Loc.I["Licence.Problem.Revoked"],
        "unknown" => Loc.I["Licence.Problem.Unknown"],
        "refunded" => Loc.I["Licence.Problem.Refunded"],
        "released" => Loc.I["Licence.Problem.Released"],
        "suspended" => Loc.I["Licence.Problem.Suspended"],
        "over_limit" => Loc.I["Licence.Problem.OverLimit"],
        "invalid_token" => Loc.I["Licence.Problem.InvalidToken"],
        _ => problem,
    };

    /// <summary>A refusal from the licensing service, or the service not being reached.</summary>
    public static string Status(HubResult r) => r.Status switch
    {
        "network" => Loc.I["Licence.Status.Network"],
        "unavailable" => Loc.I["Licence.Status.Unavailable"],
        "rate_limited" => Loc.I["Licence.Status.RateLimited"],
        "site_limit" => Loc.F("Licence.Status.SiteLimit", r.SitesUsed ?? r.SitesMax ?? 1),
        _ when r.IsVerdict => Problem(r.Status),
        _ => r.Error ?? r.Status,
    };
}
