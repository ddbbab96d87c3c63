/*
 * View-model rows for a store review screen. LookAlikeRow lets the user choose which term of a
 * look-alike group to keep, and writes that choice back into the group. The category, brand,
 * attribute and option rows are read-only summaries. VariantCheckRow edits a product's own
 * attribute value in place and compares it with the store attribute's terms through
 * AttributeMatcher.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using MiriTo.Sync.App.Services;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;

namespace MiriTo.Sync.App.ViewModels;

public sealed record KeepChoice(StoreAttributeTerm Term, string Label)
{
	/// <summary>
	/// List controls show the label text instead of the record's default text.
	/// </summary>
	public override string ToString() => Label;
}

public sealed partial class LookAlikeRow : ObservableObject
{
	private KeepChoice _keep = null!;

	public required LookAlikeGroup Group { get; init; }
	public required IReadOnlyList<KeepChoice> Choices { get; init; }

	[ObservableProperty] private bool _include = true;

	public KeepChoice Keep
	{
		get => _keep;
		set
		{
			// A null is ignored, and SetProperty returns false for an unchanged value, so the
			// group is updated and dependents are notified only on a real change.
			if (value is null || !SetProperty(ref _keep, value)) return;
			Group.Keep = value.Term;
			// Options and Changes are computed from the group, so they are notified by hand after
			// the group's Keep changes.
			OnPropertyChanged(nameof(Options));
			OnPropertyChanged(nameof(Changes));
		}
	}

	public string Options => string.Join("  ·  ", Group.Terms.Select(Label));
	public int Changes => Group.ProductsToChange;

	public static string Label(StoreAttributeTerm t) => Loc.F("Store.TermLabel", t.Name, t.Slug, t.Uses);
}

public sealed class StoreCategoryRow
{
	public required string Path { get; init; }
	public int Count { get; init; }
	public string FromFile { get; init; } = "";
}

public sealed class StoreBrandRow
{
	public required string Name { get; init; }
	public int Count { get; init; }
	public string FromFile { get; init; } = "";
}

public sealed class StoreAttributeRow
{
	public required StoreAttribute Attribute { get; init; }
	public required List<StoreOptionRow> Rows { get; init; }

	public string Name => Attribute.Name;
	public int Options => Attribute.Terms.Count;
	public int Uses => Attribute.Terms.Sum(t => t.Count);
	public int Similar { get; init; }
}

public sealed class StoreOptionRow
{
	public required string Name { get; init; }
	public int Count { get; init; }
	public string SameAs { get; init; } = "";
}

/// <summary>
/// One product's own value of an attribute, checked against the store's options: an existing option,
/// one matched under another spelling, or a new one.
/// </summary>
public sealed class VariantCheckRow : ObservableObject
{
	public required VariantGroup Group { get; init; }
	public required VariantMember Member { get; init; }
	public IReadOnlyList<string> Options { get; init; } = [];

	/// <summary>Null when the attribute is the product's own custom one.</summary>
	public StoreAttribute? Attribute { get; init; }
	public string Product => Group.Name;
	/// <summary>
	/// When AttributeId is not positive, a localized suffix is added to the name.
	/// </summary>
	public string AttributeName => Group.AttributeId > 0
		? Group.Attribute : Group.Attribute + " " + Loc.I["Store.OnlyThisProduct"];
	public string Code => Member.Code;
	public bool CanPick => Attribute is not null;
	internal Action? Saved { get; init; }

	/// <summary>What the product itself says — editable, and saved straight away.</summary>
	public string Value
	{
		get => Member.Value;
		set
		{
			string trimmed = (value ?? "").Trim();
			// An empty value after trimming, or one equal to the current value, is dropped, so
			// nothing is saved and no notification is raised.
			if (trimmed.Length == 0 || trimmed == Member.Value) return;
			Member.Value = trimmed;
			OnPropertyChanged();
			// Status and IsNew are computed from Member.Value, so they are refreshed too.
			OnPropertyChanged(nameof(Status));
			OnPropertyChanged(nameof(IsNew));
			Saved?.Invoke();
		}
	}

	/// <summary>The value matches no option of the attribute — sending it would create a new option.</summary>
	public bool IsNew => Attribute is not null && AttributeMatcher.FindTerm(Attribute, Member.Value) is null;

	public string Status
	{
		get
		{
			if (Attribute is null) return Loc.I["Store.CustomAttribute"];
			StoreAttributeTerm? term = AttributeMatcher.FindTerm(Attribute, Member.Value);
			if (term is null) return Loc.I["Variants.NewOption"];
			// A term whose name equals the value exactly counts as existing; a term matched under
			// another spelling shows the store's own name.
			return term.Name == Member.Value ? Loc.I["Variants.Existing"] : Loc.F("Variants.ExistingAs", term.Name);
		}
	}
}
