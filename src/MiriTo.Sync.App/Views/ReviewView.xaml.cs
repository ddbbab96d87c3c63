using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MiriTo.Sync.App.Views;

public partial class ReviewView : UserControl
{
    /// <summary>
    /// These indices must match the view model's Tab values. Tabs 4 and 5 are not listed, so Ignore
    /// does nothing on them.
    /// </summary>
    private const int TabChanges = 0;
    private const int TabNew = 1;
    private const int TabWeb = 2;
    private const int TabOrphan = 3;
    private const int TabImages = 6;

    public ReviewView()
    {
        InitializeComponent();
        // keep the file-price column header in sync with the view model's price label
        DataContextChanged += (_, _) =>
        {
            // The header is read once per DataContext change. Later changes to FilePriceName are
            // not followed.
            if (DataContext is ViewModels.ReviewViewModel rv) FilePriceCol.Header = rv.FilePriceName;
        };
    }

    // visible only when the bound tab index equals the parameter
    public static readonly IValueConverter TabIs = new TabConverter();
    private sealed class TabConverter : IValueConverter
    {
        /// <summary>
        /// The converter parameter is parsed as an int. A missing or non-numeric parameter
        /// collapses the element.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
            => value is int tab && int.TryParse(p?.ToString(), out var want) && tab == want
                ? Visibility.Visible : Visibility.Collapsed;
        /// <summary>
        /// One-way only: writes back are ignored.
        /// </summary>
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
    }

    // Ignore the selected rows on the current list — Mismatched / New / Web only / Orphan / Image issues.
    private void Ignore_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.ReviewViewModel vm) return;
        // Any other tab maps to no grid, and the click is a no-op.
        DataGrid? grid = vm.Tab switch
        { TabChanges => ChangesGrid, TabNew => NewGrid, TabWeb => WebGrid,
          TabOrphan => OrphanGrid, TabImages => ImagesGrid, _ => null };
        if (grid != null) vm.IgnoreRowsCommand.Execute(vm.RowsToAct(grid.SelectedItems));
    }

    // Hide / Out-of-stock on Review act on whatever's selected in the Web tab, or the Orphan tab when it is current.
    private System.Collections.IList WebSelection(ViewModels.ReviewViewModel vm)
        => (vm.Tab == TabOrphan ? OrphanGrid.SelectedItems : WebGrid.SelectedItems).Cast<object>().ToList();
    /// <summary>
    /// WebSelection copies the selected items into a list before the await, so later selection
    /// changes do not alter the rows acted on.
    /// </summary>
    private async void Hide_Click(object sender, RoutedEventArgs e)
    { if (DataContext is ViewModels.ReviewViewModel vm) await vm.HideOnWebsiteAsync(WebSelection(vm)); }
    private async void OutOfStock_Click(object sender, RoutedEventArgs e)
    { if (DataContext is ViewModels.ReviewViewModel vm) await vm.OutOfStockOnWebsiteAsync(WebSelection(vm)); }

    // visible only while the bound text is empty
    public static readonly IValueConverter EmptyVis = new EmptyConverter();
    private sealed class EmptyConverter : IValueConverter
    {
        /// <summary>
        /// Any value that is not a string counts as empty and shows the element.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c)
            => string.IsNullOrEmpty(value as string) ? Visibility.Visible : Visibility.Collapsed;
        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
    }

    private void Unignore_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not ViewModels.ReviewViewModel vm) return;
        // Un-ignoring always acts on the ignored list, whatever tab is current.
        vm.UnignoreCommand.Execute(vm.RowsToAct(IgnoredGrid.SelectedItems));
    }
}
