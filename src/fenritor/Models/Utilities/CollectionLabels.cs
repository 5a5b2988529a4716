namespace fenritor.Models.Utilities;

/// <summary>
/// Reads the labels of a collection, written as <c>key=value</c>.
/// </summary>
public static class CollectionLabels
{
    /// <summary>
    /// Parses <c>key=value</c> entries into a dictionary; an entry without '=' is a key with an
    /// empty value.
    /// </summary>
    public static Dictionary<string, string> Parse(string[] labels)
    {
        var result = new Dictionary<string, string>();
        foreach (var label in labels)
        {
            var separator = label.IndexOf('=');
            var key = (separator < 0 ? label : label[..separator]).Trim();
            if (key.Length == 0)
                throw new ArgumentException($"The label '{label}' has no key.", nameof(labels));
            result[key] = separator < 0 ? string.Empty : label[(separator + 1)..].Trim();
        }
        return result;
    }
}
