using System.Text.Json.Serialization;

namespace MiriTo.Sync.Core.Model;

/// <summary>
/// Create-product rules for a supplier whose new products are seasonal and
/// drafted in advance: books in the next year's
/// new stock by the end of year, so they can be drafted in March and the
/// inventory created by the time the price list lands, while still hidden
/// (<c>is_visible: false</c>).
/// </summary>
public sealed class NewProductRules
{
    /// <summary>Which column mapping to use and draft pricing for new products.
    /// <b>When this is off every option below is dark</b>:
    /// existing products keep syncing, and nothing here reaches a draft.</summary>
    public bool CreateLive { get; set; }

    /// <summary>"displays in the next filled year": from the
    /// supplier's full codes, since a brand can publish more than one prefix
    /// (a prefix band was wrong: BEST PROFESSIONAL published 265 between 25 and
    /// 26). Refused before end of year.</summary>
    public SkuSource SkuFrom { get; set; }

    /// <summary>Export names are stored lowercase; title-casing at create time
    /// reads properly in the store. A store needing exact names turns it off.
    /// Named-only: words arrive title-cased and brand initialisms judge a word
    /// by its own initials ("DHA or DMAE").</summary>
    public bool TitleCaseNames { get; set; } = true;

    /// <summary>Every drafted product is added under each rooted parent of its
    /// chosen categories, so the store's tree filters show child-only items.
    /// Draft-only: the live write doesn't have these yet.</summary>
    public bool AddParentCategories { get; set; } = true;

    /// <summary>Ordered pricing rules for new products, evaluated the same way
    /// as LINE price rules (first match per variable field, priority order).
    /// Empty: new products go out at their file price. Existing products are
    /// never repriced by these, and no store-page reading applies.</summary>
    public List<PriceRule> PriceRules { get; set; } = [];

    /// <summary>Supplier category display name -> store category ids.
    /// A name several ids share is an open question, queued not guessed.</summary>
    [System.Text.Json.Serialization.JsonObjectCreationHandling(
        System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public Dictionary<string, List<long>> CategoryMap { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Supplier brand name -> store brand ids.</summary>
    [System.Text.Json.Serialization.JsonObjectCreationHandling(
        System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public Dictionary<string, List<long>> BrandMap { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Variant families the operator has grouped.</summary>
    public List<VariantGroup> Groups { get; set; } = [];

    /// <summary>Per-item draft overrides. Empty price: file price, ×10. Null
    /// category/brand: the names being mapped. Never used for live writes.
    /// Stored as settable objects so the planner can create or edit an item in
    /// place: an indexer's <c>get</c> demands it already exist.</summary>
    [System.Text.Json.Serialization.JsonObjectCreationHandling(
        System.Text.Json.Serialization.JsonObjectCreationHandling.Populate)]
    public Dictionary<string, DraftOverride> Items { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>Image rules for new-product creation. The operator
/// supplies a flat folder of normal-orientation photos; creation size-checks
/// each against <see cref="OutputKey"/>'s target and uploads it, to a rooted
/// category or brand only. Variants never get images: they show their
/// parent's. <see cref="Size"/> and <see cref="Square"/> are saved but not
/// applied: the source network has one working image path, and a photo
/// at another size is routed rather than bent toward it.</summary>
public sealed class ImageRules
{
    public string Folder { get; set; } = "";

    /// <summary>Replaced rather than deleted: <c>POST</c> DELETE isn't routed,
    /// so a new image is added and the set's other images are
    /// then removed through <c>POST products/images/delete</c>.</summary>
    public bool FillMissing { get; set; } = true;

    public bool HideVariants { get; set; }

    public string Format { get; set; } = "webp";
    public int Size { get; set; } = 800;
    public bool Square { get; set; } = true;

    /// <summary>The export serves 600, 800, 1000, 1200, or 1600 px:
    /// 800 and 1000 wherever the image shows, 1200 in the full-size
    /// pane, 600 on thumbnails. Anything else the store resizes.</summary>
    public static readonly int[] Sizes = [600, 800, 1000, 1200, 1600];

    /// <summary>Memory and resizing reduce a settings change to "anything
    /// memorised against the old choice is stale", and jpg /
    /// jpeg are one choice: typed "JPEG" over a saved "jpg" changed nothing.</summary>
    public static string NormalFormat(string? format)
    {
        var f = format?.Trim().ToLowerInvariant();
        return f is "jpeg" or "jpg" ? "jpeg" : "webp";
    }

    public static int NormalSize(int size) =>
        Sizes.MinBy(s => Math.Abs(s - size));

    [System.Text.Json.Serialization.JsonIgnore]
    public string OutputKey =>
        FormattableString.Invariant($"{NormalFormat(Format)}|{NormalSize(Size)}|{(Square ? "square" : "fit")}");

    /// <summary>Rewrites the settings to the normal ones; true when it did, so
    /// the caller can warn once that stored picks are gone.</summary>
    public bool Normalise()
    {
        var f = NormalFormat(Format);
        int s = NormalSize(Size);
        bool changed = f != Format || s != Size;
        Format = f;
        Size = s;
        return changed;
    }
}

/// <summary>An operator-made variant family: the supplier gives each
/// size its own product, so "256 ML COULE TERELAY" and "256 ML CREME..."
/// become one listing with a parent and variant options. The CLI's flat
/// mapping has no such concept.</summary>
public sealed class VariantGroup
{
    public string Name { get; set; } = "";
    public string Attribute { get; set; } = "Size";
    public List<VariantMember> Members { get; set; } = [];

    /// <summary>A store product to add these variants to, with the shared part
    /// of the value as that product's own existing variant value; 0 to create
    /// a new parent instead (the default, since blending an existing variant
    /// into a new parent changes its URL and removes it from anywhere links
    /// into it). <see cref="ParentValue"/> decides the shape:
    /// non-empty converts the product's single variant into this parent;
    /// empty extends an existing parent. The store writes have no
    /// batch_operations shape and ship via the one-shot harness.</summary>
    public long ParentId { get; set; }
    public string ParentValue { get; set; } = "";

    /// <summary>The variant attribute's id, from the store's attribute list: the
    /// existing-parent writes need it, and a group's catalogue match stores it.
    /// 0 when the operator's group hasn't been matched yet.</summary>
    public long AttributeId { get; set; }

    [JsonIgnore] public bool AddsToExisting => ParentId > 0;
    [JsonIgnore] public bool Converts => ParentId > 0 && ParentValue.Length > 0;
}

public sealed class VariantMember
{
    public string Code { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>A per-group draft override. Variant members have no codes in the
/// source (SKUs come from the supplier's preview pages), and their names
/// reduce to different option values than their group name, so draft payloads
/// and grouping keys are looked up by group overrides rather than
/// per member. Live syncs use the source-derived mapping, unchanged.</summary>
public sealed class DraftOverride
{
    public decimal? Price { get; set; }
    public List<long>? CategoryIds { get; set; }
    public List<long>? BrandIds { get; set; }

    [JsonIgnore]
    public bool IsEmpty => Price is null && CategoryIds is null && BrandIds is null;
}
