/*
 * Compares one object type at the top level. Both sides are keyed through
 * DetailBuilder.ToDictionary and walked in case-insensitive key order: first the source, to find
 * missing and changed objects, then the target, to find added ones. Each outcome goes into
 * result.Differences or result.IdenticalObjects. One ObjectTypeSummary with the counts is appended
 * per call. CompareProperties applies this to flat name-to-value settings.
 */
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Comparison;

/// <summary>
/// Compares two flat sets of objects keyed by name, reporting the objects that exist on one
/// side only and the property differences of the objects present on both sides.
/// </summary>
public static class SetComparer
{
    public static void Compare<T>(
        ComparisonResult result,
        ComparisonOptions options,
        ObjectType type,
        IEnumerable<T> source,
        IEnumerable<T> target,
        Func<T, string> key,
        Action<DetailBuilder, T, T> compare,
        Func<T, string>? displayName = null,
        Func<T, string>? describe = null)
    {
        // Without a displayName, reports show the key itself.
        displayName ??= key;

        var sourceByKey = DetailBuilder.ToDictionary(source, key);
        var targetByKey = DetailBuilder.ToDictionary(target, key);

        // Counts are taken after duplicate keys are suffixed, so duplicates still count as
        // separate objects.
        var summary = new ObjectTypeSummary { Type = type, SourceCount = sourceByKey.Count, TargetCount = targetByKey.Count };

        foreach (var (name, sourceItem) in sourceByKey.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (!targetByKey.TryGetValue(name, out var targetItem))
            {
                var onlyInSource = new ObjectDifference(type, displayName(sourceItem), DifferenceKind.OnlyInSource);
                var definition = describe?.Invoke(sourceItem);
                // A missing describe delegate, or one that returns null, leaves the difference
                // without a Definition detail.
                if (definition != null)
                {
                    onlyInSource.Details.Add(new DetailDifference("Definition", DifferenceKind.OnlyInSource, definition, null));
                }

                result.Differences.Add(onlyInSource);
                summary.OnlyInSource++;
                continue;
            }

            // No prefix, so detail paths begin with property names.
            var builder = new DetailBuilder(options);
            compare(builder, sourceItem, targetItem);

            if (builder.HasDifferences)
            {
                var difference = new ObjectDifference(type, displayName(sourceItem), DifferenceKind.Different);
                difference.Details.AddRange(builder.Items);
                result.Differences.Add(difference);
                summary.Different++;
            }
            else
            {
                // Objects whose compare delegate records nothing are listed as identical, not as
                // differences.
                result.IdenticalObjects.Add((type, displayName(sourceItem)));
                summary.Identical++;
            }
        }

        // Objects that exist only in the target follow every source-driven entry in
        // result.Differences.
        foreach (var (name, targetItem) in targetByKey.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            if (sourceByKey.ContainsKey(name))
            {
                continue;
            }

            var onlyInTarget = new ObjectDifference(type, displayName(targetItem), DifferenceKind.OnlyInTarget);
            var definition = describe?.Invoke(targetItem);
            if (definition != null)
            {
                onlyInTarget.Details.Add(new DetailDifference("Definition", DifferenceKind.OnlyInTarget, null, definition));
            }

            result.Differences.Add(onlyInTarget);
            summary.OnlyInTarget++;
        }

        // The summary is added once per call, so comparing the same type twice yields two summary
        // entries.
        result.Summary.Add(summary);
    }

    public static void CompareProperties(
        ComparisonResult result,
        ComparisonOptions options,
        ObjectType type,
        IDictionary<string, string?> source,
        IDictionary<string, string?> target,
        Func<string, bool>? isIgnored = null)
    {
        // Ignored keys are filtered out before comparison, so they are also missing from the
        // counts. Each remaining setting becomes an object keyed by its name with one "Value"
        // property, compared case-sensitively with null equal to empty. A one-sided setting whose
        // value is null gets no Definition detail.
        Compare(
            result,
            options,
            type,
            source.Where(p => isIgnored is null || !isIgnored(p.Key)).Select(p => (p.Key, p.Value)),
            target.Where(p => isIgnored is null || !isIgnored(p.Key)).Select(p => (p.Key, p.Value)),
            p => p.Item1,
            (b, s, t) => b.Prop("Value", s.Item2, t.Item2),
            describe: p => p.Item2);
    }
}
