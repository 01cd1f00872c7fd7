using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Tests;

public class DataComparerTests
{
    private static TableDataInfo Table(string name, string[] primaryKey, params (string Name, string Type)[] columns)
    {
        var t = new TableDataInfo { Schema = "dbo", Name = name };
        foreach (var (n, type) in columns) t.Columns.Add(new DataColumnInfo { Name = n, SqlType = type });
        t.PrimaryKeyColumns.AddRange(primaryKey);
        return t;
    }

    private static Dictionary<string, object?> Row(params (string, object?)[] values) => values.ToDictionary(v => v.Item1, v => v.Item2);

    private static TableDataInfo Customers(string[]? primaryKey = null) =>
        Table("Customers", primaryKey ?? ["Id"], ("Id", "int"), ("Code", "varchar"), ("Name", "nvarchar"), ("Modified", "datetime2"));

    private static InMemoryTableDataSource Side(string name, TableDataInfo table, params Dictionary<string, object?>[] rows) =>
        new InMemoryTableDataSource(name).AddTable(table, rows);

    private static Task<ComparisonResult> Compare(ITableDataSource source, ITableDataSource target, ComparisonOptions? options = null) =>
        new DataComparer(options).CompareAsync(source, target);

    private static readonly Dictionary<string, object?>[] SourceRows =
    [
        Row(("Id", 1), ("Code", "A"), ("Name", "Alpha"), ("Modified", new DateTime(2026, 1, 1))),
        Row(("Id", 2), ("Code", "B"), ("Name", "Beta"), ("Modified", new DateTime(2026, 1, 1))),
        Row(("Id", 3), ("Code", "C"), ("Name", "Gamma"), ("Modified", new DateTime(2026, 1, 1))),
    ];

    private static readonly Dictionary<string, object?>[] TargetRows =
    [
        Row(("Id", 2), ("Code", "B"), ("Name", "Beta"), ("Modified", new DateTime(2026, 2, 2))),
        Row(("Id", 3), ("Code", "C"), ("Name", "Gamma!"), ("Modified", new DateTime(2026, 1, 1))),
        Row(("Id", 4), ("Code", "D"), ("Name", "Delta"), ("Modified", new DateTime(2026, 1, 1))),
    ];

    [Fact]
    public async Task CompareAsync_reports_rows_only_on_one_side_changed_rows_and_one_sided_tables()
    {
        var source = Side("src", Customers(), SourceRows).AddTable(Table("Archive", ["Id"], ("Id", "int")), []);
        var target = Side("tgt", Customers(), TargetRows).AddTable(Table("Audit", ["Id"], ("Id", "int")), []);

        var result = await Compare(source, target);

        Assert.Equal(ComparisonKind.Data, result.Kind);
        Assert.Contains(result.Differences, d => d.Name == "dbo.Archive" && d.Kind == DifferenceKind.OnlyInSource && d.Type == ObjectType.TableData);
        Assert.Contains(result.Differences, d => d.Name == "dbo.Audit" && d.Kind == DifferenceKind.OnlyInTarget);
        var customers = Assert.Single(result.Differences, d => d.Name == "dbo.Customers");
        Assert.Equal(DifferenceKind.Different, customers.Kind);
        Assert.Equal("1", customers.Metadata["Rows only in source"]);
        Assert.Equal("1", customers.Metadata["Rows only in target"]);
        Assert.Equal("2", customers.Metadata["Rows different"]);
        Assert.Equal("0", customers.Metadata["Rows identical"]);
        Assert.Equal("Id", customers.Metadata["Key"]);
        Assert.Contains(customers.Details, d => d.Path == "Row (Id=1)" && d.Kind == DifferenceKind.OnlyInSource && d.SourceValue!.Contains("Name=Alpha"));
        Assert.Contains(customers.Details, d => d.Path == "Row (Id=4)" && d.Kind == DifferenceKind.OnlyInTarget);
        Assert.Contains(customers.Details, d => d.Path == "Row (Id=3).Name" && d.SourceValue == "Gamma" && d.TargetValue == "Gamma!");
    }

    [Fact]
    public async Task Key_comes_from_overrides_then_primary_key_then_the_shortest_unique_key()
    {
        var comparer = new DataComparer();
        var unique = Customers([]);
        unique.UniqueKeys.Add(["Code", "Name"]);
        unique.UniqueKeys.Add(["Code"]);
        Assert.Equal(["Id"], comparer.ResolveKey(Customers(), Customers())!);
        Assert.Equal(["Code"], comparer.ResolveKey(unique, unique)!);

        var options = new ComparisonOptions();
        options.KeyOverrides["dbo.Customers"] = ["Name"];
        Assert.Equal(["Name"], new DataComparer(options).ResolveKey(Customers(), Customers())!);
        options.KeyOverrides["dbo.Customers"] = ["Missing"];
        Assert.Equal(["Id"], new DataComparer(options).ResolveKey(Customers(), Customers())!);
        var widened = Customers();
        widened.Columns.Add(new DataColumnInfo { Name = "Region", SqlType = "varchar" });
        options.KeyOverrides["dbo.Customers"] = ["Region"];
        Assert.Equal(["Id"], new DataComparer(options).ResolveKey(Customers(), widened)!);

        // No key: only the row counts are compared, and a warning names the table.
        var keyless = await Compare(Side("s", Customers([]), SourceRows), Side("t", Customers([]), TargetRows));
        Assert.Empty(keyless.Differences);
        Assert.Contains("dbo.Customers", Assert.Single(keyless.Warnings));
    }

    [Fact]
    public async Task Ignored_computed_and_rowversion_columns_are_left_out()
    {
        var options = new ComparisonOptions();
        options.IgnoreColumns.Add("Mod*");
        var table = Customers();
        table.Columns.Add(new DataColumnInfo { Name = "Upper", SqlType = "nvarchar", IsComputed = true });
        table.Columns.Add(new DataColumnInfo { Name = "Version", SqlType = "rowversion" });
        var s = new[] { Row(("Id", 2), ("Code", "B"), ("Name", "Beta"), ("Modified", DateTime.MinValue), ("Upper", "BETA"), ("Version", new byte[] { 1 })) };
        var t = new[] { Row(("Id", 2), ("Code", "B"), ("Name", "Beta"), ("Modified", DateTime.MaxValue), ("Upper", "X"), ("Version", new byte[] { 2 })) };

        var result = await Compare(Side("s", table, s), Side("t", table, t), options);

        Assert.Empty(result.Differences);
        Assert.Contains((ObjectType.TableData, "dbo.Customers"), result.IdenticalObjects);
    }

    [Fact]
    public async Task Row_differences_stop_at_the_limit_and_CountsOnly_compares_counts()
    {
        var limited = await Compare(Side("s", Customers(), SourceRows), Side("t", Customers(), TargetRows), new ComparisonOptions { MaxRowDifferencesPerTable = 1 });
        var counts = await Compare(Side("s", Customers(), SourceRows), Side("t", Customers(), TargetRows.Take(2).ToArray()), new ComparisonOptions { CountsOnly = true });

        var customers = Assert.Single(limited.Differences);
        Assert.Single(customers.Details);
        Assert.Equal("3 further row difference(s) not listed (limit 1)", customers.Metadata["Note"]);
        var countOnly = Assert.Single(counts.Differences);
        Assert.Equal("row counts only", countOnly.Metadata["Comparison"]);
        var rowCount = Assert.Single(countOnly.Details);
        Assert.Equal(("Row count", "3", "2"), (rowCount.Path, rowCount.SourceValue, rowCount.TargetValue));
        Assert.Empty(counts.Warnings);
    }
}
