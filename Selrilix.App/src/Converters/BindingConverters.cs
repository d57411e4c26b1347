/*
 * Three WPF binding converters: one turns empty values into a visibility, one shows stored UTC
 * times as local time, and one negates booleans.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Data;

namespace Selrilix.App.Converters;

public class EmptyToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // Only a string (null or empty) or an int (zero) is tested by its content; any other
        // non-null value, such as a long 0, counts as non-empty.
        bool isEmpty = value is string s ? string.IsNullOrEmpty(s) : value is int i ? i == 0 : value is null || false;
        // The parameter "Inverted", in any letter case, flips the result, so a non-empty value
        // becomes Visible.
        if (parameter is string p && p.Equals("Inverted", StringComparison.OrdinalIgnoreCase))
            isEmpty = !isEmpty;
        return isEmpty ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

/// <summary>A stored UTC time as local time, as the chat shows restored messages.</summary>
public class LocalTimeConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is DateTime time ? time.ToLocalTime() : value;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) => throw new NotSupportedException();
}

public class InverseBoolConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b ? !b : (object)false;

    /// <summary>
    /// This negates on the way back as well, so two-way bindings round-trip; a non-bool gives
    /// false.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        value is bool b ? !b : (object)false;
}
