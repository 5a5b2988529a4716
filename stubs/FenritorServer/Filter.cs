// STAND-IN (see Program.cs): the filter, sort and field rules of the stand-in's queries.
using System.Globalization;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace FenritorServer;

/// <summary>
/// Reads the query grammar the client writes: OR-groups separated by '|', AND-conditions by ',',
/// and the parts of a condition (name:op[:value]) by ':', each escaped with a backslash.
/// </summary>
public static class Filter
{
    /// <summary>Builds the predicate of a filter string; an empty filter matches everything.</summary>
    public static Func<Func<string, JsonNode?>, bool> Parse(string? filter)
    {
        if (string.IsNullOrEmpty(filter))
            return _ => true;

        var groups = Split(filter, '|').Select(group => Split(group, ',').Select(ParseCondition).ToList()).ToList();
        return read => groups.Any(group => group.All(condition => condition(read)));
    }

    private static Func<Func<string, JsonNode?>, bool> ParseCondition(string text)
    {
        var parts = Split(text, ':');
        if (parts.Count is < 2 or > 3)
            throw new FormatException($"The condition '{text}' is not name:op[:value].");

        var name = Unescape(parts[0]);
        var op = parts[1];
        var value = parts.Count == 3 ? Unescape(parts[2]) : null;
        return op switch
        {
            "isnull" => read => IsNull(read(name)),
            "notnull" => read => !IsNull(read(name)),
            "eq" or "ne" or "gt" or "ge" or "lt" or "le" when value != null => read =>
            {
                var node = read(name);
                if (IsNull(node))
                    return false;
                var order = Compare(node!, value);
                return op switch { "eq" => order == 0, "ne" => order != 0, "gt" => order > 0, "ge" => order >= 0, "lt" => order < 0, _ => order <= 0 };
            },
            "like" or "ilike" when value != null => Like(name, value, op == "ilike"),
            "in" when value != null => In(name, value),
            _ => throw new FormatException($"The condition '{text}' has an unknown operator or lacks its value.")
        };
    }

    private static Func<Func<string, JsonNode?>, bool> Like(string name, string pattern, bool ignoreCase)
    {
        var regex = new StringBuilder("^");
        for (int i = 0; i < pattern.Length; i++)
        {
            var ch = pattern[i];
            regex.Append(ch switch
            {
                '\\' when i + 1 < pattern.Length => Regex.Escape(pattern[++i].ToString()),
                '%' => ".*",
                '_' => ".",
                _ => Regex.Escape(ch.ToString())
            });
        }
        var compiled = new Regex(regex.Append('$').ToString(), RegexOptions.Singleline | (ignoreCase ? RegexOptions.IgnoreCase | RegexOptions.CultureInvariant : RegexOptions.None));
        return read => read(name) is { } node && !IsNull(node) && compiled.IsMatch(Text(node));
    }

    private static Func<Func<string, JsonNode?>, bool> In(string name, string list)
    {
        var values = list.Length == 0 ? [] : Split(list, ',').Select(Unescape).ToList();
        return read => read(name) is { } node && !IsNull(node) && values.Any(value => Compare(node, value) == 0);
    }

    /// <summary>Splits at the separators that are not escaped, keeping the escapes.</summary>
    public static List<string> Split(string text, char separator)
    {
        var parts = new List<string>();
        var current = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
        {
            if (text[i] == '\\' && i + 1 < text.Length)
                current.Append(text[i]).Append(text[++i]);
            else if (text[i] == separator)
            {
                parts.Add(current.ToString());
                current.Clear();
            }
            else
                current.Append(text[i]);
        }
        parts.Add(current.ToString());
        return parts;
    }

    private static string Unescape(string text)
    {
        var result = new StringBuilder();
        for (int i = 0; i < text.Length; i++)
            result.Append(text[i] == '\\' && i + 1 < text.Length ? text[++i] : text[i]);
        return result.ToString();
    }

    private static bool IsNull(JsonNode? node) => node == null || node.GetValueKind() == JsonValueKind.Null;

    /// <summary>The node as text: a JSON string's own value, anything else as JSON.</summary>
    public static string Text(JsonNode node) => node.GetValueKind() == JsonValueKind.String ? node.GetValue<string>() : node.ToJsonString();

    /// <summary>Orders a stored value against a filter value: numbers, booleans and dates by value, other text ordinally.</summary>
    public static int Compare(JsonNode node, string value)
    {
        switch (node.GetValueKind())
        {
            case JsonValueKind.Number when decimal.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number):
                return decimal.Parse(node.ToJsonString(), NumberStyles.Float, CultureInfo.InvariantCulture).CompareTo(number);
            case JsonValueKind.True or JsonValueKind.False when bool.TryParse(value, out var flag):
                return node.GetValue<bool>().CompareTo(flag);
            default:
                var text = Text(node);
                if (IsDate(text, out var left) && IsDate(value, out var right))
                    return left.CompareTo(right);
                return string.CompareOrdinal(text, value);
        }
    }

    /// <summary>Orders two stored values, nulls first.</summary>
    public static int Compare(JsonNode? left, JsonNode? right)
        => IsNull(left) ? (IsNull(right) ? 0 : -1) : IsNull(right) ? 1 : Compare(left!, Text(right!));

    private static bool IsDate(string text, out DateTimeOffset date)
    {
        date = default;
        return text.Length >= 10 && text[4] == '-' && text[7] == '-' &&
               DateTimeOffset.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out date);
    }
}
