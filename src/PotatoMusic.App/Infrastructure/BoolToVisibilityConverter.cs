/*
 * Maps only a boxed true to Visible; false, null or any other value collapses, and ConvertBack
 * returns true only for Visible.
 */
using System;
using System.Windows;
using System.Windows.Data;

namespace PotatoMusic.App.Infrastructure;

public sealed class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is true ? Visibility.Visible : Visibility.Collapsed;

    public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => value is Visibility v && v == Visibility.Visible;
}
