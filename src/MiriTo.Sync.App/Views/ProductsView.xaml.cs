/*
 * Code-behind for a WPF user control that loads its XAML and exposes NotVis, a one-way converter
 * that turns a bound true into hidden.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace MiriTo.Sync.App.Views;

public partial class ProductsView : UserControl
{
    public ProductsView()
    {
        InitializeComponent();
    }

    public static readonly IValueConverter NotVis = new NotConverter();

    private sealed class NotConverter : IValueConverter
    {
        /// <summary>
        /// Only a boxed true collapses the element; false, null or any non-bool value leaves it
        /// visible, and ConvertBack never writes back.
        /// </summary>
        public object Convert(object value, Type t, object p, System.Globalization.CultureInfo c) =>
            value is true ? Visibility.Collapsed : Visibility.Visible;

        public object ConvertBack(object v, Type t, object p, System.Globalization.CultureInfo c) => Binding.DoNothing;
    }
}
