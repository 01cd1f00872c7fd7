/*
 * Compares table data between two sources: both table lists are filtered by the options, paired by
 * table key, and each pair present on both sides goes through CompareTableAsync. For each pair,
 * row counts are fetched concurrently, then a key is resolved and both sides are streamed and
 * merged by that key. Each call appends the table's key to a shared keyless list when the table
 * cannot be anchored, and CompareAsync turns that list into one warning at the end. The merge
 * assumes both ReadRowsAsync streams arrive sorted in the same key order that
 * DataValues.CompareKeys uses; if they don't, matching rows are reported as only in source and
 * only in target.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Comparison;

/// <summary>
/// Compares the data of the tables present in both databases. Tables that exist on one side only are reported as
/// only in source or only in target.
/// </summary>
/// <remarks>
/// <para>Rows are streamed from both sides in key order and merged, so memory stays flat even for millions of rows.
/// A table with no primary key and no usable unique index cannot be anchored --- only its row counts are compared and
/// it is named in a warning (unless <see cref="ComparisonOptions.CountsOnly"/> is set, which compares row counts only
/// for every table).</para>
/// </remarks>
public sealed class DataComparer
{
    /// <summary>
    /// Supplies the scope filters, key overrides, ignored columns, the per-table listing cap and
    /// CountsOnly. The caller's object is kept as given.
    /// </summary>
    private readonly ComparisonOptions _o;

    public DataComparer(ComparisonOptions? options = null)
    {
        // With no options, the defaults apply: every table is in scope and at most 100 row
        // differences are listed per table.
        _o = options ?? new ComparisonOptions();
    }

    public async Task<ComparisonResult> CompareAsync(
        ITableDataSource source,
        ITableDataSource target,
        CancellationToken ct = default,
        IProgress<string>? progress = null)
    {
        var result = new ComparisonResult
        {
            Kind = ComparisonKind.Data,
            SourceName = source.Name,
            TargetName = target.Name
        };
        // Describe returns only the options that differ from their defaults, so a default run adds
        // no metadata entries.
        foreach (var meta in _o.Describe())
        {
            result.Metadata[meta.Key] = meta.Value;
        }

        // Per-table row-count queries (one per table per database, run concurrently, each scanning its whole table up
        // to the command timeout) are the dominant cost of a data comparison with many tables. Drop the ones scoped
        // out of the comparison before that cost: with an empty scope and no exclusion patterns (the default) the
        // filter accepts everything, so the full data comparison is unchanged.
        progress?.Report("Listing tables");
        // Both sides are filtered with the same rules, so a table scoped out on one side is never
        // reported as only in source or only in target.
        var sourceTables = (await source.GetTablesAsync(ct).ConfigureAwait(false))
            .Where(t => _o.IsObjectIncluded(t.Schema, t.Name)).ToList();
        var targetTables = (await target.GetTablesAsync(ct).ConfigureAwait(false))
            .Where(t => _o.IsObjectIncluded(t.Schema, t.Name)).ToList();
        var sourceByKey = DetailBuilder.ToDictionary(sourceTables, t => t.Key);
        var targetByKey = DetailBuilder.ToDictionary(targetTables, t => t.Key);

        // These counts are taken after filtering, so they cover only the tables in scope.
        var summary = new ObjectTypeSummary { Type = ObjectType.TableData, SourceCount = sourceTables.Count, TargetCount = targetTables.Count };
        result.Summary.Add(summary);

        var keyless = new List<string>();

        // Tables are visited in case-insensitive key order so the order of differences is the same
        // on every run.
        foreach (var (key, sourceTable) in sourceByKey.OrderBy(p => p.Key, StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            // A table that exists only in the source gets no row-count query.
            if (!targetByKey.TryGetValue(key, out var targetTable))
            {
                result.Differences.Add(new ObjectDifference(ObjectType.TableData, key, DifferenceKind.OnlyInSource));
                summary.OnlyInSource++;
                continue;
            }

            progress?.Report($"Comparing {key}");
            // Passes the shared keyless list; CompareTableAsync may append this table's key to it.
            var difference = await CompareTableAsync(source, target, sourceTable, targetTable, keyless, ct).ConfigureAwait(false);
            // A null result means the row counts matched and no row-level difference was found.
            if (difference is null)
            {
                result.IdenticalObjects.Add((ObjectType.TableData, key));
                summary.Identical++;
            }
            else
            {
                result.Differences.Add(difference);
                summary.Different++;
            }
        }

        // Only target keys missing from the source are left at this point; paired keys were
        // handled in the loop above.
        foreach (var key in targetByKey.Keys.Where(k => !sourceByKey.ContainsKey(k)).OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
        {
            result.Differences.Add(new ObjectDifference(ObjectType.TableData, key, DifferenceKind.OnlyInTarget));
            summary.OnlyInTarget++;
        }

        // CountsOnly runs never add to keyless, so this warning appears only when row comparison
        // was requested.
        if (keyless.Count > 0)
        {
            result.Warnings.Add(
                $"{keyless.Count} table(s) have no primary key or unique index, so only their row counts were compared: "
                + $"{string.Join(", ", keyless)}. Equal row counts are reported as identical even when the rows differ. "
                + "Give these tables a key, or specify key columns for them (comparison options in the app, --key on the command line), "
                + "to compare their rows.");
        }

        return result;
    }

    /// <summary>
    /// The columns to match rows on: the configured key columns for the table when every one exists on both sides,
    /// otherwise the source's primary key columns when every one exists on the target, otherwise the shortest unique
    /// key on the source that is present on the target. Null when the table cannot be anchored.
    /// </summary>
    public string[]? ResolveKey(TableDataInfo source, TableDataInfo target)
    {
        var targetColumns = target.Columns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var sourceColumns = source.Columns.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A candidate key must be non-empty, and each of its columns must exist on both sides
        // (names compared case-insensitively). An empty override or an empty primary key therefore
        // falls through to the next option.
        bool Usable(IEnumerable<string> cols)
        {
            var list = cols.ToList();
            return list.Count > 0 && list.All(c => targetColumns.Contains(c) && sourceColumns.Contains(c));
        }

        // Overrides are looked up by the source table key without regard to case. An override
        // naming a column missing on either side is skipped without any report.
        if (_o.KeyOverrides.TryGetValue(source.Key, out var configured) && Usable(configured))
        {
            return configured;
        }

        if (Usable(source.PrimaryKeyColumns))
        {
            return source.PrimaryKeyColumns.ToArray();
        }

        // The shortest unique key wins; OrderBy is stable, so keys of equal length keep their
        // listed order. Example: with unique keys [a,b] and [c], [c] is tried first, and [a,b] is
        // used only if c is absent on the target.
        return source.UniqueKeys.OrderBy(k => k.Length).FirstOrDefault(k => Usable(k)) is { } key ? key : null;
    }

    private async Task<ObjectDifference?> CompareTableAsync(
        ITableDataSource source,
        ITableDataSource target,
        TableDataInfo st,
        TableDataInfo tt,
        List<string> keyless,
        CancellationToken ct)
    {
        var diff = new ObjectDifference(ObjectType.TableData, st.Key, DifferenceKind.Different);

        // Both counts run concurrently. counts[0] is the source count and counts[1] the target
        // count, in the order the tasks are passed.
        var counts = await Task.WhenAll([source.CountRowsAsync(st, ct), target.CountRowsAsync(tt, ct)]).ConfigureAwait(false);
        var sourceRows = counts[0];
        var targetRows = counts[1];
        diff.Metadata["Source rows"] = sourceRows.ToString(CultureInfo.InvariantCulture);
        diff.Metadata["Target rows"] = targetRows.ToString(CultureInfo.InvariantCulture);
        // The row-count difference is recorded even when a row-by-row comparison follows.
        if (sourceRows != targetRows)
        {
            diff.Details.Add(new DetailDifference(
                "Row count",
                DifferenceKind.Different,
                sourceRows.ToString(CultureInfo.InvariantCulture),
                targetRows.ToString(CultureInfo.InvariantCulture)));
        }

        var key = ResolveKey(st, tt);
        if (key is null)
        {
            diff.Metadata["Comparison"] = "row counts only (no primary key or unique index)";
            // Under CountsOnly, a keyless table is expected and is not named in the warning.
            if (!_o.CountsOnly)
            {
                keyless.Add(st.Key);
            }

            // When the row counts are equal, a keyless table is reported as identical.
            return diff.Details.Count > 0 ? diff : null;
        }

        if (_o.CountsOnly)
        {
            diff.Metadata["Comparison"] = "row counts only";
            return diff.Details.Count > 0 ? diff : null;
        }

        var targetByName = tt.Columns.ToDictionary(c => c.Name, StringComparer.OrdinalIgnoreCase);
        // Usable already checked that every key name exists in the source columns, so First finds
        // a match here.
        var keyColumns = key
            .Select(k => st.Columns.First(c => c.Name.Equals(k, StringComparison.OrdinalIgnoreCase)))
            .ToList();
        // keyColumns holds the same DataColumnInfo instances as st.Columns, so the reference
        // Contains check excludes key columns correctly.
        var valueColumns = st.Columns
            .Where(c => targetByName.ContainsKey(c.Name)
                && !keyColumns.Contains(c)
                && !c.IsComputed
                && !c.IsRowVersion
                && !_o.IsColumnIgnored(c.Name))
            .ToList();
        // Lists source columns skipped by the filters above, plus columns found only in the
        // target.
        var notCompared = st.Columns
            .Where(c => !keyColumns.Contains(c) && !valueColumns.Contains(c))
            .Select(c => c.Name)
            .Concat(tt.Columns
                .Where(c => !st.Columns.Any(s => s.Name.Equals(c.Name, StringComparison.OrdinalIgnoreCase)))
                .Select(c => c.Name))
            .ToList();
        // Each row is laid out with key columns first, then value columns, in the same order on
        // both sides. Example: key [Id] with values [Name, Qty] gives index 0 = Id, 1 = Name, 2 =
        // Qty.
        var sourceColumns = keyColumns.Concat(valueColumns).ToList();
        var targetColumns = sourceColumns.Select(c => targetByName[c.Name]).ToList();
        // Key values occupy positions 0 to key count minus 1 of every row.
        var keyIndexes = Enumerable.Range(0, keyColumns.Count).ToArray();

        diff.Metadata["Key"] = string.Join(", ", key);
        if (notCompared.Count > 0)
        {
            diff.Metadata["Columns not compared"] = string.Join(", ", notCompared);
        }

        long onlyInSource = 0;
        long onlyInTarget = 0;
        long different = 0;
        long identical = 0;
        // Counts listed rows, not detail entries. A changed row with three differing columns adds
        // three details but raises this count by one.
        var reported = 0;
        var max = _o.MaxRowDifferencesPerTable;

        await using var se = source.ReadRowsAsync(st, sourceColumns, keyColumns, ct).GetAsyncEnumerator(ct);
        // Each selected column is mapped by name to the target's own column info, so the target
        // reads the same layout under its own definitions.
        await using var te = target.ReadRowsAsync(tt, targetColumns, keyColumns.Select(c => targetByName[c.Name]).ToList(), ct).GetAsyncEnumerator(ct);

        var hasS = await se.MoveNextAsync().ConfigureAwait(false);
        var hasT = await te.MoveNextAsync().ConfigureAwait(false);
        // The loop runs until both streams are exhausted; once one side ends, every remaining row
        // on the other side is unmatched.
        while (hasS | hasT)
        {
            ct.ThrowIfCancellationRequested();
            int order;
            if (!hasS)
            {
                order = 1;
            }
            else if (!hasT)
            {
                order = -1;
            }
            else
            {
                order = DataValues.CompareKeys(se.Current, te.Current, keyIndexes);
            }

            // Because both streams are sorted, a smaller source key means the target has no row
            // with that key. Only the source advances so its next row can catch up.
            if (order < 0)
            {
                onlyInSource++;
                if (reported < max)
                {
                    diff.Details.Add(new DetailDifference(
                        "Row " + KeyText(se.Current, keyColumns),
                        DifferenceKind.OnlyInSource,
                        RowText(se.Current, valueColumns, keyColumns.Count),
                        null));
                    reported++;
                }

                hasS = await se.MoveNextAsync().ConfigureAwait(false);
            }
            else if (order > 0)
            {
                onlyInTarget++;
                if (reported < max)
                {
                    diff.Details.Add(new DetailDifference(
                        "Row " + KeyText(te.Current, keyColumns),
                        DifferenceKind.OnlyInTarget,
                        null,
                        RowText(te.Current, valueColumns, keyColumns.Count)));
                    reported++;
                }

                hasT = await te.MoveNextAsync().ConfigureAwait(false);
            }
            else
            {
                // For matched keys only the value columns are compared; their positions start
                // after the key columns.
                var rowDiffers = false;
                for (var w = 0; w < valueColumns.Count; w++)
                {
                    var index = keyColumns.Count + w;
                    if (!DataValues.AreEqual(se.Current[index], te.Current[index]))
                    {
                        rowDiffers = true;
                        // While under the cap, every differing column of this row is listed;
                        // reported is raised once, after the loop.
                        if (reported < max)
                        {
                            diff.Details.Add(new DetailDifference(
                                "Row " + KeyText(se.Current, keyColumns) + "." + valueColumns[w].Name,
                                DifferenceKind.Different,
                                DataValues.Format(se.Current[index], 200),
                                DataValues.Format(te.Current[index], 200)));
                        }
                    }
                }

                if (rowDiffers)
                {
                    different++;
                    if (reported < max)
                    {
                        reported++;
                    }
                }
                else
                {
                    identical++;
                }

                // Both sides advance together because this key is used up on each.
                hasS = await se.MoveNextAsync().ConfigureAwait(false);
                hasT = await te.MoveNextAsync().ConfigureAwait(false);
            }
        }

        diff.Metadata["Rows only in source"] = onlyInSource.ToString(CultureInfo.InvariantCulture);
        diff.Metadata["Rows only in target"] = onlyInTarget.ToString(CultureInfo.InvariantCulture);
        diff.Metadata["Rows different"] = different.ToString(CultureInfo.InvariantCulture);
        diff.Metadata["Rows identical"] = identical.ToString(CultureInfo.InvariantCulture);

        // Example: with the cap at 100 and 250 differing rows in total, the note reports 150
        // further differences.
        var total = onlyInSource + onlyInTarget + different;
        if (total > reported)
        {
            diff.Metadata["Note"] = $"{total - reported} further row difference(s) not listed (limit {max})";
        }

        // The row-count detail alone keeps the difference, even when the key merge finds nothing.
        return total > 0 || diff.Details.Count > 0 ? diff : null;
    }

    /// <summary>
    /// Formats the key values from the start of the row, each cut to 60 characters, for example
    /// (Id=5, Code=A).
    /// </summary>
    private static string KeyText(object[] row, List<DataColumnInfo> keyColumns)
    {
        var text = new StringBuilder("(");
        for (var i = 0; i < keyColumns.Count; i++)
        {
            if (i > 0)
            {
                text.Append(", ");
            }

            text.Append(keyColumns[i].Name).Append('=').Append(DataValues.Format(row[i], 60));
        }

        return text.Append(')').ToString();
    }

    /// <summary>
    /// Value columns start at offset, which is the key column count; each value is cut to 80
    /// characters.
    /// </summary>
    private static string RowText(object[] row, List<DataColumnInfo> valueColumns, int offset)
    {
        var text = new StringBuilder();
        for (var i = 0; i < valueColumns.Count; i++)
        {
            if (i > 0)
            {
                text.Append(", ");
            }

            text.Append(valueColumns[i].Name).Append('=').Append(DataValues.Format(row[offset + i], 80));
        }

        return text.ToString();
    }
}
