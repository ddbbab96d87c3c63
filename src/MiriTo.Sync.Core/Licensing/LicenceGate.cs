using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;

namespace MiriTo.Sync.Core.Licensing;

/// <summary>What this store may still use. Every block is something a person
///	could do a minute ago; the sync asks before it writes or publishes
///	anything. Shapers - what goes out - are never among them.</summary>
public sealed record LicenceBlock(string Code, int Value = 0, int Limit = 0)
{
	// A closed vocabulary: the site answers 402 with one of these codes, the
	// clientProduct refuses with one before it touches the page. Anything the other
	// end has not heard of still reads as itself, not as silence.
	public const string StoreNotCovered = "store_not_covered";
	public const string ProfileLimit = "profile_limit";
	public const string PerRun = "per_run";
	public const string Drafts = "drafts";
	public const string Variations = "variations";
	public const string Pictures = "pictures";
	public const string PricingRules = "pricing_rules";
	public const string AutoSync = "auto_sync";
	public const string Cli = "cli";

	/// <summary>The English of it - one sentence as the clientProduct and the site
	///	both show it on screen, with no extra comment: the object is simple
	///	enough to say as it is, and the clientProduct is the one that says it.
	///	Somebody else's tongue is the clientProduct's business, not the object's.</summary>
	public string English => Code switch
	{
		StoreNotCovered =>
			"This store has no licence on this PC, and the Free edition is already used " +
			"for another store.",
		ProfileLimit =>
			$"This edition allows {Limit} profile(s) for a store; this profile is number {Value}.",
		PerRun =>
			$"This sync would change {Value} products; this edition allows up to {Limit} " +
			"per sync.",
		Drafts =>
			"Creating new products needs MiriTo Sync Pro or Business.",
		Variations =>
			"Products with variants need MiriTo Sync Pro or Business.",
		Pictures =>
			"Sending pictures needs MiriTo Sync Pro or Business.",
		PricingRules =>
			"This profile changes prices with pricing rules (markup, rounding or rules " +
			"per category), which need MiriTo Sync Pro or Business.",
		AutoSync =>
			"Automatic syncs (at set times or when the file changes) need MiriTo Sync " +
			"Pro or Business.",
		Cli =>
			"The command line needs MiriTo Sync Business.",
		_ => Code
	};

	/// <summary>
	/// String interpolation and logs show the sentence instead of the record's fields.
	/// </summary>
	public override string ToString() => English;
}

/// <summary>Thrown by the sync itself when a caller got past the clientProduct's own
///	check - the site, a bare revalidation, anything that never shows the
///	dialog. A block that reaches here is a bug at the door, not a warning:
///	nothing half-way has been done when it fires.</summary>
public sealed class LicenceLimitException : InvalidOperationException
{
	/// <summary>
	/// The message is every block's sentence joined with spaces, in list order.
	/// </summary>
	public LicenceLimitException(IReadOnlyList<LicenceBlock> blocks)
		: base(string.Join(" ", blocks.Select(b => b.English))) => Blocks = blocks;

	public IReadOnlyList<LicenceBlock> Blocks { get; }
}

public static class LicenceGate
{
	/// <summary>Rules that actually move a price - a category rule reads the
	///	category in every mode ("one rule per category" is the common setup),
	///	two rules acting at once always did, and a single rule that changes
	///	nothing is allowed.</summary>
	public static bool UsesPricingRules(Profile p)
	{
		// Disabled rules and KeepWebsite rules never count as pricing rules.
		var act = p.PriceRules.Where(r => r.Enabled
			&& r.Formula != PriceFormula.KeepWebsite).ToList();
		if (act.Count == 0) return false;
		if (act.Count > 1) return true;

		var r = act[0];
		// A single rule is exempt only when it leaves every regular price as it is: all products,
		// no minimum price, and x1, /1, +0 or a 0% margin. Any category scope counts even with a
		// neutral value.
		if (r.Scope.Kind == ScopeKind.All
			&& r.Target == PriceTarget.Regular
			&& r.MinPrice is null
			&& ((r.Formula is PriceFormula.Multiply or PriceFormula.Divide && r.Value == 1m)
				|| (r.Formula == PriceFormula.MarginPercent && r.Value == 0m)
				|| (r.Formula == PriceFormula.AddAmount && r.Value == 0m)))
			return false;

		return true;
	}

	/// <summary>Which number this profile is among the store's - so a profile
	///	saved after the limit is reached is the one that says so, while the
	///	ones already in use keep running. A tie in the recorded time takes
	///	them in the order their ids are written.</summary>
	public static int ProfileNumber(IEnumerable<Profile> all, Profile p) =>
		all.Count(x => x.StoreSiteId == p.StoreSiteId
			&& x.Id != p.Id
			&& (x.CreatedAt < p.CreatedAt
				|| (x.CreatedAt == p.CreatedAt
					&& string.CompareOrdinal(x.Id, p.Id) < 0))) + 1;

	/// <summary>
	/// existing is the count already saved: with a limit of 1 and 1 existing, the block reports
	/// profile 2 of 1.
	/// </summary>
	public static LicenceBlock? CheckNewProfile(Entitlement e, int existing)
	{
		if (!e.Allowed)
			return new(LicenceBlock.StoreNotCovered);
		// A null Profiles limit means no limit.
		if (e.Limits.Profiles is { } max && existing >= max)
			return new(LicenceBlock.ProfileLimit, existing + 1, max);
		return null;
	}

	public static LicenceBlock? CheckAutoSync(Entitlement e)
	{
		if (!e.Allowed)
			return new(LicenceBlock.StoreNotCovered);
		return e.Limits.AutoSync ? null : new LicenceBlock(LicenceBlock.AutoSync);
	}

	/// <summary>What may be pushed to this store now. The number of products
	///	counted is the number that moved (<see cref="RunBuilder.CountProducts"/>).</summary>
	public static List<LicenceBlock> CheckPublish(Entitlement e, Profile profile,
		int profileNumber, IEnumerable<PlannedChange> selected,
		IReadOnlyCollection<PlannedDraft> drafts, bool pictures)
	{
		var blocks = new List<LicenceBlock>();

		// A store that is not covered gets only this block; no other limit is checked.
		if (!e.Allowed)
		{
			blocks.Add(new(LicenceBlock.StoreNotCovered));
			return blocks;
		}

		Limits l = e.Limits;
		// profileNumber is 1-based, hence >: with a limit of 1, profile 1 runs and profile 2 is
		// blocked.
		if (l.Profiles is { } maxProfiles && profileNumber > maxProfiles)
			blocks.Add(new(LicenceBlock.ProfileLimit, profileNumber, maxProfiles));

		var selectedList = selected.ToList();
		// Drafts that are already blocked count toward no limit.
		var draftsList = drafts.Where(d => d.Blocked is null).ToList();

		if (l.MaxProductsPerRun is { } maxRun)
		{
			// Changes and drafts are counted together against the per-sync limit.
			var moved = RunBuilder.CountMoved(selectedList, draftsList);
			if (moved > maxRun)
				blocks.Add(new(LicenceBlock.PerRun, moved, maxRun));
		}

		if (!l.Drafts && draftsList.Count > 0)
			blocks.Add(new(LicenceBlock.Drafts));

		// A draft with a Group is a product with variants.
		if (!l.Variations && draftsList.Any(d => d.Group is not null))
			blocks.Add(new(LicenceBlock.Variations));

		if (!l.Pictures && pictures)
			blocks.Add(new(LicenceBlock.Pictures));

		// Pricing rules block only when a selected change actually moves a price and the rules are
		// not the neutral single rule.
		if (!l.PricingRules && selectedList.Any(c => c.ChangesPrice)
			&& UsesPricingRules(profile))
			blocks.Add(new(LicenceBlock.PricingRules));

		// All blocks are returned together; an empty list means the publish may go ahead.
		return blocks;
	}
}
