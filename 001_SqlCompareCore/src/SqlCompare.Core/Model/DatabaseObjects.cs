namespace SqlCompare.Core.Model;

/// <summary>A view, procedure or function (T-SQL or CLR).</summary>
public sealed class ModuleInfo
{
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>Canonical key used to match modules between two databases.</summary>
    public string Key => Schema + "." + Name;

    public string QuotedName => "[" + Schema + "].[" + Name + "]";

    public ModuleKind Kind { get; set; }

    /// <summary>The object type the module is compared and scripted as.</summary>
    public ObjectType ObjectType => Kind switch
    {
        ModuleKind.View => ObjectType.View,
        ModuleKind.Procedure or ModuleKind.ClrProcedure => ObjectType.Procedure,
        _ => ObjectType.Function,
    };

    /// <summary>True for CLR modules and aggregates, which have no T-SQL definition.</summary>
    public bool IsClr => Kind is ModuleKind.ClrProcedure or ModuleKind.ClrScalarFunction or ModuleKind.ClrTableFunction or ModuleKind.AggregateFunction;

    /// <summary>Source text; null for CLR and encrypted modules.</summary>
    public string? Definition { get; set; }

    public string? ExecuteAs { get; set; }
    public string? AssemblyName { get; set; }
    public string? AssemblyClass { get; set; }
    public string? AssemblyMethod { get; set; }
    public bool UsesAnsiNulls { get; set; } = true;
    public bool UsesQuotedIdentifier { get; set; } = true;
    public bool IsSchemaBound { get; set; }
    public bool IsRecompiled { get; set; }
    public bool NullOnNullInput { get; set; }
    public bool IsEncrypted { get; set; }

    /// <summary>Keys ("schema.name") of the objects this module references.</summary>
    public List<string> Dependencies { get; } = new();
}

/// <summary>A DML trigger on a table or view, or a DDL trigger on the database.</summary>
public sealed class TriggerInfo
{
    /// <summary>Schema of the parent table; empty for a database trigger.</summary>
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";

    public string Key => Schema.Length == 0 ? Name : Schema + "." + Name;

    public string QuotedName => Schema.Length == 0 ? "[" + Name + "]" : "[" + Schema + "].[" + Name + "]";

    /// <summary>Key ("schema.name") of the parent table; null for a database trigger.</summary>
    public string? ParentTable { get; set; }

    public bool IsDatabaseTrigger => ParentTable is null;

    public string? Definition { get; set; }
    public string? ExecuteAs { get; set; }
    public bool IsDisabled { get; set; }
    public bool IsInsteadOf { get; set; }
    public bool IsClr { get; set; }
    public bool UsesAnsiNulls { get; set; } = true;
    public bool UsesQuotedIdentifier { get; set; } = true;
    public bool IsEncrypted { get; set; }

    /// <summary>Events the trigger fires on, e.g. INSERT or CREATE_TABLE.</summary>
    public List<string> Events { get; } = new();

    public List<string> Dependencies { get; } = new();
}

public sealed class SequenceInfo
{
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";
    public string Key => Schema + "." + Name;
    public string QuotedName => "[" + Schema + "].[" + Name + "]";

    public string DataType { get; set; } = "";
    public string? StartValue { get; set; }
    public string? Increment { get; set; }
    public string? MinimumValue { get; set; }
    public string? MaximumValue { get; set; }
    public string? CurrentValue { get; set; }
    public bool IsCycling { get; set; }
    public bool IsCached { get; set; }
    public int? CacheSize { get; set; }
}

public sealed class SynonymInfo
{
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";
    public string Key => Schema + "." + Name;
    public string QuotedName => "[" + Schema + "].[" + Name + "]";

    /// <summary>Quoted name of the object the synonym stands for.</summary>
    public string BaseObjectName { get; set; } = "";
}

/// <summary>An alias, table or CLR user-defined type.</summary>
public sealed class UserDefinedTypeInfo
{
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";
    public string Key => Schema + "." + Name;
    public string QuotedName => "[" + Schema + "].[" + Name + "]";

    public UserDefinedTypeKind Kind { get; set; }
    public bool IsNullable { get; set; }
    public bool IsMemoryOptimized { get; set; }

    /// <summary>Formatted base type of an alias type, e.g. nvarchar(50).</summary>
    public string? BaseType { get; set; }

    public string? AssemblyName { get; set; }
    public string? AssemblyClass { get; set; }

    /// <summary>Columns and constraints of a table type.</summary>
    public TableInfo? TableDefinition { get; set; }
}

public sealed class DatabaseUserInfo
{
    public string Name { get; set; } = "";

    /// <summary>Principal type, e.g. SQL_USER or WINDOWS_GROUP.</summary>
    public string Type { get; set; } = "";

    public string? AuthenticationType { get; set; }
    public string? DefaultSchema { get; set; }
    public string? LoginName { get; set; }
}

public sealed class DatabaseRoleInfo
{
    public string Name { get; set; } = "";
    public bool IsFixedRole { get; set; }
    public string? Owner { get; set; }
    public List<string> Members { get; } = new();
}

/// <summary>One GRANT, DENY or REVOKE on a database securable.</summary>
public sealed class PermissionInfo
{
    /// <summary>Securable class, e.g. DATABASE, OBJECT_OR_COLUMN or SCHEMA.</summary>
    public string Class { get; set; } = "";
    public string Permission { get; set; } = "";

    /// <summary>GRANT, DENY, REVOKE or GRANT_WITH_GRANT_OPTION.</summary>
    public string State { get; set; } = "";

    public string Grantee { get; set; } = "";
    public string? Grantor { get; set; }

    /// <summary>Name of the securable, "schema.name" for objects and types.</summary>
    public string Securable { get; set; } = "";

    public string? ColumnName { get; set; }

    /// <summary>Unique description of the permission, used to match it and to name its difference.</summary>
    public string Key => $"{State} {Permission}{(ColumnName is null ? "" : " (" + ColumnName + ")")} ON {Class}::{Securable} TO {Grantee}";
}

public sealed class ExtendedPropertyInfo
{
    public string Name { get; set; } = "";
    public string Class { get; set; } = "";

    /// <summary>What the property is set on: "database", a schema, or "schema.object[.child]".</summary>
    public string Securable { get; set; } = "";

    public string? Value { get; set; }
    public string? Level0Type { get; set; }
    public string? Level0Name { get; set; }
    public string? Level1Type { get; set; }
    public string? Level1Name { get; set; }
    public string? Level2Type { get; set; }
    public string? Level2Name { get; set; }

    public string Key => Class + ":" + Securable + ":" + Name;
}
