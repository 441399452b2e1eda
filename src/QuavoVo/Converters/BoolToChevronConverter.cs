using System;
using System.Globalization;
using Avalonia.Data.Converters;

namespace Fenlevex.TimeClient.Converters;

/// <summary>An open detail shows a chevron pointing up, a closed one a chevron pointing down.</summary>
public class BoolToChevronConverter : IValueConverter
{
    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? "\u02C4" : "\u02C5";

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
