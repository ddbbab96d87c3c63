/*
 * Backs the «Your shop» screen, which sets the profile's wanted categories, brands and variants
 * against what the connected store already has, and lets the user create store terms or merge
 * look-alike attribute options. Loading connects through the shared AppState, reads store info
 * (cached or refreshed), loads the store lists, then Fill rebuilds every collection from AppState
 * and the profile. One Search text filters the category, brand and variant views and the
 * per-attribute options view, and changing it refreshes all of them. Merge and create both publish
 * a run through the engine, drop or mark the affected cache data and reload with Refresh, so the
 * lists show the store after the change. Busy, Status and Error are shared by every operation.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Net.Http;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.App.Views;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Store;

namespace MiriTo.Sync.App.ViewModels;

/// <summary>«Your shop» — your categories and variants vs. what the store already has.</summary>
public sealed partial class StoreDetailsViewModel : ObservableObject
{
    /// <summary>
    /// Shared application state: profile, store connection, cache, loaded lists, planner preview
    /// and publishing engine. Everything this view model shows is read from it.
    /// </summary>
    private readonly AppState _s;

    public StoreDetailsViewModel(AppState s)
    {
        _s = s;
        // GetDefaultView returns the collection's shared default view, so the filter set here
        // applies to any control bound straight to Categories.
        CategoriesView = CollectionViewSource.GetDefaultView(Categories);
        // The file labels are part of the searched text, so typing a wanted list's name finds the
        // category that list was placed under.
        CategoriesView.Filter = o => o is StoreCategoryRow r && Has(r.Path + " " + r.FromFile);
        BrandsView = CollectionViewSource.GetDefaultView(Brands);
        BrandsView.Filter = o => o is StoreBrandRow r && Has(r.Name + " " + r.FromFile);
        VariantsView = CollectionViewSource.GetDefaultView(Variants);
        VariantsView.Filter = o => o is VariantCheckRow v && Has($"{v.Product} {v.Code} {v.Value} {v.AttributeName}");
        // Starts a cached load without awaiting it; results arrive through the bound collections
        // and properties.
        LoadAsync();
    }

    public ICollectionView CategoriesView { get; }
    public ICollectionView BrandsView { get; }
    public ICollectionView VariantsView { get; }

    /// <summary>
    /// Tab headers are computed, and collection changes do not notify them, so Fill raises them by
    /// hand at its end.
    /// </summary>
    public string TabBrands => $"{Loc.I["Store.Brands"]}  {Brands.Count}";

    public ObservableCollection<StoreCategoryRow> Categories { get; } = [];
    public ObservableCollection<StoreAttributeRow> Attributes { get; } = [];
    public ObservableCollection<VariantCheckRow> Variants { get; } = [];
    public ObservableCollection<StoreBrandRow> Brands { get; } = [];
    public ObservableCollection<LookAlikeRow> LookAlikes { get; } = [];

    [ObservableProperty] private int _tab;
    [ObservableProperty] private bool _busy;
    [ObservableProperty] private string _status = "";
    [ObservableProperty] private string _error = "";
    [ObservableProperty] private string _search = "";
    [ObservableProperty] private string _summary = "";
    [ObservableProperty] private string _dataAge = "";
    [ObservableProperty] private StoreAttributeRow? _selectedAttribute;
    [ObservableProperty] private bool _canMerge;
    [ObservableProperty] private bool _canCreate;

    public string TabCategories => $"{Loc.I["Store.Categories"]}  {Categories.Count}";
    public string TabAttributes => $"{Loc.I["Store.Attributes"]}  {Attributes.Count}";
    /// <summary>
    /// Shows rows not yet in the store over all rows, e.g. "3/10". SaveVariants raises it again
    /// after a row is saved.
    /// </summary>
    public string TabVariants => $"{Loc.I["Store.YourVariants"]}  {Variants.Count(v => v.IsNew)}/{Variants.Count}";

    private ICollectionView? _optionsView;
    /// <summary>
    /// A fresh view is built for each selected attribute rather than a default view, so its filter
    /// belongs to that attribute's rows only.
    /// </summary>
    public ICollectionView? OptionsView
    {
        get => _optionsView;
        private set => SetProperty(ref _optionsView, value);
    }

    public bool HasLookAlikes => LookAlikes.Count > 0;

    partial void OnSearchChanged(string value)
    {
        // OptionsView is null while no attribute is selected, hence the null check.
        CategoriesView.Refresh(); VariantsView.Refresh(); BrandsView.Refresh(); OptionsView?.Refresh();
    }

    /// <summary>
    /// Rebuilds the options view and the look-alike groups for the chosen attribute. Fill triggers
    /// this too, because it assigns new row objects. HasLookAlikes depends on the LookAlikes count,
    /// so it is raised by hand on both paths.
    /// </summary>
    partial void OnSelectedAttributeChanged(StoreAttributeRow? value)
    {
        LookAlikes.Clear();
        if (value is null) { OptionsView = null; OnPropertyChanged(nameof(HasLookAlikes)); return; }
        OptionsView = new ListCollectionView(value.Rows)
        {
            Filter = o => o is StoreOptionRow r && Has(r.Name + " " + r.SameAs),
        };
        foreach (var g in OptionMerge.Find(value.Attribute))
        {
            var choices = g.Terms
                           .Select(t => new KeepChoice(t, LookAlikeRow.Label(t)))
                           .ToList();
            // Keep starts at the group's first term, so each group needs at least one term.
            LookAlikes.Add(new LookAlikeRow { Group = g, Choices = choices, Keep = choices[0] });
        }
        OnPropertyChanged(nameof(HasLookAlikes));
    }

    /// <summary>
    /// A blank search matches everything; otherwise the trimmed search is a case-insensitive
    /// substring test, so " red " matches "Dark Red".
    /// </summary>
    private bool Has(string text) =>
        string.IsNullOrWhiteSpace(Search)
            || text.Contains(Search.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The command and the constructor load from the cache; Activated forces a refresh each time
    /// the screen is shown.
    /// </summary>
    [RelayCommand]
    private Task LoadAsync() => LoadAsync(Freshness.Cached);

    public void Activated() => LoadAsync(Freshness.Refresh);

    /// <summary>
    /// Returns quietly without a profile. Only store, invalid-operation and HTTP errors are shown
    /// in Error; any other exception propagates. Status is cleared in finally, so callers set their
    /// own status after awaiting this.
    /// </summary>
    private async Task LoadAsync(Freshness f)
    {
        if (_s.Profile is null) return;
        Busy = true; Error = "";
        try
        {
            using var store = _s.Connect();
            Status = Loc.I["Store.Loading"];
            // Any value other than Refresh is passed on as Cached.
            var info = await _s.Cache.InfoAsync(store, f == Freshness.Refresh ? Freshness.Refresh : Freshness.Cached);
            CanMerge = info.Capabilities.Contains("merge_options");
            CanCreate = info.Capabilities.Contains("create_store_terms");
            await _s.LoadListsAsync(store, f);
            // Missing global attributes only sets a message; Fill still runs and shows whatever
            // was loaded.
            if (!info.Capabilities.Contains("global_attributes"))
                Error = Loc.I["Store.NoAttributes"];
            Fill();
            // With nothing fetched yet, "cached" would be wrong — say when we looked.
            DataAge = _s.Cache.CatalogueAt is null ? "" : _s.DataAge;
        }
        catch (Exception ex) when (ex is StoreException or InvalidOperationException or HttpRequestException)
        { Error = ex.Message; }
        finally { Busy = false; Status = ""; }
    }

    /// <summary>
    /// Rebuilds all five collections from scratch. It reads the profile with !, relying on
    /// LoadAsync's null check before it.
    /// </summary>
    private void Fill()
    {
        var p = _s.Profile!;

        var options = CategoryOption.Build(_s.Categories);

        // file each list under wherever its products all sit, so it's visible which level it
        // belongs to, with the file next to it.
        var fromCategory = new Dictionary<long, List<string>>();
        // Files a label under the option CategoryOption.Deepest returns for the ids; a null result
        // or Id 0 files nothing.
        void Place(IReadOnlyCollection<long> ids, string label)
        {
            var at = CategoryOption.Deepest(options, ids);
            if (at is { Id: > 0 })
            {
                if (!fromCategory.TryGetValue(at.Id, out var l)) l = fromCategory[at.Id] = [];
                l.Add(label);
            }
        }
        foreach (var (wanted, ids) in p.NewProducts.CategoryMap) Place(ids, wanted);
        // Planner suggestions are used only when the preview belongs to this profile, and only for
        // wanted names with no hand mapping, so a manual mapping always wins; suggested labels get
        // a marker suffix.
        if (_s.Preview is { } pr && pr.Profile.Id == p.Id)
            foreach (var (wanted, s) in pr.CategorySuggestions)
                if (!p.NewProducts.CategoryMap.ContainsKey(wanted))
                    Place(s.CategoryIds, $"{wanted} {Loc.I["Store.Suggested"]}");

        // how much of the store each category covers
        var counts = _s.Categories.ToDictionary(c => c.Id, c => c.Count);

        Categories.Clear();
        // The option with Id 0 is left out. A category with no entry in counts shows 0.
        foreach (var o in options.Where(o => o.Id != 0))
            Categories.Add(new StoreCategoryRow
            {
                Path = o.Path,
                Count = counts.GetValueOrDefault(o.Id),
                FromFile = fromCategory.TryGetValue(o.Id, out var labels) ? string.Join(", ", labels.OrderBy(x => x)) : "",
            });

        Attributes.Clear();
        foreach (var a in _s.Attributes.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase))
        {
            // terms the planner's matcher treats as one option, each with the others' names
            var same = a.Terms
                        .GroupBy(t => AttributeMatcher.Normalize(t.Name))
                        .Where(g => g.Count() > 1)
                        .SelectMany(g => g.Select(t => (t.Id, Same: string.Join(", ", g.Where(x => x.Id != t.Id).Select(x => x.Name)))))
                        .ToDictionary(x => x.Id, x => x.Same);
            Attributes.Add(new StoreAttributeRow
            {
                Attribute = a,
                Similar = same.Count,
                Rows = a.Terms.OrderBy(t => t.Name, StringComparer.CurrentCultureIgnoreCase)
                        .Select(t => new StoreOptionRow
                        {
                            Name = t.Name, Count = t.Count,
                            SameAs = same.GetValueOrDefault(t.Id, ""),
                        })
                        .ToList(),
            });
        }
        // Setting this fires OnSelectedAttributeChanged; with no attributes it becomes null and
        // the options view is cleared.
        SelectedAttribute = Attributes.FirstOrDefault();

        Variants.Clear();
        foreach (var g in p.NewProducts.Groups)
        {
            // AttributeId of 0 or less means the group has no store attribute, and its rows get an
            // empty option list.
            var attr = g.AttributeId > 0
                ? _s.Attributes.FirstOrDefault(a => a.Id == g.AttributeId) : null;
            var names = attr?.Terms.Select(t => t.Name)
                           .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase)
                           .ToList() ?? [];
            // One row per group member; each row calls SaveVariants when it is saved.
            foreach (var m in g.Members)
                Variants.Add(new VariantCheckRow
                {
                    Group = g, Member = m, Attribute = attr, Options = names,
                    Saved = SaveVariants,
                });
        }

        var notInShop = Variants.Count(v => v.IsNew);
        Summary = Loc.F("Store.Summary", Categories.Count, Attributes.Count,
                        Attributes.Sum(a => a.Options), p.NewProducts.Groups.Count, notInShop);

        // which wanted list each brand is for — by hand, and the ones the rules worked out
        var fromBrand = new Dictionary<long, List<string>>();
        // A brand can collect several wanted lists, joined in sorted order below.
        foreach (var (wanted, ids) in p.NewProducts.BrandMap)
            foreach (var id in ids)
            {
                if (!fromBrand.TryGetValue(id, out var l)) l = fromBrand[id] = [];
                l.Add(wanted);
            }
        // Same rule as for categories: this profile's preview only, hand mappings first; the ids
        // come from the suggestion's CategoryIds.
        if (_s.Preview is { } pv && pv.Profile.Id == p.Id)
            foreach (var (wanted, s) in pv.BrandSuggestions)
                if (!p.NewProducts.BrandMap.ContainsKey(wanted))
                    foreach (var id in s.CategoryIds)
                    {
                        if (!fromBrand.TryGetValue(id, out var l)) l = fromBrand[id] = [];
                        l.Add($"{wanted} {Loc.I["Store.Suggested"]}");
                    }

        Brands.Clear();
        foreach (var b in _s.Brands.OrderBy(b => b.Name, StringComparer.CurrentCultureIgnoreCase))
            Brands.Add(new StoreBrandRow
            {
                Name = b.Name,
                Count = b.Count,
                FromFile = fromBrand.TryGetValue(b.Id, out var fb) ? string.Join(", ", fb.OrderBy(x => x)) : "",
            });

        foreach (var n in new[] { nameof(TabCategories), nameof(TabAttributes),
                                  nameof(TabVariants), nameof(TabBrands) })
            OnPropertyChanged(n);
    }

    [RelayCommand]
    private async Task MergeAsync()
    {
        // Checks run in order: a ticked group is required before the store capability is checked,
        // so the user sees which one to fix.
        if (_s.Profile is null || SelectedAttribute is null) return;
        var groups = LookAlikes.Where(r => r.Include).Select(r => r.Group).ToList();
        if (groups.Count == 0) { Error = Loc.I["Store.TickGroups"]; return; }
        if (!CanMerge) { Error = Loc.I["Store.MergeNeedsPlugin"]; return; }

        // Counts each product once; dropped terms with products {1,2} and {2,3} give 3.
        var moving = groups.SelectMany(g => g.Drop).SelectMany(t => t.Products).Distinct().Count();
        var list = string.Join("\n", groups.Select(g => "• "
            + string.Join(", ", g.Drop.Select(t => t.Name + " [" + t.Slug + "]")) + "  →  "
            + g.Keep.Name + " [" + g.Keep.Slug + "]"));
        // Cancelling returns before Busy is set, so nothing is sent.
        if (MessageBox.Show(Loc.F("Store.MergeConfirm", SelectedAttribute.Name, moving, list),
                "MiriTo Sync", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
            return;

        Busy = true; Error = "";
        try
        {
            using var store = _s.Connect();
            var label = Loc.F("Store.MergeLabel", SelectedAttribute.Name);
            var run = RunBuilder.BuildItems(_s.Profile, OptionMerge.Items(groups), label);
            var st = await _s.Engine.PublishItemsAsync(_s.Profile, _s.Store.SiteId, run, label, store,
                new Progress<RunStatus>(r => Status = Loc.F("Store.Merging", r.Done, r.Total)));

            // terms moved and products changed
            var keepAttr = SelectedAttribute.Attribute.Id;
            // Products on dropped terms are marked changed and the attribute cache is dropped
            // before the refresh, so the reload reads them again.
            _s.Cache.MarkChanged(groups.SelectMany(g => g.Drop).SelectMany(t => t.Products));
            _s.Cache.ForgetAttributes();
            _s.Preview = null; // the planner recomputes; mappings now point at the kept names
            // LoadAsync's finally resets Busy and clears Status, which is why the result status is
            // set after it.
            await LoadAsync(Freshness.Refresh);
            // Fill creates new row objects, so the attribute is found again by Id; if it is gone,
            // the old row object stays selected.
            SelectedAttribute = Attributes.FirstOrDefault(a => a.Attribute.Id == keepAttr)
                                ?? SelectedAttribute;
            Status = Loc.F("Store.Merged", st.Applied, st.Skipped, st.Failed);
        }
        catch (Exception ex) when (ex is StoreException or InvalidOperationException or HttpRequestException)
        { Error = ex.Message; }
        finally { Busy = false; }
    }

    /// <summary>
    /// Shared by every create command. It reads the profile with !, so callers return early without
    /// one.
    /// </summary>
    private async Task SendAsync(List<JsonObject> items, string label, string? note = null)
    {
        if (!CanCreate) { Error = Loc.I["Store.CreateNeedsPlugin"]; return; }
        Busy = true; Error = "";
        try
        {
            using var store = _s.Connect();
            var run = RunBuilder.BuildItems(_s.Profile!, items, label);
            var st = await _s.Engine.PublishItemsAsync(_s.Profile!, _s.Store.SiteId, run, label, store,
                new Progress<RunStatus>(r => Status = Loc.F("Store.Merging", r.Done, r.Total)));

            var tab = Tab;
            var attrId = SelectedAttribute?.Attribute.Id;
            // Each op type is handled once; anything other than a category or brand create, such
            // as attribute and option creates, drops the attribute cache.
            foreach (var op in items.Select(i => (string?)i["op"]).Distinct())
                switch (op)
                {
                    case "create_category": _s.Cache.ForgetCategories(); break;
                    case "create_brand": _s.Cache.ForgetBrands(); break;
                    default: _s.Cache.ForgetAttributes(); break;
                }
            await LoadAsync(Freshness.Refresh);
            Tab = tab; // creating one stays where you were — you're working down a list
            SelectedAttribute = Attributes.FirstOrDefault(a => a.Attribute.Id == attrId)
                                ?? SelectedAttribute;
            Status = Loc.F("Store.Created", st.Applied, st.Skipped, st.Failed)
                     + (note is null ? "" : "  " + note);
        }
        catch (Exception ex) when (ex is StoreException or InvalidOperationException or HttpRequestException)
        { Error = ex.Message; }
        finally { Busy = false; }
    }

    [RelayCommand]
    private async Task NewCategoryAsync()
    {
        if (_s.Profile is null) return;
        // The first entry is replaced by a top-level choice with Id 0, which is also preselected
        // in the dialog.
        var parents = CategoryOption.Build(_s.Categories);
        parents[0] = new CategoryOption(0, Loc.I["Store.TopLevel"]);

        var answer = InputDialog.Ask(
            Loc.I["Store.NewCategory"],
            Loc.I["Store.NewCategoryHelp"],
            Loc.I["Store.CategoryNames"],
            Loc.I["Store.Create"], multiLine: true,
            choiceLabel: Loc.I["Store.Parent"], choices: parents, selected: parents[0]);
        // Cancelling, or an answer with no parent chosen, ends here without sending anything.
        if (answer is not (var names, CategoryOption { } parent)) return;
        var list = StoreCreate.Names(names, commas: false);
        await SendAsync(StoreCreate.Categories(list, parent.Id),
            Loc.F("Store.NewCategoryLabel", string.Join(", ", list)));
    }

    [RelayCommand]
    private async Task NewBrandAsync()
    {
        if (_s.Profile is null) return;
        var answer = InputDialog.Ask(
            Loc.I["Store.NewBrand"],
            Loc.I["Store.NewBrandHelp"],
            Loc.I["Store.BrandNames"],
            Loc.I["Store.Create"], multiLine: true);
        if (answer is not (var names, _)) return;
        // Names the store already has are dropped, ignoring case: with "Acme" in the store,
        // entering "acme" and "Bolt" sends only "Bolt". If every name exists, nothing is sent.
        var list = StoreCreate.Names(names, commas: false).Where(n => !_s.Brands.Any(b => b.Name.Equals(n, StringComparison.OrdinalIgnoreCase))).ToList();
        if (list.Count == 0) { Error = Loc.I["Store.BrandsExist"]; return; }
        await SendAsync(StoreCreate.Brands(list), Loc.F("Store.NewBrandLabel", string.Join(", ", list)));
    }

    [RelayCommand]
    private async Task NewAttributeAsync()
    {
        if (_s.Profile is null) return;
        var answer = InputDialog.Ask(
            Loc.I["Store.NewAttribute"],
            Loc.I["Store.NewAttributeHelp"],
            Loc.I["Store.AttributeName"],
            Loc.I["Store.Create"]);
        if (answer is not (var raw, _)) return;
        var name = raw.Trim();
        // The length limit applies to the trimmed name and is checked before any request is made.
        if (name.Length > 50) { Error = Loc.I["Store.NameTooLong"]; return; }
        // Compared ignoring case against the loaded attribute rows.
        var existing = Attributes.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase));
        if (existing is not null)
        {
            Error = Loc.F("Store.AttributeExists", existing.Name);
            SelectedAttribute = existing; // point at it rather than failing over it
            return;
        }
        await SendAsync(StoreCreate.Attribute(name), Loc.F("Store.NewAttributeLabel", name));
    }

    [RelayCommand]
    private async Task NewOptionsAsync()
    {
        if (_s.Profile is null || SelectedAttribute is null)
        {
            Error = Loc.I["Store.PickAttribute"];
            return;
        }
        var a = SelectedAttribute.Attribute;
        var entered = InputDialog.Ask(
            Loc.F("Store.NewOptionsFor", a.Name),
            Loc.I["Store.NewOptionsHelp"],
            Loc.I["Store.OptionNames"],
            Loc.I["Store.Create"], multiLine: true);
        if (entered is not (var text, _)) return;

        // StoreCreate.Options splits the input into accepted names with their items and skipped
        // names.
        var (items, names, skipped) = StoreCreate.Options(a, StoreCreate.Names(text, true));
        var note = skipped.Count == 0 ? null
            : Loc.F("Store.OptionsSkipped", string.Join(", ", skipped));
        // If nothing is accepted, the skip note becomes the error and no request is made;
        // otherwise the note is added to the status after creation.
        if (names.Count == 0) { Error = note ?? ""; return; }
        await SendAsync(items, Loc.F("Store.NewOptionsLabel", a.Name, string.Join(", ", names)), note);
    }

    /// <summary>
    /// Saves the whole profile and updates the variants tab count.
    /// </summary>
    private void SaveVariants()
    {
        _s.SaveProfile();
        OnPropertyChanged(nameof(TabVariants));
        Status = Loc.I["Store.Saved"];
    }
}
