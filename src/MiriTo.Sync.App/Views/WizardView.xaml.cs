using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using MiriTo.Sync.App.Services;

namespace MiriTo.Sync.App.Views;

/// <summary>The first-install wizard's steps, one screen at a time.</summary>
public partial class WizardView : UserControl
{
    public WizardView()
    {
        InitializeComponent();
    }

    /// <summary>Inverts a boolean, both ways.</summary>
    public static readonly IValueConverter Not = new Fn(
        v => v is bool b ? !b : v,
        v => v is bool b ? !b : v);

    /// <summary>Collapsed when the value is true, otherwise visible.</summary>
    public static readonly IValueConverter NotVis = new Fn(
        v => v is true ? Visibility.Collapsed : Visibility.Visible);

    /// <summary>Visible before the last step.</summary>
    public static readonly IValueConverter NotLast = new Fn(
        v => v is int i && i < 6 ? Visibility.Visible : Visibility.Collapsed);

    /// <summary>A file's categories as one text, for the note under a price rule's scope values.</summary>
    public static readonly IValueConverter JoinCats = new Fn(
        v => v is IEnumerable<string> cs && cs.Any()
            ? Loc.I["Wizard.CategoriesInFile"] + " " + string.Join(", ", cs.Take(60))
            : "");

    /// <summary>True when both values are the same number.</summary>
    public static readonly IMultiValueConverter IsCurrent = new MultiFn(
        v => v.Length == 2 && v[0] is int a && v[1] is int b && a == b);

    /// <summary>
    /// Wraps a delegate as a converter. NotLast treats step 6 as the last one, so it must change
    /// with the number of steps. NotVis collapses only on a boolean true. Not passes non-boolean
    /// values through unchanged.
    /// </summary>
    private sealed class Fn : IValueConverter
    {
        private readonly Func<object, object> _convert;
        private readonly Func<object, object>? _convertBack;

        public Fn(Func<object, object> convert, Func<object, object>? convertBack = null)
        {
            _convert = convert;
            _convertBack = convertBack;
        }

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            => _convert(value);

        /// <summary>
        /// Without a back delegate the binding is one-way, and writes back are ignored.
        /// </summary>
        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
            => _convertBack != null ? _convertBack(value) : Binding.DoNothing;
    }

    private sealed class MultiFn : IMultiValueConverter
    {
        private readonly Func<object[], object> _convert;

        public MultiFn(Func<object[], object> convert)
        {
            _convert = convert;
        }

        /// <summary>
        /// IsCurrent gives false unless exactly two int values are equal. JoinCats lists at most 60
        /// categories and gives empty text for none.
        /// </summary>
        public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            => _convert(values);

        /// <summary>
        /// One-way: nothing is written back to the sources.
        /// </summary>
        public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            => Array.Empty<object>();
    }
}
