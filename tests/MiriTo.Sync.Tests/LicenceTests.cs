/*
 * Checks licence handling. Tokens not signed by a trusted key are refused, and
 * Entitlement.Evaluate falls back to Free or NotCovered. Free goes only to the earliest paired
 * store, PublishAsync refuses past the Free limits before reaching a store, and DeviceKeyStore
 * reads back only key files it can open. Forged signs tokens with a P-256 key made in the test,
 * and Preview builds a bare preview with n changes and m drafts.
 */
using System.Security.Cryptography;
using System.Text;
using MiriTo.Sync.Connectors;
using MiriTo.Sync.Core;
using MiriTo.Sync.Core.Licensing;
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Core.Store;
using MiriTo.Sync.Windows;
using MiriTo.Sync.Windows.Licensing;

namespace MiriTo.Sync.Tests;

public class LicenceTests
{
    [Theory]
    [InlineData("TESTK1", "unknown_key")]
    [InlineData("SYNCL1", "bad_signature")]
    public void Licence_not_signed_by_a_trusted_key_is_refused(string kid, string reason)
    {
        // TESTK1 is not a known key id, giving unknown_key. SYNCL1 is known, so the signature
        // check is what fails.
        var ex = Assert.Throws<LicenceTokenException>(() => LicenceService.Verifier.Verify(Forged(kid)));
        Assert.Equal(reason, ex.Reason);
    }

    [Theory]
    [InlineData(false, true, LicenceState.Free, null)]
    [InlineData(false, false, LicenceState.NotCovered, null)]
    [InlineData(true, true, LicenceState.Free, "unverified")]
    public void Without_a_verified_licence_the_store_gets_Free_or_nothing(bool forged, bool freeAvailable,
        LicenceState state, string? problem)
    {
        // The forged token names this very store and device, so only its signature stands between it and Licensed.
        var rec = forged ? new LicenceRecord { Token = Forged("SYNCL1") } : null;
        // Without a record, freeAvailable decides between Free and NotCovered. A forged record is
        // expected to end as Free with problem "unverified".
        var e = Entitlement.Evaluate(rec, "site", "device", DateTimeOffset.UtcNow, LicenceService.Verifier, freeAvailable);
        Assert.Equal((state, problem, "free"), (e.State, e.Problem, e.Edition));
        // The very same Limits.Free instance is expected, not an equal copy.
        Assert.Same(Limits.Free, e.Limits);
    }

    [Fact]
    public void Free_goes_to_the_first_paired_store_only()
    {
        var db = NewDb();
        // Saved out of order, and the later one sorts first by id: only PairedAt may decide.
        string first = "z" + Id(), second = "a" + Id();
        var t = DateTimeOffset.UtcNow;
        // The second store is saved first, with a PairedAt a day later.
        db.SaveStore(new StoreConnection { SiteId = second, SiteUrl = "https://b.example", PairedAt = t.AddDays(1) });
        db.SaveStore(new StoreConnection { SiteId = first, SiteUrl = "https://a.example", PairedAt = t });

        // Enforcement has to be on for the states below to hold.
        Assert.True(LicenceService.Enforced);
        Assert.Equal(LicenceState.Free, LicenceService.For(db, first).State);
        Assert.Equal(LicenceState.NotCovered, LicenceService.For(db, second).State);
        // 300 changes is exactly the Free limit per run, so nothing is blocked.
        Assert.Empty(LicenceService.CheckPublish(db, Preview(first, changes: 300, drafts: 0), false));
        Assert.Equal(LicenceBlock.StoreNotCovered,
            Assert.Single(LicenceService.CheckPublish(db, Preview(second, changes: 1, drafts: 0), false)).Code);
    }

    [Theory]
    [InlineData(301, 0, LicenceBlock.PerRun)]
    [InlineData(1, 1, LicenceBlock.Drafts)]
    public async Task Publishing_past_the_Free_limits_is_refused_before_anything_is_sent(int changes, int drafts, string code)
    {
        // No store at all: reaching it would fail with something other than the licence refusal.
        var ex = await Assert.ThrowsAsync<LicenceLimitException>(() =>
            LicenceService.Engine(NewDb()).PublishAsync(Preview(Id(), changes, drafts), null!, "manual"));
        // 301 changes trip only PerRun, and one draft trips only Drafts. A null store would fail
        // differently, so the block shows the refusal came first.
        Assert.Equal(code, Assert.Single(ex.Blocks).Code);
    }

    [Fact]
    public void Device_key_reads_back_on_this_account_and_a_key_sealed_elsewhere_reads_as_none()
    {
        string site = Id(), copied = Id();
        var seed = Ed25519.NewSeed();
        DeviceKeyStore.Save(site, seed);
        Assert.Equal(seed, DeviceKeyStore.Load(site));

        // What a file sealed under another account's key looks like from here: bytes that do not open.
        File.WriteAllBytes(Path.Combine(AppPaths.Keys, copied + ".key"), RandomNumberGenerator.GetBytes(60));
        // Sixty random bytes do not open, and Load is expected to return null rather than throw.
        Assert.Null(DeviceKeyStore.Load(copied));
    }

    /// <summary>A well-formed licence for "site"/"device" signed with a key made here, never a trusted one.</summary>
    static string Forged(string kid)
    {
        // The key is created here and disposed after signing, so no trusted key signs the token.
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var payload = B64Url.Encode(Encoding.UTF8.GetBytes(
            """{"typ":"licence","prod":"sync","v":1,"edition":"business","site_id":"site","device":"device","issued":"2025-01-01T00:00:00Z","validate_after":"2099-01-01T00:00:00Z","grace_until":"2099-01-01T00:00:00Z"}"""));
        // The token is prefix, key id and payload joined by dots, and the signature covers that
        // text as ASCII bytes.
        var signed = $"{LicenceVerifier.Prefix}.{kid}.{payload}";
        // The ECDSA signature over SHA-256 is base64url-encoded and appended after a final dot.
        return signed + "." + B64Url.Encode(key.SignData(Encoding.ASCII.GetBytes(signed), HashAlgorithmName.SHA256));
    }

    static Preview Preview(string siteId, int changes, int drafts)
    {
        var plan = new Plan();
        // Changes take row numbers 1 to n, and drafts continue from n + 1.
        for (var i = 1; i <= changes; i++)
            plan.Changes.Add(new PlannedChange { Row = new SourceRow { RowNumber = i, Code = "C" + i }, Item = new StoreItem { Id = i } });
        for (var i = 1; i <= drafts; i++)
            plan.Drafts.Add(new PlannedDraft { Row = new SourceRow { RowNumber = changes + i, Code = "N" + i } });
        // Profile and Store share siteId, with an empty catalogue and match set.
        return new Preview
        {
            Profile = new Profile { StoreSiteId = siteId }, File = new SourceFile(), Store = new StoreInfo { SiteId = siteId },
            Catalogue = [], Matches = new MatchSet(), Plan = plan,
        };
    }

    static LocalStore NewDb() => new(Path.Combine(TestHome.NewFolder(), "sync.db"));
    /// <summary>
    /// Takes the first 12 hex characters of a new GUID, written without dashes.
    /// </summary>
    static string Id() => Guid.NewGuid().ToString("n")[..12];
}
