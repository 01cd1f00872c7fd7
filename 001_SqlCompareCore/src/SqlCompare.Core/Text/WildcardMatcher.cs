using System.Text.RegularExpressions;

namespace SqlCompare.Core.Text;

/// <summary>
/// Matches SQL Compare style wildcard patterns, in which <c>*</c> matches any run of
/// characters and <c>?</c> matches a single character.
/// </summary>
public static class WildcardMatcher
{
    /// <summary>
    /// An empty pattern never matches. A pattern without wildcards is a case-insensitive literal
    /// comparison. A null value matches only "*".
    /// </summary>
    public static bool IsMatch(string? pattern, string? value)
    {
        if (string.IsNullOrEmpty(pattern)) return false;
        if (pattern == "*") return true;
        if (!pattern.Contains('*') && !pattern.Contains('?'))
            return string.Equals(pattern, value, StringComparison.OrdinalIgnoreCase);

        return value is not null && GetRegex(pattern).IsMatch(value);
    }

    // A pattern with a dot is split at the first dot: the left part is matched against the
    // schema and the rest against the name. Without a dot only the name is matched.
    public static bool MatchesObject(string pattern, string? schema, string? name)
    {
        // Brackets are trimmed again after the split. For example, "[dbo].[Foo]" trims to
        // "dbo].[Foo" and then splits into "dbo" and "Foo".
        pattern = pattern.Trim().Trim('[', ']');

        if (pattern.Contains('.'))
        {
            // Only the first dot splits, so "a.b.c" means schema "a" and name "b.c".
            var first = pattern.IndexOf('.');
            string p1 = pattern[..first].Trim('[', ']');
            string p2 = pattern[(first + 1)..].Trim('[', ']');
            return IsMatch(p1, schema) && IsMatch(p2, name);
        }

        return IsMatch(pattern, name);
    }

    private static readonly Dictionary<string, Regex> Cache = new(StringComparer.Ordinal);

    private static Regex GetRegex(string pattern)
    {
        // The static cache is shared across threads, hence the lock. It is keyed ordinally and
        // never evicts, so each distinct pattern string compiles its own regex.
        lock (Cache)
        {
            if (!Cache.TryGetValue(pattern, out var re))
            {
                // Wildcards are swapped in only after escaping, and the anchors force a
                // whole-string match.
                re = new Regex(
                    "^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
                Cache[pattern] = re;
            }
            return re;
        }
    }
}
