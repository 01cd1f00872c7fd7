namespace SqlCompare.Core.Model;

/// <summary>Everything extracted from one database that can be compared to another.</summary>
public sealed class DatabaseSchema
{
    /// <summary>Server the database was read from.</summary>
    public string ServerName { get; set; } = "";

    public string DatabaseName { get; set; } = "";

    /// <summary>Display name used in reports, e.g. "server/database".</summary>
    public string DisplayName => string.IsNullOrEmpty(ServerName) ? DatabaseName : ServerName + "/" + DatabaseName;

    /// <summary>
    /// Defaults to the moment the object is constructed, not when extraction finishes.
    /// </summary>
    public DateTime ExtractedAtUtc { get; set; } = DateTime.UtcNow;

    /// <summary>Product version of the server.</summary>
    public string? ServerVersion { get; set; }

    public string? Collation { get; set; }

    /// <summary>
    /// Stays 0 when not set.
    /// </summary>
    public int CompatibilityLevel { get; set; }

    /// <summary>
    /// The collections are get-only and created empty, so extraction fills them in place.
    /// </summary>
    public List<SchemaInfo> Schemas { get; } = new();
    public List<TableInfo> Tables { get; } = new();
    public List<ModuleInfo> Modules { get; } = new();
    public List<TriggerInfo> Triggers { get; } = new();
    public List<SequenceInfo> Sequences { get; } = new();
    public List<SynonymInfo> Synonyms { get; } = new();
    public List<UserDefinedTypeInfo> Types { get; } = new();
    public List<DatabaseUserInfo> Users { get; } = new();
    public List<DatabaseRoleInfo> Roles { get; } = new();
    public List<PermissionInfo> Permissions { get; } = new();
    public List<ExtendedPropertyInfo> ExtendedProperties { get; } = new();

    /// <summary>Problems met while extracting, e.g. missing permissions.</summary>
    public List<string> Warnings { get; } = new();
}

public sealed class SchemaInfo
{
    public string Name { get; set; } = "";
    public string? Owner { get; set; }
}

public sealed class TableInfo
{
    public string Schema { get; set; } = "";
    public string Name { get; set; } = "";

    /// <summary>Canonical key used to match tables between two databases.</summary>
    public string Key => Schema + "." + Name;

    /// <summary>
    /// Example: "[dbo].[Orders]".
    /// </summary>
    public string QuotedName => "[" + Schema + "].[" + Name + "]";

    public string? FileGroup { get; set; }
    /// <summary>
    /// Defaults to true, so a table built without setting this reports ANSI_NULLS on.
    /// </summary>
    public bool UsesAnsiNulls { get; set; } = true;
    public string? LockEscalation { get; set; }
    public bool IsMemoryOptimized { get; set; }
    public string? Durability { get; set; }

    /// <summary>BASE_TABLE, SYSTEM_VERSIONED or NOT_VERSIONED.</summary>
    public string? TemporalType { get; set; }

    /// <summary>Quoted name of the history table, possibly on another schema.</summary>
    public string? HistoryTable { get; set; }

    /// <summary>Name of the system period start column.</summary>
    public string? PeriodStartColumn { get; set; }

    /// <summary>Name of the system period end column.</summary>
    public string? PeriodEndColumn { get; set; }

    public int TextInRowLimit { get; set; }
    public bool LargeValueTypesOutOfRow { get; set; }
    public bool IsTrackedByCdc { get; set; }
    public bool IsChangeTrackingEnabled { get; set; }
    public bool IsExternal { get; set; }

    public List<ColumnInfo> Columns { get; } = new();
    public List<IndexInfo> Indexes { get; } = new();
    public List<ForeignKeyInfo> ForeignKeys { get; } = new();
    public List<CheckConstraintInfo> CheckConstraints { get; } = new();

    /// <summary>Schemas, synonyms or types referenced by this table's definition.</summary>
    public List<string> Dependencies { get; } = new();

    /// <summary>
    /// The first index flagged as primary key, or null when the table has none.
    /// </summary>
    public IndexInfo? PrimaryKey => Indexes.FirstOrDefault(i => i.IsPrimaryKey);
}

public sealed class ColumnInfo
{
    public string Name { get; set; } = "";
    public int Ordinal { get; set; }

    /// <summary>Fully formatted type, e.g. nvarchar(200), decimal(18,2), datetime2(3).</summary>
    public string DataType { get; set; } = "";

    public string? Collation { get; set; }
    public bool IsNullable { get; set; }

    public bool IsIdentity { get; set; }
    /// <summary>
    /// Seed and increment are held as text rather than numbers.
    /// </summary>
    public string? IdentitySeed { get; set; }
    public string? IdentityIncrement { get; set; }
    public bool IdentityNotForReplication { get; set; }

    public bool IsComputed { get; set; }
    public string? ComputedDefinition { get; set; }
    public bool IsPersisted { get; set; }

    public string? DefaultName { get; set; }
    public bool DefaultIsSystemNamed { get; set; }
    public string? DefaultDefinition { get; set; }

    public bool IsRowGuidCol { get; set; }
    public bool IsSparse { get; set; }
    public bool IsFileStream { get; set; }
    public bool IsHidden { get; set; }

    /// <summary>START_TIME, END_TIME or SYSTEM; null when the column is not a version column.</summary>
    public string? GeneratedAlwaysType { get; set; }

    public bool IsXmlDocument { get; set; }
    public string? XmlSchemaCollection { get; set; }
}

public sealed class IndexInfo
{
    public string Name { get; set; } = "";

    /// <summary>CLUSTERED, NONCLUSTERED, CLUSTERED COLUMNSTORE, HASH, ... or XML.</summary>
    public string Type { get; set; } = "";

    public bool IsUnique { get; set; }
    public bool IsPrimaryKey { get; set; }
    public bool IsUniqueConstraint { get; set; }
    public bool IsSystemNamed { get; set; }

    public List<IndexColumnInfo> KeyColumns { get; } = new();

    public List<string> IncludedColumns { get; } = new();

    public string? FilterDefinition { get; set; }

    /// <summary>
    /// Stays 0 when not set.
    /// </summary>
    public int FillFactor { get; set; }
    public bool IsPadded { get; set; }
    public bool IsDisabled { get; set; }
    public bool IgnoreDupKey { get; set; }
    /// <summary>
    /// The lock options default to true, the same as an index with nothing set.
    /// </summary>
    public bool AllowRowLocks { get; set; } = true;
    public bool AllowPageLocks { get; set; } = true;

    /// <summary>Name of the filegroup or partition scheme the index is stored on. Null when unknown.</summary>
    public string? DataSpace { get; set; }

    /// <summary>Data compression option, e.g. NONE, ROW, PAGE or COLUMNSTORE.</summary>
    public string? DataCompression { get; set; }

    /// <summary>Bucket count of a hash index on a memory-optimized table.</summary>
    public int? BucketCount { get; set; }

    public bool IsConstraint => IsPrimaryKey || IsUniqueConstraint;
    /// <summary>
    /// Contains matches both "CLUSTERED COLUMNSTORE" and "NONCLUSTERED COLUMNSTORE".
    /// </summary>
    public bool IsColumnstore => Type.Contains("COLUMNSTORE", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// StartsWith means "NONCLUSTERED" is not clustered, while "CLUSTERED COLUMNSTORE" is.
    /// </summary>
    public bool IsClustered => Type.StartsWith("CLUSTERED", StringComparison.OrdinalIgnoreCase);

    /// <summary>Key columns in order, with DESC for descending columns.</summary>
    public string KeyColumnsDescription => string.Join(", ", KeyColumns.Select(c => c.IsDescending ? c.Name + " DESC" : c.Name));
}

public sealed class IndexColumnInfo
{
    public string Name { get; set; } = "";
    public bool IsDescending { get; set; }
}

public sealed class ForeignKeyInfo
{
    public string Name { get; set; } = "";
    public bool IsSystemNamed { get; set; }

    public List<ForeignKeyColumnInfo> Columns { get; } = new();

    public string ReferencedSchema { get; set; } = "";
    public string ReferencedTable { get; set; } = "";
    /// <summary>
    /// Same "schema.table" form as TableInfo.Key.
    /// </summary>
    public string ReferencedKey => ReferencedSchema + "." + ReferencedTable;

    /// <summary>NO_ACTION, CASCADE, SET_NULL or SET_DEFAULT</summary>
    public string DeleteAction { get; set; } = "NO_ACTION";
    /// <summary>
    /// Takes the same values as DeleteAction.
    /// </summary>
    public string UpdateAction { get; set; } = "NO_ACTION";

    public bool IsDisabled { get; set; }
    public bool IsNotTrusted { get; set; }
    public bool IsNotForReplication { get; set; }

    /// <summary>
    /// Entries come from the same Columns list as ReferencedColumnsDescription, so the two lists
    /// line up by position.
    /// </summary>
    public string ColumnsDescription => string.Join(", ", Columns.Select(c => c.Column));
    public string ReferencedColumnsDescription => string.Join(", ", Columns.Select(c => c.ReferencedColumn));
}

public sealed class ForeignKeyColumnInfo
{
    public string Column { get; set; } = "";
    public string ReferencedColumn { get; set; } = "";
}

public sealed class CheckConstraintInfo
{
    public string Name { get; set; } = "";

    /// <summary>Definition including parentheses, exactly like sys.check_constraints.definition.</summary>
    public string Definition { get; set; } = "";

    public bool IsSystemNamed { get; set; }

    /// <summary>Column name for a constraint defined as column attribute, null for a table level constraint.</summary>
    public string? ColumnName { get; set; }

    public bool IsDisabled { get; set; }
    public bool IsNotTrusted { get; set; }
    public bool IsNotForReplication { get; set; }
}
