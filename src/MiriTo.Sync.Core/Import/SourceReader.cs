/*
 * Reads spreadsheet or CSV product lists in two phases: Probe samples a sheet for a column-mapping
 * screen, and Read turns a mapped sheet into SourceRow records with duplicate warnings. Both open
 * the path through OpenShared and OpenReader, position on a sheet with MoveToSheet, buffer the
 * first rows to locate the header with DetectHeader, then stream the remaining rows. Read first
 * compares the current headers against the mapping's stored headers and refuses to continue when
 * they differ. Signature hashes the mapping, and Read stores that hash with the file's content
 * hash.
 */
using System.Security.Cryptography;
using System.Text;
using ExcelDataReader;
using MiriTo.Sync.Core.Model;

namespace MiriTo.Sync.Core.Import;

/// <summary>
/// Resolves a profile’s source (single file or newest-in-folder with a glob), previews its columns, and reads rows
/// into <see cref="SourceRow"/>.
/// </summary>
public static class SourceReader
{
  /// <summary>
  /// Registers code-page encodings once, before any reader opens, so sheets and CSVs stored in
  /// non-Unicode code pages can be decoded.
  /// </summary>
  static SourceReader() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

  /// <summary>The path to read: the file itself, or the newest file in the folder matching the glob (newest = latest write time).</summary>
  public static string ResolvePath(SourceSpec spec)
  {
    // File mode returns the path unchecked, so a missing file only fails when it is opened.
    if (spec.Mode == SourceMode.File) return spec.Path;

    var dir = new DirectoryInfo(spec.Path);
    if (!dir.Exists) throw new FileNotFoundException($"Folder not found: {spec.Path}");

    // A blank pattern defaults to "*.xlsx"; names starting "~$" are skipped and the most recently
    // written file wins.
    var file = dir.EnumerateFiles(string.IsNullOrWhiteSpace(spec.Pattern) ? "*.xlsx" : spec.Pattern)
                  .Where(f => !f.Name.StartsWith("~$", StringComparison.Ordinal))   // office lock/temp files
                  .OrderByDescending(f => f.LastWriteTimeUtc)
                  .FirstOrDefault();

    return file?.FullName ?? throw new FileNotFoundException(
      $"No file matching {spec.Pattern} in {spec.Path}");
  }

  /// <summary>
  /// The wide share flags let the file be read while another program still has it open for writing
  /// or deletion.
  /// </summary>
  static FileStream OpenShared(string path) =>
    new(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);

  static IExcelDataReader OpenReader(Stream s, string path)
  {
    var ext = Path.GetExtension(path).ToLowerInvariant();
    // Only the extension picks the parser: ".csv" and ".txt" use the CSV reader with UTF-8 as
    // fallback, and every other extension goes to the workbook reader.
    return ext is ".csv" or ".txt"
      ? ExcelReaderFactory.CreateCsvReader(s, new ExcelReaderConfiguration { FallbackEncoding = Encoding.UTF8 })
      : ExcelReaderFactory.CreateReader(s);
  }

  static bool MoveToSheet(IExcelDataReader r, string? sheet)
  {
    // A null or empty sheet name keeps the reader on its current sheet.
    if (string.IsNullOrEmpty(sheet)) return true;
    // Checks the current sheet first, then each later one, case-insensitively; on false the reader
    // has run past the last sheet.
    do
    {
      if (string.Equals(r.Name, sheet, StringComparison.OrdinalIgnoreCase)) return true;
    } while (r.NextResult());
    return false;
  }

  /// <summary>Preview an Excel sheet or CSV/TSV for the mapping UI.</summary>
  public static (WorkbookProbe probe, Dictionary<int, List<string>> values) Probe(
    string path, string? sheet = null, int? headerRow = null)
  {
    const int sampleRows = 500;
    using var stream = OpenShared(path);
    using var r = OpenReader(stream, path);
    var sheets = new List<string>();
    // Walking every result to list the sheet names moves the reader to the end, so Reset is needed
    // to go back before the target sheet is chosen.
    do { sheets.Add(r.Name ?? "Sheet1"); } while (r.NextResult());
    r.Reset();
    if (!MoveToSheet(r, sheet))
      throw new InvalidDataException($"Sheet \"{sheet}\" not found in {Path.GetFileName(path)}.");
    var current = r.Name ?? sheets[0];

    var buffer = new List<object?[]>();
    // Buffers at least 25 rows, or more when an explicit header row lies deeper, e.g. headerRow 30
    // buffers 31 rows.
    while ((buffer.Count < 25 || buffer.Count <= headerRow) && r.Read())
    {
      var arr = new object?[r.FieldCount];
      for (var i = 0; i < r.FieldCount; i++) arr[i] = r.GetValue(i);
      buffer.Add(arr);
    }
    var headerIdx = headerRow ?? DetectHeader(buffer);
    // An empty sheet leaves the buffer empty and DetectHeader returns 0, so 0 >= 0 throws here.
    if (headerIdx >= buffer.Count) throw new InvalidDataException("The file has no header row.");
    var headers = buffer[headerIdx].Select(Norm.Text).ToList();
    // guard first: never collect sample values for protected columns, not even in the preview's memory
    var sensitive = headers.Select(ColumnSuggester.LooksConfidential).ToList();
    var values = new Dictionary<int, List<string>>();
    // Sensitive columns get no list at all, so Tally never stores their text.
    for (var i = 0; i < headers.Count; i++) if (!sensitive[i]) values[i] = [];
    var dataRows = 0;

    void Tally(object?[] row)
    {
      dataRows++;
      // Every data row is counted, but only the first 500 add samples, so DataRows reports the
      // full length.
      if (dataRows > sampleRows) return;
      foreach (var (i, list) in values)
      {
        if (i >= row.Length) continue;
        var t = Norm.Text(row[i]);
        if (t.Length > 0) list.Add(t);
      }
    }

    for (var i = headerIdx + 1; i < buffer.Count; i++) Tally(buffer[i]);
    while (r.Read())
    {
      // Once 500 rows are sampled, later rows are only counted and no cells are read.
      if (dataRows >= sampleRows) { dataRows++; continue; }
      // Cells beyond the header width are dropped, and sensitive columns stay null because their
      // values are never fetched.
      var arr = new object?[Math.Min(r.FieldCount, headers.Count)];
      for (var i = 0; i < arr.Length; i++) if (!sensitive[i]) arr[i] = r.GetValue(i);
      Tally(arr);
    }

    var suggested = ColumnSuggester.Suggest(headers);
    var columns = new List<ColumnInfo>();
    for (int i = 0; i < headers.Count; i++)
    {
      var samples = values.TryGetValue(i, out var v) ? v.Take(3).ToList() : [];
      columns.Add(new ColumnInfo
      {
        Index = i, Letter = Norm.ColumnLetter(i), Header = headers[i], Samples = samples,
        Suggested = suggested[i], LooksConfidential = sensitive[i],
        IsBlank = headers[i].Length == 0 && (!values.TryGetValue(i, out var vv) || vv.Count == 0),
      });
    }
    return (new WorkbookProbe
    {
      FullPath = path, Sheets = sheets, Sheet = current,
      HeaderRow = headerIdx, DataRows = dataRows, Columns = columns,
    }, values);
  }

  /// <summary>First non-empty row with plausible headers: mostly text, at least three cells.</summary>
  public static int DetectHeader(IReadOnlyList<object?[]> rows)
  {
    // Only the first 20 rows are checked. For example, a row with 5 filled cells and 3 strings
    // passes, because 3 >= 5 × 0.6; numeric cells are not strings.
    for (var i = 0; i < Math.Min(rows.Count, 20); i++)
    {
      var nonEmpty = rows[i].Where(c => c is not null && Norm.Text(c).Length > 0).ToList();
      if (nonEmpty.Count < 3) continue;
      if (nonEmpty.Count(c => c is string) >= nonEmpty.Count * 0.6) return i; // text-like header
    }
    // Falls back to row 0 when no row qualifies.
    return 0;
  }

  /// <summary>Stable signature of the used column mapping (for "file headers changed" detection).</summary>
  public static string Signature(IEnumerable<ColumnMapping> mapped)
  {
    // Sorting by index makes the hash independent of mapping order, e.g. "0:sku:Code|3:qty:Stock",
    // and headers pass through Norm.Key first.
    var canonical = string.Join("|", mapped
      .Where(c => c.Role != ColumnRole.NotUsed)
      .OrderBy(c => c.Index)
      .Select(c => $"{c.Index}:{Norm.Key(c.Header)}:{c.Role}"));
    return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(canonical))).ToLowerInvariant();
  }

  /// <summary>Reads the source file; throws <see cref="HeaderChangedException"/> if the mapped columns moved.</summary>
  public static SourceFile Read(Profile profile)
  {
    var path = ResolvePath(profile.Source);
    var mapped = profile.Columns.Where(c => c.Role != ColumnRole.NotUsed).ToList();
    if (!mapped.Any(c => c.Role == ColumnRole.Code))
      throw new InvalidOperationException("The profile has no Code column mapped.");

    string sha;
    // The content hash uses its own stream because hashing reads to the end, and the second stream
    // below starts fresh.
    using (var fs = OpenShared(path)) sha = Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();

    using var stream = OpenShared(path);
    using var r = OpenReader(stream, path);
    if (!MoveToSheet(r, profile.Source.Sheet))
      throw new InvalidDataException($"Sheet \"{profile.Source.Sheet}\" not found in {Path.GetFileName(path)}.");
    var sheet = r.Name ?? "";

    // find header: explicit override, else auto-detect
    var buffer = new List<object?[]>();
    var seedHeader = profile.Source.HeaderRow;
    while (r.Read())
    {
      var arr = new object?[r.FieldCount];
      for (var i = 0; i < r.FieldCount; i++) arr[i] = r.GetValue(i);
      buffer.Add(arr);
      // With an explicit header row, reading stops as soon as that row is buffered, e.g. HeaderRow
      // 0 stops after one row.
      if (seedHeader is { } hr && buffer.Count > hr) break;
      if (seedHeader is null && buffer.Count >= 25) break;
    }
    var headerIdx = seedHeader ?? DetectHeader(buffer);
    if (headerIdx >= buffer.Count) throw new InvalidDataException("The file has no header row.");

    var headers = buffer[headerIdx].Select(Norm.Text).ToList();
    var drift = new List<string>();
    foreach (var m in mapped)
    {
      // A mapped index past the header width compares as "(missing)", which counts as drift.
      var actual = m.Index < headers.Count ? headers[m.Index] : "(missing)";
      if (Norm.Key(actual) != Norm.Key(m.Header))
      {
        // Searches the current headers for the expected name so the message can say where the
        // column went.
        var moved = headers.FindIndex(h => Norm.Key(h) == Norm.Key(m.Header));
        drift.Add(moved >= 0
          ? $"\"{m.Header}\" moved from column {Norm.ColumnLetter(m.Index)} to {Norm.ColumnLetter(moved)}"
          : $"Column {Norm.ColumnLetter(m.Index)} was \"{m.Header}\" and is now \"{actual}\"");
      }
    }
    // All drifted columns are collected first, so one exception reports every change.
    if (drift.Count > 0) throw new HeaderChangedException(
      "The columns in the file changed. Confirm the column mapping before syncing.", drift);

    // Takes the first mapping with the role; -1 marks an unmapped role, and Text and Num return
    // null for it.
    int idx(ColumnRole role) => mapped.FirstOrDefault(c => c.Role == role)?.Index ?? -1;
    var iCode = idx(ColumnRole.Code);
    var iDesc = idx(ColumnRole.Description);
    var iStock = idx(ColumnRole.Stock);
    var iP = new[] { idx(ColumnRole.Price1), idx(ColumnRole.Price2), idx(ColumnRole.Price3), idx(ColumnRole.Price4) };
    var iBar = idx(ColumnRole.Barcode);
    var iSup = idx(ColumnRole.SupplierCode);
    var iCat = idx(ColumnRole.Category);
    var iBrand = idx(ColumnRole.Brand);
    var iUnit = idx(ColumnRole.Unit);
    var iImg = idx(ColumnRole.ImageLink);

    // Empty normalised text becomes null, so a blank cell and an unmapped role look the same.
    string? Text(int i, Func<int, object?> get) => i < 0 ? null : Norm.Text(get(i)) is { Length: > 0 } t ? t : null;
    decimal? Num(int i, Func<int, object?> get) => i < 0 ? null : Norm.Number(get(i));

    SourceRow? Materialise(Func<int, object?> get, int excelRow)
    {
      var code = Text(iCode, get);
      // Rows whose code cell is empty are dropped without a warning.
      if (code is null) return null;
      return new SourceRow
      {
        RowNumber = excelRow, Code = code,
        Description = Text(iDesc, get),
        Stock = Num(iStock, get),
        Prices = [Num(iP[0], get), Num(iP[1], get), Num(iP[2], get), Num(iP[3], get)],
        Barcode = Text(iBar, get),
        SupplierCode = Text(iSup, get),
        Category = Text(iCat, get),
        Brand = Text(iBrand, get),
        Unit = Text(iUnit, get),
        ImageLinks = Text(iImg, get),
      };
    }

    var rows = new List<SourceRow>();
    var warnings = new List<SourceWarning>();

    // rows already buffered past the header come first; rows without a code are skipped
    for (var i = headerIdx + 1; i < buffer.Count; i++)
    {
      var row = buffer[i];
      // Buffered row i becomes row number i + 1, and indexes past a short row read as null.
      if (Materialise(ci => ci < row.Length ? row[ci] : null, i + 1) is { } sr) rows.Add(sr);
    }
    // Streamed rows continue the numbering, e.g. after 25 buffered rows the next row gets number
    // 26.
    var excelRow = buffer.Count;
    while (r.Read())
    {
      excelRow++;
      var fieldCount = r.FieldCount;
      if (Materialise(i => i < fieldCount ? r.GetValue(i) : null, excelRow) is { } sr) rows.Add(sr);
    }

    // duplicates
    foreach (var d in rows.GroupBy(x => Norm.Key(x.Code)).Where(g => g.Count() > 1))
      foreach (var x in d)
        warnings.Add(new SourceWarning { RowNumber = x.RowNumber, Code = x.Code,
          Message = $"Duplicate code (also on row {Others(d, x)})." });
    // Rows without a barcode are left out before grouping, so missing barcodes never count as
    // duplicates.
    foreach (var d in rows.Where(x => x.Barcode is not null).GroupBy(x => Norm.Key(x.Barcode)).Where(g => g.Count() > 1))
      foreach (var x in d)
        warnings.Add(new SourceWarning { RowNumber = x.RowNumber, Code = x.Code,
          Message = $"Duplicate barcode {x.Barcode} (also on row {Others(d, x)})." });
    return new SourceFile
    {
      FullPath = path, Sha256 = sha,
      Modified = new DateTimeOffset(File.GetLastWriteTimeUtc(path), TimeSpan.Zero),
      Sheet = sheet, HeaderRow = headerIdx, HeaderSignature = Signature(mapped),
      Rows = rows, Warnings = warnings,
    };
    // Uses reference identity so that only the warned row itself is excluded, even when other rows
    // have the same number.
    string Others(IEnumerable<SourceRow> g, SourceRow x) => string.Join(", ", g.Where(y => !ReferenceEquals(y, x)).Select(y => y.RowNumber));
  }
}
