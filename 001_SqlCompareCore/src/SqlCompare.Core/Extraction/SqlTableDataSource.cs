/*
 * Reads table and column metadata from SQL Server catalog views, then counts and streams table
 * rows. GetTablesAsync runs two catalog queries on one connection. The first builds one entry per
 * schema-qualified table, with its columns in declaration order. The second groups the key columns
 * of unique indexes and attaches each group either as the primary key or as an extra unique key.
 * CountRowsAsync and ReadRowsAsync each open their own connection and build SQL from
 * bracket-quoted names, converting some column types to nvarchar or varbinary and sorting rows in
 * a byte-based order.
 */
using Microsoft.Data.SqlClient;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Text;

namespace SqlCompare.Core.Extraction;

/// <summary>
/// Lazily reads catalog metadata and table rows from Microsoft SQL Server or Azure SQL Database.
/// </summary>
/// <param name="connectionString">ADO.NET connection string.</param>
public sealed class SqlTableDataSource(string connectionString) : ITableDataSource
{
    private readonly string _connectionString = connectionString;

    /// <inheritdoc />
    public string Name { get; } = Db.DescribeConnection(connectionString);

    /// <inheritdoc />
    public int CommandTimeoutSeconds { get; set; }

    /// <inheritdoc />
    public async Task<IReadOnlyList<TableDataInfo>> GetTablesAsync(CancellationToken ct)
    {
        // Table keys are matched case-insensitively, so "dbo.Orders" and "DBO.orders" resolve to
        // the same entry.
        var tables = new Dictionary<string, TableDataInfo>(StringComparer.OrdinalIgnoreCase);
        await using var conn = await Db.OpenAsync(_connectionString, ct).ConfigureAwait(false);

        // The LEFT JOIN on system_type_id makes alias types report their base type name. CLR
        // user-defined types are reduced to "clr". Rows arrive ordered by column_id, so each
        // Columns list keeps declaration order. Both catalog queries use a fixed 300-second
        // timeout rather than CommandTimeoutSeconds.
        await Db.ReadAsync(conn, """

                                 SELECT s.name AS schema_name, t.name AS table_name, c.name AS column_name, COALESCE(bt.name, ty.name) AS type_name,
                                        ty.is_assembly_type, ty.is_user_defined, c.is_computed
                                 FROM sys.tables t
                                 JOIN sys.schemas s ON s.schema_id = t.schema_id
                                 JOIN sys.columns c ON c.object_id = t.object_id
                                 JOIN sys.types ty ON ty.user_type_id = c.user_type_id
                                 LEFT JOIN sys.types bt ON bt.user_type_id = ty.system_type_id
                                 WHERE t.is_ms_shipped = 0 AND t.is_external = 0
                                 ORDER BY s.name, t.name, c.column_id
                                 """, r =>
        {
            var key = Db.Str(r, "schema_name") + "." + Db.Str(r, "table_name");
            if (!tables.TryGetValue(key, out var table))
            {
                table = new TableDataInfo
                {
                    Schema = Db.StrOrEmpty(r, "schema_name"),
                    Name = Db.StrOrEmpty(r, "table_name"),
                };
                tables[key] = table;
            }
            table.Columns.Add(new DataColumnInfo
            {
                Name = Db.StrOrEmpty(r, "column_name"),
                SqlType = Db.Bool(r, "is_assembly_type") && Db.Bool(r, "is_user_defined") ? "clr" : Db.StrOrEmpty(r, "type_name").ToLowerInvariant(),
                IsComputed = Db.Bool(r, "is_computed"),
            });
        }, ct, 300).ConfigureAwait(false);

        // Keyed by table and index_id because a table can have several unique indexes. Column
        // names are appended in key_ordinal order.
        var keys = new Dictionary<(string Table, int IndexId), (bool IsPrimary, List<string> Columns)>();
        // Only enabled, unfiltered, unique clustered or nonclustered indexes (types 1 and 2)
        // qualify. The condition key_ordinal > 0 drops included columns, which are not part of the
        // key.
        await Db.ReadAsync(conn, """

                                 SELECT s.name AS schema_name, t.name AS table_name, i.index_id, i.is_primary_key, c.name AS column_name
                                 FROM sys.indexes i
                                 JOIN sys.tables t ON t.object_id = i.object_id
                                 JOIN sys.schemas s ON s.schema_id = t.schema_id
                                 JOIN sys.index_columns ic ON ic.object_id = i.object_id AND ic.index_id = i.index_id AND ic.key_ordinal > 0
                                 JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
                                 WHERE i.is_unique = 1 AND i.has_filter = 0 AND i.is_disabled = 0 AND t.is_ms_shipped = 0 AND i.type IN (1, 2)
                                 ORDER BY s.name, t.name, i.index_id, ic.key_ordinal
                                 """, r =>
        {
            var key = (Db.Str(r, "schema_name") + "." + Db.Str(r, "table_name"), Db.Int(r, "index_id"));
            if (!keys.TryGetValue(key, out var value))
            {
                value = (Db.Bool(r, "is_primary_key"), []);
                keys[key] = value;
            }
            value.Columns.Add(Db.StrOrEmpty(r, "column_name"));
        }, ct, 300).ConfigureAwait(false);
        // Index rows whose table was not returned by the first query are skipped.
        foreach (var ((tableKey, _), (primary, columns)) in keys)
        {
            if (!tables.TryGetValue(tableKey, out var table))
                continue;
            if (primary)
                table.PrimaryKeyColumns.AddRange(columns);
            else
                table.UniqueKeys.Add([.. columns]);
        }
        // Orders unique keys shortest first, so a one-column key comes before a three-column key.
        foreach (var table in tables.Values)
            table.UniqueKeys.Sort((a, b) => a.Length.CompareTo(b.Length));

        // The returned list is ordered case-insensitively by each table's Key.
        return [.. tables.Values.OrderBy(t => t.Key, StringComparer.OrdinalIgnoreCase)];
    }

    /// <inheritdoc />
    public async Task<long> CountRowsAsync(TableDataInfo table, CancellationToken ct)
    {
        await using var conn = await Db.OpenAsync(_connectionString, ct).ConfigureAwait(false);
        // COUNT_BIG returns bigint, so row counts beyond the int range still fit the long result.
        await using var cmd = new SqlCommand("SELECT COUNT_BIG(*) FROM " + Quote(table), conn)
        {
            CommandTimeout = CommandTimeoutSeconds,
        };
        return Convert.ToInt64(await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false));
    }

    /// <inheritdoc />
    public async IAsyncEnumerable<object?[]> ReadRowsAsync(TableDataInfo table, IReadOnlyList<DataColumnInfo> columns, IReadOnlyList<DataColumnInfo> keyColumns, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        // Columns are selected in the given order, so values[i] in each yielded row corresponds to
        // columns[i].
        var select = string.Join(", ", columns.Select(SelectExpression));
        var order = string.Join(", ", keyColumns.Select(OrderExpression));
        var sql = $"SELECT {select} FROM {Quote(table)} ORDER BY {order}";

        await using var conn = await Db.OpenAsync(_connectionString, ct).ConfigureAwait(false);
        await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = CommandTimeoutSeconds };
        await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
        var count = columns.Count;
        while (await reader.ReadAsync(ct).ConfigureAwait(false))
        {
            // A fresh array is allocated for every row because each array is handed to the caller.
            // DBNull values become null.
            var values = new object?[count];
            for (var i = 0; i < count; i++)
                values[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            yield return values;
        }
    }

    /// <summary>
    /// Schema and name are quoted separately so that a dot inside either name is not read as a
    /// separator.
    /// </summary>
    private static string Quote(TableDataInfo t) => DataTypeFormatter.Quote(t.Schema) + "." + DataTypeFormatter.Quote(t.Name);

    /// <summary>
    /// Returns the column as-is, or converts types whose raw values are not plain scalars: xml,
    /// json and vector become nvarchar(max), while CLR, spatial and hierarchyid values become
    /// varbinary(max). Each converted expression keeps the original column name as its alias.
    /// </summary>
    private static string SelectExpression(DataColumnInfo c)
    {
        var q = DataTypeFormatter.Quote(c.Name);
        return c.SqlType switch
        {
            "xml" or "vector" or "json" => "CONVERT(nvarchar(max), " + q + ") AS " + q,
            "clr" or "geography" or "geometry" or "hierarchyid" => "CONVERT(varbinary(max), " + q + ") AS " + q,
            _ => q,
        };
    }

    /// <summary>
    /// Builds the ORDER BY term for one key column. String columns use a binary collation so the
    /// sort compares code units. A uniqueidentifier is ordered by its 16 raw bytes instead of by
    /// SQL Server's own guid ordering. Types that cannot be sorted directly are converted first.
    /// </summary>
    private static string OrderExpression(DataColumnInfo c)
    {
        var q = DataTypeFormatter.Quote(c.Name);
        if (c.IsStringType)
            return q + " COLLATE Latin1_General_BIN2";
        return c.SqlType switch
        {
            "uniqueidentifier" => "CONVERT(binary(16), " + q + ")",
            "sql_variant" or "xml" => "CONVERT(nvarchar(max), " + q + ") COLLATE Latin1_General_BIN2",
            "hierarchyid" or "clr" or "geography" or "geometry" => "CONVERT(varbinary(max), " + q + ")",
            _ => q,
        };
    }
}
