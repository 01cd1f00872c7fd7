/*
 * Checks SchemaComparer on small schemas. It covers how differences are reported per object with
 * their details and summary, and how wildcard include and exclude filters for schemas and objects
 * narrow the result. It also checks that each definition-normalising option hides only its own
 * kind of difference, and that system-named constraints match by their columns unless
 * IgnoreSystemNamedConstraintNames is turned off. Most schemas are built inline with the local
 * Table helper; the filter test uses SchemaFixture.
 */
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Tests;

public class SchemaComparerTests
{
    /// <summary>
    /// Columns get ordinals from 1 in the given order; unlike SchemaFixture.Table no primary key is
    /// added, so only columns can differ.
    /// </summary>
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
        // The procedure differs only in "Create Or Alter" against "Create" in mixed case; it is
        // expected among the identical objects, so with default options the comparer treats the
        // two openings as the same.
        foreach (var s in new[] { source, target })
            s.Modules.Add(new ModuleInfo { Schema = "dbo", Name = "GetOrders", Kind = ModuleKind.Procedure, Definition = (s == source ? "Create Or Alter" : "Create") + " PROCEDURE dbo.GetOrders AS SELECT 1" });

        var result = new SchemaComparer().Compare(source, target);

        Assert.Equal(ComparisonKind.Schema, result.Kind);
        // SourceName joins server and database names with a slash.
        Assert.Equal("s/Src", result.SourceName);
        var diffs = result.Differences.Select(d => (d.Kind, d.Type, d.Name)).ToList();
        Assert.Equal(3, diffs.Count);
        Assert.Contains((DifferenceKind.Different, ObjectType.Table, "dbo.Orders"), diffs);
        Assert.Contains((DifferenceKind.OnlyInSource, ObjectType.Table, "dbo.Customers"), diffs);
        Assert.Contains((DifferenceKind.OnlyInTarget, ObjectType.View, "dbo.vOrders"), diffs);

        var orders = result.Differences.Single(d => d.Name == "dbo.Orders");
        // Orders differs by exactly one detail: the Total column, only in the source, whose source
        // value carries its type.
        var column = Assert.Single(orders.Details);
        Assert.Equal(DifferenceKind.OnlyInSource, column.Kind);
        Assert.Contains("Total", column.Path);
        Assert.Contains("decimal(18,2)", column.SourceValue);
        // An object only in the target has a detail whose TargetValue is its full definition.
        Assert.Equal("CREATE VIEW dbo.vOrders AS SELECT 1 AS x", result.Differences.Single(d => d.Type == ObjectType.View).Details.Single().TargetValue);

        Assert.Equal((ObjectType.Procedure, "dbo.GetOrders"), Assert.Single(result.IdenticalObjects));
        Assert.Equal(1, result.Summary.Single(s => s.Type == ObjectType.Table).OnlyInSource);
    }

    [Fact]
    public void Include_and_exclude_filters_match_schemas_and_objects_with_wildcards()
    {
        var options = new ComparisonOptions();
        // "d*" keeps dbo and drops the sales schema; "fT?tal" has no schema part and still removes
        // dbo.fTotal, with ? standing for one character.
        options.IncludeSchemas.Add("d*");
        options.ExcludeObjects.Add("dbo.v*");
        options.ExcludeObjects.Add("fT?tal");

        var result = new SchemaComparer(options).Compare(SchemaFixture.Source(), SchemaFixture.Target());
        var names = result.Differences.Select(d => d.Name).Concat(result.IdenticalObjects.Select(i => i.Name)).ToList();

        Assert.DoesNotContain("sales.Regions", names);
        Assert.DoesNotContain("dbo.vOrders", names);
        Assert.DoesNotContain("dbo.vLegacy", names);
        Assert.DoesNotContain("dbo.fTotal", names);
        Assert.Contains("dbo.GetOrders", names);
        Assert.Contains("dbo.Orders", names);

        // Bracketed names are accepted in patterns; "[dbo].[Cust*]" matches both the synonym
        // dbo.Cust and the table dbo.Customers.
        options.IncludeObjects.Add("[dbo].[Cust*]");
        var only = new SchemaComparer(options).Compare(SchemaFixture.Source(), SchemaFixture.Target());
        // Only named object kinds are checked; what the include filter does to schemas, security
        // or other kinds is not asserted here.
        var objects = only.Differences.Select(d => (d.Type, d.Name)).Concat(only.IdenticalObjects)
            .Where(o => o.Type is ObjectType.Table or ObjectType.View or ObjectType.Procedure or ObjectType.Function or ObjectType.Synonym);
        Assert.Equal(["dbo.Cust", "dbo.Customers"], objects.Select(o => o.Name).Order());
    }

    [Theory]
    [InlineData("CREATE VIEW dbo.v AS SELECT 1", "CREATE   VIEW dbo.v\r\n  AS SELECT 1", "IgnoreWhitespace")]
    [InlineData("CREATE VIEW dbo.v AS SELECT 1", "create view dbo.v as select 1", "IgnoreCase")]
    [InlineData("CREATE VIEW dbo.v AS SELECT 1", "CREATE VIEW dbo.v AS /* why */ SELECT 1 -- note", "IgnoreComments")]
    public void Definition_differences_are_ignored_only_with_their_option(string source, string target, string option)
    {
        static DatabaseSchema With(string definition)
        {
            var db = new DatabaseSchema();
            db.Modules.Add(new ModuleInfo { Schema = "dbo", Name = "v", Kind = ModuleKind.View, Definition = definition });
            return db;
        }

        // Reference run: whitespace is compared, and each row's pair must then differ.
        var off = new ComparisonOptions { IgnoreWhitespace = false };
        var on = new ComparisonOptions { IgnoreWhitespace = option == "IgnoreWhitespace", IgnoreCase = option == "IgnoreCase", IgnoreComments = option == "IgnoreComments" };
        // Removing the comments in the third row leaves extra spaces, so the case and comment rows
        // also ignore whitespace; that way each row tests one option.
        if (option != "IgnoreWhitespace") on.IgnoreWhitespace = true;

        Assert.Single(new SchemaComparer(off).Compare(With(source), With(target)).Differences);
        Assert.Empty(new SchemaComparer(on).Compare(With(source), With(target)).Differences);
    }

    [Fact]
    public void System_named_constraints_match_by_columns_unless_names_are_compared()
    {
        DatabaseSchema With(string pkName)
        {
            var db = new DatabaseSchema();
            var t = SchemaFixture.Table("dbo", "T", ("Id", "int"));
            // SchemaFixture.Table puts the primary key at Indexes[0]; both sides get the same key
            // column but different system-style names.
            t.Indexes[0].Name = pkName;
            t.Indexes[0].IsSystemNamed = true;
            db.Tables.Add(t);
            return db;
        }

        // Default options ignore system-generated names, so the keys match by their columns.
        var ignoring = new SchemaComparer().Compare(With("PK__T__3214EC07A1"), With("PK__T__3214EC07B2"));
        var comparing = new SchemaComparer(new ComparisonOptions { IgnoreSystemNamedConstraintNames = false })
            .Compare(With("PK__T__3214EC07A1"), With("PK__T__3214EC07B2"));

        Assert.Empty(ignoring.Differences);
        var table = Assert.Single(comparing.Differences);
        // With names compared, the key shows up as two details: the source name only in the source
        // and the target name only in the target.
        Assert.Equal(2, table.Details.Count);
        Assert.Contains(table.Details, d => d.Kind == DifferenceKind.OnlyInSource && d.Path.Contains("PK__T__3214EC07A1"));
    }
}
