using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Fenlevex.TimeClient.Models;

public static class TrackedTimeInput
{
    // The entry's own daily ceiling.
    private static readonly TimeSpan Limit = TimeSpan.FromDays(1);

    // What a tracked-time override accepts: clock form "hh:mm:ss" — "1:30" and "0:05"
    // read as hh:mm — or decimal hours with '.' or ',' ("1.5" → 5400s), whole seconds,
    // under a day.
    public static bool TryParse(string? text, out TimeSpan value)
        => TryParse(text, out value, out _);

    /// <summary>
    /// Always returns false with InvalidFormat unless a later check overrides it. Null, blank and
    /// whitespace-only input are all rejected.
    /// </summary>
    public static bool TryParse(string? text, out TimeSpan value, out TrackedTimeError error)
    {
        value = TimeSpan.Zero;
        error = TrackedTimeError.InvalidFormat;
        text = text?.Trim();
        if (string.IsNullOrEmpty(text))
            return false;

        TimeSpan parsed;
        string[] parts = text.Split(':');
        // Two parts are read as hh:mm and three as hh:mm:ss, so "0:05" is five minutes. Hours are
        // unbounded here, while minutes and seconds must be 0–59.
        if (parts.Length is 2 or 3)
        {
            if (!TryPart(parts[0], int.MaxValue, out int hours)
                || !TryPart(parts[1], 59, out int minutes))
                return false;
            int seconds = 0;
            if (parts.Length == 3 && !TryPart(parts[2], 59, out seconds))
                return false;
            // The hours are checked before building the TimeSpan. For example, "24:00" is reported
            // as TooLong rather than as a bad format.
            if (hours >= Limit.TotalHours)
            {
                error = TrackedTimeError.TooLong;
                return false;
            }
            parsed = new TimeSpan(hours, minutes, seconds);
        }
        else if (parts.Length == 1
                 && double.TryParse(
                     text.Replace(',', '.'),
                     System.Globalization.NumberStyles.AllowDecimalPoint,
                     System.Globalization.CultureInfo.InvariantCulture,
                     out double decimalHours)
                 && double.IsFinite(decimalHours)
                 && decimalHours >= 0)
        {
            if (decimalHours >= Limit.TotalHours)
            {
                error = TrackedTimeError.TooLong;
                return false;
            }
            // The value is rounded to whole seconds, for example 0.0001 h → 0.36 s → 0 s. A value
            // of 23.99999 h rounds to 86400 s, which the check below rejects.
            parsed = TimeSpan.FromSeconds(Math.Round(decimalHours * 3600));
        }
        else
            return false;

        // Last word on the limit: rounding to whole seconds can carry a value just
        // under a day up to a full day.
        if (parsed >= Limit)
        {
            error = TrackedTimeError.TooLong;
            return false;
        }
        value = parsed;
        error = TrackedTimeError.None;
        return true;
    }

    /// <summary>
    /// Hours are not wrapped at 24 and are padded to at least two digits, for example 25.5 h →
    /// "25:30:00".
    /// </summary>
    public static string Format(TimeSpan value) =>
        $"{(int)value.TotalHours:D2}:{value.Minutes:D2}:{value.Seconds:D2}";

    // Rejects signed and plus-prefixed numeric parts.
    private static bool TryPart(string part, int max, out int value) =>
        int.TryParse(
            part,
            System.Globalization.NumberStyles.None,
            System.Globalization.CultureInfo.InvariantCulture,
            out value)
        && value <= max;
}

public enum TrackedTimeError { None, InvalidFormat, TooLong }

/// <summary>
/// A read-only lookup from keys to display labels. A missing key and an empty label both read as
/// null.
/// </summary>
public class TrackerLabels
{
    // Parses a JSON object mapping key → label; a malformed or unreadable document
    // degrades to Empty rather than faulting.
    public static TrackerLabels FromJson(string? json)
    {
        if (string.IsNullOrWhiteSpace(json))
            return Empty;
        try
        {
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            // The literal JSON null deserializes to null and is mapped to Empty. A value that is
            // not a string, or text that is not valid JSON, throws and is caught below.
            return values == null ? Empty : new TrackerLabels(values);
        }
        catch (Exception)
        {
            return Empty;
        }
    }

    /// <summary>
    /// A single shared instance backs every fallback.
    /// </summary>
    public static TrackerLabels Empty { get; } = new(new Dictionary<string, string>());

    private readonly Dictionary<string, string> _values;

    private TrackerLabels(Dictionary<string, string> values) => _values = values;

    public string? this[string key] =>
        _values.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value) ? value : null;
}

/// <summary>
/// Placeholder list item that replaces the result rows while the search text
/// matches nothing, so the dropdown is explicit rather than a blank panel.
/// </summary>
public class NoResultsItem
{
    public override string ToString() => "No matches";
}
