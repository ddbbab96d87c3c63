using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.Core.Licensing;
using MiriTo.Sync.Core.Store;

namespace MiriTo.Sync.App.ViewModels;

/// Card in the Settings theme picker: a colour theme to choose, with
/// its three brand colours shown as small swatches.
public sealed partial class ThemeCard : ObservableObject
{
  /// <summary>
  /// Def is fixed at construction, so every property below is read from it and none raises a
  /// change; only IsSelected is observable.
  /// </summary>
  public required ThemeDef Def { get; init; }

  public string Name => Def.Name;
  public string Description => Def.Description;
  /// <summary>
  /// Each read builds a new brush from the stored colour.
  /// </summary>
  public Brush Primary => new SolidColorBrush(Def.Primary);
  public Brush Dark => new SolidColorBrush(Def.PrimaryDark);
  public Brush Accent => new SolidColorBrush(Def.Accent);
  public bool IsDefault => Def.Key == ThemeManager.DefaultKey;
  [ObservableProperty] private bool _isSelected;
}

/// One site in the licence overview.
public sealed class LicenceRow
{
  public required StoreConnection Store { get; init; }
  public required Entitlement Entitlement { get; init; }
  public LicenceRecord? Record { get; init; }

  /// <summary>
  /// A null or empty site name falls back to the site URL, so the first line is never blank.
  /// </summary>
  public string SiteName => string.IsNullOrEmpty(Store.SiteName) ? Store.SiteUrl : Store.SiteName!;
  public string SiteUrl => Store.SiteUrl;

  /// <summary>
  /// Short date in local time and the current culture's "d" pattern; Edition and the offline note
  /// both use it.
  /// </summary>
  private static string D(DateTimeOffset d) => d.ToLocalTime().ToString("d");

  /// First line: what the site is licensed for, and until when.
  public string Edition => Entitlement.State switch
  {
    LicenceState.Licensed when Entitlement.IsTrial && Entitlement.Claims?.Expires is { } trialEnd =>
      Loc.F("Licence.Trial", D(trialEnd)),
    LicenceState.Licensed when Entitlement.Claims?.Expires is { } exp =>
      Loc.F("Licence.Until", LicenceText.Edition(Entitlement.Edition), D(exp)),
    LicenceState.Licensed when Entitlement.Claims?.UpdatesUntil is { } upd =>
      Loc.F("Licence.Perpetual", LicenceText.Edition(Entitlement.Edition), D(upd)),
    LicenceState.Licensed =>
      Loc.F("Licence.PerpetualForever", LicenceText.Edition(Entitlement.Edition)),
    LicenceState.NotCovered => Loc.I["Licence.NotCovered"],
    _ => Loc.I["Licence.Free"],
  };

  /// Second line: who the licence is issued to, what is wrong, when it was last checked.
  public string Detail
  {
    get
    {
      var parts = new List<string>();
      // The holder appears only for a licensed site with a non-empty holder name.
      if (Entitlement.State == LicenceState.Licensed &&
          Entitlement.Claims?.Holder is { Length: > 0 } holder)
        parts.Add(Loc.F("Licence.Holder", holder));

      // A problem from the entitlement takes the slot in place of the offline note. The offline
      // note needs both a stored last error and claims, because it shows the claims' grace end.
      if (Entitlement.Problem is { } problem)
        parts.Add(LicenceText.Problem(problem));
      else if (Record?.LastError is { } err && Entitlement.Claims is { } c)
        parts.Add(Loc.F("Licence.Offline", err, D(c.GraceUntil)));

      if (Record?.LastCheck is { } last)
        parts.Add(Loc.F("Licence.LastCheck", last.ToLocalTime().ToString("g")));

      // With no parts this is an empty string, not a lone separator.
      return string.Join("  ·  ", parts);
    }
  }

  /// <summary>
  /// A row with no record, or with an empty token, counts as having no licence.
  /// </summary>
  public bool HasLicence => !string.IsNullOrEmpty(Record?.Token);
  public bool NoLicence => !HasLicence;
}
