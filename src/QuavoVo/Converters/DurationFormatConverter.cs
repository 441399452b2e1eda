using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Fenlevex.TimeClient.Models;

namespace Fenlevex.TimeClient.Converters;

/// <summary>Shows a duration as the tracked-time box reads it, hh:mm:ss.</summary>
public class DurationFormatConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is TimeSpan duration ? TrackedTimeInput.Format(duration) : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
