/*
 * Describes the caps and feature flags a licence grants and reads them from a token's limits
 * object. Free and Unlimited are fixed presets. FromJson starts from Free's values and overrides
 * each field the JSON supplies with a usable value, so a partial block changes only what it names.
 * A block that is not an object yields Free itself.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace MiriTo.Sync.Core.Licensing;

/// <summary>What a licence token grants. A token without a usable limits block grants
/// the free tier.</summary>
public sealed record Limits
{
    /// <summary>
    /// Free keeps Stores and PcsPerStore at 1, every paid flag off and Support "none", caps
    /// Profiles at 1 and products per run at 300, and leaves MaxProducts null, meaning no cap.
    /// </summary>
    public static readonly Limits Free = new()
    {
        Profiles = 1,
        MaxProductsPerRun = 300,
    };

    /// <summary>
    /// Unlimited leaves Profiles, MaxProducts and MaxProductsPerRun null, which means no cap on any
    /// of them.
    /// </summary>
    public static readonly Limits Unlimited = new()
    {
        Stores = int.MaxValue,
        PcsPerStore = int.MaxValue,
        AutoSync = true,
        Cli = true,
        Pictures = true,
        Variations = true,
        Drafts = true,
        PricingRules = true,
        Support = "email",
    };

    public int Stores { get; init; } = 1;
    public int PcsPerStore { get; init; } = 1;
    public int? Profiles { get; init; }
    public int? MaxProducts { get; init; }
    public int? MaxProductsPerRun { get; init; }
    public bool AutoSync { get; init; }
    public bool Cli { get; init; }
    public bool Pictures { get; init; }
    public bool Variations { get; init; }
    public bool Drafts { get; init; }
    public bool PricingRules { get; init; }

    // baseline flags, on unless the token turns them off.
    public bool Preview { get; init; } = true;
    public bool Holds { get; init; } = true;
    public bool Undo { get; init; } = true;

    public string Support { get; init; } = "none";

    public static Limits FromJson(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return Free;

        // a missing key or a bad value falls back to the default; an explicit null means "no cap".
        int? Int(string k, int? dflt)
        {
            if (!e.TryGetProperty(k, out var v)) return dflt;
            // An explicit null skips the default: {"stores":null} becomes int.MaxValue below, and
            // {"max_products":null} stays null.
            if (v.ValueKind == JsonValueKind.Null) return null;
            // Negative, fractional, out-of-range or non-number values return the default, so
            // {"stores":-2} or {"stores":"3"} gives Free's 1.
            return v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int n) && n >= 0 ? n : dflt;
        }

        // Only JSON true or false is read; 1, "yes" or null keep the default.
        bool Bool(string k, bool d)
            => e.TryGetProperty(k, out var v) && v.ValueKind is JsonValueKind.True or JsonValueKind.False
               ? v.GetBoolean()
               : d;

        var f = Free;
        // Stores and PcsPerStore are non-nullable, so a null cap is stored as int.MaxValue, the
        // same value Unlimited uses.
        return new Limits
        {
            Stores = Int("stores", f.Stores).GetValueOrDefault(int.MaxValue),
            PcsPerStore = Int("pcs_per_store", f.PcsPerStore).GetValueOrDefault(int.MaxValue),
            Profiles = Int("profiles", f.Profiles),
            MaxProducts = Int("max_products", f.MaxProducts),
            MaxProductsPerRun = Int("max_products_per_run", f.MaxProductsPerRun),
            AutoSync = Bool("auto_sync", f.AutoSync),
            Cli = Bool("cli", f.Cli),
            Pictures = Bool("pictures", f.Pictures),
            Variations = Bool("variations", f.Variations),
            Drafts = Bool("drafts", f.Drafts),
            PricingRules = Bool("pricing_rules", f.PricingRules),
            // baseline flags default to on.
            Preview = Bool("preview", true),
            Holds = Bool("holds", true),
            Undo = Bool("undo", true),
            Support = e.TryGetProperty("support", out var s) && s.ValueKind == JsonValueKind.String
                      ? s.GetString() ?? "none"
                      : f.Support,
        };
    }
}
