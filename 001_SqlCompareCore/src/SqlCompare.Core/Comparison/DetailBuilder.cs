/*
 * Records the differences between two objects' properties as path-labelled DetailDifference
 * entries in Items, which the caller reads once all comparisons have run. Typed values are first
 * turned into invariant strings and then compared in one of several ways: ordinally, after
 * options-based normalization, as identifiers, as unordered sets, or as joined lists. Children
 * pairs nested objects by key and runs the caller's compare delegate on a child builder whose
 * prefix extends this one's, then copies the child's items into this builder. Paths therefore grow
 * by nesting, for example "Indexes [IX_A].Columns [Id]".
 */
using System.Globalization;
using SqlCompare.Core.Model;
using SqlCompare.Core.Text;

namespace SqlCompare.Core.Comparison;

/// <summary>
/// Accumulates the differences found while comparing the properties of two objects. Using a
/// builder keeps the per-object code declarative: instead of writing "if (a.X != b.X) diff.Add(...)"
/// for every property, the comparer calls <see cref="Prop"/> with the property name and both
/// values and the builder handles normalization (nulls, booleans) consistently.
/// </summary>
public sealed class DetailBuilder
{
    /// <summary>
    /// Passed on to every child builder so that nested Text comparisons use the same normalization.
    /// </summary>
    private readonly ComparisonOptions _options;
    /// <summary>
    /// Empty for a top-level builder; otherwise it is the path of the child that owns this builder.
    /// </summary>
    private readonly string _prefix;

    public DetailBuilder(ComparisonOptions options, string prefix = "")
    {
        _options = options;
        _prefix = prefix;
    }

    public List<DetailDifference> Items { get; } = new();

    public bool HasDifferences => Items.Count > 0;

    /// <summary>
    /// With prefix "Columns [Id]" and name "Nullable", this returns "Columns [Id].Nullable"; with
    /// an empty prefix it returns "Nullable".
    /// </summary>
    private string Path(string name) => _prefix.Length == 0 ? name : _prefix + "." + name;

    /// <summary>
    /// Null and empty are treated as equal, but the reported values are the originals, so a
    /// recorded difference may carry null on one side.
    /// </summary>
    public void Prop(string name, string? source, string? target, bool ignoreCase = false)
    {
        var sourceValue = source ?? "";
        var targetValue = target ?? "";

        // Ordinal by default, so "ABC" and "abc" count as different unless ignoreCase is set.
        var equal = ignoreCase
            ? string.Equals(sourceValue, targetValue, StringComparison.OrdinalIgnoreCase)
            : string.Equals(sourceValue, targetValue, StringComparison.Ordinal);

        if (equal)
        {
            return;
        }

        Items.Add(new DetailDifference(Path(name), DifferenceKind.Different, source, target));
    }

    public void Prop(string name, bool source, bool target)
        => Prop(name, Bool(source), Bool(target));

    /// <summary>
    /// A null bool stays null and so matches an empty string, but it does not match false, because
    /// "false" is compared against "".
    /// </summary>
    public void Prop(string name, bool? source, bool? target)
        => Prop(name, source is null ? null : Bool(source.Value), target is null ? null : Bool(target.Value));

    /// <summary>
    /// Invariant formatting keeps digit text independent of the current culture, so two equal
    /// numbers always produce equal strings.
    /// </summary>
    public void Prop(string name, int source, int target) => Prop(name, source.ToString(CultureInfo.InvariantCulture), target.ToString(CultureInfo.InvariantCulture));

    public void Prop(string name, int? source, int? target) => Prop(name, source?.ToString(CultureInfo.InvariantCulture), target?.ToString(CultureInfo.InvariantCulture));

    public void Prop(string name, long source, long target) => Prop(name, source.ToString(CultureInfo.InvariantCulture), target.ToString(CultureInfo.InvariantCulture));

    public void Prop(string name, long? source, long? target) => Prop(name, source?.ToString(CultureInfo.InvariantCulture), target?.ToString(CultureInfo.InvariantCulture));

    /// <summary>
    /// Compares definitions after both have been normalized by the comparison options; the
    /// original texts are reported when they differ.
    /// </summary>
    public void Text(string name, string? source, string? target)
    {
        // The normalized forms decide equality only; the detail keeps the untouched texts so the
        // report shows what each side actually contains.
        var normalizedSource = _options.NormalizeDefinition(source);
        var normalizedTarget = _options.NormalizeDefinition(target);
        if (string.Equals(normalizedSource, normalizedTarget, StringComparison.Ordinal))
        {
            return;
        }

        Items.Add(new DetailDifference(Path(name), DifferenceKind.Different, source, target));
    }

    /// <summary>
    /// Compares identifiers after normalizing them, ignoring case.
    /// </summary>
    public void Identifier(string name, string? source, string? target)
    {
        var normalizedSource = NormalizeIdentifier(source);
        var normalizedTarget = NormalizeIdentifier(target);
        // Both the normalization and the case-insensitive match must agree for two identifiers to
        // count as equal.
        if (string.Equals(normalizedSource, normalizedTarget, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Items.Add(new DetailDifference(Path(name), DifferenceKind.Different, source, target));
    }

    private static string NormalizeIdentifier(string? s) => DataTypeFormatter.NormalizeIdentifier(s);

    /// <summary>
    /// Order and case-insensitive duplicates are ignored. Each element missing from one side
    /// becomes its own entry, such as "Permissions [SELECT]", and is sorted so the output is
    /// stable.
    /// </summary>
    public void Set(string name, IEnumerable<string> source, IEnumerable<string> target)
    {
        var sourceSet = new HashSet<string>(source, StringComparer.OrdinalIgnoreCase);
        var targetSet = new HashSet<string>(target, StringComparer.OrdinalIgnoreCase);

        foreach (var removed in sourceSet.Where(i => !targetSet.Contains(i)).OrderBy(i => i, StringComparer.OrdinalIgnoreCase))
        {
            Items.Add(new DetailDifference(Path($"{name} [{removed}]"), DifferenceKind.OnlyInSource, removed, null));
        }

        foreach (var added in targetSet.Where(i => !sourceSet.Contains(i)).OrderBy(i => i, StringComparer.OrdinalIgnoreCase))
        {
            Items.Add(new DetailDifference(Path($"{name} [{added}]"), DifferenceKind.OnlyInTarget, null, added));
        }
    }

    /// <summary>
    /// Order matters here: ["a","b"] joins to "a, b" and ["b","a"] to "b, a", which differ. Case
    /// does not matter. One entry holds both joined lists.
    /// </summary>
    public void OrderedList(string name, IEnumerable<string> source, IEnumerable<string> target)
    {
        var sourceText = string.Join(", ", source);
        var targetText = string.Join(", ", target);
        if (string.Equals(sourceText, targetText, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        Items.Add(new DetailDifference(Path(name), DifferenceKind.Different, sourceText, targetText));
    }

    /// <summary>
    /// Compares two collections of child objects by matching them on a key (for instance the
    /// columns of a table by their name) and reports both the added/removed children and the
    /// differences found inside the children present on both sides.
    /// </summary>
    public void Children<T>(
        string kind,
        IEnumerable<T> source,
        IEnumerable<T> target,
        Func<T, string> key,
        Func<T, string> displayName,
        Func<T, string> describe,
        Action<DetailBuilder, T, T> compare)
    {
        // Both sides go through the same duplicate-suffixing, so the n-th duplicate key in source
        // pairs with the n-th in target.
        var sourceByKey = ToDictionary(source, key);
        var targetByKey = ToDictionary(target, key);

        foreach (var (childKey, sourceChild) in sourceByKey)
        {
            // An unmatched source child is reported with its describe text instead of being
            // compared property by property.
            if (!targetByKey.TryGetValue(childKey, out var targetChild))
            {
                Items.Add(new DetailDifference(
                    Path($"{kind} [{displayName(sourceChild)}]"),
                    DifferenceKind.OnlyInSource,
                    describe(sourceChild),
                    null));
                continue;
            }

            // The child builder's prefix is the child's path, so the paths of its items already
            // include this builder's prefix and need no rewriting when copied.
            var childBuilder = new DetailBuilder(_options, Path($"{kind} [{displayName(sourceChild)}]"));
            compare(childBuilder, sourceChild, targetChild);
            Items.AddRange(childBuilder.Items);
        }

        // Children that exist only in the target are added after all source children have been
        // handled.
        foreach (var (childKey, targetChild) in targetByKey)
        {
            if (!sourceByKey.ContainsKey(childKey))
            {
                Items.Add(new DetailDifference(
                    Path($"{kind} [{displayName(targetChild)}]"),
                    DifferenceKind.OnlyInTarget,
                    null,
                    describe(targetChild)));
            }
        }
    }

    /// <summary>
    /// Keys match case-insensitively. A repeated key gets " #2", " #3", and so on: "Id", "ID", "id"
    /// are stored as "Id", "ID #2", "id #3", because the loop keeps trying suffixes until one is
    /// free.
    /// </summary>
    public static Dictionary<string, T> ToDictionary<T>(IEnumerable<T> items, Func<T, string> key)
    {
        var result = new Dictionary<string, T>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in items)
        {
            var baseKey = key(item);
            var uniqueKey = baseKey;
            var suffix = 2;
            while (result.ContainsKey(uniqueKey))
            {
                uniqueKey = $"{baseKey} #{suffix++}";
            }

            result[uniqueKey] = item;
        }

        return result;
    }

    /// <summary>
    /// Lower-case words, so booleans coming from any overload compare and display the same way.
    /// </summary>
    public static string Bool(bool value) => value ? "true" : "false";
}
