using System.Windows;
using System.Windows.Controls;

using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.App.Services;

namespace MiriTo.Sync.App.Views;

/// <summary>
/// Pick a product that already has variants, and add these lines to that product's existing variants
/// — or add them to a single product that is not a variant yet, turning it into one.
/// </summary>
public partial class AddToProductDialog : Window
{
    /// <summary>
    /// Read-only row for the products grid. Kind and Options are computed from the wrapped item
    /// each time they are read.
    /// </summary>
    public sealed class ProductRow
    {
        public ProductRow(StoreItem item) => Item = item;

        public StoreItem Item { get; }
        public string Sku => Item.Sku;
        public string Name => Item.Name;
        /// <summary>
        /// Only "variable" items name their attribute. Every other type gets the simple label, and
        /// the list holds only variable and simple items.
        /// </summary>
        public string Kind => Item.Type == "variable" ? Loc.F("AddTo.KindVariable", Item.VarAttribute?.Name ?? "") : Loc.I["AddTo.KindSimple"];
        public string Options => Item.VarAttribute is { } v ? string.Join(", ", v.Options) : "";
    }

    /// <summary>
    /// Variable products that have an attribute, plus simple products, sorted by name. Filter only
    /// ever shows a subset of this list.
    /// </summary>
    private readonly List<ProductRow> _all;
    private readonly IReadOnlyList<StoreAttribute> _attributes;
    private readonly List<VariantsDialog.Line> _lines;

    private AddToProductDialog(IEnumerable<StoreItem> catalogue, IReadOnlyList<StoreAttribute> attributes, List<VariantsDialog.Line> lines, string search)
    {
        InitializeComponent();
        this._attributes = attributes;
        this._lines = lines;

        // Everything can take variants: existing variable products, and single products we can convert.
        _all = catalogue.Where(i => i.Type == "variable" && i.VarAttribute is not null || i.Type == "simple")
            .OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(i => new ProductRow(i)).ToList();

        var choices = attributes.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(a => new VariantsDialog.Choice(a, Loc.F("Variants.StoreAttribute", a.Name, a.Terms.Count))).ToList();
        choices.Add(new VariantsDialog.Choice(null, Loc.I["Variants.OnlyThisProduct"]));

        AttributeBox.ItemsSource = choices;
        // The first store attribute, in name order, that AttributeMatcher.Best accepts for the
        // import values is preselected. choices[^1] always exists because the null "only this
        // product" choice is appended last.
        AttributeBox.SelectedItem = choices.FirstOrDefault(c => c.Attribute is { } a &&
            AttributeMatcher.Best(new[] { a }, lines.Select(l => l.Value).ToList()) is not null) ?? choices[^1];

        // When an import line matches a term of the product's attribute, show the existing handle instead
        // of inventing a new one — exactly the case you have when re-importing a file.
        foreach (var l in lines) l.Changed = () => Note(l);

        LinesGrid.ItemsSource = lines;
        SearchBox.Text = search;
        // Filter must run before Show(null). Show(null) goes through Attribute_Changed, so every
        // line gets its first note before the dialog appears.
        Filter();
        Show(null);

        Loaded += (_, _) =>
        {
            SearchBox.Focus();
            SearchBox.SelectAll();
        };
    }

    /// <summary>
    /// Every derived property (Converting, StoreAttr, Taken) follows the grid selection, so nothing
    /// has to be cached when the pick changes.
    /// </summary>
    private ProductRow? Picked => ProductsGrid.SelectedItem as ProductRow;

    /// <summary>A single product that is not a variant yet — the import will turn it into one.</summary>
    private bool Converting => Picked?.Item.Type == "simple";

    // The attribute the new values are crawled against and saved under.
    private StoreAttribute? StoreAttr => Picked?.Item.VarAttribute is { } v
        ? (v.AttributeId > 0 ? _attributes.FirstOrDefault(a => a.Id == v.AttributeId) : null)
        : (AttributeBox.SelectedItem as VariantsDialog.Choice)?.Attribute;

    // -------- product search

    private void Search_Changed(object sender, TextChangedEventArgs e) => Filter();

    private void Filter()
    {
        // Each space-separated word must occur in "Sku Name", ignoring case. An empty search keeps
        // every row, and only the first 300 matches are listed.
        var words = SearchBox.Text.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var keep = Picked;
        ProductsGrid.ItemsSource = _all.Where(p => words.All(w =>
            (p.Sku + " " + p.Name).Contains(w, StringComparison.CurrentCultureIgnoreCase))).Take(300).ToList();
        // Replacing ItemsSource drops the selection, so the previous pick is set again to survive
        // typing in the search box.
        if (keep is not null) ProductsGrid.SelectedItem = keep;
    }

    private void Product_Changed(object sender, SelectionChangedEventArgs e) => Show(Picked);

    private void Show(ProductRow? p)
    {
        ErrorText.Text = "";
        ConvertPanel.Visibility = p is not null && Converting ? Visibility.Visible : Visibility.Collapsed;

        if (p is null)
        {
            VariesNote.Text = Loc.I["AddTo.PickFirst"];
        }
        else if (Converting)
        {
            ConvertNote.Text = Loc.F("AddTo.ConvertNote", p.Name, p.Sku.Length > 0 ? p.Sku : "—");
            VariesNote.Text = Loc.I["AddTo.NewVariants"];

            // No own value given yet — start from what the value would be if this product became a variant.
            if (OwnValueBox.Text.Trim().Length == 0)
            {
                var after = _lines.Select(l => l.Description).Append(p.Name).ToList();
                var guess = VariantNaming.Suggest(after);
                // Suggest gets the line descriptions plus the product name. For 3 lines that is 4
                // texts, and the guess is kept only if 4 members come back; the last member is
                // this product's value.
                OwnValueBox.Text = guess.Members.Count == _lines.Count + 1 ? guess.Members[^1] : ""; // only accept a clean shape
            }
        }
        else
        {
            // Non-null here: a row that is not simple is variable, and _all keeps only variable
            // items with an attribute.
            VariesNote.Text = Loc.F("AddTo.VariesBy", p.Item.VarAttribute!.Name, string.Join(", ", p.Item.VarAttribute!.Options));
        }

        // Attribute_Changed never reads its event args, so passing null is fine.
        Attribute_Changed(this, null!);
    }

    /// <summary>
    /// Converting needs an attribute: a present one is used, a missing one may be picked or typed here.
    /// The value choice then comes out right by itself.
    /// </summary>
    private void Attribute_Changed(object sender, SelectionChangedEventArgs e)
    {
        // The custom name box is only needed when converting with "only this product" chosen.
        CustomBox.Visibility = Converting && (AttributeBox.SelectedItem as VariantsDialog.Choice)?.Attribute is null
            ? Visibility.Visible : Visibility.Collapsed;

        // For a variable product this is its own attribute, looked up by id among the store
        // attributes. An id of 0 yields null, so no term matching happens. Otherwise it is the
        // attribute chosen in the box.
        var store = StoreAttr;
        if (store is not null)
            foreach (var l in _lines)
            {
                // An import line that is exactly one of the attribute's terms means that term, not a new handle.
                var term = AttributeMatcher.FindTerm(store, l.Value);
                // Setting Value fires the line's Changed callback, which re-notes that line.
                if (term is not null) l.Value = term.Name;
            }

        // Lines whose value did not change still need a new note, because the attribute or the
        // taken values may have changed.
        foreach (var l in _lines) Note(l);
    }

    // -------- lines and values

    private IEnumerable<string> Taken => Picked?.Item.VarAttribute?.Options
        ?? (Converting && OwnValueBox.Text.Trim().Length > 0 ? new List<string> { OwnValueBox.Text.Trim() } : new List<string>());

    /// <summary>
    /// Taken is the variable product's options, or the own value when converting, or nothing. A
    /// match is either case-insensitive equality or equal normalized forms.
    /// </summary>
    private bool IsTaken(string value) => Taken.Any(t =>
        t.Equals(value.Trim(), StringComparison.OrdinalIgnoreCase) ||
        AttributeMatcher.Normalize(t) == AttributeMatcher.Normalize(value));

    private void Note(VariantsDialog.Line l)
    {
        var v = l.Value.Trim();
        // Empty values get no note. An already taken value outranks any term match, and without a
        // store attribute the note is blank.
        l.StoreNote = v.Length == 0 ? "" : IsTaken(v) ? Loc.I["AddTo.AlreadyVariant"]
            : StoreAttr is { } s ? AttributeMatcher.FindTerm(s, v) is { } term
                ? term.Name.Equals(v, StringComparison.Ordinal) ? Loc.I["Variants.Existing"] : Loc.F("Variants.ExistingAs", term.Name)
                : Loc.I["Variants.NewOption"] : "";
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Commit a cell still being edited so its text reaches Value before validation.
        LinesGrid.CommitEdit();
        var values = _lines.Select(l => l.Value.Trim()).ToList();
        var own = OwnValueBox.Text.Trim();
        var custom = (AttributeBox.SelectedItem as VariantsDialog.Choice)?.Attribute?.Name ?? CustomBox.Text.Trim();

        if (Picked is null) { ErrorText.Text = Loc.I["AddTo.PickFirst"]; return; }
        // Own value 1–100 characters, attribute name 1–50, each value 1–100 and unique ignoring
        // case.
        if (Converting && (own.Length == 0 || own.Length > 100)) { ErrorText.Text = Loc.I["AddTo.NeedOwnValue"]; return; }
        if (Converting && (custom.Length == 0 || custom.Length > 50)) { ErrorText.Text = Loc.I["Variants.NeedAttribute"]; return; }
        if (values.Any(v => v.Length == 0 || v.Length > 100) || values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Count)
        {
            ErrorText.Text = Loc.I["Variants.NeedValues"]; return;
        }
        if (values.Any(IsTaken)) { ErrorText.Text = Loc.I["AddTo.AlreadyVariantError"]; return; }
        DialogResult = true;
    }

    // -------- the answer

    /// <summary>
    /// Asks which variants become part of which product. Null when cancelled or nothing is picked.
    /// </summary>
    public static VariantGroup? Ask(IEnumerable<StoreItem> catalogue, IReadOnlyList<StoreAttribute> attributes,
        List<VariantsDialog.Line> lines, string search)
    {
        var owner = Application.Current?.MainWindow;
        var dialog = new AddToProductDialog(catalogue, attributes, lines, search)
            { Owner = owner, FlowDirection = owner?.FlowDirection ?? FlowDirection.LeftToRight };
        // Ok_Click refuses to close without a pick, so a null pick here means cancel.
        if (dialog.ShowDialog() != true || dialog.Picked is not { } picked) return null;

        var members = lines.Select(l => new VariantMember { Code = l.Code, Value = l.Value.Trim() }).ToList();

        // An existing variable product keeps its attribute and gets no ParentValue.
        if (picked.Item.VarAttribute is { } v) return new VariantGroup
        {
            ParentId = picked.Item.Id, Name = picked.Name,
            Attribute = v.Name, AttributeId = v.AttributeId, Members = members,
        };

        // The single product becomes a variant with its own value, so its children get their own page.
        var attr = (dialog.AttributeBox.SelectedItem as VariantsDialog.Choice)?.Attribute;
        // A typed attribute has no store id and is sent with AttributeId 0.
        return new VariantGroup
        {
            ParentId = picked.Item.Id, ParentValue = dialog.OwnValueBox.Text.Trim(), Name = picked.Name,
            Attribute = attr?.Name ?? dialog.CustomBox.Text.Trim(), AttributeId = attr?.Id ?? 0, Members = members,
        };
    }

    /// <summary>Self-test without modality: the UI Automation tests open the dialog without blocking.</summary>
    public static AddToProductDialog ForSelfTest(IEnumerable<StoreItem> catalogue, IReadOnlyList<StoreAttribute> attributes,
        List<VariantsDialog.Line> lines, string search) =>
        new(catalogue, attributes, lines, search) { Owner = Application.Current?.MainWindow };
}
