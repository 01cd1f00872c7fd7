using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Tests;

public class SchemaComparerTests
{
    private static TableInfo Table(string name, params (string Name, string Type)[] columns)
    {
        var t = new TableInfo { Schema = "dbo", Name = name };
        var ordinal = 1;
        foreach (var (n, type) in columns) t.Columns.Add(new ColumnInfo { Name = n, DataType = type, Ordinal = ordinal++ });
        return t;
    }

    [Fact]
    public void Compare_reports_each_object_by_kind_type_and_name()
    {
        var source = new DatabaseSchema { ServerName = "s", DatabaseName = "Src" };
        var target = new DatabaseSchema { ServerName = "t", DatabaseName = "Tgt" };
        source.Tables.Add(Table("Orders", ("Id", "int"), ("Total", "decimal(18,2)")));
        target.Tables.Add(Table("Orders", ("Id", "int")));
        source.Tables.Add(Table("Customers", ("Id", "int")));
        target.Modules.Add(new ModuleInfo { Schema = "dbo", Name = "vOrders", Kind = ModuleKind.View, Definition = "CREATE VIEW dbo.vOrders AS SELECT 1 AS x" });
        foreach (var s in new[] { source, target })
            s.Modules.Add(new ModuleInfo { Schema = "dbo", Name = "GetOrders", Kind = ModuleKind.Procedure, Definition = "CREATE PROCEDURE dbo.GetOrders AS SELECT 1" });

        var result = new SchemaComparer().Compare(source, target);

        Assert.Equal(ComparisonKind.Schema, result.Kind);
        Assert.Equal("s/Src", result.SourceName);
        var diffs = result.Differences.Select(d => (d.Kind, d.Type, d.Name)).ToList();
        Assert.Equal(3, diffs.Count);
        Assert.Contains((DifferenceKind.Different, ObjectType.Table, "dbo.Orders"), diffs);
        Assert.Contains((DifferenceKind.OnlyInSource, ObjectType.Table, "dbo.Customers"), diffs);
        Assert.Contains((DifferenceKind.OnlyInTarget, ObjectType.View, "dbo.vOrders"), diffs);

        var orders = result.Differences.Single(d => d.Name == "dbo.Orders");
        var column = Assert.Single(orders.Details);
        Assert.Equal(DifferenceKind.OnlyInSource, column.Kind);
        Assert.Contains("Total", column.Path);
        Assert.Contains("decimal(18,2)", column.SourceValue);
        Assert.Equal("CREATE VIEW dbo.vOrders AS SELECT 1 AS x", result.Differences.Single(d => d.Type == ObjectType.View).Details.Single().TargetValue);

        Assert.Equal((ObjectType.Procedure, "dbo.GetOrders"), Assert.Single(result.IdenticalObjects));
        Assert.Equal(1, result.Summary.Single(s => s.Type == ObjectType.Table).OnlyInSource);
    }
}
