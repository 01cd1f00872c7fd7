/*
 * Serves table rows held in memory through the ITableDataSource interface. Tables are registered
 * with AddTable under their TableDataInfo.Key, matched case-insensitively. ReadRowsAsync turns
 * each stored name-to-value row into an array in the requested column order and yields the rows
 * sorted by key.
 */
using System.Runtime.CompilerServices;

namespace SqlCompare.Core.Comparison;

/// <summary>
/// A simple, fully in-memory <see cref="ITableDataSource"/> over rows that the caller already holds.
/// </summary>
public sealed class InMemoryTableDataSource : ITableDataSource
{
    private readonly Dictionary<string, (TableDataInfo Info, List<Dictionary<string, object?>> Rows)> _tables =
        new(StringComparer.OrdinalIgnoreCase);

    public InMemoryTableDataSource(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public InMemoryTableDataSource AddTable(TableDataInfo table, IEnumerable<Dictionary<string, object?>> rows)
    {
        // A table with the same key replaces the earlier one. The row list is copied, but the row
        // dictionaries themselves are the caller's.
        _tables[table.Key] = (table, rows.ToList());
        return this;
    }

    public Task<IReadOnlyList<TableDataInfo>> GetTablesAsync(CancellationToken ct)
        => Task.FromResult<IReadOnlyList<TableDataInfo>>(_tables.Values.Select(t => t.Info).ToList());

    /// <summary>
    /// A table that was never added makes the dictionary indexer throw KeyNotFoundException, here
    /// and in ReadRowsAsync.
    /// </summary>
    public Task<long> CountRowsAsync(TableDataInfo table, CancellationToken ct)
        => Task.FromResult((long)_tables[table.Key].Rows.Count);

    public async IAsyncEnumerable<object?[]> ReadRowsAsync(
        TableDataInfo table,
        IReadOnlyList<DataColumnInfo> columns,
        IReadOnlyList<DataColumnInfo> keyColumns,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // A column the row lacks becomes null; the lookup uses whatever comparer the row
        // dictionary has.
        var rows = _tables[table.Key].Rows
            .Select(r => columns.Select(c => r.TryGetValue(c.Name, out var v) ? v : null).ToArray())
            .ToList();

        // Requires the key columns to occupy the first positions of columns, because the sort
        // compares indexes 0 through keyColumns.Count - 1.
        var keyIndexes = Enumerable.Range(0, keyColumns.Count).ToArray();
        rows.Sort((a, b) => DataValues.CompareKeys(a, b, keyIndexes));

        foreach (var row in rows)
        {
            // Cancellation is checked before each row is yielded.
            ct.ThrowIfCancellationRequested();
            yield return row;
        }

        await Task.CompletedTask;
    }
}
