/*
 * Turns schema model objects into T-SQL script text, one statement group per call. ScriptObject
 * finds a named object in a DatabaseSchema and sends it to the matching Script* method. The other
 * public methods also serve directly as CREATE, ALTER and DROP builders. Instance methods read the
 * shared ScriptOptions for filegroup, fill factor and compression output. Static methods need no
 * options and use Q, L and QualifiedName for quoting. Table, type, user and permission output
 * branches on model flags, so the same object can yield quite different statements.
 */
using System.Text;
using System.Text.RegularExpressions;
using SqlCompare.Core.Model;
using SqlCompare.Core.Text;

namespace SqlCompare.Core.Scripting;

/// <summary>
/// Produces T-SQL DDL for the objects of a database schema. All identifier quoting goes through
/// <see cref="DataTypeFormatter.Quote"/>.
/// </summary>
public sealed class ObjectScripter
{
    /// <summary>
    /// Options that decide whether filegroups, fill factor and data compression are written; read
    /// by ScriptTable, ScriptInlineConstraint, ScriptIndex, ScriptAddConstraint and WithClause.
    /// </summary>
    private readonly ScriptOptions _o;

    /// <summary>
    /// A null argument gets a default ScriptOptions, so _o is never null afterwards.
    /// </summary>
    public ObjectScripter(ScriptOptions? options = null) { _o = options ?? new ScriptOptions(); }

    /// <summary>
    /// Identifier quoting shorthand used throughout; every name in the output passes through here
    /// or through QualifiedName.
    /// </summary>
    public static string Q(string identifier) => DataTypeFormatter.Quote(identifier);
    /// <summary>
    /// String literal shorthand, used for extended property arguments and FormatValue.
    /// </summary>
    public static string L(string value) => DataTypeFormatter.QuoteLiteral(value);

    /// <summary>
    /// Looks up the object by Key, or by Name for schemas, users and roles, with case-insensitive
    /// ordinal comparison, and takes the first match. It returns null when nothing matches or the
    /// type has no case.
    /// </summary>
    public string? ScriptObject(DatabaseSchema schema, ObjectType type, string name)
    {
        switch (type)
        {
            case ObjectType.Schema: { var s = schema.Schemas.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); return s == null ? null : ScriptSchema(s); }
            case ObjectType.Table:
            {
                // A table's output is the CREATE TABLE with its indexes, then each foreign key,
                // then its extended properties, each block separated by a blank line.
                var t = schema.Tables.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (t == null) return null;
                var sb = new StringBuilder(ScriptTable(t));
                foreach (var fk in t.ForeignKeys) sb.AppendLine().Append(ScriptForeignKey(t, fk));
                // Matches properties on the table itself or on anything under it. For key
                // "dbo.Orders" it takes "dbo.Orders" and "dbo.Orders.Total" but not
                // "dbo.OrdersArchive", because the dot is part of the prefix.
                foreach (var p in schema.ExtendedProperties.Where(p => p.Securable.StartsWith(t.Key + ".", StringComparison.OrdinalIgnoreCase) || p.Securable.Equals(t.Key, StringComparison.OrdinalIgnoreCase)))
                    sb.AppendLine().Append(ScriptExtendedProperty(p, ExtendedPropertyAction.Add));
                return sb.ToString();
            }
            // Views, procedures and functions share one module list, so the ObjectType check keeps
            // a view from matching a procedure that has the same key.
            case ObjectType.View: case ObjectType.Procedure: case ObjectType.Function:
                var m = schema.Modules.FirstOrDefault(x => x.ObjectType == type && x.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
                return m == null ? null : ScriptModule(m, false);
            case ObjectType.Trigger: { var t = schema.Triggers.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)); return t == null ? null : ScriptTrigger(t, false); }
            case ObjectType.Sequence: { var s = schema.Sequences.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)); return s == null ? null : ScriptSequence(s); }
            case ObjectType.Synonym: { var s = schema.Synonyms.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)); return s == null ? null : ScriptSynonym(s); }
            case ObjectType.UserDefinedType: { var t = schema.Types.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)); return t == null ? null : ScriptType(t); }
            case ObjectType.User: { var u = schema.Users.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); return u == null ? null : ScriptUser(u); }
            case ObjectType.Role: { var r = schema.Roles.FirstOrDefault(x => x.Name.Equals(name, StringComparison.OrdinalIgnoreCase)); return r == null ? null : ScriptRole(r, includeMembers: true); }
            case ObjectType.Permission: { var p = schema.Permissions.FirstOrDefault(x => x.Key.Equals(name, StringComparison.OrdinalIgnoreCase)); return p == null ? null : ScriptPermission(p, false); }
            case ObjectType.ExtendedProperty:
            {
                // The name has the form "<property> on <securable>" and is split at the first " on
                // ". For "MS_Description on dbo.Orders", idx is 14, so the property is name[..14]
                // and the securable starts at 18. With no " on " the result is null.
                var idx = name.IndexOf(" on ", StringComparison.Ordinal);
                var p = idx < 0 ? null : schema.ExtendedProperties.FirstOrDefault(x => x.Name.Equals(name[..idx], StringComparison.OrdinalIgnoreCase) && x.Securable.Equals(name[(idx + 4)..], StringComparison.OrdinalIgnoreCase));
                return p == null ? null : ScriptExtendedProperty(p, ExtendedPropertyAction.Add);
            }
            default: return null;
        }
    }

    // ------------------------------------------------------------------ schemas

    public string ScriptSchema(SchemaInfo s) =>
        s.Owner is null || (s.Owner.Equals("dbo", StringComparison.OrdinalIgnoreCase) && s.Name.Equals("dbo", StringComparison.OrdinalIgnoreCase))
            ? $"CREATE SCHEMA {Q(s.Name)}"
            : $"CREATE SCHEMA {Q(s.Name)} AUTHORIZATION {Q(s.Owner)}";

    // ------------------------------------------------------------------ tables

    public string ScriptTable(TableInfo t, bool includeIndexes = true)
    {
        // Builds the header, a comma-separated body list, the closing parenthesis with filegroup
        // and WITH options, and then follow-up statements that can only run once the table exists.
        var sb = new StringBuilder();
        sb.AppendLine($"CREATE TABLE {t.QuotedName}");
        sb.AppendLine("(");

        var items = new List<string>();
        // Body order is columns by ordinal, the system-time period, PK and unique constraints,
        // enabled trusted checks, and finally inline indexes for memory-optimized tables.
        foreach (var c in t.Columns.OrderBy(c => c.Ordinal))
            items.Add("    " + ScriptColumn(c));
        if (t.PeriodStartColumn is not null && t.PeriodEndColumn is not null)
            items.Add($"    PERIOD FOR SYSTEM_TIME ({Q(t.PeriodStartColumn)}, {Q(t.PeriodEndColumn)})");
        // OrderByDescending on a bool puts true first, so the primary key always comes before
        // unique constraints, and those are sorted by name.
        foreach (var ix in t.Indexes.Where(i => i.IsConstraint).OrderByDescending(i => i.IsPrimaryKey).ThenBy(i => i.Name))
            items.Add("    " + ScriptInlineConstraint(ix, t.IsMemoryOptimized));
        // Only checks that are enabled and trusted go inline. An inline check is validated and
        // enabled at creation, which would lose the disabled or not-trusted state.
        foreach (var ck in t.CheckConstraints.Where(c => !c.IsDisabled && !c.IsNotTrusted).OrderBy(c => c.Name))
            items.Add("    " + ScriptInlineCheck(ck));
        // Inline non-constraint indexes for memory-optimized tables (disk tables need separate CREATE INDEX)
        if (t.IsMemoryOptimized)
            foreach (var ix in t.Indexes.Where(i => !i.IsConstraint).OrderBy(i => i.Name))
                items.Add("    " + ScriptInlineIndex(ix));

        // Items are joined without a trailing comma. An empty list leaves an empty line between
        // the parentheses.
        sb.AppendLine(string.Join(",\n", items));
        sb.Append(')');

        // Memory-optimized tables get no ON clause even when the option is set.
        if (_o.IncludeFileGroups && t.FileGroup is not null && !t.IsMemoryOptimized)
            sb.Append($" ON {Q(t.FileGroup)}");

        var withParts = new List<string>();
        if (t.IsMemoryOptimized)
        {
            // Durability falls back to SCHEMA_AND_DATA when the model has none.
            withParts.Add("MEMORY_OPTIMIZED = ON, DURABILITY = " + (t.Durability ?? "SCHEMA_AND_DATA"));
        }
        // System versioning is written only when both the temporal type and a history table name
        // are present. The history name goes through QualifiedName, so a plain "dbo.OrdersHistory"
        // is quoted part by part.
        if (t.TemporalType == "SYSTEM_VERSIONED_TEMPORAL_TABLE" && t.HistoryTable is not null)
            withParts.Add("SYSTEM_VERSIONING = ON (HISTORY_TABLE = " + QualifiedName(t.HistoryTable) + ")");
        // WITH starts on its own line after the closing parenthesis, and its parts are joined with
        // commas.
        if (withParts.Count > 0) sb.Append($"\nWITH ({string.Join(", ", withParts)})");
        sb.AppendLine();

        // TABLE is skipped because a new table already uses it, so only AUTO or DISABLE produce an
        // ALTER.
        if (t.LockEscalation is not null && t.LockEscalation != "TABLE" && !t.IsMemoryOptimized)
            sb.AppendLine($"ALTER TABLE {t.QuotedName} SET (LOCK_ESCALATION = {t.LockEscalation})");

        // Disk tables need non-constraint indexes on separate CREATE INDEX statements (clustered first)
        if (includeIndexes && !t.IsMemoryOptimized)
            foreach (var ix in t.Indexes.Where(i => !i.IsConstraint).OrderBy(i => i.IsClustered ? 0 : 1).ThenBy(i => i.Name))
                sb.AppendLine(ScriptIndex(t, ix));
        // Disabling must come after the index exists. Constraint indexes always qualify, because
        // they are created inline. Other indexes qualify only if they were scripted here, either
        // as CREATE INDEX when includeIndexes is true or inline for a memory-optimized table.
        foreach (var ix in t.Indexes.Where(i => i.IsDisabled && (i.IsConstraint || includeIndexes || t.IsMemoryOptimized)))
            sb.AppendLine($"ALTER INDEX {Q(ix.Name)} ON {t.QuotedName} DISABLE");
        // Disabled or not trusted checks are added after the table, where WITH NOCHECK can keep their state
        foreach (var ck in t.CheckConstraints.Where(c => c.IsDisabled || c.IsNotTrusted).OrderBy(c => c.Name))
            sb.AppendLine(ScriptCheck(t, ck));

        // TrimEnd drops the newline left by the final AppendLine, so callers get no trailing blank
        // line.
        return sb.ToString().TrimEnd();
    }

    public string ScriptColumn(ColumnInfo c)
    {
        // A column always starts with its quoted name and a space, and the rest depends on whether
        // it is computed.
        var sb = new StringBuilder(Q(c.Name)).Append(' ');
        // A computed column returns early with only its expression, PERSISTED and NOT NULL, so
        // type, identity and default flags are ignored for it.
        if (c.IsComputed)
        {
            sb.Append("AS ").Append(c.ComputedDefinition);
            if (c.IsPersisted) sb.Append(" PERSISTED");
            // NOT NULL is written only with PERSISTED. A non-persisted computed column gets no
            // nullability clause even when IsNullable is false.
            if (c.IsPersisted && !c.IsNullable) sb.Append(" NOT NULL");
            return sb.ToString();
        }

        sb.Append(c.DataType);
        // An XML schema collection is added in parentheses after the type, for example
        // "xml(CONTENT <collection>)", with DOCUMENT when IsXmlDocument is set.
        if (c.XmlSchemaCollection is not null) sb.Append($"({(c.IsXmlDocument ? "DOCUMENT " : "CONTENT ")}{c.XmlSchemaCollection})");
        if (c.Collation is not null) sb.Append(" COLLATE ").Append(c.Collation);
        if (c.IsFileStream) sb.Append(" FILESTREAM");
        if (c.IsIdentity)
        {
            // A missing seed or increment becomes 1, so a null pair gives IDENTITY(1,1).
            sb.Append($" IDENTITY({c.IdentitySeed ?? "1"},{c.IdentityIncrement ?? "1"})");
            if (c.IdentityNotForReplication) sb.Append(" NOT FOR REPLICATION");
        }
        if (c.GeneratedAlwaysType is not null)
            sb.Append(" GENERATED ALWAYS ").Append(c.GeneratedAlwaysType.Replace('_', ' '));
        if (c.IsHidden) sb.Append(" HIDDEN");
        if (c.IsSparse) sb.Append(" SPARSE");
        if (c.IsRowGuidCol) sb.Append(" ROWGUIDCOL");

        sb.Append(c.IsNullable ? " NULL" : " NOT NULL");
        if (c.DefaultDefinition is not null)
        {
            // A system-named default is written without CONSTRAINT, so the server generates a
            // fresh name rather than reusing the old generated one.
            if (c.DefaultName is not null && !c.DefaultIsSystemNamed)
                sb.Append($" CONSTRAINT {Q(c.DefaultName)}");
            sb.Append(" DEFAULT ").Append(c.DefaultDefinition);
        }
        return sb.ToString();
    }

    private string ScriptInlineConstraint(IndexInfo ix, bool memoryOptimized)
    {
        // Shapes a PK or unique constraint as an item inside CREATE TABLE. ScriptAddConstraint
        // produces the same clause as a standalone ALTER TABLE.
        var sb = new StringBuilder();
        // System-named constraints omit the name, the same rule used for defaults, checks and
        // foreign keys.
        if (!ix.IsSystemNamed) sb.Append($"CONSTRAINT {Q(ix.Name)} ");
        sb.Append(ix.IsPrimaryKey ? "PRIMARY KEY " : "UNIQUE ");
        sb.Append(IndexTypeKeyword(ix, memoryOptimized));
        sb.Append($" ({KeyColumnList(ix)})");
        // Memory-optimized constraints do NOT support WITH options like PAD_INDEX, FILLFACTOR etc.
        if (memoryOptimized && ix.BucketCount.HasValue) sb.Append($" WITH (BUCKET_COUNT = {ix.BucketCount})");
        else sb.Append(WithClause(ix));
        // The filegroup is only written for disk tables.
        if (_o.IncludeFileGroups && ix.DataSpace is not null && !memoryOptimized) sb.Append($" ON {Q(ix.DataSpace)}");
        return sb.ToString();
    }

    /// <summary>Inline INDEX ... inside CREATE TABLE for memory-optimized tables.</summary>
    private string ScriptInlineIndex(IndexInfo ix)
    {
        // Used for memory-optimized table bodies and for table types. It never adds a WITH clause
        // other than BUCKET_COUNT.
        var sb = new StringBuilder("INDEX " + Q(ix.Name) + " ");
        if (ix.IsUnique) sb.Append("UNIQUE ");
        sb.Append(IndexTypeKeyword(ix, memoryOptimized: true));
        // A clustered columnstore index covers the whole table, so the output stops after the type
        // keyword and has no column list.
        if (ix.IsColumnstore && ix.IsClustered)
            return sb.ToString();
        sb.Append($" ({KeyColumnList(ix)})");
        if (ix.BucketCount.HasValue) sb.Append($" WITH (BUCKET_COUNT = {ix.BucketCount})");
        return sb.ToString();
    }

    private static string ScriptInlineCheck(CheckConstraintInfo ck)
    {
        var sb = new StringBuilder();
        // Same layout as ScriptCheck without the ALTER TABLE prefix. The definition is appended as
        // stored, so it must carry its own parentheses.
        if (!ck.IsSystemNamed) sb.Append($"CONSTRAINT {Q(ck.Name)} ");
        sb.Append("CHECK ");
        if (ck.IsNotForReplication) sb.Append("NOT FOR REPLICATION ");
        sb.Append(ck.Definition);
        return sb.ToString();
    }

    /// <summary>
    /// The five known types come back in upper case whatever their stored case. On a
    /// memory-optimized table any other value becomes NONCLUSTERED; elsewhere it is passed through
    /// unchanged.
    /// </summary>
    private static string IndexTypeKeyword(IndexInfo ix, bool memoryOptimized) => ix.Type.ToUpperInvariant() switch
    {
        "CLUSTERED" => "CLUSTERED",
        "NONCLUSTERED" => "NONCLUSTERED",
        "NONCLUSTERED HASH" => "NONCLUSTERED HASH",
        "CLUSTERED COLUMNSTORE" => "CLUSTERED COLUMNSTORE",
        "NONCLUSTERED COLUMNSTORE" => "NONCLUSTERED COLUMNSTORE",
        _ when memoryOptimized => "NONCLUSTERED",
        _ => ix.Type
    };

    /// <summary>
    /// Every key column gets an explicit ASC or DESC, so the sort direction never depends on server
    /// defaults.
    /// </summary>
    private static string KeyColumnList(IndexInfo ix)
        => string.Join(", ", ix.KeyColumns.Select(c => Q(c.Name) + (c.IsDescending ? " DESC" : " ASC")));

    // ------------------------------------------------------------------ indexes

    public string ScriptIndex(TableInfo t, IndexInfo ix)
    {
        // Constraint-backed indexes cannot be made with CREATE INDEX, so they are added through
        // ALTER TABLE.
        if (ix.IsConstraint) return ScriptAddConstraint(t, ix);
        var type = ix.Type.ToUpperInvariant();
        // These index kinds get only a SQL comment line naming the index, not DDL.
        if (type is "XML" or "SPATIAL" or "PRIMARY_XML" or "SECONDARY_XML")
            return $"-- TODO: {type} index {Q(ix.Name)} on {t.QuotedName} ({KeyColumnList(ix)}) must be created manually";

        var sb = new StringBuilder("CREATE ");
        if (ix.IsUnique) sb.Append("UNIQUE ");
        // The columnstore branch writes no INCLUDE clause and no WithClause. The only option it
        // can write is archive compression.
        if (ix.IsColumnstore)
        {
            sb.Append(ix.IsClustered ? "CLUSTERED COLUMNSTORE INDEX " : "NONCLUSTERED COLUMNSTORE INDEX ");
            sb.Append(Q(ix.Name)).Append(" ON ").Append(t.QuotedName);
            // A nonclustered columnstore may have key and included columns
            if (!ix.IsClustered)
                sb.Append($" ({string.Join(", ", ix.IncludedColumns.Concat(ix.KeyColumns.Select(c => c.Name)).Select(Q))})");
            if (ix.FilterDefinition is not null) sb.Append(" WHERE ").Append(ix.FilterDefinition);
            var opts = new List<string>();
            if (_o.IncludeDataCompression && ix.DataCompression is "COLUMNSTORE_ARCHIVE") opts.Add("DATA_COMPRESSION = COLUMNSTORE_ARCHIVE");
            if (opts.Count > 0) sb.Append($" WITH ({string.Join(", ", opts)})");
        }
        else
        {
            sb.Append(ix.IsClustered ? "CLUSTERED INDEX " : "NONCLUSTERED INDEX ");
            sb.Append(Q(ix.Name)).Append(" ON ").Append(t.QuotedName);
            sb.Append($" ({KeyColumnList(ix)})");
            if (ix.IncludedColumns.Count > 0)
                sb.Append($" INCLUDE ({string.Join(", ", ix.IncludedColumns.Select(Q))})");
            if (ix.FilterDefinition is not null) sb.Append(" WHERE ").Append(ix.FilterDefinition);
            sb.Append(WithClause(ix));
        }
        // This applies to both branches, so a columnstore index can also get an ON clause.
        if (_o.IncludeFileGroups && ix.DataSpace is not null) sb.Append($" ON {Q(ix.DataSpace)}");
        return sb.ToString();
    }

    /// <summary>Adds a primary key / unique constraint to an existing table (used when diffing).</summary>
    public string ScriptAddConstraint(TableInfo t, IndexInfo ix)
    {
        // Follows ScriptInlineConstraint clause for clause, but takes the memory-optimized flag
        // from the table.
        var sb = new StringBuilder("ALTER TABLE " + t.QuotedName + " ADD ");
        if (!ix.IsSystemNamed) sb.Append($"CONSTRAINT {Q(ix.Name)} ");
        sb.Append(ix.IsPrimaryKey ? "PRIMARY KEY " : "UNIQUE ");
        sb.Append(IndexTypeKeyword(ix, t.IsMemoryOptimized));
        sb.Append($" ({KeyColumnList(ix)})");
        if (t.IsMemoryOptimized && ix.BucketCount.HasValue) sb.Append($" WITH (BUCKET_COUNT = {ix.BucketCount})");
        else sb.Append(WithClause(ix));
        if (_o.IncludeFileGroups && ix.DataSpace is not null && !t.IsMemoryOptimized) sb.Append($" ON {Q(ix.DataSpace)}");
        return sb.ToString();
    }

    private string WithClause(IndexInfo ix)
    {
        var opts = new List<string>();
        // Fill factor is written only for values 1 to 99. A null value, 0 and 100 all produce
        // nothing.
        if (_o.IncludeFillFactor && ix.FillFactor is > 0 and < 100) opts.Add($"FILLFACTOR = {ix.FillFactor}");
        if (_o.IncludeFillFactor && ix.IsPadded) opts.Add("PAD_INDEX = ON");
        // Each option is added only when it differs from a new index's setting, so an index with
        // all defaults returns an empty string.
        if (ix.IgnoreDupKey) opts.Add("IGNORE_DUP_KEY = ON");
        if (!ix.AllowRowLocks) opts.Add("ALLOW_ROW_LOCKS = OFF");
        if (!ix.AllowPageLocks) opts.Add("ALLOW_PAGE_LOCKS = OFF");
        if (_o.IncludeDataCompression && ix.DataCompression is "ROW" or "PAGE") opts.Add("DATA_COMPRESSION = " + ix.DataCompression);
        // The leading space lets callers append the result straight after the column list.
        return opts.Count == 0 ? "" : " WITH (" + string.Join(", ", opts) + ")";
    }

    /// <summary>
    /// Indexes that back constraints are removed with DROP CONSTRAINT, and plain indexes with DROP
    /// INDEX ... ON.
    /// </summary>
    public static string ScriptDropIndex(TableInfo t, IndexInfo ix) =>
        ix.IsConstraint
            ? $"ALTER TABLE {t.QuotedName} DROP CONSTRAINT {Q(ix.Name)}"
            : $"DROP INDEX {Q(ix.Name)} ON {t.QuotedName}";

    // ------------------------------------------------------------------ constraints / columns

    public static string ScriptForeignKey(TableInfo t, ForeignKeyInfo fk)
    {
        // Both lists come from the same Columns sequence, so the nth local column pairs with the
        // nth referenced column.
        var cols = string.Join(", ", fk.Columns.Select(c => Q(c.Column)));
        var refCols = string.Join(", ", fk.Columns.Select(c => Q(c.ReferencedColumn)));
        // NOCHECK skips validation of existing rows, so an untrusted or disabled key is recreated
        // without being checked. CHECK is used otherwise.
        var sb = new StringBuilder($"ALTER TABLE {t.QuotedName} WITH {(fk.IsNotTrusted || fk.IsDisabled ? "NOCHECK" : "CHECK")} ADD ");
        if (!fk.IsSystemNamed) sb.Append($"CONSTRAINT {Q(fk.Name)} ");
        sb.Append($"FOREIGN KEY ({cols}) REFERENCES {Q(fk.ReferencedSchema)}.{Q(fk.ReferencedTable)} ({refCols})");
        // Actions are stored with underscores. For example "SET_NULL" gives "ON DELETE SET NULL",
        // and NO_ACTION writes nothing.
        if (fk.DeleteAction != "NO_ACTION") sb.Append(" ON DELETE ").Append(fk.DeleteAction.Replace('_', ' '));
        if (fk.UpdateAction != "NO_ACTION") sb.Append(" ON UPDATE ").Append(fk.UpdateAction.Replace('_', ' '));
        if (fk.IsNotForReplication) sb.Append(" NOT FOR REPLICATION");
        // Disabling needs the constraint's name, so this second statement is only added when the
        // name is not system generated. It goes on a new line in the same string.
        if (fk.IsDisabled && !fk.IsSystemNamed) sb.Append($"\nALTER TABLE {t.QuotedName} NOCHECK CONSTRAINT {Q(fk.Name)}");
        return sb.ToString();
    }

    public static string ScriptDropForeignKey(TableInfo t, ForeignKeyInfo fk) =>
        $"ALTER TABLE {t.QuotedName} DROP CONSTRAINT {Q(fk.Name)}";

    public static string ScriptCheck(TableInfo t, CheckConstraintInfo ck)
    {
        // Follows the foreign key pattern: NOCHECK for untrusted or disabled checks, then a second
        // NOCHECK CONSTRAINT line for disabled ones that have a real name.
        var sb = new StringBuilder($"ALTER TABLE {t.QuotedName} WITH {(ck.IsNotTrusted || ck.IsDisabled ? "NOCHECK" : "CHECK")} ADD ");
        if (!ck.IsSystemNamed) sb.Append($"CONSTRAINT {Q(ck.Name)} ");
        sb.Append("CHECK ");
        if (ck.IsNotForReplication) sb.Append("NOT FOR REPLICATION ");
        sb.Append(ck.Definition);
        if (ck.IsDisabled && !ck.IsSystemNamed) sb.Append($"\nALTER TABLE {t.QuotedName} NOCHECK CONSTRAINT {Q(ck.Name)}");
        return sb.ToString();
    }

    public static string ScriptDropCheck(TableInfo t, CheckConstraintInfo ck) =>
        $"ALTER TABLE {t.QuotedName} DROP CONSTRAINT {Q(ck.Name)}";

    /// <summary>
    /// ScriptColumn is an instance method, so a scripter instance is passed in to a static method.
    /// </summary>
    public static string ScriptAddColumn(TableInfo t, ColumnInfo c, ObjectScripter scripter) =>
        $"ALTER TABLE {t.QuotedName} ADD {scripter.ScriptColumn(c)}";

    public static string ScriptDropColumn(TableInfo t, ColumnInfo c) =>
        $"ALTER TABLE {t.QuotedName} DROP COLUMN {Q(c.Name)}";

    public static string ScriptAlterColumn(TableInfo t, ColumnInfo c)
    {
        // Only type, collation and nullability are written. Identity, defaults and computed
        // definitions are outside ALTER COLUMN.
        var sb = new StringBuilder($"ALTER TABLE {t.QuotedName} ALTER COLUMN {Q(c.Name)} {c.DataType}");
        if (c.Collation is not null) sb.Append(" COLLATE ").Append(c.Collation);
        sb.Append(c.IsNullable ? " NULL" : " NOT NULL");
        return sb.ToString();
    }

    public static string ScriptAddDefault(TableInfo t, ColumnInfo c)
    {
        // Adds a default separately from the column. The name is kept only when it was not system
        // generated.
        var sb = new StringBuilder("ALTER TABLE " + t.QuotedName + " ADD ");
        if (c.DefaultName is not null && !c.DefaultIsSystemNamed) sb.Append($"CONSTRAINT {Q(c.DefaultName)} ");
        sb.Append($"DEFAULT {c.DefaultDefinition} FOR {Q(c.Name)}");
        return sb.ToString();
    }

    public static string ScriptDropDefault(TableInfo t, ColumnInfo c) =>
        $"ALTER TABLE {t.QuotedName} DROP CONSTRAINT {Q(c.DefaultName ?? "")}";

    public static string ScriptDropTable(TableInfo t)
    {
        // A system-versioned table cannot be dropped while versioning is on, so versioning is
        // switched off first in the same script.
        if (t.TemporalType == "SYSTEM_VERSIONED_TEMPORAL_TABLE")
            return $"ALTER TABLE {t.QuotedName} SET (SYSTEM_VERSIONING = OFF)\nDROP TABLE {t.QuotedName}";
        return $"DROP TABLE {t.QuotedName}";
    }

    // ------------------------------------------------------------------ modules

    public string ScriptModule(ModuleInfo m, bool createOrAlter)
    {
        // Encrypted and CLR modules produce a single SQL comment line and no DDL. The CLR line
        // names assembly, class and method, with "?" for any that are missing.
        if (m.IsEncrypted) return $"-- TODO: {m.ObjectType} {m.QuotedName} is encrypted; its definition cannot be scripted";
        if (m.IsClr || m.Definition is null)
            return $"-- TODO: CLR {m.ObjectType} {m.QuotedName} (EXTERNAL NAME {Q(m.AssemblyName ?? "?")}.{Q(m.AssemblyClass ?? "?")}.{Q(m.AssemblyMethod ?? "?")}) must be scripted manually";
        var sb = new StringBuilder();
        // ANSI_NULLS and QUOTED_IDENTIFIER are saved with a module when it is created, so they are
        // set to the captured values first. GO then ends the batch, because CREATE VIEW, PROCEDURE
        // or FUNCTION must start its batch.
        sb.AppendLine($"SET ANSI_NULLS {(m.UsesAnsiNulls ? "ON" : "OFF")}");
        sb.AppendLine($"SET QUOTED_IDENTIFIER {(m.UsesQuotedIdentifier ? "ON" : "OFF")}");
        sb.AppendLine("GO");
        // No GO follows the definition, so a caller joining several modules must add separators.
        sb.Append(createOrAlter ? ToCreateOrAlter(m.Definition) : m.Definition.TrimEnd());
        return sb.ToString();
    }

    public string ScriptTrigger(TriggerInfo t, bool createOrAlter)
    {
        if (t.IsEncrypted) return $"-- TODO: trigger {t.QuotedName} is encrypted; its definition cannot be scripted";
        if (t.IsClr || t.Definition is null) return $"-- TODO: CLR trigger {t.QuotedName} must be scripted manually";
        var sb = new StringBuilder();
        sb.AppendLine($"SET ANSI_NULLS {(t.UsesAnsiNulls ? "ON" : "OFF")}");
        sb.AppendLine($"SET QUOTED_IDENTIFIER {(t.UsesQuotedIdentifier ? "ON" : "OFF")}");
        sb.AppendLine("GO");
        // A GO after the trigger body is needed because the following ENABLE or DISABLE statement
        // cannot share the CREATE TRIGGER batch.
        sb.AppendLine(createOrAlter ? ToCreateOrAlter(t.Definition) : t.Definition.TrimEnd());
        sb.AppendLine("GO");
        sb.Append(ScriptTriggerState(t));
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Triggers remember their enabled state; a new one is created enabled, so a disabled trigger
    /// has to be followed by a DISABLE statement.
    /// </summary>
    public static string ScriptTriggerState(TriggerInfo t)
    {
        // Database triggers use ON DATABASE. Table triggers name their parent through
        // QualifiedName.
        var on = t.IsDatabaseTrigger ? "DATABASE" : QualifiedName(t.ParentTable);
        return $"{(t.IsDisabled ? "DISABLE" : "ENABLE")} TRIGGER {t.QuotedName} ON {on}";
    }

    /// <summary>
    /// Any module type other than view or procedure is dropped as a function.
    /// </summary>
    public static string ScriptDropModule(ModuleInfo m) => m.ObjectType switch
    {
        ObjectType.View => "DROP VIEW " + m.QuotedName,
        ObjectType.Procedure => "DROP PROCEDURE " + m.QuotedName,
        _ => "DROP FUNCTION " + m.QuotedName,
    };

    public static string ScriptDropTrigger(TriggerInfo t) => t.IsDatabaseTrigger
        ? "DROP TRIGGER " + t.QuotedName + " ON DATABASE"
        : "DROP TRIGGER " + t.QuotedName;

    /// <summary>
    /// Rewrites the leading CREATE keyword to CREATE OR ALTER, preserving any leading whitespace
    /// or comments. Only the first CREATE keyword after them is replaced.
    /// </summary>
    public static string ToCreateOrAlter(string definition)
    {
        var match = CreateKeyword.Match(definition, FirstCodePosition(definition));
        return match.Success
            ? (definition[..match.Index] + "CREATE OR ALTER" + definition[(match.Index + match.Length)..]).TrimEnd()
            : definition.TrimEnd();
    }

    /// <summary>
    /// The lookahead needs PROC, PROCEDURE, VIEW, FUNCTION or TRIGGER after CREATE. CREATE TABLE,
    /// and text that already reads CREATE OR ALTER, do not match at that spot.
    /// </summary>
    private static readonly Regex CreateKeyword = new(@"\bCREATE\b(?=\s+(PROC|PROCEDURE|VIEW|FUNCTION|TRIGGER)\b)", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Position just after any leading whitespace and -- / /* */ comments.</summary>
    private static int FirstCodePosition(string text)
    {
        // Skips leading whitespace, line comments and block comments in any order, and stops at
        // the first other character. If the text is all whitespace and comments, the result is
        // text.Length.
        var i = 0;
        while (i < text.Length)
        {
            if (char.IsWhiteSpace(text[i])) { i++; continue; }
            if (text[i] == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                // A line comment runs to the next newline. With no newline left, the rest of the
                // text counts as comment.
                var nl = text.IndexOf('\n', i);
                i = nl < 0 ? text.Length : nl + 1;
                continue;
            }
            if (text[i] == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                var end = text.IndexOf("*/", i + 2, StringComparison.Ordinal);
                // An unterminated block comment moves the position to the end of the text. Block
                // comments are not tracked for nesting.
                i = end < 0 ? text.Length : end + 2;
                continue;
            }
            break;
        }
        return i;
    }

    // ------------------------------------------------------------------ sequences / synonyms / types

    public static string ScriptSequence(SequenceInfo s)
    {
        // START, INCREMENT, MINVALUE and MAXVALUE appear only when set, while CYCLE and CACHE are
        // always written. A cached sequence with no size gives a bare CACHE.
        var sb = new StringBuilder("CREATE SEQUENCE " + s.QuotedName + " AS " + s.DataType);
        if (s.StartValue is not null) sb.Append($" START WITH {s.StartValue}");
        if (s.Increment is not null) sb.Append($" INCREMENT BY {s.Increment}");
        if (s.MinimumValue is not null) sb.Append($" MINVALUE {s.MinimumValue}");
        if (s.MaximumValue is not null) sb.Append($" MAXVALUE {s.MaximumValue}");
        sb.Append(s.IsCycling ? " CYCLE" : " NO CYCLE");
        sb.Append(s.IsCached ? (s.CacheSize is null ? " CACHE" : $" CACHE {s.CacheSize}") : " NO CACHE");
        return sb.ToString();
    }

    public static string ScriptAlterSequence(SequenceInfo s)
    {
        // Same as ScriptSequence except that the start value is never written, so altering leaves
        // the current value alone.
        var sb = new StringBuilder("ALTER SEQUENCE " + s.QuotedName);
        if (s.Increment is not null) sb.Append($" INCREMENT BY {s.Increment}");
        if (s.MinimumValue is not null) sb.Append($" MINVALUE {s.MinimumValue}");
        if (s.MaximumValue is not null) sb.Append($" MAXVALUE {s.MaximumValue}");
        sb.Append(s.IsCycling ? " CYCLE" : " NO CYCLE");
        sb.Append(s.IsCached ? (s.CacheSize is null ? " CACHE" : $" CACHE {s.CacheSize}") : " NO CACHE");
        return sb.ToString();
    }

    public static string ScriptDropSequence(SequenceInfo s) => "DROP SEQUENCE " + s.QuotedName;
    /// <summary>
    /// BaseObjectName is appended as stored, without quoting.
    /// </summary>
    public static string ScriptSynonym(SynonymInfo s) => "CREATE SYNONYM " + s.QuotedName + " FOR " + s.BaseObjectName;
    public static string ScriptDropSynonym(SynonymInfo s) => "DROP SYNONYM " + s.QuotedName;

    public string ScriptType(UserDefinedTypeInfo t)
    {
        switch (t.Kind)
        {
            case UserDefinedTypeKind.Alias:
                // Alias types derive from a base type, with nullability always stated.
                return $"CREATE TYPE {t.QuotedName} FROM {t.BaseType}{(t.IsNullable ? " NULL" : " NOT NULL")}";
            case UserDefinedTypeKind.Clr:
                return $"CREATE TYPE {t.QuotedName} EXTERNAL NAME {Q(t.AssemblyName ?? "?")}.{Q(t.AssemblyClass ?? "?")}";
            default:
            {
                // A table type with no definition is scripted from an empty TableInfo, which gives
                // an empty parenthesised body.
                var table = t.TableDefinition ?? new TableInfo { Schema = t.Schema, Name = t.Name };
                var sb = new StringBuilder("CREATE TYPE " + t.QuotedName + " AS TABLE\n(\n");
                var items = new List<string>();
                foreach (var c in table.Columns.OrderBy(c => c.Ordinal)) items.Add("    " + ScriptColumn(c));
                // Table type constraints are written without CONSTRAINT names. Bucket count is
                // added whenever it is present, whatever the memory-optimized flag.
                foreach (var ix in table.Indexes.Where(i => i.IsConstraint).OrderByDescending(i => i.IsPrimaryKey).ThenBy(i => i.Name))
                {
                    var b = new StringBuilder("    ");
                    b.Append(ix.IsPrimaryKey ? "PRIMARY KEY " : "UNIQUE ");
                    b.Append(IndexTypeKeyword(ix, t.IsMemoryOptimized));
                    b.Append($" ({KeyColumnList(ix)})");
                    if (ix.BucketCount.HasValue) b.Append($" WITH (BUCKET_COUNT = {ix.BucketCount})");
                    items.Add(b.ToString());
                }
                foreach (var ix in table.Indexes.Where(i => !i.IsConstraint).OrderBy(i => i.Name)) items.Add("    " + ScriptInlineIndex(ix));
                // Every check is written as an unnamed CHECK with its definition, regardless of
                // disabled or not-trusted flags.
                foreach (var ck in table.CheckConstraints) items.Add("    CHECK " + ck.Definition);
                sb.Append(string.Join(",\n", items)).Append("\n)");
                if (t.IsMemoryOptimized) sb.Append("\nWITH (MEMORY_OPTIMIZED = ON)");
                return sb.ToString();
            }
        }
    }

    public static string ScriptDropType(UserDefinedTypeInfo t) => "DROP TYPE " + t.QuotedName;

    // ------------------------------------------------------------------ users / roles / permissions

    public static string ScriptUser(DatabaseUserInfo u)
    {
        // The suffix is empty when there is no default schema. The contained-password case builds
        // its own form because it is already inside a WITH clause.
        var defSchema = u.DefaultSchema is null ? "" : " WITH DEFAULT_SCHEMA = " + Q(u.DefaultSchema);
        // Guarded cases come before their unguarded fallback of the same type, so a login-mapped
        // user takes the FOR LOGIN form first.
        switch (u.Type)
        {
            case "SQL_USER" when u.LoginName is not null:
                return $"CREATE USER {Q(u.Name)} FOR LOGIN {Q(u.LoginName)}{defSchema}";
            case "SQL_USER":
                // A contained user with database authentication gets a comment line and a
                // placeholder password, to be edited before running. Other SQL users without a
                // login become WITHOUT LOGIN.
                return u.AuthenticationType == "DATABASE"
                    ? $"-- TODO: contained user {Q(u.Name)} requires a password\nCREATE USER {Q(u.Name)} WITH PASSWORD = N'<password>'{(u.DefaultSchema is null ? "" : ", DEFAULT_SCHEMA = " + Q(u.DefaultSchema))}"
                    : $"CREATE USER {Q(u.Name)} WITHOUT LOGIN{defSchema}";
            case "WINDOWS_USER" or "WINDOWS_GROUP" when u.LoginName is not null:
                return $"CREATE USER {Q(u.Name)} FOR LOGIN {Q(u.LoginName)}{defSchema}";
            case "WINDOWS_USER" or "WINDOWS_GROUP":
                return "CREATE USER " + Q(u.Name) + defSchema;
            // Users of these external types map to FROM EXTERNAL PROVIDER whether or not a login
            // name is recorded.
            case "EXTERNAL_USER" or "EXTERNAL_GROUPS":
                return "CREATE USER " + Q(u.Name) + " FROM EXTERNAL PROVIDER" + defSchema;
            case "CERTIFICATE_MAPPED_USER" or "ASYMMETRIC_KEY_MAPPED_USER" when u.LoginName is not null:
                return $"CREATE USER {Q(u.Name)} FOR LOGIN {Q(u.LoginName)}{defSchema}";
            default:
                // Any type not matched above, including certificate or key users with no login,
                // becomes WITHOUT LOGIN.
                return "CREATE USER " + Q(u.Name) + " WITHOUT LOGIN" + defSchema;
        }
    }

    public static string ScriptAlterUser(DatabaseUserInfo u)
    {
        var parts = new List<string>();
        if (u.DefaultSchema is not null) parts.Add("DEFAULT_SCHEMA = " + Q(u.DefaultSchema));
        if (u.LoginName is not null) parts.Add("LOGIN = " + Q(u.LoginName));
        // When neither default schema nor login is known, a SQL comment is returned rather than an
        // empty ALTER USER.
        return parts.Count == 0 ? "-- nothing to alter for user " + Q(u.Name) : "ALTER USER " + Q(u.Name) + " WITH " + string.Join(", ", parts);
    }

    public static string ScriptDropUser(DatabaseUserInfo u) => "DROP USER " + Q(u.Name);

    public static string ScriptRole(DatabaseRoleInfo r, bool includeMembers)
    {
        var sb = new StringBuilder();
        // Fixed roles already exist, so only their members are scripted. Owner "dbo" or no owner
        // omits AUTHORIZATION.
        if (!r.IsFixedRole)
            sb.Append(r.Owner is null or "dbo" ? "CREATE ROLE " + Q(r.Name) : "CREATE ROLE " + Q(r.Name) + " AUTHORIZATION " + Q(r.Owner));
        if (includeMembers)
            foreach (var m in r.Members) sb.Append(sb.Length > 0 ? "\n" : "").Append(ScriptAddMember(r.Name, m));
        return sb.ToString();
    }

    public static string ScriptAddMember(string role, string member) => "ALTER ROLE " + Q(role) + " ADD MEMBER " + Q(member);
    public static string ScriptDropMember(string role, string member) => "ALTER ROLE " + Q(role) + " DROP MEMBER " + Q(member);
    public static string ScriptDropRole(DatabaseRoleInfo r) => "DROP ROLE " + Q(r.Name);

    public static string ScriptPermission(PermissionInfo p, bool revoke)
    {
        // Maps the permission class to its securable prefix. Object, type and XML schema
        // collection names are split into schema and name, and other securables are quoted whole.
        // Database-level permissions get no ON clause.
        string on = p.Class switch
        {
            "DATABASE" => "",
            "OBJECT_OR_COLUMN" => " ON OBJECT::" + QualifiedName(p.Securable),
            "SCHEMA" => " ON SCHEMA::" + Q(p.Securable),
            "DATABASE_PRINCIPAL" => " ON USER::" + Q(p.Securable),
            "TYPE" => " ON TYPE::" + QualifiedName(p.Securable),
            "ASSEMBLY" => " ON ASSEMBLY::" + Q(p.Securable),
            "XML_SCHEMA_COLLECTION" => " ON XML SCHEMA COLLECTION::" + QualifiedName(p.Securable),
            "SYMMETRIC_KEYS" => " ON SYMMETRIC KEY::" + Q(p.Securable),
            "CERTIFICATE" => " ON CERTIFICATE::" + Q(p.Securable),
            "ASYMMETRIC_KEY" => " ON ASYMMETRIC KEY::" + Q(p.Securable),
            "FULLTEXT_CATALOG" => " ON FULLTEXT CATALOG::" + Q(p.Securable),
            _ => " ON " + p.Class + "::" + Q(p.Securable)
        };
        // A column permission becomes, for example, "SELECT (<quoted Email>)" on the object.
        var perm = p.ColumnName is null ? p.Permission : p.Permission + " (" + Q(p.ColumnName) + ")";
        if (revoke)
            return $"REVOKE {perm}{on} {(p.State == "DENY" ? "TO" : "FROM")} {Q(p.Grantee)}{(p.State == "GRANT_WITH_GRANT_OPTION" ? " CASCADE" : "")}";
        // Each stored state maps to its own statement, and any unrecognised state is written as a
        // plain GRANT.
        return p.State switch
        {
            "DENY" => $"DENY {perm}{on} TO {Q(p.Grantee)}",
            "GRANT_WITH_GRANT_OPTION" => $"GRANT {perm}{on} TO {Q(p.Grantee)} WITH GRANT OPTION",
            "REVOKE" => $"REVOKE {perm}{on} FROM {Q(p.Grantee)}",
            _ => $"GRANT {perm}{on} TO {Q(p.Grantee)}"
        };
    }

    // ------------------------------------------------------------------ extended properties

    public static string ScriptExtendedProperty(ExtendedPropertyInfo p, ExtendedPropertyAction action)
    {
        // Any action other than Add or Update is treated as a drop.
        var proc = action switch { ExtendedPropertyAction.Add => "sys.sp_addextendedproperty", ExtendedPropertyAction.Update => "sys.sp_updateextendedproperty", _ => "sys.sp_dropextendedproperty" };
        var sb = new StringBuilder("EXEC " + proc + " @name = " + L(p.Name));
        // A drop takes only the name and level arguments, so @value is left out.
        if (action != ExtendedPropertyAction.Drop)
            sb.Append($", @value = {L(p.Value)}");
        // Level pairs are added only when their type is set, so a database-level property has
        // none. The name is quoted even when null.
        if (p.Level0Type is not null) sb.Append($", @level0type = {L(p.Level0Type)}, @level0name = {L(p.Level0Name)}");
        if (p.Level1Type is not null) sb.Append($", @level1type = {L(p.Level1Type)}, @level1name = {L(p.Level1Name)}");
        if (p.Level2Type is not null) sb.Append($", @level2type = {L(p.Level2Type)}, @level2name = {L(p.Level2Name)}");
        return sb.ToString();
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>Quotes a "schema.name" string by splitting on the first dot.</summary>
    public static string QualifiedName(string name)
    {
        // A name that already starts with a bracket is returned untouched.
        if (name.StartsWith('[')) return name; // already quoted
        var dot = name.IndexOf('.');
        // Splits at the first dot only. "dbo.Orders" quotes both parts, while "a.b.c" quotes "a"
        // and "b.c", and a name with no dot is quoted whole.
        return dot < 0 ? Q(name) : Q(name[..dot]) + "." + Q(name[(dot + 1)..]);
    }

    /// <summary>
    /// Turns a CLR value into SQL literal text: null gives NULL, strings go through L, and bools
    /// give 1 or 0. Other formattable values use the invariant culture, so 1.5 is always "1.5" and
    /// never "1,5".
    /// </summary>
    public static string FormatValue(object? value) => value switch
    {
        null => "NULL",
        string s => L(s),
        bool b => b ? "1" : "0",
        IFormattable f => f.ToString(null, System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "NULL"
    };
}
