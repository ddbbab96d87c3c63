using System.Text.Json.Serialization;

namespace MiriTo.Sync.Core.Model;

/// <summary>
/// Every enum in this file is read and written by member name, so renaming a member breaks reading
/// earlier JSON, while reordering does not.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SourceMode { File, NewestInFolder }

/// <summary>
/// NotUsed comes first, so it is the default value and an unset column role means the column is
/// unused.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ColumnRole
{ NotUsed, Code, Description, Stock, Price1, Price2, Price3, Price4, Barcode, SupplierCode, Category, Brand, Unit, ImageLink }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PriceFormula { Multiply, AddAmount, MarginPercent, Fixed, KeepWebsite, Divide }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum PriceTarget
{
  /// <summary>Recalc the regular price from the chosen source; sale logic off.</summary>
  Regular,
  /// <summary>Recalc the Buy-X-Get-Y sale from the chosen source; regular prices untouched.</summary>
  Sale,
  /// <summary>Regular from the formula's input, then the sale on the new regular, so the sale never exceeds it.</summary>
  RegularFromFormulaSaleFromBase,
}

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RoundingMode { None, Nearest, Up, Down }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SalePolicy { KeepExisting, Overwrite, Clear }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScheduleMode { Manual, Daily, EveryHours, OnFileChange }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SkuSource { SupplierCodeThenCode, Code, SupplierCode }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum MatchKey { StoredLink, SupplierCodeToSku, CodeToSku, BarcodeToBarcode }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScopeKind { All, SourceCategory, Brand, StoreCategory, Codes }
