/*
 * Checks LicenceGate.CheckPublish against the Free entitlement. It covers how many changed
 * products one run may carry, how many profiles may exist, and when pricing-rule prices, new
 * products and variant groups are refused. Each case builds PlannedChange or PlannedDraft lists by
 * hand and compares the returned block codes in the order they come back.
 */
using MiriTo.Sync.Core.Licensing;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;

namespace MiriTo.Sync.Tests;

public class CoreLicenceTests
{
    static readonly Entitlement Free = new() { State = LicenceState.Free, Limits = Limits.Free };

    /// <summary>
    /// Builds n changes with codes C1 to Cn and item ids 1 to n, each setting one field to "1". The
    /// field chosen decides whether the gate sees a stock change or a price change.
    /// </summary>
    static List<PlannedChange> Changes(int n, string field = "stock_quantity") => [.. Enumerable.Range(1, n).Select(i =>
    {
        var c = new PlannedChange { Row = new() { Code = $"C{i}" }, Item = new() { Id = i } };
        c.Set[field] = "1";
        return c;
    })];

    /// <summary>
    /// Reduces blocks to their codes so a test can compare the exact sequence.
    /// </summary>
    static string[] Codes(List<LicenceBlock> blocks) => [.. blocks.Select(b => b.Code)];

    [Fact]
    public void Free_edition_allows_300_products_a_sync_and_one_profile()
    {
        var p = new Profile();

        Assert.Empty(LicenceGate.CheckPublish(Free, p, 1, Changes(300), [], false));
        // 301 changes exceed the Free run limit of 300 by one, and the single expected block
        // carries both 301 and 300.
        Assert.Equal(new LicenceBlock(LicenceBlock.PerRun, 301, 300), Assert.Single(LicenceGate.CheckPublish(Free, p, 1, Changes(301), [], false)));
        // A count of 2 for the third argument is expected to yield ProfileLimit and nothing else.
        Assert.Equal([LicenceBlock.ProfileLimit], Codes(LicenceGate.CheckPublish(Free, p, 2, Changes(1), [], false)));
        Assert.Equal([LicenceBlock.StoreNotCovered], Codes(LicenceGate.CheckPublish(
            Free with { State = LicenceState.NotCovered }, p, 1, Changes(1), [], false)));
    }

    [Fact]
    public void Free_edition_refuses_prices_made_by_pricing_rules_only()
    {
        var p = new Profile { PriceRules = [new PriceRule()] }; // x1: the file's price as it is

        Assert.Empty(LicenceGate.CheckPublish(Free, p, 1, Changes(1, "regular_price"), [], false));
        // The rule now multiplies by 1.2 instead of 1, so the same regular_price change counts as
        // a rule-made price and is refused.
        p.PriceRules[0].Value = 1.2m;
        Assert.Equal([LicenceBlock.PricingRules], Codes(LicenceGate.CheckPublish(Free, p, 1, Changes(1, "regular_price"), [], false)));
        Assert.Empty(LicenceGate.CheckPublish(Free, p, 1, Changes(1), [], false)); // no price moves
    }

    [Fact]
    public void Free_edition_blocks_new_products_and_variants()
    {
        var set = new VariantGroup { Name = "Set" };
        PlannedDraft[] drafts = [new() { Row = new() { Code = "N1" } },
            new() { Row = new() { Code = "V1" }, Group = set }, new() { Row = new() { Code = "V2" }, Group = set }];

        // Three drafts: N1 stands alone, while V1 and V2 share the group "Set". Both codes are
        // expected, Drafts before Variations.
        Assert.Equal([LicenceBlock.Drafts, LicenceBlock.Variations], Codes(LicenceGate.CheckPublish(Free, new Profile(), 1, [], drafts, false)));
        Assert.Empty(LicenceGate.CheckPublish(Free, new Profile(), 1, [],
            [new() { Row = new() { Code = "N1" }, Blocked = "SKU taken" }], false)); // a blocked draft is not sent
    }
}
