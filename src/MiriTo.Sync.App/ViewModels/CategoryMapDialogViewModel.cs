/*
 * Turns a flat list of shop categories into selectable options with breadcrumb paths and ancestor
 * id chains, and holds one mapping row per file category. Build resolves parents, Deepest and
 * Describe read a set of ids back into its most specific option plus extras, and a row's Ids
 * follow its Chosen option through a caller-supplied Expand delegate.
 */
namespace MiriTo.Sync.App.ViewModels;


using CommunityToolkit.Mvvm.ComponentModel;

using MiriTo.Sync.App.Services;
using MiriTo.Sync.Connectors;
using MiriTo.Sync.Core.Model;

public sealed record CategoryOption(long Id, string Path)
{
    /// <summary>
    /// Own id first, then each ancestor up to the root; B under A gives [B, A].
    /// </summary>
    public IReadOnlyList<long> Chain { get; init; } = [];

    public override string ToString() => Path;

    public List<long> Ids(bool withParents)
    {
        if (Id == 0)
        {
            return [];
        }

        // Returns a new list rather than Chain itself.
        return withParents && Chain.Count > 0 ? [.. Chain] : [Id];
    }

    public static CategoryOption? Deepest(IReadOnlyList<CategoryOption> options, IReadOnlyCollection<long> ids)
    {
        // An empty id set maps to the no-category option; otherwise the matching option with the
        // longest chain wins, so ids {A, B} with B under A picks B.
        return ids.Count == 0
            ? options.FirstOrDefault(o => o.Id == 0)
            : options.Where(o => o.Id != 0 && ids.Contains(o.Id)).OrderByDescending(o => o.Chain.Count).FirstOrDefault();
    }

    /// <summary>
    /// The deepest category's path plus any other categories not on its parent chain.
    /// </summary>
    public static string Describe(IReadOnlyList<CategoryOption> options, IReadOnlyCollection<long> ids)
    {
        CategoryOption? main = Deepest(options, ids);
        if (main is null)
        {
            return string.Empty;
        }

        // Ids on the main chain are already shown by its path; others appear by path, or as "#id"
        // when no option has that id.
        IEnumerable<string> extras = from id in ids where !main.Chain.Contains(id) && id != main.Id select options.FirstOrDefault(o => o.Id == id)?.Path ?? "#" + id;
        return string.Join(" + ", new[] { main.Path }.Concat(extras));
    }

    public static List<CategoryOption> Build(IReadOnlyCollection<StoreCategory> cats)
    {
        // Duplicate ids keep the first category seen.
        Dictionary<long, StoreCategory> byId = cats.GroupBy(c => c.Id).ToDictionary(g => g.Key, g => g.First());

        List<CategoryOption> list = new() { new(0, Loc.I["NewProducts.NoCategory"]) };
        list.AddRange(byId.Values
            .Select(c =>
            {
                List<string> chain = [c.Name];
                List<long> ids = [c.Id];
                HashSet<long> seen = [c.Id];
                long id = c.Id;
                // Stops at a root (parent 0), at a parent missing from the list, or at a repeated
                // id, so a parent cycle cannot loop forever.
                while (c.Parent != 0 && byId.TryGetValue(c.Parent, out StoreCategory? parent) && seen.Add(parent.Id))
                {
                    chain.Insert(0, parent.Name);
                    ids.Add(parent.Id);
                    c = parent;
                }

                // Uses the id saved before c was reassigned during the walk.
                return new CategoryOption(id, string.Join(" › ", chain)) { Chain = ids };
            })
            .OrderBy(o => o.Path, StringComparer.CurrentCultureIgnoreCase));

        return list;
    }
}

/// <summary>
/// One file category: its name as in the file, product counts, and the shop category/brand chosen for it.
/// </summary>
public sealed partial class CategoryMapRow : ObservableObject
{
    public required string Source { get; init; }
    public int InFile { get; init; }
    public int New { get; init; }
    public int Linked { get; init; }

    [ObservableProperty]
    private CategoryOption? _chosen;

    public required IReadOnlyList<CategoryOption> Options { get; init; }

    public string Suggestion { get; init; } = "";
    public IReadOnlyList<CategoryOption> BrandOptions { get; init; } = [];
    public string BrandSuggestion { get; init; } = "";

    private CategoryOption? _brand;

    public CategoryOption? Brand
    {
        get => _brand;
        set
        {
            // Null is ignored, and BrandIsSet turns true only when the value actually changes.
            if (value is not null && SetProperty(ref _brand, value))
            {
                BrandIsSet = true;
            }
        }
    }

    public bool BrandIsSet { get; set; }
    public bool HasBrands => BrandOptions.Count > 1;

    private List<long> _ids = [];

    public List<long> Ids
    {
        get => _ids;
        set
        {
            // Raises IdsText so the shown path text refreshes.
            _ids = value;
            OnPropertyChanged(nameof(IdsText));
        }
    }

    [ObservableProperty]
    private bool _isSet;

    public Func<CategoryOption, List<long>>? Expand { get; init; }

    public string IdsText => string.Join(" + ",
        Ids.Select(id => Options.FirstOrDefault(o => o.Id == id)?.Path ?? "#" + id));

    partial void OnChosenChanged(CategoryOption? value)
    {
        // Any change marks the row set; Ids stay unchanged when the choice is null or no Expand is
        // given.
        IsSet = true;
        if (value is not null && Expand is not null)
        {
            Ids = Expand(value);
        }
    }
}
