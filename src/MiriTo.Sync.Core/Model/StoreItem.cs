/*
 * Maps the store's JSON onto objects; most properties carry an explicit snake_case name, and the
 * computed members are marked to stay out of serialisation. StoreItem is what the matcher works
 * on. Only items whose IsSyncable is true are used, they are keyed by Id, and each item's code for
 * a source is read through LinkFor. StoreInfo, BrandList, CatalogueDelta and OrderLine only carry
 * data, apart from OrderLine.ItemId, which prefers the variation over its product.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace MiriTo.Sync.Core.Model;

/// <summary>One item from a store, normalised from either API shape.</summary>
public sealed class StoreItem
{
    /// <summary>
    /// The matcher builds a dictionary of the syncable items keyed on this Id, so two syncable
    /// items sharing one Id make that call throw.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")] public long Id { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("parent_id")] public long ParentId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("type")] public string Type { get; set; } = "";
    /// <summary>
    /// The matcher indexes items by the normalised SKU and skips any whose key comes out empty, so
    /// an item left at the empty default is never found by SKU.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("sku")] public string Sku { get; set; } = "";
    /// <summary>
    /// Handled like Sku: an empty normalised barcode keeps the item out of the barcode index.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("barcode")] public string Barcode { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("name")] public string Name { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("regular_price")] public string RegularPrice { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("sale_price")] public string SalePrice { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("sale_from")] public string? SaleFrom { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("sale_to")] public string? SaleTo { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("stock_status")] public string StockStatus { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("manage_stock")] public bool ManageStock { get; set; }
    /// <summary>
    /// Nullable, so an absent stock_quantity stays distinct from a quantity of zero.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("stock_quantity")] public int? StockQuantity { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("status")] public string Status { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("category_ids")] public List<long> CategoryIds { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("brand_ids")] public List<long> BrandIds { get; set; } = new();
    /// <summary>
    /// Each link pairs a source with a code. LinkFor reads only the first link for a source, so
    /// matching ignores any later links for that same source.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("links")] public List<StoreLink> Links { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("gallery_ids")] public List<long> GalleryIds { get; set; } = new();
    /// <summary>
    /// Nullable, so an omitted image_id and an image_id of 0 stay distinguishable here.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("image_id")] public long? ImageId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("var_attribute")] public VarAttribute? VarAttribute { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("modified_gmt")] public string? ModifiedGmt { get; set; }

    /// <summary>
    /// True only when ImageId is exactly 0. A null ImageId, as when the JSON omits image_id, gives
    /// false.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public bool HasNoImage => ImageId == 0;
    /// <summary>
    /// Type must equal one of the three strings exactly, case included. Any other value, including
    /// the empty default, keeps the item out of both matching and suggestions.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsSyncable => Type is "simple" or "variation" or "external";

    /// <summary>The code this item is linked to for one source, or null. The first link wins when an item carries more
    /// than one code for the same source.</summary>
    public string? LinkFor(string sourceId) =>
        Links.FirstOrDefault(l => l.SourceId == sourceId)?.Code;
}

/// <summary>
/// These properties have no JsonPropertyName attributes, so they bind under their own names as the
/// serializer options decide.
/// </summary>
public sealed class CatalogueDelta
{
    public long ServerTime { get; set; }
    public List<StoreItem> Items { get; set; } = new();
    public List<long> Removed { get; set; } = new();
}

/// <summary>The taxonomy this site keeps its brands in, with those brands.</summary>
public sealed class BrandList
{
    [System.Text.Json.Serialization.JsonPropertyName("taxonomy")] public string Taxonomy { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("brands")] public List<StoreBrand> Brands { get; set; } = new();
}

public sealed class StoreInfo
{
    [System.Text.Json.Serialization.JsonPropertyName("site_id")] public string SiteId { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("site_url")] public string SiteUrl { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("site_name")] public string SiteName { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("plugin_version")] public string PluginVersion { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("wp_version")] public string WpVersion { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("wc_version")] public string WcVersion { get; set; } = "";
    [System.Text.Json.Serialization.JsonPropertyName("currency")] public string Currency { get; set; } = "";
    /// <summary>
    /// Stays 2 when the JSON has no price_decimals, since System.Text.Json keeps the initialiser's
    /// value for a missing property.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("price_decimals")] public int PriceDecimals { get; set; } = 2;
    /// <summary>Whether prices in this store's API include tax (WooCommerce's own setting).</summary>
    [System.Text.Json.Serialization.JsonPropertyName("prices_include_tax")] public bool PricesIncludeTax { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("calc_taxes")] public bool CalcTaxes { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("store_manage_stock")] public bool StoreManageStock { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("hpos")] public bool Hpos { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("product_count")] public int ProductCount { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("barcode_meta_keys")] public List<string> BarcodeMetaKeys { get; set; } = new();
    /// <summary>Other plugins this store has, by the name the store gave them.</summary>
    [System.Text.Json.Serialization.JsonPropertyName("detected_plugins")] public List<string> DetectedPlugins { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("capabilities")] public List<string> Capabilities { get; set; } = new();
    [System.Text.Json.Serialization.JsonPropertyName("server_time")] public long ServerTime { get; set; }
}

/// <summary>What the POS raises an order from: the web item, its SKU and the quantity.</summary>
public sealed class OrderLine
{
    [System.Text.Json.Serialization.JsonPropertyName("product_id")] public long ProductId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("variation_id")] public long VariationId { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("qty")] public int Qty { get; set; }
    [System.Text.Json.Serialization.JsonPropertyName("sku")] public string Sku { get; set; } = "";
    /// <summary>
    /// Picks the variation when VariationId is above zero, else the product. VariationId 57 with
    /// ProductId 42 gives 57, and VariationId 0 with ProductId 42 gives 42.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public long ItemId => VariationId > 0 ? VariationId : ProductId;
}
