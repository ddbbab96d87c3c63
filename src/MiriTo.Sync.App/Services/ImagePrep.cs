using System.IO;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Media.Imaging;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.Core.Planning;
using MiriTo.Sync.Core.Storage;
using MiriTo.Sync.Core.Store;
using SkiaSharp;
using Media = System.Windows.Media;

namespace MiriTo.Sync.App.Services;

/// <summary>
/// The pictures of a run, made ready and put on the store before the run names them: each one cut and
/// scaled as the profile's picture settings say, looked for on the store by its SHA-256 and sent only when
/// the store does not have it yet. What a source became under which settings is remembered, so an unchanged
/// picture is not prepared again.
/// </summary>
public static class ImagePrep
{
    /// <summary>
    /// About 30 MB, applied to both files and downloads.
    /// </summary>
    private const int MaxSourceBytes = 30_000_000;

    /// <summary>
    /// One shared client, made on the first URL picture.
    /// </summary>
    private static readonly Lazy<HttpClient> Http = new(() => new HttpClient { Timeout = TimeSpan.FromSeconds(30) });

    public static async Task<ImageIds> UploadAsync(IStoreConnector store,
        IReadOnlyDictionary<string, List<ImageSource>> pictures, IReadOnlyList<ImageFill> fills,
        ImageRules rules, LocalStore db, string siteId, IProgress<string>? progress, CancellationToken ct)
    {
        var result = new ImageIds();
        // Deduplicated by location, ignoring case, so a picture used by several codes or fills is
        // read and sent once; idOf maps it back afterwards.
        var sources = pictures.Values.SelectMany(v => v).Concat(fills.SelectMany(f => f.Sources))
            .DistinctBy(s => s.Location, StringComparer.OrdinalIgnoreCase).ToList();
        var idOf = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
        // The output settings are part of the cache key, so changing size or format prepares every
        // picture again.
        string settings = rules.OutputKey;
        int done = 0;
        foreach (var src in sources)
        {
            ct.ThrowIfCancellationRequested();
            // Counted before the work, so reports run from 1 to the total.
            progress?.Report(Loc.F("Publish.ImagesProgress", ++done, sources.Count));
            // One picture failing is listed under Problems and the rest go on; a
            // TaskCanceledException counts only when the token did not cause it, such as the
            // HttpClient timeout.
            try
            {
                byte[] raw = await ReadAsync(src, ct);
                string sourceSha = Sha(raw);
                // Prepared before with these settings: the store may still hold the result.
                if (db.UploadedImage(siteId, sourceSha, settings) is { } known
                    && (await store.FindImagesAsync([known], ct)).TryGetValue(known, out var kept))
                {
                    idOf[src.Location] = kept;
                    result.Reused++;
                    continue;
                }
                var image = Prepare(raw, sourceSha, src.Name, rules);
                // Identical output sent earlier from another source is reused instead of uploaded
                // twice.
                if ((await store.FindImagesAsync([image.Sha256], ct)).TryGetValue(image.Sha256, out var same))
                {
                    idOf[src.Location] = same;
                    result.Reused++;
                }
                else
                {
                    idOf[src.Location] = await store.UploadImageAsync(image.Sha256, image.Mime, image.FileName, image.Data, ct);
                    result.Uploaded++;
                }
                // Remembered only once the store is known to hold the prepared picture.
                db.SaveUploadedImage(siteId, sourceSha, settings, image.Sha256);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or HttpRequestException
                                           or NotSupportedException or FormatException or ArgumentException
                                           or InvalidOperationException or ExternalException or StoreException
                                       || ex is TaskCanceledException && !ct.IsCancellationRequested)
            {
                result.Problems.Add($"{src.Name}: {ex.Message}");
            }
        }

        // Sources that failed have no id and drop out; a code or fill left with none gets no
        // entry.
        List<long> Ids(IEnumerable<ImageSource> list) =>
            [.. list.Where(s => idOf.ContainsKey(s.Location)).Select(s => idOf[s.Location])];
        foreach (var (code, list) in pictures)
            if (Ids(list) is { Count: > 0 } got) result.ByCode[code] = got;
        foreach (var fill in fills)
            if (Ids(fill.Sources) is { Count: > 0 } got) result.Fills.Add((fill.Item, got));
        return result;
    }

    private static async Task<byte[]> ReadAsync(ImageSource src, CancellationToken ct)
    {
        if (!src.IsUrl)
        {
            // The size is checked before reading the file.
            if (new FileInfo(src.Location).Length > MaxSourceBytes) throw new IOException(Loc.I["Publish.ImageTooLarge"]);
            return await File.ReadAllBytesAsync(src.Location, ct);
        }
        // Headers first so a declared length can refuse the body; the length can be absent, so the
        // read body is checked as well.
        using var res = await Http.Value.GetAsync(src.Location, HttpCompletionOption.ResponseHeadersRead, ct);
        res.EnsureSuccessStatusCode();
        if (res.Content.Headers.ContentLength > MaxSourceBytes) throw new IOException(Loc.I["Publish.ImageTooLarge"]);
        var data = await res.Content.ReadAsByteArrayAsync(ct);
        return data.Length > MaxSourceBytes ? throw new IOException(Loc.I["Publish.ImageTooLarge"]) : data;
    }

    /// <summary>
    /// Cut to the middle square when asked, no longer than the chosen edge, on white (a JPEG holds no
    /// transparency), then written in the profile's format: JPEG by WPF, WebP by SkiaSharp (WPF has no WebP encoder).
    /// </summary>
    private static PreparedImage Prepare(byte[] raw, string sourceSha, string name, ImageRules rules)
    {
        using var input = new MemoryStream(raw);
        BitmapSource picture = BitmapDecoder.Create(input, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad).Frames[0];
        int w = picture.PixelWidth, h = picture.PixelHeight, side = Math.Min(w, h);
        if (rules.Square && w != h)
        {
            // Centre square: 1200×800 becomes 800×800 taken from x 200, y 0.
            picture = new CroppedBitmap(picture, new Int32Rect((w - side) / 2, (h - side) / 2, side, side));
            w = h = side;
        }
        // Never enlarges; with an edge of 1000, 2400×1600 scales by 0.4167 to 1000×667, and no
        // side drops below 1 pixel.
        double scale = Math.Min(1.0, (double)ImageRules.NormalSize(rules.Size) / Math.Max(w, h));
        int tw = Math.Max(1, (int)Math.Round(w * scale)), th = Math.Max(1, (int)Math.Round(h * scale));

        var visual = new Media.DrawingVisual();
        Media.RenderOptions.SetBitmapScalingMode(visual, Media.BitmapScalingMode.HighQuality);
        using (var dc = visual.RenderOpen())
        {
            // White first, so transparent areas come out white.
            dc.DrawRectangle(Media.Brushes.White, null, new Rect(0, 0, tw, th));
            dc.DrawImage(picture, new Rect(0, 0, tw, th));
        }
        var canvas = new RenderTargetBitmap(tw, th, 96, 96, Media.PixelFormats.Pbgra32);
        canvas.Render(visual);

        byte[] data;
        bool webp = ImageRules.NormalFormat(rules.Format) == "webp";
        if (webp)
        {
            // Pbgra32 is premultiplied BGRA, matching the SKImageInfo given; each row is tw*4
            // bytes.
            var pixels = new byte[tw * th * 4];
            canvas.CopyPixels(pixels, tw * 4, 0);
            using var image = SKImage.FromPixelCopy(new SKImageInfo(tw, th, SKColorType.Bgra8888, SKAlphaType.Premul), pixels, tw * 4);
            using var encoded = image.Encode(SKEncodedImageFormat.Webp, 85);
            data = encoded.ToArray();
        }
        else
        {
            var encoder = new JpegBitmapEncoder { QualityLevel = 85 };
            encoder.Frames.Add(BitmapFrame.Create(canvas));
            using var output = new MemoryStream();
            encoder.Save(output);
            data = output.ToArray();
        }
        string stem = Path.GetFileNameWithoutExtension(name);
        // The name keeps the source's stem, or the first 12 hex digits of its hash when it has
        // none.
        return new PreparedImage(data, Sha(data), (stem.Length > 0 ? stem : sourceSha[..12]) + (webp ? ".webp" : ".jpg"),
            webp ? "image/webp" : "image/jpeg", sourceSha);
    }

    private static string Sha(byte[] data) => Convert.ToHexString(SHA256.HashData(data)).ToLowerInvariant();
}
