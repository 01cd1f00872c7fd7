using SqlCompare.Core.Model;

namespace SqlCompare.Core.Comparison;

/// <summary>
/// Reads table contents from one side of a data comparison.
/// </summary>
public interface ITableDataSource
{
    string Name { get; }

    /// <summary>
    /// Lists the tables this side offers for comparison.
    /// </summary>
    Task<IReadOnlyList<TableDataInfo>> GetTablesAsync(CancellationToken ct);

    /// <summary>
    /// The count is a long, so tables beyond int.MaxValue rows fit.
    /// </summary>
    Task<long> CountRowsAsync(TableDataInfo table, CancellationToken ct);

    /// <summary>Streams rows for the requested columns.</summary>
    IAsyncEnumerable<object?[]> ReadRowsAsync(
        TableDataInfo table,
        IReadOnlyList<DataColumnInfo> columns,
        IReadOnlyList<DataColumnInfo> keyColumns,
        CancellationToken ct);
}
