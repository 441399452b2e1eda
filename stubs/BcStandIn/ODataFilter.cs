// Part of the Business Central stand-in: reads the $filter forms the program sends
// (eq, gt, ge joined by and/or, with parentheses) and tests rows against them.
using System.Globalization;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace BcStandIn;

public sealed partial class ODataFilter
{
    private readonly List<string> _tokens;
    private int _pos;

    private ODataFilter(string filter) =>
        _tokens = Tokens().Matches(filter).Select(m => m.Value).ToList();

    [GeneratedRegex(@"'(?:[^']|'')*'|\(|\)|[^\s()]+")]
    private static partial Regex Tokens();

    /// <summary>A predicate over rows; every row passes an empty filter. Throws FormatException on a form it does not know.</summary>
    public static Func<JsonObject, bool> Parse(string? filter)
    {
        if (string.IsNullOrWhiteSpace(filter))
            return _ => true;
        var parser = new ODataFilter(filter);
        var predicate = parser.Or();
        if (parser._pos != parser._tokens.Count)
            throw new FormatException($"Unexpected '{parser._tokens[parser._pos]}' in $filter.");
        return predicate;
    }

    private string Next() => _pos < _tokens.Count ? _tokens[_pos++] : throw new FormatException("The $filter ends too early.");
    private bool Accept(string word)
    {
        if (_pos >= _tokens.Count || !_tokens[_pos].Equals(word, StringComparison.OrdinalIgnoreCase))
            return false;
        _pos++;
        return true;
    }

    private Func<JsonObject, bool> Or()
    {
        var left = And();
        while (Accept("or"))
        {
            var (a, b) = (left, And());
            left = row => a(row) || b(row);
        }
        return left;
    }

    private Func<JsonObject, bool> And()
    {
        var left = Clause();
        while (Accept("and"))
        {
            var (a, b) = (left, Clause());
            left = row => a(row) && b(row);
        }
        return left;
    }

    private Func<JsonObject, bool> Clause()
    {
        if (Accept("("))
        {
            var inner = Or();
            if (!Accept(")"))
                throw new FormatException("A '(' in $filter is not closed.");
            return inner;
        }
        var field = Next();
        var op = Next().ToLowerInvariant();
        var literal = Next();
        // Only eq, gt and ge are read here, and any other operator throws FormatException, whereas
        // the OData $filter that Business Central serves also has ne, lt and le.
        Func<int, bool> test = op switch
        {
            "eq" => c => c == 0,
            "gt" => c => c > 0,
            "ge" => c => c >= 0,
            _ => throw new FormatException($"The operator '{op}' is not supported."),
        };
        return row => test(Compare(row[field], literal));
    }

    // Numbers compare as numbers, everything else (strings, dates, booleans) as text.
    private static int Compare(JsonNode? value, string literal)
    {
        var text = value?.ToString() ?? string.Empty;
        if (literal.StartsWith('\''))
            return string.CompareOrdinal(text, literal[1..^1].Replace("''", "'"));
        if (decimal.TryParse(literal, NumberStyles.Number, CultureInfo.InvariantCulture, out var number)
            && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var own))
            return own.CompareTo(number);
        return string.Compare(text, literal, StringComparison.OrdinalIgnoreCase);
    }
}
