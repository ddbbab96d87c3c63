/*
 * Lets the user give a product's lines a group name and a variant attribute, which is either one
 * of the store's attributes or a custom name that applies to this product only. The constructor
 * lists the store attributes, adds a final "this product only" choice, and hooks each Line's
 * Changed callback to Note. Note refreshes that line's store note and then the summary under the
 * attribute box. When the attribute changes, values that match a store term are rewritten in that
 * term's spelling. Ask opens the dialog as a modal window and builds a VariantGroup once Ok_Click
 * has validated the input.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.ComponentModel;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;

namespace MiriTo.Sync.App.Views;

public partial class VariantsDialog : Window
{
    private readonly List<Line> _lines;

    private VariantsDialog(string name, IReadOnlyList<StoreAttribute> attributes,
        long attributeId, string? customName, List<Line> lines)
    {
        InitializeComponent();
        _lines = lines;
        NameBox.Text = name;
        CustomBox.Text = customName ?? "";
        var choices = attributes.OrderBy(a => a.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(a => new Choice(a, Loc.F("Variants.StoreAttribute", a.Name, a.Terms.Count)))
            .ToList();
        choices.Add(new Choice(null, Loc.I["Variants.OnlyThisProduct"]));
        AttributeBox.ItemsSource = choices;
        // Picks the choice whose attribute Id is positive and equal to attributeId; otherwise it
        // picks the trailing null choice, so an attributeId of 0 opens the dialog on "this product
        // only".
        AttributeBox.SelectedItem = choices.FirstOrDefault(c => c.Attribute is { Id: > 0 } && c.Attribute.Id == attributeId) ?? choices[^1];
        foreach (var l in lines)
        {
            // The callback is attached before the grid is bound, so later edits refresh the notes;
            // the loop below fills the initial notes once.
            l.Changed = () => Note(l);
        }
        LinesGrid.ItemsSource = lines;
        foreach (var l in lines)
        {
            Note(l);
        }
        Loaded += (_, _) => { NameBox.Focus(); NameBox.SelectAll(); };
    }

    /// <summary>The store attribute picked in the box, or null for this product only.</summary>
    private StoreAttribute? Chosen => (AttributeBox.SelectedItem as Choice)?.Attribute;

    private void Note(Line l)
    {
        // A blank value, or no store attribute chosen, gives an empty note. A value whose found
        // term has exactly the trimmed spelling gives "existing", a term spelled differently gives
        // "existing as" with the term's name, and no term gives "new option".
        l.StoreNote = Chosen is { } a && l.Value.Trim().Length > 0
            ? AttributeMatcher.FindTerm(a, l.Value) is { } t
                ? t.Name.Equals(l.Value.Trim(), StringComparison.Ordinal)
                    ? Loc.I["Variants.Existing"]
                    : Loc.F("Variants.ExistingAs", t.Name)
                : Loc.I["Variants.NewOption"]
            : "";
        UpdateAttributeNote();
    }

    private void UpdateAttributeNote()
    {
        if (Chosen is not { } a)
        {
            AttributeNote.Text = Loc.I["Variants.OnlyThisProductNote"];
            return;
        }
        // Counts the non-blank values that have no matching term, so two new values out of three
        // lines give the "some new" text with 2.
        var newCount = _lines.Count(l =>
            l.Value.Trim().Length > 0 && AttributeMatcher.FindTerm(a, l.Value) is null);
        AttributeNote.Text = newCount == 0
            ? Loc.F("Variants.AllExist", a.Name)
            : Loc.F("Variants.SomeNew", newCount, a.Name);
    }

    private void Attribute_Changed(object sender, SelectionChangedEventArgs e)
    {
        var a = Chosen;
        // The custom name box is shown only when no store attribute is chosen, because otherwise
        // the attribute's own name is used.
        CustomBox.Visibility = a is null ? Visibility.Visible : Visibility.Collapsed;
        if (a is not null)
        {
            // Assigning a changed Value goes through the setter, which calls Note. The loop below
            // still covers lines whose value stayed the same.
            foreach (var l in _lines)
            {
                if (AttributeMatcher.FindTerm(a, l.Value) is { } t)
                {
                    l.Value = t.Name;  //the existing option's own spelling, so it matches as one choice
                }
            }
        }
        foreach (var l in _lines)
        {
            Note(l);
        }
    }

    /// <summary>Builds the dialog with the given lines, for the self-test.</summary>
    public static VariantsDialog ForSelfTest(IReadOnlyList<StoreAttribute> attributes, List<Line> lines)
    {
        // When no attribute is guessed, the id is 0, so the dialog opens on "this product only".
        var guess = AttributeMatcher.Best(attributes, lines.Select(l => l.Value).ToList());
        return new VariantsDialog("Self-test product", attributes, guess?.Id ?? 0, "Size", lines)
        {
            Owner = Application.Current?.MainWindow
        };
    }

    public static VariantGroup? Ask(string name, IReadOnlyList<StoreAttribute> attributes,
        long attributeId, string? customName, List<Line> lines)
    {
        var owner = Application.Current?.MainWindow;
        var dlg = new VariantsDialog(name, attributes, attributeId, customName, lines)
        {
            Owner = owner,
            FlowDirection = owner?.FlowDirection ?? FlowDirection.LeftToRight
        };
        // ShowDialog returns true only after Ok_Click sets DialogResult; cancelling or closing the
        // window gives null.
        if (dlg.ShowDialog() != true)
        {
            return null;
        }
        var chosen = dlg.Chosen;
        return new VariantGroup
        {
            Name = dlg.NameBox.Text.Trim(),
            //The store's own spelling of the chosen attribute; otherwise what the owner typed.
            Attribute = chosen?.Name ?? dlg.CustomBox.Text.Trim(),
            AttributeId = chosen?.Id ?? 0,
            Members = lines.Select(l => new VariantMember { Code = l.Code, Value = l.Value.Trim() }).ToList()
        };
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Pushes a grid cell that is still being edited into Line.Value, so the checks below see
        // the typed text.
        LinesGrid.CommitEdit();
        var values = _lines.Select(l => l.Value.Trim()).ToList();
        var attribute = Chosen?.Name ?? CustomBox.Text.Trim();
        // Limits after trimming: name 1–200 characters, attribute 1–50, each value 1–100. Values
        // must also be distinct when case is ignored.
        if (NameBox.Text.Trim().Length is 0 or > 200)
        {
            ErrorText.Text = Loc.I["Variants.NeedName"];
            return;
        }
        if (attribute.Length is 0 or > 50)
        {
            ErrorText.Text = Loc.I["Variants.NeedAttribute"];
            return;
        }
        if (values.Any(v => v.Length is 0 or > 100) || values.Distinct(StringComparer.OrdinalIgnoreCase).Count() != values.Count)
        {
            ErrorText.Text = Loc.I["Variants.NeedValues"];
            return;
        }
        //Options the store already knows can't appear twice.
        if (Chosen is { } a && values.Select(v => AttributeMatcher.FindTerm(a, v)?.Id ?? -1)
                .Where(id => id > 0).GroupBy(id => id).Any(g => g.Count() > 1))
        {
            // Reached when two typed values resolve to the same store term Id. Values with no term
            // map to -1 and are filtered out, so any number of new options pass.
            ErrorText.Text = Loc.I["Variants.NeedValues"];
            return;
        }
        DialogResult = true;
    }

    /// <summary>
    /// A null Attribute is the "this product only" choice.
    /// </summary>
    public sealed record Choice(StoreAttribute? Attribute, string Label);

    public sealed class Line : ObservableObject
    {
        private string _value = "", _storeNote = "";

        public required string Code { get; init; }
        public required string Description { get; init; }

        public string Value
        {
            get => _value;
            set
            {
                // SetProperty returns false when the value is unchanged, so Changed fires only on
                // a real change; null is stored as an empty string.
                if (SetProperty(ref _value, value ?? ""))
                {
                    Changed?.Invoke();
                }
            }
        }

        /// <summary>What this value means on the store, for the column.</summary>
        public string StoreNote
        {
            get => _storeNote;
            set => SetProperty(ref _storeNote, value);
        }

        /// <summary>
        /// Set by the dialog's constructor to refresh this line's note.
        /// </summary>
        internal Action? Changed { get; set; }
    }
}
