/*
 * Runs the jobs that follow a schema comparison on the SchemaFixture pair. These are
 * ObjectScripter per object, SyncScriptGenerator with different selections and ScriptOptions, the
 * HTML, text and JSON report writers, ScriptExecutor's batch splitting and analysis, and LineDiff.
 * The constructor compares fresh fixtures once per test instance, and Generate feeds that result
 * into the generator with an optional selection of type and name pairs. Most assertions check that
 * statements are present and come in an order SQL Server accepts, found by comparing text
 * positions in the generated script.
 */
using System.Text.Json;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;
using SqlCompare.Core.Reporting;
using SqlCompare.Core.Scripting;
using SqlCompare.Core.Text;

namespace SqlCompare.Core.Tests;

/// <summary>The schema jobs after the comparison: scripts, sync script, reports, script analysis, line diff.</summary>
public class SchemaScriptingTests
{
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own fixtures and comparison
    /// result.
    /// </summary>
    private readonly DatabaseSchema _source = SchemaFixture.Source();
    private readonly DatabaseSchema _target = SchemaFixture.Target();
    private readonly ComparisonResult _result;

    public SchemaScriptingTests() => _result = new SchemaComparer().Compare(_source, _target);

    /// <summary>
    /// An empty selection is passed as null, which the tests use to mean every difference;
    /// otherwise each pair becomes a key through SelectionKey.
    /// </summary>
    private string Generate(ScriptOptions options, params (ObjectType Type, string Name)[] selected) =>
        new SyncScriptGenerator(null, options).Generate(_source, _target, _result,
            selected.Length == 0 ? null : selected.Select(s => SyncScriptGenerator.SelectionKey(s.Type, s.Name)).ToHashSet());

    [Fact]
    public void ScriptObject_finds_every_reported_difference_on_its_sides()
    {
        var scripter = new ObjectScripter();
        // Every kind in ObjectTypes.SchemaTypes shows up among the differences, and no other kind.
        var types = _result.Differences.Select(d => d.Type).ToHashSet();
        Assert.Superset(new HashSet<ObjectType>(ObjectTypes.SchemaTypes), types);
        Assert.Equal(ObjectTypes.SchemaTypes.Length, types.Count);

        foreach (var d in _result.Differences)
        {
            var source = scripter.ScriptObject(_source, d.Type, d.Name);
            var target = scripter.ScriptObject(_target, d.Type, d.Name);
            // A side must yield a script exactly when the object exists on that side: OnlyInTarget
            // has no source script and OnlyInSource no target script.
            Assert.True((source != null) == (d.Kind != DifferenceKind.OnlyInTarget), $"source script of {d}");
            Assert.True((target != null) == (d.Kind != DifferenceKind.OnlyInSource), $"target script of {d}");
        }

        var orders = scripter.ScriptObject(_source, ObjectType.Table, "dbo.Orders")!;
        Assert.Contains("CREATE TABLE [dbo].[Orders]", orders);
        Assert.Contains("FOREIGN KEY ([CustomerId]) REFERENCES [dbo].[Customers]", orders);
        Assert.Contains("sp_addextendedproperty @name = N'MS_Description', @value = N'Customer orders'", orders);
        // A permission is looked up by its Key rather than by a schema-qualified name.
        Assert.Contains("GRANT SELECT ON OBJECT::[dbo].[Orders] TO [reporting]", scripter.ScriptObject(_source, ObjectType.Permission, _source.Permissions[0].Key));

        // A disabled check keeps its state; a disabled index that is not scripted is not disabled either.
        var table = SchemaFixture.Table("dbo", "T", ("Id", "int"), ("Qty", "int"));
        // A disabled check must be added WITH NOCHECK and then switched off with NOCHECK
        // CONSTRAINT, on consecutive lines joined by a line feed.
        table.CheckConstraints.Add(new CheckConstraintInfo { Name = "CK_T_Qty", Definition = "([Qty]>(0))", IsDisabled = true });
        table.Indexes.Add(new IndexInfo { Name = "IX_T_Qty", Type = "NONCLUSTERED", IsDisabled = true, KeyColumns = { new IndexColumnInfo { Name = "Qty" } } });
        // Scripted without indexes, so the disabled index must not appear at all, not even as a
        // disable statement.
        var created = scripter.ScriptTable(table, includeIndexes: false);
        Assert.Contains("ALTER TABLE [dbo].[T] WITH NOCHECK ADD CONSTRAINT [CK_T_Qty] CHECK ([Qty]>(0))\nALTER TABLE [dbo].[T] NOCHECK CONSTRAINT [CK_T_Qty]", created);
        Assert.DoesNotContain("IX_T_Qty", created);
    }

    [Fact]
    public void Generate_scripts_the_selected_changes_in_dependency_order()
    {
        // Transactions are off so the test can also check that no BEGIN TRANSACTION appears.
        var script = Generate(new ScriptOptions { UseTransaction = false },
            (ObjectType.Schema, "sales"), (ObjectType.Table, "sales.Regions"), (ObjectType.Table, "dbo.Orders"),
            (ObjectType.View, "dbo.vOrders"), (ObjectType.Procedure, "dbo.GetOrders"));

        Assert.Contains("CREATE SCHEMA [sales]", script);
        Assert.Contains("CREATE TABLE [sales].[Regions]", script);
        // The target column is changed to the source's type.
        Assert.Contains("ALTER TABLE [dbo].[Orders] ALTER COLUMN [Total] decimal(18,2)", script);
        // The source definition reads CREATE VIEW, yet the view exists on both sides and is
        // expected as CREATE OR ALTER; GetOrders is only in the source and keeps its CREATE.
        Assert.Contains("CREATE OR ALTER VIEW dbo.vOrders AS SELECT Id, Total", script);
        Assert.Contains("CREATE PROCEDURE dbo.GetOrders", script);
        // Order follows dependencies: the column change, then the view reading the column, then
        // the procedure reading the view; the schema comes before the table placed in it.
        Assert.True(script.IndexOf("ALTER COLUMN [Total]") < script.IndexOf("CREATE OR ALTER VIEW"));
        Assert.True(script.IndexOf("CREATE OR ALTER VIEW") < script.IndexOf("CREATE PROCEDURE"));
        Assert.True(script.IndexOf("CREATE SCHEMA") < script.IndexOf("CREATE TABLE [sales].[Regions]"));
        // Unselected differences stay out.
        Assert.DoesNotContain("fTotal", script);
        Assert.DoesNotContain("BEGIN TRANSACTION", script);

        // A foreign key of a table outside the selection on a column that changes type is dropped before the alter and added back after it.
        var source = new DatabaseSchema { Tables = { SchemaFixture.Table("dbo", "Codes", ("Code", "int")) } };
        var target = new DatabaseSchema { Tables = { SchemaFixture.Table("dbo", "Codes", ("Code", "smallint")), SchemaFixture.Table("dbo", "Uses", ("Id", "int"), ("Code", "smallint")) } };
        target.Tables[1].ForeignKeys.Add(new ForeignKeyInfo { Name = "FK_Uses_Codes", ReferencedSchema = "dbo", ReferencedTable = "Codes", Columns = { new ForeignKeyColumnInfo { Column = "Code", ReferencedColumn = "Code" } } });
        var codes = new SyncScriptGenerator().Generate(source, target, new SchemaComparer().Compare(source, target), new HashSet<string> { SyncScriptGenerator.SelectionKey(ObjectType.Table, "dbo.Codes") });
        // Converting the target's smallint Code to the source's int.
        var alter = codes.IndexOf("ALTER COLUMN [Code] int");
        // InRange from 0 also fails when the drop is missing, since IndexOf then returns -1.
        Assert.InRange(codes.IndexOf("DROP CONSTRAINT [FK_Uses_Codes]"), 0, alter);
        Assert.True(codes.IndexOf("ADD CONSTRAINT [FK_Uses_Codes] FOREIGN KEY ([Code]) REFERENCES [dbo].[Codes] ([Code])") > alter);
    }

    [Fact]
    public void Generate_drops_only_with_IncludeDrops()
    {
        var drops = (ObjectType.Table, "dbo.Legacy");
        var view = (ObjectType.View, "dbo.vLegacy");

        // Both selected objects exist only in the target, so without drops nothing is left to do.
        var without = Generate(new ScriptOptions { IncludeDrops = false }, drops, view);
        var with = Generate(new ScriptOptions { IncludeDrops = true }, drops, view);

        Assert.Contains("-- No changes required.", without);
        Assert.Contains("DROP TABLE [dbo].[Legacy]", with);
        // vLegacy reads Legacy, so the view is dropped before the table.
        Assert.True(with.IndexOf("DROP VIEW [dbo].[vLegacy]") < with.IndexOf("DROP TABLE [dbo].[Legacy]"));

        // Without drops a column only in the target stays, and so does its index.
        var source = new DatabaseSchema { Tables = { SchemaFixture.Table("dbo", "Codes", ("Code", "int")) } };
        var target = new DatabaseSchema { Tables = { SchemaFixture.Table("dbo", "Codes", ("Code", "int"), ("Note", "nvarchar(20)")) } };
        target.Tables[0].Indexes.Add(new IndexInfo { Name = "IX_Codes_Note", Type = "NONCLUSTERED", KeyColumns = { new IndexColumnInfo { Name = "Note" } } });
        Assert.DoesNotContain("IX_Codes_Note", new SyncScriptGenerator(null, new ScriptOptions { IncludeDrops = false }).Generate(source, target, new SchemaComparer().Compare(source, target), null));
    }

    [Fact]
    public void Generate_wraps_the_script_in_a_transaction_with_UseTransaction()
    {
        // OrderNo differs in its Increment, giving an ALTER SEQUENCE.
        var script = Generate(new ScriptOptions { UseTransaction = true }, (ObjectType.Sequence, "dbo.OrderNo"));

        Assert.Contains("ALTER SEQUENCE [dbo].[OrderNo]", script);
        var begin = script.IndexOf("BEGIN TRANSACTION");
        Assert.True(begin >= 0 && begin < script.IndexOf("ALTER SEQUENCE"));
        Assert.True(script.IndexOf("COMMIT TRANSACTION") > script.IndexOf("ALTER SEQUENCE"));
        // After a failed batch this turns on NOEXEC, so the following batches are compiled but not
        // run.
        Assert.Contains("IF @@ERROR <> 0 SET NOEXEC ON", script);
    }

    [Fact]
    public void Generate_scripts_every_kind_and_security_when_nothing_is_selected()
    {
        // Default options and a null selection.
        var script = Generate(new ScriptOptions());

        Assert.Contains("CREATE TYPE [dbo].[Phone] FROM nvarchar(20) NULL", script);
        Assert.Contains("CREATE SYNONYM [dbo].[Cust] FOR [dbo].[Customers]", script);
        Assert.Contains("CREATE TRIGGER dbo.trOrders", script);
        Assert.Contains("CREATE USER [app] FOR LOGIN [app]", script);
        Assert.Contains("ALTER ROLE [reporting] ADD MEMBER [app]", script);
        Assert.Contains("GRANT SELECT ON OBJECT::[dbo].[Orders] TO [reporting]", script);
        Assert.Contains("sp_addextendedproperty", script);
        Assert.Contains("REFERENCES [dbo].[Customers]", script);
        // The alias type comes before tables, and users come before the grants that name them.
        Assert.True(script.IndexOf("CREATE TYPE") < script.IndexOf("CREATE TABLE"));
        Assert.True(script.IndexOf("CREATE USER") < script.IndexOf("GRANT SELECT"));
    }

    [Fact]
    public void Generate_with_drops_writes_only_statements_SQL_Server_accepts_in_an_order_it_accepts()
    {
        var script = Generate(new ScriptOptions { IncludeDrops = true, UseTransaction = false });
        // Returns the position after asserting the text is there, so a missing statement fails
        // with its text as message instead of letting -1 win a comparison.
        int At(string text)
        {
            var index = script.IndexOf(text, StringComparison.Ordinal);
            Assert.True(index >= 0, text);
            return index;
        }

        // Nothing names what the script dropped: the user (CONNECT, membership), the sequence, the column.
        Assert.True(At("DROP USER [legacy]") < At("DROP ROLE [legacy_readers]"));
        Assert.DoesNotContain("REVOKE CONNECT", script);
        Assert.DoesNotContain("DROP MEMBER [legacy]", script);
        Assert.DoesNotContain("OBJECT::[dbo].[OldNo]", script);
        Assert.DoesNotContain("N'OldNo'", script);
        Assert.DoesNotContain("([Fax])", script);
        Assert.DoesNotContain("N'Fax'", script);
        // A permission that changes from DENY to GRANT: the revoke comes first.
        Assert.True(At("REVOKE SELECT ON OBJECT::[dbo].[Customers] TO [app]") < At("GRANT SELECT ON OBJECT::[dbo].[Customers] TO [app]"));
        // The default and the filtered index on a column that changes type go before ALTER COLUMN and come back after it.
        var alter = At("ALTER COLUMN [Status] smallint");
        Assert.True(At("DROP CONSTRAINT [DF_Orders_Status]") < alter && alter < At("CONSTRAINT [DF_Orders_Status] DEFAULT ((1)) FOR [Status]"));
        Assert.True(At("DROP INDEX [IX_Orders_Open]") < alter && alter < At("CREATE NONCLUSTERED INDEX [IX_Orders_Open]"));
        // A history table before its table; roles before the schemas they own.
        Assert.True(At("CREATE TABLE [dbo].[PricesHistory]") < At("HISTORY_TABLE = [dbo].[PricesHistory]"));
        Assert.True(At("CREATE ROLE [reporting]") < At("CREATE SCHEMA [sales] AUTHORIZATION [reporting]"));
    }

    [Fact]
    public void Report_writers_name_every_difference()
    {
        var html = new HtmlReportWriter().Write(_result);
        var text = new TextReportWriter().Write(_result);
        var json = new JsonReportWriter().Write(_result);

        // Case-insensitive names and enums as strings, so Type and Kind read back as the same enum
        // values the result holds.
        var dto = JsonSerializer.Deserialize<JsonReportWriter.ReportDto>(json, new JsonSerializerOptions { PropertyNameCaseInsensitive = true, Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() } })!;
        Assert.Equal(_result.Differences.Count, dto.Differences.Count);
        Assert.Equal(_result.OnlyInSourceCount, dto.Totals.OnlyInSource);
        foreach (var d in _result.Differences)
        {
            // Names are HTML-encoded before searching, matching how they appear escaped in the
            // HTML.
            Assert.Contains(System.Net.WebUtility.HtmlEncode(d.Name), html);
            Assert.Contains(d.Name, text);
            Assert.Contains(dto.Differences, x => x.Name == d.Name && x.Type == d.Type && x.Kind == d.Kind);
        }
    }

    [Fact]
    public void Analyze_counts_batches_changes_drops_and_data_loss()
    {
        var script = Generate(new ScriptOptions { IncludeDrops = true, UseTransaction = true },
            (ObjectType.Table, "dbo.Legacy"), (ObjectType.View, "dbo.vLegacy"), (ObjectType.Table, "sales.Regions"));

        // Splitting removes the GO separators, and Analyze must count the same number of batches.
        var batches = ScriptExecutor.SplitBatches(script);
        var analysis = ScriptExecutor.Analyze(script);

        Assert.Equal(batches.Count, analysis.Batches);
        Assert.DoesNotContain(batches, b => b.Equals("GO", StringComparison.OrdinalIgnoreCase));
        // Three selected objects give three changes; the view and the table only in the target
        // give the two drops; one statement is counted as data loss.
        Assert.Equal(3, analysis.Changes);
        Assert.Equal(2, analysis.DropStatements);
        Assert.Equal(1, analysis.DataLossStatements);
        Assert.True(analysis.HasDataLoss);
        // GO followed by a count repeats the batch before it, so PRINT 2 appears twice and GO
        // itself never appears.
        Assert.Equal(["PRINT 1", "PRINT 2", "PRINT 2", "PRINT 3"], ScriptExecutor.SplitBatches("PRINT 1\nGO\nPRINT 2\nGO 2\nPRINT 3"));
    }

    [Fact]
    public void LineDiff_aligns_the_scripts_of_a_changed_object()
    {
        var scripter = new ObjectScripter();
        var source = scripter.ScriptObject(_source, ObjectType.Table, "dbo.Orders")!;
        var target = scripter.ScriptObject(_target, ObjectType.Table, "dbo.Orders")!;

        // Compute pairs source and target lines into rows; ToUnified gives the same comparison as
        // unified diff text.
        var rows = LineDiff.Compute(source, target);
        var unified = LineDiff.ToUnified(source, target);

        var changed = rows.Where(r => r.Kind != DiffLineKind.Equal).ToList();
        // The Total line changed type, so one changed row must carry the source and target
        // variants side by side.
        Assert.Contains(changed, r => r.SourceText?.Contains("decimal(18,2)") == true && r.TargetText?.Contains("decimal(10,2)") == true);
        // The foreign key is only in the source script, so its line shows as Removed.
        Assert.Contains(changed, r => r.Kind == DiffLineKind.Removed && r.SourceText!.Contains("FOREIGN KEY"));
        Assert.Contains(rows, r => r.Kind == DiffLineKind.Equal && r.SourceText!.Contains("CREATE TABLE [dbo].[Orders]"));
        Assert.Contains("-", unified);
        Assert.Contains("decimal(10,2)", unified);
        // Identical input gives only Equal rows.
        Assert.DoesNotContain(LineDiff.Compute(source, source), r => r.Kind != DiffLineKind.Equal);
    }
}
