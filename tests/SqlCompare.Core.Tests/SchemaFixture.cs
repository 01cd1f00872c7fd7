/*
 * Builds the two sample databases that the scripting and filter tests compare, with the source as
 * the wanted state and the target as the one to change. Source and Target create new objects on
 * each call, so a test may change them freely. Table adds a clustered primary key on the first
 * column, Orders builds on it with a defaulted Status column and a filtered index, and Module
 * wraps a dbo definition with the names it depends on. The sides differ in types and settings, in
 * objects found on one side only, and in security entries that point at objects only in the
 * target.
 */
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Tests;

/// <summary>Two small databases, built in code, that differ in every schema object kind.</summary>
internal static class SchemaFixture
{
    public static DatabaseSchema Source()
    {
        // Both sides share the database name; only the server names differ.
        var db = new DatabaseSchema { ServerName = "src", DatabaseName = "Shop" };
        db.Schemas.Add(new SchemaInfo { Name = "dbo", Owner = "dbo" });
        // The sales schema exists only in the source and is owned by the reporting role, so a sync
        // script has to create that role before the schema.
        db.Schemas.Add(new SchemaInfo { Name = "sales", Owner = "reporting" });
        db.Tables.Add(Customers());
        // Total is decimal(18,2) against decimal(10,2) in the target and Status smallint against
        // int, so both columns change type.
        var orders = Orders("decimal(18,2)", "smallint");
        // The foreign key exists only on the source side.
        orders.ForeignKeys.Add(new ForeignKeyInfo { Name = "FK_Orders_Customers", ReferencedSchema = "dbo", ReferencedTable = "Customers", Columns = { new ForeignKeyColumnInfo { Column = "CustomerId", ReferencedColumn = "Id" } } });
        db.Tables.Add(orders);
        db.Tables.Add(Table("sales", "Regions", ("Id", "int")));
        var prices = Table("dbo", "Prices", ("Id", "int"));
        // Prices is system-versioned with PricesHistory as its history table, which is added after
        // it; the sync script must still create the history table first.
        prices.TemporalType = "SYSTEM_VERSIONED_TEMPORAL_TABLE";
        prices.HistoryTable = "dbo.PricesHistory";
        db.Tables.Add(prices);
        db.Tables.Add(Table("dbo", "PricesHistory", ("Id", "int")));
        // The dependencies chain Orders, vOrders and GetOrders, so a script has to handle the
        // altered Orders, then vOrders, then GetOrders in that order.
        db.Modules.Add(Module("vOrders", ModuleKind.View, "CREATE VIEW dbo.vOrders AS SELECT Id, Total FROM dbo.Orders", "dbo.Orders"));
        db.Modules.Add(Module("GetOrders", ModuleKind.Procedure, "CREATE PROCEDURE dbo.GetOrders AS SELECT * FROM dbo.vOrders", "dbo.vOrders"));
        db.Modules.Add(Module("fTotal", ModuleKind.ScalarFunction, "CREATE FUNCTION dbo.fTotal() RETURNS int AS BEGIN RETURN 1 END"));
        // Trigger, alias type and synonym exist only in the source, as does fTotal.
        var trigger = new TriggerInfo { Schema = "dbo", Name = "trOrders", ParentTable = "dbo.Orders", Definition = "CREATE TRIGGER dbo.trOrders ON dbo.Orders AFTER INSERT AS SET NOCOUNT ON" };
        trigger.Events.Add("INSERT");
        db.Triggers.Add(trigger);
        // OrderNo differs from the target only in its Increment.
        db.Sequences.Add(new SequenceInfo { Schema = "dbo", Name = "OrderNo", DataType = "bigint", StartValue = "1", Increment = "1" });
        db.Synonyms.Add(new SynonymInfo { Schema = "dbo", Name = "Cust", BaseObjectName = "[dbo].[Customers]" });
        db.Types.Add(new UserDefinedTypeInfo { Schema = "dbo", Name = "Phone", Kind = UserDefinedTypeKind.Alias, BaseType = "nvarchar(20)", IsNullable = true });
        db.Users.Add(new DatabaseUserInfo { Name = "app", Type = "SQL_USER", LoginName = "app", DefaultSchema = "dbo" });
        db.Roles.Add(new DatabaseRoleInfo { Name = "reporting", Owner = "dbo", Members = { "app" } });
        // This grant is Permissions[0], whose Key the scripting test scripts directly.
        db.Permissions.Add(new PermissionInfo { Class = "OBJECT_OR_COLUMN", Permission = "SELECT", State = "GRANT", Grantee = "reporting", Securable = "dbo.Orders" });
        db.Permissions.Add(new PermissionInfo { Class = "OBJECT_OR_COLUMN", Permission = "SELECT", State = "GRANT", Grantee = "app", Securable = "dbo.Customers" });
        db.ExtendedProperties.Add(new ExtendedPropertyInfo { Name = "MS_Description", Class = "OBJECT_OR_COLUMN", Securable = "dbo.Orders", Value = "Customer orders", Level0Type = "SCHEMA", Level0Name = "dbo", Level1Type = "TABLE", Level1Name = "Orders" });
        return db;
    }

    public static DatabaseSchema Target()
    {
        var db = new DatabaseSchema { ServerName = "tgt", DatabaseName = "Shop" };
        db.Schemas.Add(new SchemaInfo { Name = "dbo", Owner = "dbo" });
        var customers = Customers();
        // Fax is only in the target, at ordinal 3 after Id and Name, so it is a column to drop.
        customers.Columns.Add(new ColumnInfo { Name = "Fax", DataType = "nvarchar(20)", IsNullable = true, Ordinal = 3 });
        db.Tables.Add(customers);
        db.Tables.Add(Orders("decimal(10,2)", "int"));
        // Legacy and vLegacy, which reads it, exist only in the target; with drops the view has to
        // go first.
        db.Tables.Add(Table("dbo", "Legacy", ("Id", "int")));
        db.Modules.Add(Module("vOrders", ModuleKind.View, "CREATE VIEW dbo.vOrders AS SELECT Id FROM dbo.Orders", "dbo.Orders"));
        db.Modules.Add(Module("vLegacy", ModuleKind.View, "CREATE VIEW dbo.vLegacy AS SELECT Id FROM dbo.Legacy", "dbo.Legacy"));
        db.Sequences.Add(new SequenceInfo { Schema = "dbo", Name = "OrderNo", DataType = "bigint", StartValue = "1", Increment = "2" });
        // OldNo is only in the target; a permission and an extended property below refer to it.
        db.Sequences.Add(new SequenceInfo { Schema = "dbo", Name = "OldNo", DataType = "int" });
        db.Users.Add(new DatabaseUserInfo { Name = "legacy", Type = "SQL_USER", LoginName = "legacy" });
        db.Roles.Add(new DatabaseRoleInfo { Name = "legacy_readers", Owner = "dbo", Members = { "legacy" } });
        // A database-level grant with no securable, held by a user that exists only in the target.
        db.Permissions.Add(new PermissionInfo { Class = "DATABASE", Permission = "CONNECT", State = "GRANT", Grantee = "legacy" });
        // DENY here against GRANT in the source on the same securable and grantee, so the grant
        // changes state.
        db.Permissions.Add(new PermissionInfo { Class = "OBJECT_OR_COLUMN", Permission = "SELECT", State = "DENY", Grantee = "app", Securable = "dbo.Customers" });
        db.Permissions.Add(new PermissionInfo { Class = "OBJECT_OR_COLUMN", Permission = "UPDATE", State = "GRANT", Grantee = "app", Securable = "dbo.OldNo" });
        // Column-level grant, and below it an extended property, on Fax, a column only in the
        // target.
        db.Permissions.Add(new PermissionInfo { Class = "OBJECT_OR_COLUMN", Permission = "SELECT", State = "GRANT", Grantee = "app", Securable = "dbo.Customers", ColumnName = "Fax" });
        db.ExtendedProperties.Add(new ExtendedPropertyInfo { Name = "MS_Description", Class = "OBJECT_OR_COLUMN", Securable = "dbo.Customers.Fax", Value = "Fax number", Level0Type = "SCHEMA", Level0Name = "dbo", Level1Type = "TABLE", Level1Name = "Customers", Level2Type = "COLUMN", Level2Name = "Fax" });
        db.ExtendedProperties.Add(new ExtendedPropertyInfo { Name = "MS_Description", Class = "OBJECT_OR_COLUMN", Securable = "dbo.OldNo", Value = "Old numbers", Level0Type = "SCHEMA", Level0Name = "dbo", Level1Type = "SEQUENCE", Level1Name = "OldNo" });
        return db;
    }

    /// <summary>
    /// columns needs at least one entry, since the key is built on columns[0]; for Table("dbo",
    /// "Codes", ("Code", "int")) the key is PK_Codes on Code.
    /// </summary>
    public static TableInfo Table(string schema, string name, params (string Name, string Type)[] columns)
    {
        var t = new TableInfo { Schema = schema, Name = name };
        var ordinal = 1;
        foreach (var (n, type) in columns) t.Columns.Add(new ColumnInfo { Name = n, DataType = type, Ordinal = ordinal++ });
        var pk = new IndexInfo { Name = "PK_" + name, Type = "CLUSTERED", IsPrimaryKey = true, IsUnique = true };
        pk.KeyColumns.Add(new IndexColumnInfo { Name = columns[0].Name });
        t.Indexes.Add(pk);
        return t;
    }

    private static TableInfo Customers() => Table("dbo", "Customers", ("Id", "int"), ("Name", "nvarchar(100)"));

    /// <summary>Orders with a defaulted Status column that a filtered index names.</summary>
    private static TableInfo Orders(string totalType, string statusType)
    {
        var t = Table("dbo", "Orders", ("Id", "int"), ("CustomerId", "int"), ("Total", totalType), ("Status", statusType));
        // Index 3 is the fourth column, Status.
        t.Columns[3].DefaultName = "DF_Orders_Status";
        t.Columns[3].DefaultDefinition = "((1))";
        // The filter names Status, which is why the sync script drops and recreates this index
        // around the type change of Status.
        var open = new IndexInfo { Name = "IX_Orders_Open", Type = "NONCLUSTERED", FilterDefinition = "([Status]=(1))" };
        open.KeyColumns.Add(new IndexColumnInfo { Name = "CustomerId" });
        t.Indexes.Add(open);
        return t;
    }

    /// <summary>
    /// The schema is always dbo; dependencies are given as schema.name.
    /// </summary>
    private static ModuleInfo Module(string name, ModuleKind kind, string definition, params string[] dependencies)
    {
        var m = new ModuleInfo { Schema = "dbo", Name = name, Kind = kind, Definition = definition };
        m.Dependencies.AddRange(dependencies);
        return m;
    }
}
