/*
 * Tests SourceReader, which reads a supplier CSV according to a profile, and Matcher, which pairs
 * the read rows with store items. The files and profiles come from the CoreData helpers, and the
 * matcher is fed the reader's rows.
 */
using MiriTo.Sync.Core.Import;
using MiriTo.Sync.Core.Matching;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Tests;

public class CoreImportTests
{
    [Fact]
    public void Reader_finds_the_header_below_a_title_and_reads_the_rows()
    {
        var path = Path.Combine(TestHome.NewFolder(), "june.csv");
        // Two title lines come before the header, so the header is found at index 2. The row with
        // an empty code is dropped, and the price "1,234.50" is read with its thousands separator.
        File.WriteAllLines(path, ["Acme price list", "Valid from 1 June", CoreData.Header,
            "A1,Alpha,7,\"1,234.50\",5012345678900,SUP-1,Hair,Acme",
            ",no code,1,1,,,,",
            "B2,Beta,3,2,5012345678900,,,"]);

        var file = SourceReader.Read(CoreData.Profile(path));

        Assert.Equal(2, file.HeaderRow);
        Assert.Equal(["A1", "B2"], file.Rows.Select(r => r.Code));
        var a = file.Rows[0];
        // A row number is the file line counted from 1, so A1 on the fourth line is row 4.
        Assert.Equal((4, 7m, 1234.50m, "SUP-1", "Hair"), (a.RowNumber, a.Stock, a.Prices[0], a.SupplierCode, a.Category));
        Assert.Equal([4, 6], file.Warnings.Select(w => w.RowNumber)); // the barcode is on both rows
    }

    [Fact]
    public void Reader_refuses_a_file_whose_mapped_columns_changed()
    {
        var path = CoreData.Csv("A1,Alpha,7,10");
        var profile = CoreData.Profile(path);
        // The file is rewritten after the profile was built from it, so the mapped header no
        // longer matches.
        File.WriteAllLines(path, ["Code,Name,Price,Stock,Barcode,Supplier code,Category,Maker", "A1,Alpha,10,7"]);

        var e = Assert.Throws<HeaderChangedException>(() => SourceReader.Read(profile));

        Assert.Equal(3, e.Details.Count);
        Assert.Contains(e.Details, d => d.Contains("\"Stock\" moved from column C to D"));
        Assert.Contains(e.Details, d => d.Contains("was \"Brand\" and is now \"Maker\""));
    }

    [Fact]
    public void Matcher_pairs_rows_by_manual_link_stored_link_supplier_code_and_barcode()
    {
        // B2 carries supplier code SUP-2 and C3 carries a barcode. Item 2's SKU "sup2" still pairs
        // with SUP-2, so that comparison ignores case and the hyphen.
        var p = CoreData.Profile(CoreData.Csv("A1", "B2,,,,,SUP-2", "C3,,,,5012345678900", "G7", "E5"));
        var file = SourceReader.Read(p);
        StoreItem[] site = [
            CoreData.Item(1, sku: "OLD", link: "A1"),
            CoreData.Item(2, sku: "sup2"),
            CoreData.Item(3, sku: "X3", barcode: "5012345678900"),
            CoreData.Item(8, sku: "OTHER"),
            CoreData.Item(9, sku: "E5", type: "variable")]; // a parent is never synced

        // The manual links map row code G7 to item id 8.
        var m = Matcher.Match(p, file.Rows, site, new Dictionary<string, long> { ["G7"] = 8 })
            .Rows.ToDictionary(r => r.Row.Code);

        // Only the stored link needs no new link. Every other kind of match reports NeedsLink.
        Assert.Equal((1L, "Stored link", false), (m["A1"].Item!.Id, m["A1"].By, m["A1"].NeedsLink));
        Assert.Equal((2L, "Supplier code = SKU", true), (m["B2"].Item!.Id, m["B2"].By, m["B2"].NeedsLink));
        Assert.Equal((3L, "Barcode", true), (m["C3"].Item!.Id, m["C3"].By, m["C3"].NeedsLink));
        Assert.Equal((8L, "Manual link", true), (m["G7"].Item!.Id, m["G7"].By, m["G7"].NeedsLink));
        Assert.Equal(MatchKind.New, m["E5"].Kind);
    }

    [Fact]
    public void Matcher_leaves_doubtful_rows_unmatched_rather_than_guess()
    {
        var p = CoreData.Profile(CoreData.Csv("D4", "X1", "Y2,,,,111", "F6"));
        var file = SourceReader.Read(p);
        StoreItem[] site = [
            CoreData.Item(4, sku: "D4"), CoreData.Item(5, sku: "D4"),
            CoreData.Item(10, sku: "X1", barcode: "111"),
            CoreData.Item(6, sku: "F6", link: "ZZ"), // belongs to a code the file no longer has
            CoreData.Item(11, sku: "NOROW")];

        var set = Matcher.Match(p, file.Rows, site);
        var m = set.Rows.ToDictionary(r => r.Row.Code);

        // Two items share the SKU D4, so the row lists both as candidates and is left unmatched.
        Assert.Equal((MatchKind.Ambiguous, 2), (m["D4"].Kind, m["D4"].Candidates.Count));
        Assert.Equal((MatchKind.Matched, 10L), (m["X1"].Kind, m["X1"].Item!.Id));
        // X1 takes item 10 by SKU, so Y2, whose barcode points at the same item, is marked
        // ambiguous and not given a second claim.
        Assert.Equal((MatchKind.Ambiguous, "Same website item as another row"), (m["Y2"].Kind, m["Y2"].By));
        Assert.Equal(MatchKind.New, m["F6"].Kind);
        // Item 6 has SKU F6 but is linked to ZZ, so row F6 stays new and item 6 is listed as an
        // orphan under its linked code.
        Assert.Equal((6L, "ZZ"), (Assert.Single(set.Orphans).Item.Id, set.Orphans[0].Code));
        Assert.Equal([4L, 5L, 11L], set.Unlinked.Select(i => i.Id)); // no row took them
    }
}
