namespace MiriTo.Sync.App.ViewModels;

/// <summary>How the new-products page prices a new product: as the sync prices it, the price column
/// plus a percentage, the price column divided by a number, or no price. Not saved: it is read from and
/// written to the profile's new-product price rules.</summary>
public enum DraftPriceMode { SameAsSync, Markup, Divide, None }
