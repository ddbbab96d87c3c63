using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace MiriTo.Sync.App.Views;

/// <summary>One wizard page, visible only when its step is the current one.</summary>
public sealed class StepVisible : IValueConverter
{
    /// <summary>
    /// The parameter carries the page's step number as text. A missing or unparsable parameter, or
    /// a non-int value, collapses the page.
    /// </summary>
    public object Convert(object? value, Type t, object? p, CultureInfo c) =>
        value is int step && int.TryParse(p?.ToString(), out var want) && step == want ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => Binding.DoNothing;
}

/// <summary>
/// A step dot's state compared to where the wizard is: done / current / not yet — the exact colours come
/// from the style's triggers. Non generic, so WPF does not need a type argument it would have to refuse.
/// </summary>
public sealed class StepState : IMultiValueConverter
{
    public object Convert(object[] values, Type t, object? p, CultureInfo c)
    {
        if (values.Length < 2 || values[0] is not int step || values[1] is not int index) return "todo";
        return index < step ? "done" : index == step ? "current" : "todo";
    }

    public object[] ConvertBack(object? v, Type[] t, object? p, CultureInfo c) => [];
}

/// <summary>Shows the element only when there is something to show: empty lists, empty or zero values hide it.</summary>
public sealed class HasValue : IValueConverter
{
    public bool Invert { get; set; }

    public object Convert(object? value, Type t, object? p, CultureInfo c)
    {
        // False bools hide the element. Any type not listed counts as a value, so a long or double
        // zero still shows.
        var has = value switch
        {
            null => false,
            string s => s.Length > 0,
            bool b => b,
            int i => i != 0,
            System.Collections.ICollection col => col.Count > 0,
            _ => true,
        };
        // Invert lets the same converter show an element only when the value is empty.
        return (has ^ Invert) ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object? v, Type t, object? p, CultureInfo c) => Binding.DoNothing;
}
