using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using MiriTo.Sync.App.Views;
using MiriTo.Sync.Connectors;
using MiriTo.Sync.Core.Model;
using MiriTo.Sync.App.ViewModels;

namespace MiriTo.Sync.App.Services;

/// <summary>
/// Headless UI smoke test: walks every page of the current UI, renders each to a PNG
/// and logs binding errors / exceptions to smoke.log.
/// </summary>
public static class SmokeTest
{
    /// <summary>
    /// outDir is the value of MIRITO_SYNC_SMOKE. The walk always ends by writing smoke.log and
    /// shutting the application down, even after an exception.
    /// </summary>
    public static async Task RunAsync(Window w, MainViewModel vm, string outDir)
    {
        Directory.CreateDirectory(outDir);
        var log = new List<string>();
        var listener = new BindingErrorListener(log);
        // Only binding errors are traced; the listener stays attached until shutdown.
        PresentationTraceSources.DataBindingSource.Listeners.Add(listener);
        PresentationTraceSources.DataBindingSource.Switch.Level = SourceLevels.Error;

        Task Shot(string name, int waitMs = 1500, Window? target = null)
        {
            return Snap(w, outDir, name, waitMs, target);
        }

        try
        {
            // A fixed size so shots from different runs line up.
            w.Width = 1320; w.Height = 820;

            vm.Go("review");
            // Waits up to 240 × 500 ms, two minutes, for the review to load, then carries on
            // regardless.
            for (int i = 0; i < 240 && (vm.Page as ReviewViewModel)?.Busy == true; i++) await Task.Delay(500);
            await Shot("1-review");

            if (vm.Page is ReviewViewModel rv)
            {
                rv.Tab = 2;  // Not matched
                await Shot("2-review-notmatched", 500);
                rv.Tab = 5;  // Warnings
                await Shot("3-review-warnings", 500);
                rv.Tab = 1;  // New products
                // Up to three new rows with a web category are ticked; the dialogs below build
                // their lines from them.
                foreach (var n in rv.NewItems.Where(x => x.WebCategory.Length > 0).Take(3)) n.Ticked = true;
                await Shot("2b-review-new", 500);
                // The same list with the zero-stock filter on.
                rv.HideZeroStock = true;
                await Shot("2d-review-new-instock", 500);
                rv.HideZeroStock = false;
                // Grouped picks open the variant editor: two ticked rows, each with a size value.
                var vs = rv.NewItems.Where(x => x.Ticked).Take(2).Select((x, n) => new VariantsDialog.Line
                    { Code = x.Code, Description = x.Description, Value = n == 0 ? "4 L" : "6.5 L" }).ToList();
                // Needs two ticked rows, which fails when fewer than two new rows have a category.
                if (vs.Count == 2)
                {
                    // Shown non-modal so the walk can go on; the shot captures the dialog instead
                    // of the main window.
                    var vd = VariantsDialog.ForSelfTest(vm.State.Attributes, vs);
                    vd.Show();
                    await Shot("2c-variants-dialog", 800, vd);
                    vd.Close();
                }
                // The add-to modal with one ticked row: first a variable product picked,
                // then a simple one.
                var vl = rv.NewItems.Where(x => x.Ticked).Take(1).Select(x => new VariantsDialog.Line
                    { Code = x.Code, Description = x.Description, Value = "9 L" }).ToList();
                if (vl.Count == 1 && vm.State.Preview is { } preview)
                {
                    var add = AddToProductDialog.ForSelfTest(preview.Catalogue, vm.State.Attributes, vl, "");
                    add.Show();
                    // Leaves no selection when the catalogue holds no variable product.
                    add.ProductsGrid.SelectedItem = add.ProductsGrid.Items.Cast<AddToProductDialog.ProductRow>()
                        .FirstOrDefault(x => x.Item.Type == "variable");
                    await Shot("2e-addto-dialog", 800, add);
                    add.ProductsGrid.SelectedItem = add.ProductsGrid.Items.Cast<AddToProductDialog.ProductRow>()
                        .FirstOrDefault(x => x.Item.Type == "simple");
                    await Shot("2f-addto-convert", 500, add);
                    add.Close();
                }
                rv.Tab = 3;  // Not in store
                await Shot("2g-review-orphans", 500);
                rv.Tab = 1;
                // Continuing from review is what opens the publish page here; without a review it
                // is opened directly.
                rv.ContinueToPublishCommand.Execute(null);
            }
            else vm.Go("publish");
            await Shot("4-publish", 500);

            vm.Go("history");
            await Shot("5-history", 4000);   // the store probe + run list load after the page opens

            vm.Go("newproducts");
            await Shot("5b-new-products", 4000);  // same probe-on-load shape as History

            vm.Go("products");
            // Busy != false also keeps waiting while the page is not yet a ProductsViewModel.
            for (int i = 0; i < 240 && (vm.Page as ProductsViewModel)?.Busy != false; i++) await Task.Delay(500);
            // The walk picks a row that can be synced.
            if (vm.Page is ProductsViewModel sp)
                sp.Selected = sp.RowsView.Cast<ProductRow>().FirstOrDefault(x => x.Item.IsSyncable);
            await Shot("5f-products", 800);

            vm.Go("store");
            await Shot("5c-store-categories", 5000);   // live store fetch
            if (vm.Page is StoreDetailsViewModel sd)
            {
                sd.Tab = 1; await Shot("5d-store-attributes", 500);
                sd.Tab = 2; await Shot("5e-store-variants", 500);
                sd.Tab = 3; await Shot("5g-store-brands", 500);
            }

            vm.Go("setup");
            await Shot("6-setup-store", 6000);   // store test + store pickers
            if (vm.Page is WizardViewModel wz)
            {
                // Next is awaited, so each step's loading has begun before the shot's delay
                // starts.
                await wz.NextCommand.ExecuteAsync(null);
                await Shot("7-setup-file", 3000);        // template reader
                await wz.NextCommand.ExecuteAsync(null);
                await Shot("8-setup-columns", 500);
                await wz.NextCommand.ExecuteAsync(null);
                await Shot("9-setup-matching", 4000);    // distinct SKU/barcode load
                await wz.NextCommand.ExecuteAsync(null);
                // Execute does not wait for detection; the 1 s delay of the shot covers it.
                wz.DetectCommand.Execute(null);
                await Shot("10-setup-pricing", 1000);
                await wz.NextCommand.ExecuteAsync(null);
                await Shot("11-setup-stock", 500);
            }

            vm.Go("settings");
            await Shot("12-settings", 500);

            // Collapse mode: pinned off, hover pretends the pointer is on the rail.
            bool wasPinned = vm.SidebarPinned;
            vm.SidebarPinned = false;
            vm.Go("review");
            await Shot("15-sidebar-unpinned", 800);
            vm.SidebarHover = true;
            await Shot("16-sidebar-hover", 500);
            vm.SidebarHover = false;
            vm.SidebarPinned = wasPinned;
            vm.Go("settings");

            // Real local publish with images. Opt-in: MIRITO_SYNC_SMOKE_PUBLISH=local,
            // and only against a store on this machine.
            if (Environment.GetEnvironmentVariable("MIRITO_SYNC_SMOKE_PUBLISH") == "local")
                await LocalPublishAsync(vm, outDir, log, Shot);

            // Dark theme for the Arabic shots; the default theme is restored afterwards.
            ThemeManager.Apply("midnight", ThemeMode.Dark);

            // Arabic: layout is mirrored under FlowDirection.RightToLeft.
            Loc.I.SetLanguage("ar");
            vm.Go("review");
            for (int i = 0; i < 240 && (vm.Page as ReviewViewModel)?.Busy == true; i++) await Task.Delay(500);
            await Shot("13-review-ar-dark-midnight");
            vm.Go("settings");
            await Shot("14-settings-ar-dark", 500);
            // The theme and language put back after the Arabic shots.
            ThemeManager.Apply(ThemeManager.DefaultKey, ThemeMode.Light);
            Loc.I.SetLanguage("en");
        }
        catch (Exception ex)
        {
            // An exception ends the walk but is logged, and the log is still written.
            log.Add("EXCEPTION: " + ex);
        }

        // An empty log becomes an OK line, so the file always says something.
        File.WriteAllLines(Path.Combine(outDir, "smoke.log"), log.Count > 0 ? log : ["OK: no binding errors or exceptions"]);
        Application.Current.Shutdown();
    }

    private sealed class BindingErrorListener(List<string> log) : TraceListener
    {
        /// <summary>
        /// Write carries fragments such as the trace header; each message ends with WriteLine, so
        /// only that is logged.
        /// </summary>
        public override void Write(string? message) { }

        public override void WriteLine(string? message)
        {
            if (message is null) return;
            lock (log) log.Add(message);
        }
    }

    /// <summary>
    /// The image side of a real publish, local store only: generated pictures for two new
    /// rows and a matched item without an image, one of the rows in a throwaway variant
    /// group; published, then undone. The profile changes and the group are removed again
    /// afterwards.
    /// </summary>
    static async Task LocalPublishAsync(MainViewModel vm, string outDir, List<string> log, Func<string, int, Window?, Task> shot)
    {
        var s = vm.State;
        var p = s.Profile;
        // Runs only for a store whose URL parses and points at this PC.
        if (p is null || s.Store is not { } store || !Uri.TryCreate(store.SiteUrl, UriKind.Absolute, out var u) || !WooConnector.IsThisPc(u))
        {
            log.Add("LOCAL PUBLISH: skipped (not a store on this PC)");
            return;
        }
        // The profile settings it changes, kept so finally can restore them.
        var oldFolder = p.Images.Folder;
        var oldLive = p.NewProducts.CreateLive;
        var oldFill = p.Images.FillMissing;
        VariantGroup? group = null;
        try
        {
            vm.Go("review");
            for (int i = 0; i < 240 && (vm.Page as ReviewViewModel)?.Busy == true; i++) await Task.Delay(500);
            if (vm.Page is not ReviewViewModel r || s.Preview is not { } pv)
            {
                log.Add("LOCAL PUBLISH: no review");
                return;
            }
            // Plain rows only, without variant text, so the throwaway group takes a row that is in
            // no group yet.
            var newRows = r.NewItems.Where(x => x.CanCreate && x.VariantText.Length == 0).Take(2).ToList();
            // A matched simple product or variation without an image, so the image fill
            // has a row to tick too.
            var bare = pv.Matches.Matched.FirstOrDefault(m => (m.Item is { HasNoImage: true } && m.Item.Type is "simple" or "variation"));
            // A variable product to hang the throwaway group on, one with a local
            // attribute (id 0) first.
            var item = pv.Catalogue.FirstOrDefault(i => i.Type == "variable" && i.VarAttribute?.AttributeId == 0)
                       ?? pv.Catalogue.FirstOrDefault(i => i.Type == "variable" && i.VarAttribute is not null);
            // A matched item without an image is optional; two new rows and a variable product are
            // not.
            if (newRows.Count < 2 || item is null)
            {
                log.Add("LOCAL PUBLISH: not enough data");
                return;
            }
            var dir = Path.Combine(outDir, "pics");
            Directory.CreateDirectory(dir);
            // Files named by code, so the images folder matches them to rows; "_2" gives the first
            // row a second picture.
            PngCard(Path.Combine(dir, newRows[0].Code + ".png"), newRows[0].Code, Colors.SteelBlue);
            PngCard(Path.Combine(dir, newRows[0].Code + "_2.png"), newRows[0].Code + "_2", Colors.IndianRed);
            PngCard(Path.Combine(dir, newRows[1].Code + ".png"), newRows[1].Code, Colors.SeaGreen);
            if (bare is not null) PngCard(Path.Combine(dir, bare.Row.Code + ".png"), bare.Row.Code, Colors.Goldenrod);
            p.Images.Folder = dir;
            p.Images.FillMissing = true;
            // Products created by this test are not made live.
            p.NewProducts.CreateLive = false;
            group = new VariantGroup { ParentId = item.Id, Name = item.Name,
                Attribute = item.VarAttribute!.Name, AttributeId = item.VarAttribute.AttributeId,
                // One grouped member is enough.
                Members = [new VariantMember { Code = newRows[1].Code, Value = "Smoke " + DateTime.Now.ToString("HHmmss") }] };
            p.NewProducts.Groups.Add(group);
            // Saved and refreshed so the review sees the folder, the fill and the group.
            s.SaveProfile();
            await r.RefreshAsync();
            r.Tab = 6;  // Upload images
            await shot("17-review-images", 800, null);
            foreach (var ri in r.ImageFills.Where(x => bare is not null && x.Fill.Item.Id == bare.Item.Id))
                ri.Selected = true;  // the image row of the matched item without an image
            r.Tab = 1;  // New products: tick the rows themselves
            foreach (var f in r.NewItems.Where(x => x.Code == newRows[0].Code || x.Code == newRows[1].Code))
                f.Ticked = true;
            await shot("17b-review-new-photos", 500, null);
            r.ContinueToPublishCommand.Execute(null);
            await shot("18-publish-images", 800, null);
            if (vm.Page is not PublishViewModel pu)
            {
                log.Add("LOCAL PUBLISH: no publish page");
                return;
            }
            // Any confirm the publish raises is answered yes and its text logged.
            var asked = "";
            // Confirm is a static hook; it is put back in finally so later publishes ask the user
            // again.
            var oldConfirm = PublishViewModel.Confirm;
            PublishViewModel.Confirm = text => { asked = text; return true; };
            try
            {
                await pu.PublishCommand.ExecuteAsync(null);
            }
            finally
            {
                PublishViewModel.Confirm = oldConfirm;
            }
            log.Add("LOCAL PUBLISH confirm asked: " + (asked.Length > 0 ? asked.Replace("\n", " | ") : "no"));
            await shot("19-publish-done", 800, null);
            log.Add($"LOCAL PUBLISH: applied {pu.Applied}, skipped {pu.Skipped}, failed {pu.Failed}; {pu.Result.Replace("\n", " | ")} {pu.Error}");
            // The newest of up to 200 runs of this profile is taken as the one just published.
            var run = s.Db.Runs(p.Id, 200).OrderByDescending(x => x.CreatedAt).FirstOrDefault();
            if (run is not null)
            {
                using var con = s.Connect();
                foreach (var it in (await con.GetRunAsync(run.RunId, "all", 1)).Items ?? [])
                    log.Add($"LOCAL PUBLISH item {it.OpId} {it.Op} #{it.ProductId}: {it.Status} {it.Message}");
                var undone = await con.UndoRunAsync(run.RunId);
                // Wait up to a minute for the undo to finish.
                for (int i = 0; i < 60 && !undone.IsFinished; i++)
                {
                    await Task.Delay(1000);
                    undone = await con.GetRunAsync(undone.RunId, "all", 1);
                }
                // Read once more after the loop, so the items logged are the latest even when the
                // minute ran out.
                undone = await con.GetRunAsync(undone.RunId, "all", 1);
                foreach (var it in undone.Items ?? [])
                    log.Add($"LOCAL UNDO item {it.OpId} {it.Op} #{it.ProductId}: {it.Status} {it.Message}");
                log.Add($"LOCAL UNDO: {undone.Status} applied {undone.Applied}, skipped {undone.Skipped}, failed {undone.Failed}");
            }
        }
        catch (Exception ex) { log.Add("LOCAL PUBLISH EXCEPTION: " + ex); }
        finally
        {
            // Runs on every exit, early returns included; a stale cache and no preview make the
            // next review rebuild without the test's pictures and group.
            p.Images.Folder = oldFolder;
            p.NewProducts.CreateLive = oldLive;
            p.Images.FillMissing = oldFill;
            if (group is not null) p.NewProducts.Groups.Remove(group);
            s.SaveProfile();
            s.Cache.MarkStale();
            s.Preview = null;
        }
    }

    // Generated pictures, so the image pages show real thumbnails: a gradient card with
    // a legible caption; two of them on the first plain code so its gallery holds more
    // than one.
    static void PngCard(string path, string caption, Color c)
    {
        // Not square, so a square setting in ImagePrep has something to cut.
        int w = 2400, h = 1600;
        var v = new DrawingVisual();
        using (var dc = v.RenderOpen())
        {
            dc.DrawRectangle(new LinearGradientBrush(c, Colors.White, 45), null, new Rect(0, 0, w, h));
            dc.DrawText(new FormattedText(caption, System.Globalization.CultureInfo.InvariantCulture, FlowDirection.LeftToRight,
                new Typeface("Segoe UI"), 160, Brushes.Black, 1), new Point(120, 700));
        }
        var rtb = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(v);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        using var fs = File.Create(path);
        enc.Save(fs);
    }

    private static async Task Snap(Window w, string outDir, string name, int waitMs = 1500, Window? target = null)
    {
        var win = target ?? w;
        // After the delay, a no-op at Render priority lets pending layout and rendering run before
        // the capture.
        await Task.Delay(waitMs);
        await win.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Render);
        win.UpdateLayout();
        // 96 dpi makes one pixel per device-independent unit, so the PNG matches the window's
        // size.
        var rtb = new RenderTargetBitmap((int)win.ActualWidth, (int)win.ActualHeight, 96, 96, PixelFormats.Pbgra32);
        rtb.Render(win);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(rtb));
        await using var fs = File.Create(Path.Combine(outDir, name + ".png"));
        enc.Save(fs);
    }
}
