using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Licensing;

/// <summary>What the local record (and the check on the server) say about this PC
///	and this store. The verdict is the server's words; we only write it down.</summary>
public sealed record Entitlement
{
	public required LicenceState State { get; init; }
	public required Limits Limits { get; init; }
	public string Edition { get; init; } = "free";
	public LicenceClaims? Claims { get; init; }

	/// <summary>Why - the machine token it prints and the English over it.</summary>
	public string? Problem { get; init; }

	/// <summary>Time to ask the server again, from the signed claims.</summary>
	public bool ValidateDue { get; init; }

	/// <summary>
	/// A trial token that has fallen back to Free is not reported as a trial.
	/// </summary>
	public bool IsTrial => Claims?.Trial == true && State == LicenceState.Licensed;
	/// <summary>
	/// Free, Licensed and Unenforced are all allowed; only NotCovered blocks.
	/// </summary>
	public bool Allowed => State != LicenceState.NotCovered;

	/// <summary>Unenforced - everything is open: we never invent a licence that
	///	cannot be verified.</summary>
	public static readonly Entitlement Unenforced = new()
	{ State = LicenceState.Unenforced, Limits = Limits.Unlimited, Edition = "unlimited" };

	public static Entitlement Evaluate(
		LicenceRecord? rec, string siteId, string deviceHash,
		DateTimeOffset now, LicenceVerifier verifier, bool freeAvailable)
	{
		// With no stored token the store is on Free and has no problem to report.
		if (rec is null || string.IsNullOrEmpty(rec.Token)) return Free(null);

		LicenceClaims c;
		try
		{
			c = verifier.Verify(rec.Token!);
		}
		catch (LicenceTokenException)
		{
			// A token that fails verification keeps no claims, since nothing in it can be
			// believed.
			return Free("unverified");
		}

		// The site id must match exactly, while the device hash is compared ignoring case.
		if (!string.Equals(c.SiteId, siteId, StringComparison.Ordinal)) return Free("other_store", c);
		if (!string.Equals(c.Device, deviceHash, StringComparison.OrdinalIgnoreCase)) return Free("other_pc", c);

		// A verdict the server wrote down on the way back - revoked, expired,
		// unknown, refunded, released, suspended, over_limit, invalid_token - is
		// not undone by claims that still have life left in them.
		if (rec.Verdict is { } stored) return Free(stored, c);

		// An expired trial is a trial ended; an expired paid licence is
		// Expired. The renewal message on screen then names the right thing.
		if (c.Expires is { } expiry && now >= expiry)
			return Free(c.Trial ? "trial_ended" : "expired", c);
		// Expiry is checked before the offline grace, so an expired licence reports its expiry and
		// not offline_too_long.
		if (now >= c.GraceUntil) return Free("offline_too_long", c);

		// Validated at least once, and nothing since has taken it off.
		return new Entitlement
		{
			State = LicenceState.Licensed,
			Limits = c.Limits,
			Edition = c.Edition,
			Claims = c,
			ValidateDue = now >= c.ValidateAfter
		};

		// Without a usable licence the store falls back to Free, when Free is
		// still open on this PC.
		Entitlement Free(string? problem, LicenceClaims? claims = null) => new()
		{
			State = freeAvailable
				? LicenceState.Free
				: LicenceState.NotCovered,
			Limits = Limits.Free,
			Edition = "free",
			Problem = problem,
			Claims = claims
		};
	}
}
