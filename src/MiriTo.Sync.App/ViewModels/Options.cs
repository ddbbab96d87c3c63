/*
 * Defines view-model rows for pickers and tables: a labelled option wrapper, a column-mapping row
 * whose cost warning follows its role, a price-rule row whose toggle writes straight to its rule,
 * and a detected-pattern row that builds localized text. Rows raise change notifications through
 * the MVVM toolkit's ObservableObject.
 */
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Pricing;

namespace MiriTo.Sync.App.ViewModels;

public sealed record Option<T>(T Value, string Label)
{
    /// <summary>
    /// Returning Label lets list controls that show an item's string display the label instead of
    /// the record's printed form.
    /// </summary>
    public override string ToString() => Label;
}

// A mapping-table row: a spreadsheet column with a role picker.
public sealed partial class ColumnRow : ObservableObject
{
    public int Index { get; init; }
    public string Letter { get; init; } = "";
    public string Header { get; init; } = "";
    public string Samples { get; init; } = "";

    [ObservableProperty]
    private ColumnRole _role;

    /// <summary>
    /// ShowCostWarning is computed from Role, so it needs its own notification whenever Role
    /// changes.
    /// </summary>
    partial void OnRoleChanged(ColumnRole value) => OnPropertyChanged(nameof(ShowCostWarning));

    public bool LooksConfidential { get; init; }

    public bool ShowCostWarning => LooksConfidential && Role != ColumnRole.NotUsed;
}

public sealed class RuleRow : ObservableObject
{
    public PriceRule Rule { get; }
    public RuleRow(PriceRule r, string summary) { Rule = r; Summary = summary; }
    public string Name => Rule.Name;
    public string Summary { get; }
    public bool Enabled
    {
        get => Rule.Enabled;
        // The value is written into the PriceRule object the row holds.
        set { Rule.Enabled = value; OnPropertyChanged(nameof(Enabled)); }
    }
}

// A learned pattern offered in the wizard's review step.
public sealed partial class DetectedRow : ObservableObject
{
    public required DetectedPattern Pattern { get; init; }
    [ObservableProperty] private bool _accept = true;

    /// <summary>
    /// With a discount percent, localized discount text is shown; otherwise the factor alone, so
    /// 0.85 prints "× 0.85".
    /// </summary>
    public string Title => Pattern.AsDiscountPercent is { } pct
        ? Loc.F("Wizard.PatternDiscount", Pattern.Factor.ToString("0.######"), pct.ToString("0.##"))
        : $"× {Pattern.Factor:0.####}";

    /// <summary>
    /// Categories are joined with ", ", so A and B give "A, B".
    /// </summary>
    public string Detail => string.Join(", ", Pattern.Categories) ?? "";

    public string Fit => Loc.F(
        "Wizard.PatternFit",
        Pattern.ExactFits,
        Pattern.Items,
        Loc.I["Rounding." + Pattern.Rounding.Mode],
        Pattern.Rounding.Step);
}
