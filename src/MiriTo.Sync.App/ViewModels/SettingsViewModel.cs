using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.App.Views;
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Licensing;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Store;
using MiriTo.Sync.Windows;
using MiriTo.Sync.Windows.Licensing;
using static MiriTo.Sync.Windows.Stores;
using MessageBox = System.Windows.MessageBox;

namespace MiriTo.Sync.App.ViewModels;

/// <summary>
/// Everything the "Settings" heading holds that isn't per-run work: the look of the window,
/// what the app remembers about each store, and the one profile's housekeeping. Exporting and
/// importing a profile lives here rather than beside the run history it superficially resembles,
/// because it isn't about any run — it's about configuration.
/// </summary>
public sealed partial class SettingsViewModel : ObservableObject
{
    private readonly AppState _s;
    private readonly MainViewModel _main;

    public SettingsViewModel(AppState s, MainViewModel main)
    {
        _s = s;
        _main = main;
        Mode = ThemeManager.Parse(s.Db.Get("theme_mode"));
        // The stored language reaches OnArabicChanged only when it is Arabic, since false to false
        // raises nothing. That call re-applies and re-saves the language and builds the choices
        // once before the call below.
        Arabic = Loc.Normalise(s.Db.Get("language")) == "ar";
        // With no stored theme the default key is passed, so exactly one card can start selected.
        foreach (var card in ThemeManager.Catalogue(s.Db.Get("theme") ?? ThemeManager.DefaultKey))
            Themes.Add(card);
        foreach (var st in s.Db.Stores()) Stores.Add(st);
        BuildChoices();
        LoadLicences();
    }

    public ObservableCollection<ThemeCard> Themes { get; } = new();
    public ObservableCollection<StoreConnection> Stores { get; } = new();

    /// <summary>
    /// Rebuilt when the language changes, so a choice's caption is in the language on screen. The
    /// notifications say nothing about which collection moved: the combo boxes are bound to the
    /// accessor, so their items re-bind, and the accessor is what re-reads its source.
    /// </summary>
    private void BuildChoices()
    {
        // New Option instances each time. The old selected item is never an element of the new
        // list.
        RefreshChoices = new[]
        {
            new Option<int>(0, Loc.I["Settings.Refresh.Manual"]),
            new Option<int>(15, Loc.F("Settings.Refresh.Every", 15)),
            new Option<int>(30, Loc.F("Settings.Refresh.Every", 30)),
            new Option<int>(60, Loc.F("Settings.Refresh.Every", 60)),
            new Option<int>(120, Loc.F("Settings.Refresh.Every", 120)),
        };
        PictureFormats = new[]
        {
            new Option<string>("webp", Loc.I["Settings.PicturesWebp"]),
            new Option<string>("jpeg", Loc.I["Settings.PicturesJpeg"]),
        };
        // Refresh and PictureFormat are raised too. Their getters look the current value up in the
        // new lists, and without that a combo would keep pointing at an item from the discarded
        // list.
        foreach (string n in new[] { nameof(RefreshChoices), nameof(Refresh), nameof(PictureFormats), nameof(PictureFormat) })
            OnPropertyChanged(n);
    }

    [ObservableProperty] private ThemeMode _mode;

    /// <summary>
    /// Radio buttons in a group also push false into the one being unchecked. Only true acts, so
    /// the unchecked button cannot undo the new mode.
    /// </summary>
    public bool ModeLight
    {
        get => Mode == ThemeMode.Light;
        set { if (value) SetMode(ThemeMode.Light); }
    }

    public bool ModeDark
    {
        get => Mode == ThemeMode.Dark;
        set { if (value) SetMode(ThemeMode.Dark); }
    }

    public bool ModeSystem
    {
        get => Mode == ThemeMode.System;
        set { if (value) SetMode(ThemeMode.System); }
    }

    private void SetMode(ThemeMode m)
    {
        Mode = m;
        // The theme key stays the current one; only light, dark or system changes.
        ThemeManager.Apply(ThemeManager.Current.Key, m);
        _s.Db.Set("theme_mode", m.ToString());
        // All three are raised because choosing one mode unchecks the other two.
        OnPropertyChanged(nameof(ModeLight));
        OnPropertyChanged(nameof(ModeDark));
        OnPropertyChanged(nameof(ModeSystem));
    }

    [RelayCommand]
    private void PickTheme(ThemeCard? card)
    {
        if (card is null) return;
        // Compared by reference, so exactly the clicked card ends up selected.
        foreach (ThemeCard t in Themes) t.IsSelected = ReferenceEquals(t, card);
        ThemeManager.Apply(card.Def.Key, Mode);
        _s.Db.Set("theme", card.Def.Key);
    }

    public IReadOnlyList<Option<int>> RefreshChoices { get; private set; } = [];

    /// <summary>How often the connector's cached catalogue is considered outdated.</summary>
    public Option<int> Refresh
    {
        // The stored text is matched against each value's ToString. A missing or unlisted value,
        // for example "45", shows the first choice, Manual (0). RefreshChoices[0] relies on
        // BuildChoices having run in the constructor.
        get => RefreshChoices.FirstOrDefault(o => o.Value.ToString() == (_s.Db.Get("auto_refresh_minutes") ?? "0"))
               ?? RefreshChoices[0];
        // A null pick is ignored, so nothing is written for it.
        set { if (value is not null) { _s.Db.Set("auto_refresh_minutes", value.Value.ToString()); OnPropertyChanged(nameof(Refresh)); } }
    }

    [ObservableProperty] private bool _arabic;

    partial void OnArabicChanged(bool value)
    {
        // The language is switched before BuildChoices so the rebuilt captions come out in it.
        Loc.I.SetLanguage(value ? "ar" : "en");
        _s.Db.Set("language", value ? "ar" : "en");
        // Recaption the choices now rather than at the next construction, because this instance
        // is what the combo boxes are bound to while the page is open.
        BuildChoices();
    }
    [ObservableProperty] private string _reloadNote = "";

    // Replaces the cached copy without waiting for the next run's catalogue pass, then refreshes
    // the lists.
    [RelayCommand]
    private async Task FullReloadAsync()
    {
        if (_s.Profile is null) return;
        ReloadNote = Loc.I["Settings.Reloading"];
        try
        {
            using var store = _s.Connect();
            // The catalogue is fetched in full, but the lists only at Refresh.
            var items = await _s.Cache.CatalogueAsync(store, Freshness.Full);
            await _s.LoadListsAsync(store, Freshness.Refresh);
            // The preview was planned against the old catalogue, so it is dropped.
            _s.Preview = null;
            ReloadNote = Loc.F("Settings.Reloaded", items.Count, DateTime.Now.ToString("t"));
        }
        catch (Exception ex) when (ex is StoreException or InvalidOperationException or HttpRequestException)
        {
            ReloadNote = ex.Message;
        }
    }

    // ---- Licence ----

    public bool HasProfile => _s.Profile is not null;

    // ---- Pictures ----
    //
    // The folder, whether an item with no picture borrows its parent's, and what a picture is
    // written as. On here rather than in a combo's setup page because it's about the file, not
    // the mapping: it applies to every combo, whichever of them finds the picture.

    /// <summary>
    /// Where the photos live on this PC, on the open profile, so every combo's setup offers
    /// the same folder to read.
    /// </summary>
    public string PicturesFolder
    {
        // With no profile open the folder reads as empty and the setter does nothing.
        get => _s.Profile?.Images.Folder ?? "";
        set
        {
            // The comparison is with the untrimmed value; the stored value is trimmed, and null
            // becomes "".
            if (_s.Profile is null || value == PicturesFolder) return;
            _s.Profile.Images.Folder = (value ?? "").Trim();
            _s.SaveProfile();
            OnPropertyChanged(nameof(PicturesFolder));
            // The note shows the folder's state, so it changes with the folder.
            OnPropertyChanged(nameof(PicturesNote));
        }
    }

    /// <summary>
    /// Whether an item whose own picture is missing still gets one, taken from the closest
    /// thing above it.
    /// </summary>
    public bool FillMissingPictures
    {
        // Without a profile this shows true, and the setter does nothing.
        get => _s.Profile?.Images.FillMissing ?? true;
        set
        {
            if (_s.Profile is null) return;
            _s.Profile.Images.FillMissing = value;
            _s.SaveProfile();
            OnPropertyChanged(nameof(FillMissingPictures));
        }
    }

    /// <summary>
    /// Says which column the folder is searched by and whether it is there, rather than leaving
    /// it as a path with no way of knowing if anything will find it.
    /// </summary>
    public string PicturesNote
    {
        get
        {
            Profile? p = _s.Profile;
            if (p is null) return "";
            var parts = new List<string>();
            // An empty folder adds no folder part. The column part is always added, so the note is
            // never empty while a profile is open.
            if (p.Images.Folder.Length > 0)
                parts.Add(Directory.Exists(p.Images.Folder)
                              ? Loc.F("Settings.PicturesCount", _s.Pictures(true).FileCount)
                              : Loc.I["Settings.PicturesMissingFolder"]);
            ColumnMapping? c = p.Col(ColumnRole.ImageLink);
            parts.Add(c is null ? Loc.I["Settings.PicturesNoColumn"] : Loc.F("Settings.PicturesColumn", c.Header));
            return string.Join("  ·  ", parts);
        }
    }

    /// <summary>What every picture is written as, chosen once rather than per combo.</summary>
    public IReadOnlyList<Option<string>> PictureFormats { get; private set; } = [];

    public Option<string> PictureFormat
    {
        // First throws unless NormalFormat returns "webp" or "jpeg", the two values built in
        // BuildChoices.
        get => PictureFormats.First(o => o.Value == ImageRules.NormalFormat(_s.Profile?.Images.Format));
        set
        {
            if (value is null || _s.Profile is null) return;
            _s.Profile.Images.Format = value.Value;
            _s.SaveProfile();
            OnPropertyChanged(nameof(PictureFormat));
        }
    }

    /// <summary>The longest edge, chosen from a list rather than typed.</summary>
    public IReadOnlyList<Option<int>> PictureSizes { get; } = ImageRules.Sizes.Select(n => new Option<int>(n, $"{n} px")).ToList();

    public Option<int> PictureSize
    {
        // 800 stands in when no profile is open. First throws unless NormalSize returns one of
        // ImageRules.Sizes.
        get => PictureSizes.First(o => o.Value == ImageRules.NormalSize(_s.Profile?.Images.Size ?? 800));
        set
        {
            if (value is null || _s.Profile is null) return;
            _s.Profile.Images.Size = value.Value;
            _s.SaveProfile();
            OnPropertyChanged(nameof(PictureSize));
        }
    }

    /// <summary>Cuts every picture to its middle square, rather than leaving that to the source and the default.</summary>
    public bool PictureSquare
    {
        get => _s.Profile?.Images.Square ?? true;
        set
        {
            if (_s.Profile is null) return;
            _s.Profile.Images.Square = value;
            _s.SaveProfile();
            OnPropertyChanged(nameof(PictureSquare));
        }
    }

    [RelayCommand]
    private void BrowsePictures()
    {
        var dlg = new Microsoft.Win32.OpenFolderDialog { Title = Loc.I["Settings.PicturesBrowse"] };
        // The dialog starts in the current folder only when that folder still exists.
        if (PicturesFolder.Length > 0 && Directory.Exists(PicturesFolder)) dlg.InitialDirectory = PicturesFolder;
        // The choice goes through the property setter, so it is trimmed, saved and both notes
        // refresh.
        if (dlg.ShowDialog() == true) PicturesFolder = dlg.FolderName;
    }

    /// <summary>Every store this workstation has paired, with whatever is known about its licence.</summary>
    public ObservableCollection<LicenceRow> Licences { get; } = new();

    /// <summary>True when this copy enforces licensing.</summary>
    public bool LicensingOn => LicenceService.Enforced;
    public bool LicensingOff => !LicenceService.Enforced;

    private void LoadLicences()
    {
        Licences.Clear();
        // When licensing isn't enforced the list stays empty.
        if (!LicenceService.Enforced) return;
        // Rows are in pairing order, oldest first.
        foreach (StoreConnection st in _s.Db.Stores().OrderBy(x => x.PairedAt))
            Licences.Add(new LicenceRow
            {
                Store = st,
                Entitlement = LicenceService.For(_s.Db, st.SiteId),
                Record = LicenceVault.Load(st.SiteId)!,
            });
    }

    [ObservableProperty] private string _licenceNote = "";
    [ObservableProperty] private bool _licenceBusy;

    /// <summary>
    /// Runs one of the service's operations for a store and writes what it returns under the
    /// row. Busy is held for the whole of it, since each of these is a network call.
    /// </summary>
    private async Task Licence(Func<Task<string?>> call)
    {
        // A second operation while one is running is dropped, not queued.
        if (LicenceBusy) return;
        LicenceBusy = true;
        LicenceNote = Loc.I["Licence.Working"];
        try
        {
            string? message = await call();
            // A null result, which is what a cancelled dialog returns, clears the note.
            LicenceNote = message ?? "";
        }
        catch (Exception ex) when (ex is HttpRequestException or InvalidOperationException or IOException)
        {
            LicenceNote = ex.Message;
        }
        finally
        {
            LicenceBusy = false;
            // Rows are reloaded even after a failure, so they show what the service now holds.
            LoadLicences();
            // Activating, changing, or clearing a licence changes whether the standing error below
            // should be showing, and nothing run afterwards is guaranteed to look again.
            FileWatchAgent.Refresh(_s);
        }
    }

    [RelayCommand]
    private Task EnterKeyAsync(LicenceRow? row)
    {
        if (row is null) return Task.CompletedTask;
        return Licence(async () =>
        {
            var got = InputDialog.Ask(
                Loc.I["Licence.KeyTitle"], Loc.F("Licence.KeyHelp", row.SiteName), Loc.I["Licence.KeyLabel"],
                Loc.I["Licence.Activate"]);
            if (got is null) return null;
            string key = got.Value.Item1;

            HubResult r = await LicenceService.ActivateAsync(_s.Db, row.Store, key);
            // Moving is offered only for a site limit with moves left. The count shown is sites
            // used, else the site maximum, else 1.
            if (r.Status == "site_limit" && (r.ReassignRemaining ?? 0) > 0)
            {
                if (MessageBox.Show(Loc.F("Licence.MoveConfirm", r.SitesUsed ?? r.SitesMax ?? 1, r.ReassignRemaining),
                        "MiriTo Sync", MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    r = await LicenceService.ActivateAsync(_s.Db, row.Store, key, reassign: true);
                    // When the Hub answers replace_required it lists the sites to choose from. Yes
                    // on one retries with that site as the one replaced and stops asking. No moves
                    // to the next site, and Cancel abandons the whole activation. Answering No to
                    // every site leaves r as replace_required, which is reported below.
                    if (r.Status == "replace_required")
                        foreach (HubSite site in r.Sites)
                        {
                            MessageBoxResult moved = MessageBox.Show(Loc.F("Licence.MoveFrom", site.SiteHost),
                                "MiriTo Sync", MessageBoxButton.YesNoCancel, MessageBoxImage.Question,
                                MessageBoxResult.Cancel);
                            if (moved == MessageBoxResult.Cancel) return null;
                            if (moved == MessageBoxResult.Yes)
                            {
                                r = await LicenceService.ActivateAsync(_s.Db, row.Store, key, reassign: true,
                                    replaceSiteId: site.SiteId);
                                break;
                            }
                        }
                }
            }

            if (!r.Ok) return LicenceText.Status(r);
            // Read again after activating, so the message names the edition now stored.
            Entitlement e = LicenceService.For(_s.Db, row.Store.SiteId);
            return Loc.F("Licence.Activated", LicenceText.Edition(e.Edition), row.SiteName);
        });
    }

    [RelayCommand]
    private Task StartTrialAsync(LicenceRow? row)
    {
        if (row is null) return Task.CompletedTask;
        return Licence(async () =>
        {
            if (MessageBox.Show(Loc.F("Licence.TrialConfirm", row.SiteName), "MiriTo Sync",
                    MessageBoxButton.OKCancel, MessageBoxImage.Question, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                return null;
            HubResult r = await LicenceService.StartTrialAsync(_s.Db, row.Store);
            if (!r.Ok) return LicenceText.Status(r);
            // The trial end comes from the refreshed claims; with no expiry the date is left
            // empty.
            var e = LicenceService.For(_s.Db, row.Store.SiteId).Claims?.Expires;
            return Loc.F("Licence.TrialStarted", row.SiteName,
                e?.ToLocalTime().ToString("d") ?? "");
        });
    }

    [RelayCommand]
    private Task CheckLicenceAsync(LicenceRow? row)
    {
        if (row is null) return Task.CompletedTask;
        return Licence(async () =>
        {
            // force: true checks even when no check is due. A null result is reported as checked.
            HubResult? r = await LicenceService.ValidateIfDueAsync(_s.Db, row.Store.SiteId, force: true);
            return r is null || r.Ok ? Loc.I["Licence.Checked"] : LicenceText.Status(r);
        });
    }

    [RelayCommand]
    private Task RemoveLicenceAsync(LicenceRow? row)
    {
        if (row is null) return Task.CompletedTask;
        return Licence(async () =>
        {
            if (MessageBox.Show(Loc.F("Licence.RemoveConfirm", row.SiteName), "MiriTo Sync",
                    MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                return null;
            HubResult r = await LicenceService.RemoveAsync(_s.Db, row.Store.SiteId);
            // On a transient failure the user may still remove the licence here with evenOffline.
            // Refusing reports the failure.
            if (r.IsTransient)
            {
                if (MessageBox.Show(Loc.I["Licence.RemoveOffline"], "MiriTo Sync",
                        MessageBoxButton.OKCancel, MessageBoxImage.Warning, MessageBoxResult.Cancel) != MessageBoxResult.OK)
                    return LicenceText.Status(r);
                r = await LicenceService.RemoveAsync(_s.Db, row.Store.SiteId, evenOffline: true);
            }
            // Ok, a verdict and a still-transient answer all count as removed.
            return r.Ok || r.IsVerdict || r.IsTransient ? Loc.I["Licence.Removed"] : LicenceText.Status(r);
        });
    }

    [RelayCommand]
    private void BuyLicence() => LicenceText.OpenEditions();

    [RelayCommand]
    private async Task UnpairAsync(StoreConnection? st)
    {
        if (st is null) return;
        if (MessageBox.Show(Loc.F("Settings.UnpairConfirm", st.SiteUrl), "MiriTo Sync",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        await MiriTo.Sync.Windows.Stores.UnpairAsync(_s.Db, st);
        // The row goes from this list only after the unpair has finished.
        Stores.Remove(st);
        // A store's edition is a row of its own, so what's left of the allowance is worth showing
        // again straight away.
        LoadLicences();
    }

    [RelayCommand]
    private void DeleteProfile()
    {
        Profile? p = _s.Profile;
        if (p is null) return;
        if (MessageBox.Show(Loc.F("Settings.DeleteProfileConfirm", p.Name), "MiriTo Sync",
                MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
        Scheduler.Remove(p); _s.Db.DeleteProfile(p.Id);
        // The next profile becomes the open one, or none. With none left the app goes to setup
        // rather than review.
        _s.Profile = _s.Db.Profiles().FirstOrDefault();
        FileWatchAgent.Refresh(_s);
        _main.ReloadProfiles(); _main.Go(_s.Profile is null ? "setup" : "review");
    }

    [RelayCommand]
    private void EditProfile() => _main.Go("setup");

    [ObservableProperty] private string _profileNote = "";

    /// <summary>
    /// Saves the open profile as one .mirito-profile file.
    /// </summary>
    [RelayCommand]
    private void ExportProfile()
    {
        Profile? p = _s.Profile;
        if (p is null) return;
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = Loc.I["Settings.ExportProfile"],
            FileName = ProfileFactory.Slug(p.Name) + ".mirito-profile",
            Filter = $"{Loc.I["Settings.ProfileFiles"]} (*.mirito-profile)|*.mirito-profile",
            DefaultExt = ".mirito-profile",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // The app version is written into the file alongside the profile.
            File.WriteAllText(dlg.FileName, ProfileTransfer.Export(p, AppVersion));
            ProfileNote = Loc.F("Settings.ProfileExported", Path.GetFileName(dlg.FileName));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ProfileNote = ex.Message;
        }
    }

    /// <summary>
    /// Replaces the open profile with one saved elsewhere, or (with none open) adds it.
    /// </summary>
    [RelayCommand]
    private void ImportProfile()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Title = Loc.I["Settings.ImportProfile"],
            Filter = $"{Loc.I["Settings.ProfileFiles"]} (*.mirito-profile)|*.mirito-profile|" +
                     $"{Loc.I["Settings.AllFiles"]} (*.*)|*.*",
        };
        if (dlg.ShowDialog() != true) return;
        try
        {
            // Cheap to refuse before reading: nothing that size is a profile, and ReadAllText on
            // an arbitrary file someone handed us is reading it all before anything can say no.
            if (new FileInfo(dlg.FileName).Length > 20_000_000) throw new ProfileTransferException("not_profile");
            Profile incoming = ProfileTransfer.Read(File.ReadAllText(dlg.FileName));
            Profile? replacing = null;
            Profile? current = _s.Profile;
            if (current is not null)
            {
                MessageBoxResult answer = MessageBox.Show(
                    Loc.F("Settings.ImportAsk", incoming.Name, current.Name), "MiriTo Sync",
                    MessageBoxButton.YesNoCancel, MessageBoxImage.Question, MessageBoxResult.Cancel);
                if (answer == MessageBoxResult.Cancel) return;
                // Yes replaces the open profile; No leaves replacing null, so the import is added
                // as another profile.
                if (answer == MessageBoxResult.Yes) replacing = current;
            }

            var existing = _s.Db.Profiles();
            // Prepare is given the paired stores, the existing profiles and a check that a path
            // exists as either a file or a folder.
            Profile prepared = ProfileTransfer.Prepare(incoming, replacing, _s.Db.Stores(), existing,
                path => File.Exists(path) || Directory.Exists(path));

            // Refused before anything is saved. Replacing an existing profile is always allowed:
            // it is the same number of profiles as before.
            if (replacing is null)
            {
                var block = Core.Licensing.LicenceGate.CheckNewProfile(
                    LicenceService.For(_s.Db, prepared.StoreSiteId),
                    existing.Count(x => x.StoreSiteId == prepared.StoreSiteId));
                if (block is not null) { ProfileNote = LicenceText.Block(block); LicenceText.OfferUpgrade(ProfileNote); return; }
            }

            _s.Db.SaveProfile(prepared);
            // A manual schedule registers nothing. A failed registration only warns, and the
            // import still completes.
            if (prepared.Schedule.Mode != ScheduleMode.Manual)
            {
                (bool ok, string message) = Scheduler.Apply(prepared);
                if (!ok)
                    System.Windows.MessageBox.Show(Loc.I["Wizard.ScheduleFailed"] + "\n" + message,
                        "MiriTo Sync", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
            }
            FileWatchAgent.Refresh(_s);
            _main.ReloadProfiles();
            // Re-read from the database, so the open profile is the stored copy rather than the
            // prepared object.
            _s.Profile = _s.Db.Profile(prepared.Id);
            MessageBox.Show(Loc.F("Settings.ProfileImported", prepared.Name), "MiriTo Sync",
                MessageBoxButton.OK, MessageBoxImage.Information);
            _main.Go("review");
        }
        catch (ProfileTransferException ex)
        {
            // The message key is built from the exception's code, for example
            // "Settings.ImportError.not_profile".
            ProfileNote = Loc.I["Settings.ImportError." + ex.Code];
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ProfileNote = ex.Message;
        }
    }

    [RelayCommand] private void OpenDataFolder() => System.Diagnostics.Process.Start(
        new System.Diagnostics.ProcessStartInfo("explorer.exe", AppPaths.Root) { UseShellExecute = true });

    // ---- Updates ----

    public bool UpdatesSupported => UpdateCheck.Supported;

    public bool UpdateNotify
    {
        get => UpdateCheck.NotifyOn(_s.Db);
        set { UpdateCheck.SetNotify(_s.Db, value); OnPropertyChanged(nameof(UpdateNotify)); }
    }

    private UpdateInfo? AvailableUpdate => UpdateCheck.Available(_s.Db);
    public bool UpdateAvailable => AvailableUpdate is not null;

    public string UpdateStatus
    {
        get
        {
            DateTimeOffset? last = UpdateCheck.LastCheck(_s.Db);
            // An available update wins, then "not checked" when there has never been a check,
            // otherwise "up to date".
            string first = AvailableUpdate is { } update ? Loc.F("Update.Available", update.Version)
                : last is null ? Loc.F("Update.NotChecked", AppVersion)
                : Loc.F("Update.UpToDate", AppVersion);
            var parts = new List<string> { first };
            // Notes are added only when the available update has some.
            if (AvailableUpdate is { Notes.Length: > 0 } withNotes) parts.Add(withNotes.Notes);
            if (last is { } l) parts.Add(Loc.F("Update.LastCheck", l.ToLocalTime().ToString("g")));
            return string.Join("  ·  ", parts);
        }
    }

    [ObservableProperty] private bool _updateBusy;
    [ObservableProperty] private string _updateError = "";

    /// <summary>Asks the Hub what is current, whether or not the startup check has gone looking.</summary>
    [RelayCommand]
    private async Task CheckUpdateAsync()
    {
        if (UpdateBusy) return;
        UpdateBusy = true;
        UpdateError = "";
        try
        {
            // The check runs on the thread pool; the result is assigned after the await.
            _main.Update = await Task.Run(() => UpdateCheck.CheckAsync(_s.Db));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            UpdateError = Loc.I["Update.Offline"];
        }
        catch (LicenceTokenException)
        {
            // Only a host serving something that isn't this app's update description can cause
            // this, which is the configuration rather than the network.
            UpdateError = Loc.I["Update.NotGenuine"];
        }
        finally
        {
            UpdateBusy = false;
            // Raised in finally so the status and the install button follow even a failed check.
            OnPropertyChanged(nameof(UpdateStatus));
            OnPropertyChanged(nameof(UpdateAvailable));
        }
    }

    [RelayCommand]
    private Task InstallUpdateAsync() => _main.InstallUpdateAsync();

    public string ProfileName => _s.Profile?.Name ?? "";
    public string Version => $"MiriTo Sync {AppVersion}";

    /// <summary>Not a control, on purpose: changing where LocalAppData/%APPDATA% point isn't
    /// something to do by hand in an app, and this is all support needs.</summary>
    public string DataFolder => AppPaths.Root;
}
