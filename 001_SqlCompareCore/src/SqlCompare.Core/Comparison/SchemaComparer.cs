/*
 * Compares two DatabaseSchema snapshots and collects every difference into one ComparisonResult.
 * Compare first copies option descriptions, server versions and load warnings into the result. It
 * then works through the object kinds the options enable, filtering both sides by schema and
 * object inclusion. Each kind goes to SetComparer.Compare along with a key selector, a per-pair
 * comparer that writes into a DetailBuilder, and a describer. Tables and table types descend into
 * columns, indexes, check constraints and foreign keys through DetailBuilder.Children. The key
 * functions used there can match system-named constraints by content rather than by name. The
 * public key and Equivalent helpers run the same private comparers under the same options.
 */
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Comparison;

/// <summary>
/// Compares the schema definitions of two databases.
/// </summary>
public sealed class SchemaComparer
{
    /// <summary>
    /// Read by every comparer, key function and filter in this class; the constructor swaps a null
    /// argument for a default ComparisonOptions, so it is never null.
    /// </summary>
    private readonly ComparisonOptions _o;

    public SchemaComparer(ComparisonOptions? options = null)
    {
        _o = options ?? new ComparisonOptions();
    }

    public ComparisonOptions Options => _o;

    /// <summary>
    /// Builds the whole result in one pass. The object kinds go to SetComparer in a fixed order:
    /// schemas, types, tables, views, procedures, functions, triggers, sequences, synonyms, users,
    /// roles, permissions, extended properties. Any kind the options exclude is skipped entirely.
    /// Nothing is compared across kinds.
    /// </summary>
    public ComparisonResult Compare(DatabaseSchema source, DatabaseSchema target)
    {
        var result = new ComparisonResult
        {
            Kind = ComparisonKind.Schema,
            SourceName = source.DisplayName,
            TargetName = target.DisplayName
        };
        // Option descriptions are written first, so a Describe key named SourceServerVersion or
        // TargetServerVersion is overwritten by the next two lines; a null server version is
        // stored as an empty string.
        foreach (var d in _o.Describe()) result.Metadata[d.Key] = d.Value;
        result.Metadata["SourceServerVersion"] = source.ServerVersion ?? "";
        result.Metadata["TargetServerVersion"] = target.ServerVersion ?? "";
        // Load warnings from both snapshots are kept and tagged by side, so a source warning "x"
        // becomes "Source: x" and a target one "Target: x".
        result.Warnings.AddRange(source.Warnings.Select(w => "Source: " + w));
        result.Warnings.AddRange(target.Warnings.Select(w => "Target: " + w));

        // Schemas are filtered by schema name alone and matched by Name; the description adds an
        // AUTHORIZATION clause only when Owner is not null.
        if (Included(ObjectType.Schema))
        {
            SetComparer.Compare(result, _o, ObjectType.Schema,
                source.Schemas.Where(s => _o.IsSchemaIncluded(s.Name)),
                target.Schemas.Where(s => _o.IsSchemaIncluded(s.Name)),
                s => s.Name, CompareSchema,
                describe: s => s.Owner != null ? $"AUTHORIZATION [{s.Owner}]" : null);
        }

        if (Included(ObjectType.UserDefinedType))
        {
            SetComparer.Compare(result, _o, ObjectType.UserDefinedType,
                source.Types.Where(t => _o.IsObjectIncluded(t.Schema, t.Name)),
                target.Types.Where(t => _o.IsObjectIncluded(t.Schema, t.Name)),
                t => t.Key, CompareType, describe: DescribeType);
        }

        if (Included(ObjectType.Table))
        {
            SetComparer.Compare(result, _o, ObjectType.Table,
                source.Tables.Where(t => _o.IsObjectIncluded(t.Schema, t.Name)),
                target.Tables.Where(t => _o.IsObjectIncluded(t.Schema, t.Name)),
                t => t.Key, CompareTable,
                describe: t => $"{t.Columns.Count} columns");
        }

        // Views, procedures and functions all come from the Modules list, so each type filters
        // that list by ObjectType and gets its own inclusion check and its own SetComparer pass.
        foreach (var type in new[] { ObjectType.View, ObjectType.Procedure, ObjectType.Function })
        {
            if (!Included(type)) continue;
            SetComparer.Compare(result, _o, type,
                source.Modules.Where(m => m.ObjectType == type && _o.IsObjectIncluded(m.Schema, m.Name)),
                target.Modules.Where(m => m.ObjectType == type && _o.IsObjectIncluded(m.Schema, m.Name)),
                m => m.Key, CompareModule,
                describe: m => m.Definition);
        }

        if (Included(ObjectType.Trigger))
        {
            // Database-level triggers skip the schema and name filter and are always kept once the
            // Trigger type is included.
            SetComparer.Compare(result, _o, ObjectType.Trigger,
                source.Triggers.Where(t => t.IsDatabaseTrigger || _o.IsObjectIncluded(t.Schema, t.Name)),
                target.Triggers.Where(t => t.IsDatabaseTrigger || _o.IsObjectIncluded(t.Schema, t.Name)),
                t => t.Key, CompareTrigger,
                describe: t => t.Definition);
        }

        if (Included(ObjectType.Sequence))
        {
            SetComparer.Compare(result, _o, ObjectType.Sequence,
                source.Sequences.Where(s => _o.IsObjectIncluded(s.Schema, s.Name)),
                target.Sequences.Where(s => _o.IsObjectIncluded(s.Schema, s.Name)),
                s => s.Key, CompareSequence,
                describe: s => $"{s.DataType} START WITH {s.StartValue} INCREMENT BY {s.Increment}");
        }

        if (Included(ObjectType.Synonym))
        {
            // Synonyms are matched by Key and compared on BaseObjectName only, through Identifier
            // rather than Prop.
            SetComparer.Compare(result, _o, ObjectType.Synonym,
                source.Synonyms.Where(s => _o.IsObjectIncluded(s.Schema, s.Name)),
                target.Synonyms.Where(s => _o.IsObjectIncluded(s.Schema, s.Name)),
                s => s.Key,
                (b, s, t) => b.Identifier("BaseObjectName", s.BaseObjectName, t.BaseObjectName),
                describe: s => "FOR " + s.BaseObjectName);
        }

        if (Included(ObjectType.User))
        {
            // Users and roles are passed unfiltered: only the type switch applies to them, not the
            // schema or object inclusion rules.
            SetComparer.Compare(result, _o, ObjectType.User,
                source.Users, target.Users,
                u => u.Name, CompareUser, describe: u => u.Type);
        }

        if (Included(ObjectType.Role))
        {
            SetComparer.Compare(result, _o, ObjectType.Role,
                source.Roles, target.Roles,
                r => r.Name,
                CompareRole,
                describe: r => r.Members.Count == 0 ? "no members" : "members: " + string.Join(", ", r.Members));
        }

        if (Included(ObjectType.Permission))
        {
            // The per-pair comparer is empty, so a permission matched by Key on both sides adds no
            // detail differences here.
            SetComparer.Compare(result, _o, ObjectType.Permission,
                source.Permissions.Where(PermissionIncluded),
                target.Permissions.Where(PermissionIncluded),
                p => p.Key,
                (b, s, t) => { },
                describe: p => p.Key);
        }

        if (Included(ObjectType.ExtendedProperty))
        {
            // Only Value is compared for matched extended properties; the two trailing functions
            // describe an item as "name on securable" and by its value.
            SetComparer.Compare(result, _o, ObjectType.ExtendedProperty,
                source.ExtendedProperties.Where(ExtendedPropertyIncluded),
                target.ExtendedProperties.Where(ExtendedPropertyIncluded),
                p => p.Key,
                (b, s, t) => b.Prop("Value", s.Value, t.Value, false),
                p => $"{p.Name} on {p.Securable}", p => p.Value);
        }

        return result;
    }

    // ---- helpers ----

    /// <summary>Stable match key for an index, honoring the IgnoreSystemNamedConstraintNames option.</summary>
    public string GetIndexKey(IndexInfo i) => IndexKey(i);

    /// <summary>Stable match key for a foreign key, honoring the IgnoreSystemNamedConstraintNames option.</summary>
    public string GetForeignKeyKey(ForeignKeyInfo fk) => ForeignKeyKey(fk);

    /// <summary>Stable match key for a check constraint, honoring the IgnoreSystemNamedConstraintNames option.</summary>
    public string GetCheckKey(CheckConstraintInfo c) => CheckKey(c);

    /// <summary>Reports whether two columns are equivalent under the current comparison options.</summary>
    public bool ColumnsEquivalent(ColumnInfo s, ColumnInfo t) => NoDifferences(CompareColumn, s, t);

    /// <summary>Reports whether two indexes are equivalent under the current comparison options.</summary>
    public bool IndexesEquivalent(IndexInfo s, IndexInfo t) => NoDifferences(CompareIndex, s, t);

    /// <summary>Reports whether two foreign keys are equivalent under the current comparison options.</summary>
    public bool ForeignKeysEquivalent(ForeignKeyInfo s, ForeignKeyInfo t) => NoDifferences(CompareForeignKey, s, t);

    /// <summary>Reports whether two check constraints are equivalent under the current comparison options.</summary>
    public bool ChecksEquivalent(CheckConstraintInfo s, CheckConstraintInfo t) => NoDifferences(CompareCheck, s, t);

    /// <summary>Reports whether two modules are equivalent under the current comparison options.</summary>
    public bool ModulesEquivalent(ModuleInfo s, ModuleInfo t) => NoDifferences(CompareModule, s, t);

    /// <summary>Reports whether two triggers are equivalent under the current comparison options.</summary>
    public bool TriggersEquivalent(TriggerInfo s, TriggerInfo t) => NoDifferences(CompareTrigger, s, t);

    /// <summary>Reports whether two sequences are equivalent under the current comparison options.</summary>
    public bool SequencesEquivalent(SequenceInfo s, SequenceInfo t) => NoDifferences(CompareSequence, s, t);

    /// <summary>Reports whether two user-defined types are equivalent under the current comparison options.</summary>
    public bool TypesEquivalent(UserDefinedTypeInfo s, UserDefinedTypeInfo t) => NoDifferences(CompareType, s, t);

    /// <summary>Reports whether two database users are equivalent under the current comparison options.</summary>
    public bool UsersEquivalent(DatabaseUserInfo s, DatabaseUserInfo t) => NoDifferences(CompareUser, s, t);

    /// <summary>
    /// Table-level property differences, excluding columns, indexes and constraints.
    /// </summary>
    public List<DetailDifference> TablePropertyDifferences(TableInfo s, TableInfo t)
    {
        // Checks only a subset of the table properties that CompareTable checks. The period
        // columns, ANSI-nulls, text-in-row, large-value, CDC and external flags are left out, as
        // are columns, indexes, checks and foreign keys.
        var b = new DetailBuilder(_o, "");
        if (!_o.IgnoreFileGroups) b.Prop("FileGroup", s.FileGroup, t.FileGroup, true);
        if (!_o.IgnoreLockOptions) b.Prop("LockEscalation", s.LockEscalation, t.LockEscalation, false);
        b.Prop("IsMemoryOptimized", s.IsMemoryOptimized, t.IsMemoryOptimized);
        b.Prop("Durability", s.Durability, t.Durability, false);
        b.Prop("TemporalType", s.TemporalType, t.TemporalType, false);
        b.Identifier("HistoryTable", s.HistoryTable, t.HistoryTable);
        b.Prop("IsChangeTrackingEnabled", s.IsChangeTrackingEnabled, t.IsChangeTrackingEnabled);
        return b.Items;
    }

    /// <summary>
    /// Runs a single comparer into a fresh builder and returns whether it recorded anything. This
    /// lets the public Equivalent methods reuse the exact rules of the full comparison.
    /// </summary>
    private bool NoDifferences<T>(Action<DetailBuilder, T, T> compare, T s, T t)
    {
        var b = new DetailBuilder(_o, "");
        compare(b, s, t);
        return !b.HasDifferences;
    }

    private bool Included(ObjectType type) => _o.IsTypeIncluded(type);

    /// <summary>
    /// OBJECT_OR_COLUMN and TYPE permissions are filtered by the schema and name split from
    /// Securable. SCHEMA permissions are filtered by Securable as a schema name. Any other class,
    /// or a null class, is always kept.
    /// </summary>
    private bool PermissionIncluded(PermissionInfo p)
    {
        switch (p.Class)
        {
            case "OBJECT_OR_COLUMN":
            case "TYPE":
                {
                    var (schema, name) = SplitSecurable(p.Securable);
                    return _o.IsObjectIncluded(schema, name);
                }
            case "SCHEMA":
                return _o.IsSchemaIncluded(p.Securable);
            default:
                return true;
        }
    }

    /// <summary>
    /// Same scheme as PermissionIncluded, but PARAMETER and INDEX properties are also filtered by
    /// their securable's schema and name.
    /// </summary>
    private bool ExtendedPropertyIncluded(ExtendedPropertyInfo p)
    {
        switch (p.Class)
        {
            case "OBJECT_OR_COLUMN":
            case "PARAMETER":
            case "INDEX":
            case "TYPE":
                {
                    var (schema, name) = SplitSecurable(p.Securable);
                    return _o.IsObjectIncluded(schema, name);
                }
            case "SCHEMA":
                return _o.IsSchemaIncluded(p.Securable);
            default:
                return true;
        }
    }

    /// <summary>
    /// Splits on every dot but uses only the first two parts. "dbo.Orders" gives ("dbo", "Orders"),
    /// "dbo.Orders.Id" also gives ("dbo", "Orders"), and "Orders" gives ("", "Orders").
    /// </summary>
    private static (string Schema, string Name) SplitSecurable(string securable)
    {
        var parts = securable.Split('.');
        return parts.Length >= 2 ? (parts[0], parts[1]) : ("", securable);
    }

    // ---- per-object comparers ----

    private void CompareSchema(DetailBuilder b, SchemaInfo s, SchemaInfo t)
    {
        // With IgnoreSchemaOwners set, matched schemas never differ, because owner is the only
        // property compared.
        if (!_o.IgnoreSchemaOwners) b.Prop("Owner", s.Owner, t.Owner);
    }

    private void CompareUser(DetailBuilder b, DatabaseUserInfo s, DatabaseUserInfo t)
    {
        b.Prop("Type", s.Type, t.Type, false);
        b.Prop("AuthenticationType", s.AuthenticationType, t.AuthenticationType, false);
        b.Prop("DefaultSchema", s.DefaultSchema, t.DefaultSchema);
        // The login mapping is the only user property the options can switch off; type,
        // authentication type and default schema are always compared.
        if (!_o.IgnoreUserLoginMappings) b.Prop("Login", s.LoginName, t.LoginName);
    }

    private static void CompareRole(DetailBuilder b, DatabaseRoleInfo s, DatabaseRoleInfo t)
    {
        // The owner is skipped only when both roles are fixed roles; if either side is not fixed,
        // owners are compared. Membership is always compared as a set.
        if (!s.IsFixedRole || !t.IsFixedRole) b.Prop("Owner", s.Owner, t.Owner);
        b.Set("Member", s.Members, t.Members);
    }

    /// <summary>
    /// Any kind other than Alias or Table falls to the EXTERNAL NAME form. A table type with no
    /// TableDefinition is described as having 0 columns.
    /// </summary>
    private static string DescribeType(UserDefinedTypeInfo t) => t.Kind switch
    {
        UserDefinedTypeKind.Alias => "FROM " + t.BaseType + (t.IsNullable ? " NULL" : " NOT NULL"),
        UserDefinedTypeKind.Table => $"TABLE ({t.TableDefinition?.Columns.Count ?? 0} columns)",
        _ => $"EXTERNAL NAME [{t.AssemblyName}].[{t.AssemblyClass}]",
    };

    private void CompareType(DetailBuilder b, UserDefinedTypeInfo s, UserDefinedTypeInfo t)
    {
        b.Prop("Kind", s.Kind.ToString(), t.Kind.ToString(), false);
        // When the kinds differ, only the Kind difference is recorded, because the kind-specific
        // properties below are not comparable across kinds.
        if (s.Kind != t.Kind) return;
        switch (s.Kind)
        {
            case UserDefinedTypeKind.Alias:
                b.Prop("BaseType", s.BaseType, t.BaseType);
                b.Prop("IsNullable", s.IsNullable, t.IsNullable);
                break;
            case UserDefinedTypeKind.Table:
                b.Prop("IsMemoryOptimized", s.IsMemoryOptimized, t.IsMemoryOptimized);
                // A table type's columns, indexes and checks are compared only when both
                // definitions are loaded; if either is null, only IsMemoryOptimized is checked.
                if (s.TableDefinition != null && t.TableDefinition != null)
                    CompareTableStructure(b, s.TableDefinition, t.TableDefinition);
                break;
            default: // CLR
                b.Prop("AssemblyName", s.AssemblyName, t.AssemblyName);
                b.Prop("AssemblyClass", s.AssemblyClass, t.AssemblyClass, false);
                break;
        }
    }

    /// <summary>
    /// Compares table-level properties, then the shared structure, then foreign keys. Foreign keys
    /// are compared only here, not for table types.
    /// </summary>
    private void CompareTable(DetailBuilder b, TableInfo s, TableInfo t)
    {
        if (!_o.IgnoreFileGroups) b.Prop("FileGroup", s.FileGroup, t.FileGroup);
        if (!_o.IgnoreLockOptions) b.Prop("LockEscalation", s.LockEscalation, t.LockEscalation, false);
        b.Prop("IsMemoryOptimized", s.IsMemoryOptimized, t.IsMemoryOptimized);
        b.Prop("Durability", s.Durability, t.Durability, false);
        b.Prop("TemporalType", s.TemporalType, t.TemporalType, false);
        b.Identifier("HistoryTable", s.HistoryTable, t.HistoryTable);
        b.Prop("PeriodStartColumn", s.PeriodStartColumn, t.PeriodStartColumn);
        b.Prop("PeriodEndColumn", s.PeriodEndColumn, t.PeriodEndColumn);
        if (!_o.IgnoreAnsiQuotedSettings)
            b.Prop("UsesAnsiNulls", s.UsesAnsiNulls, t.UsesAnsiNulls);
        b.Prop("TextInRowLimit", s.TextInRowLimit, t.TextInRowLimit);
        b.Prop("LargeValueTypesOutOfRow", s.LargeValueTypesOutOfRow, t.LargeValueTypesOutOfRow);
        b.Prop("IsTrackedByCdc", s.IsTrackedByCdc, t.IsTrackedByCdc);
        b.Prop("IsChangeTrackingEnabled", s.IsChangeTrackingEnabled, t.IsChangeTrackingEnabled);
        b.Prop("IsExternal", s.IsExternal, t.IsExternal);
        CompareTableStructure(b, s, t);
        b.Children<ForeignKeyInfo>("Foreign key", s.ForeignKeys, t.ForeignKeys,
            fk => ForeignKeyKey(fk), fk => fk.Name, DescribeForeignKey, CompareForeignKey);
    }

    private void CompareTableStructure(DetailBuilder b, TableInfo s, TableInfo t)
    {
        // Columns are matched by name. Missing, extra and changed columns are handled through
        // Children with DescribeColumn and CompareColumn.
        b.Children<ColumnInfo>("Column", s.Columns, t.Columns,
            c => c.Name, c => c.Name, DescribeColumn, CompareColumn);

        if (!_o.IgnoreColumnOrder)
        {
            // Order comparison considers surviving columns only, so missing/extra
            // columns do not double-report as an ordinal change.
            var targetNames = new HashSet<string>(t.Columns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
            var sourceNames = new HashSet<string>(s.Columns.Select(c => c.Name), StringComparer.OrdinalIgnoreCase);
            var sOrder = s.Columns.OrderBy(c => c.Ordinal).Where(c => targetNames.Contains(c.Name)).Select(c => c.Name).ToList();
            var tOrder = t.Columns.OrderBy(c => c.Ordinal).Where(c => sourceNames.Contains(c.Name)).Select(c => c.Name).ToList();
            if (!sOrder.SequenceEqual(tOrder, StringComparer.OrdinalIgnoreCase))
                b.OrderedList("Column order", sOrder, tOrder);
        }

        // Indexes are matched by IndexKey, so a system-named primary key or unique constraint can
        // pair up across databases even when the generated names differ.
        b.Children<IndexInfo>("Index", s.Indexes, t.Indexes,
            i => IndexKey(i), i => i.Name, DescribeIndex, CompareIndex);

        b.Children<CheckConstraintInfo>("Check constraint", s.CheckConstraints, t.CheckConstraints,
            c => CheckKey(c), c => c.Name, c => c.Definition, CompareCheck);
    }

    /// <summary>
    /// Builds the one-line column description used for missing and extra columns. Computed columns
    /// get only the "AS definition [PERSISTED]" form, and every other attribute is left out.
    /// </summary>
    public static string DescribeColumn(ColumnInfo c)
    {
        if (c.IsComputed)
            return "AS " + c.ComputedDefinition + (c.IsPersisted ? " PERSISTED" : "");
        var parts = new List<string> { c.DataType };
        if (c.Collation != null) parts.Add("COLLATE " + c.Collation);
        if (c.IsIdentity) parts.Add($"IDENTITY({c.IdentitySeed},{c.IdentityIncrement})");
        // Underscores become spaces in the generated-always type so it reads as a clause.
        if (c.GeneratedAlwaysType != null) parts.Add("GENERATED ALWAYS " + c.GeneratedAlwaysType.Replace('_', ' '));
        parts.Add(c.IsNullable ? "NULL" : "NOT NULL");
        if (c.DefaultDefinition != null) parts.Add("DEFAULT " + c.DefaultDefinition);
        if (c.IsSparse) parts.Add("SPARSE");
        if (c.IsRowGuidCol) parts.Add("ROWGUIDCOL");
        if (c.IsFileStream) parts.Add("FILESTREAM");
        if (c.IsHidden) parts.Add("HIDDEN");
        return string.Join(" ", parts);
    }

    /// <summary>
    /// Compares one matched column pair. Collation, identity seed and increment, and default names
    /// can each be dropped by an option. The other properties are always compared.
    /// </summary>
    private void CompareColumn(DetailBuilder b, ColumnInfo s, ColumnInfo t)
    {
        b.Prop("DataType", s.DataType, t.DataType);
        if (!_o.IgnoreCollation) b.Prop("Collation", s.Collation, t.Collation);
        b.Prop("IsNullable", s.IsNullable, t.IsNullable);
        b.Prop("IsIdentity", s.IsIdentity, t.IsIdentity);
        // Seed, increment and not-for-replication are compared only when both columns are
        // identities; otherwise the IsIdentity difference above already covers it.
        if (s.IsIdentity && t.IsIdentity)
        {
            if (!_o.IgnoreIdentitySeed)
            {
                b.Prop("IdentitySeed", s.IdentitySeed, t.IdentitySeed, false);
                b.Prop("IdentityIncrement", s.IdentityIncrement, t.IdentityIncrement, false);
            }
            b.Prop("IdentityNotForReplication", s.IdentityNotForReplication, t.IdentityNotForReplication);
        }
        b.Prop("IsComputed", s.IsComputed, t.IsComputed);
        // The computed definition and persistence are compared only when both columns are
        // computed.
        if (s.IsComputed && t.IsComputed)
        {
            b.Text("ComputedDefinition", s.ComputedDefinition, t.ComputedDefinition);
            b.Prop("IsPersisted", s.IsPersisted, t.IsPersisted);
        }
        b.Text("Default", s.DefaultDefinition, t.DefaultDefinition);
        // The default constraint name is compared only when both sides have one and, with
        // IgnoreSystemNamedConstraintNames set, neither is system-named. The default expression
        // itself is always compared above.
        if (s.DefaultName != null && t.DefaultName != null &&
            !((_o.IgnoreSystemNamedConstraintNames && s.DefaultIsSystemNamed) ||
              (_o.IgnoreSystemNamedConstraintNames && t.DefaultIsSystemNamed)))
        {
            b.Prop("DefaultName", s.DefaultName, t.DefaultName);
        }
        b.Prop("IsRowGuidCol", s.IsRowGuidCol, t.IsRowGuidCol);
        b.Prop("IsSparse", s.IsSparse, t.IsSparse);
        b.Prop("IsFileStream", s.IsFileStream, t.IsFileStream);
        b.Prop("IsHidden", s.IsHidden, t.IsHidden);
        b.Prop("GeneratedAlwaysType", s.GeneratedAlwaysType, t.GeneratedAlwaysType, false);
        b.Prop("IsXmlDocument", s.IsXmlDocument, t.IsXmlDocument);
        b.Identifier("XmlSchemaCollection", s.XmlSchemaCollection, t.XmlSchemaCollection);
    }

    /// <summary>
    /// With IgnoreSystemNamedConstraintNames, a system-named constraint index is keyed by kind and
    /// key columns instead of name. A primary key whose KeyColumnsDescription is "Id" gets the key
    /// "PK:Id". Any other constraint index gets "UQ:" plus its key columns. Plain indexes always
    /// use Name.
    /// </summary>
    private string IndexKey(IndexInfo i) =>
        _o.IgnoreSystemNamedConstraintNames && i.IsSystemNamed && i.IsConstraint
            ? (i.IsPrimaryKey ? "PK" : "UQ") + ":" + i.KeyColumnsDescription
            : i.Name;

    public static string DescribeIndex(IndexInfo i)
    {
        var parts = new List<string>();
        // The first matching label wins: a primary key is never also labelled UNIQUE CONSTRAINT or
        // UNIQUE.
        if (i.IsPrimaryKey) parts.Add("PRIMARY KEY");
        else if (i.IsUniqueConstraint) parts.Add("UNIQUE CONSTRAINT");
        else if (i.IsUnique) parts.Add("UNIQUE");
        parts.Add(i.Type);
        if (i.KeyColumns.Count > 0) parts.Add("(" + i.KeyColumnsDescription + ")");
        if (i.IncludedColumns.Count > 0) parts.Add("INCLUDE (" + string.Join(", ", i.IncludedColumns) + ")");
        if (i.FilterDefinition != null) parts.Add("WHERE " + i.FilterDefinition);
        return string.Join(" ", parts);
    }

    private void CompareIndex(DetailBuilder b, IndexInfo s, IndexInfo t)
    {
        // Names are compared unless the option is set and at least one side is system-named; this
        // mirrors the keying in IndexKey.
        if (!_o.IgnoreSystemNamedConstraintNames || (!s.IsSystemNamed && !t.IsSystemNamed))
            b.Prop("Name", s.Name, t.Name);
        b.Prop("Type", s.Type, t.Type);
        b.Prop("IsUnique", s.IsUnique, t.IsUnique);
        b.Prop("IsPrimaryKey", s.IsPrimaryKey, t.IsPrimaryKey);
        b.Prop("IsUniqueConstraint", s.IsUniqueConstraint, t.IsUniqueConstraint);
        // Key column order matters and each column carries " DESC" when descending. Included
        // columns are sorted case-insensitively first, so their order never counts as a
        // difference.
        b.OrderedList("KeyColumns", s.KeyColumns.Select(c => c.IsDescending ? c.Name + " DESC" : c.Name),
            t.KeyColumns.Select(c => c.IsDescending ? c.Name + " DESC" : c.Name));
        b.OrderedList("IncludedColumns", s.IncludedColumns.OrderBy(c => c, StringComparer.OrdinalIgnoreCase),
            t.IncludedColumns.OrderBy(c => c, StringComparer.OrdinalIgnoreCase));
        b.Text("Filter", s.FilterDefinition, t.FilterDefinition);
        if (!_o.IgnoreFillFactor)
        {
            b.Prop("FillFactor", s.FillFactor, t.FillFactor);
            b.Prop("IsPadded", s.IsPadded, t.IsPadded);
        }
        b.Prop("IsDisabled", s.IsDisabled, t.IsDisabled);
        b.Prop("IgnoreDupKey", s.IgnoreDupKey, t.IgnoreDupKey);
        if (!_o.IgnoreLockOptions)
        {
            b.Prop("AllowRowLocks", s.AllowRowLocks, t.AllowRowLocks);
            b.Prop("AllowPageLocks", s.AllowPageLocks, t.AllowPageLocks);
        }
        if (!_o.IgnoreFileGroups) b.Prop("DataSpace", s.DataSpace, t.DataSpace);
        if (!_o.IgnoreDataCompression) b.Prop("DataCompression", s.DataCompression, t.DataCompression);
        b.Prop("BucketCount", s.BucketCount, t.BucketCount);
    }

    /// <summary>
    /// A system-named foreign key is keyed by its columns and referenced key and columns when the
    /// option is set, so it matches its counterpart by content.
    /// </summary>
    private string ForeignKeyKey(ForeignKeyInfo fk) =>
        (_o.IgnoreSystemNamedConstraintNames && fk.IsSystemNamed)
            ? $"FK:({fk.ColumnsDescription})->{fk.ReferencedKey}({fk.ReferencedColumnsDescription})"
            : fk.Name;

    public static string DescribeForeignKey(ForeignKeyInfo fk)
    {
        var s = $"({fk.ColumnsDescription}) REFERENCES [{fk.ReferencedSchema}].[{fk.ReferencedTable}] ({fk.ReferencedColumnsDescription})";
        // NO_ACTION is left out of the description; any other action has its underscores turned
        // into spaces.
        if (fk.DeleteAction != "NO_ACTION") s += " ON DELETE " + fk.DeleteAction.Replace('_', ' ');
        if (fk.UpdateAction != "NO_ACTION") s += " ON UPDATE " + fk.UpdateAction.Replace('_', ' ');
        return s;
    }

    private void CompareForeignKey(DetailBuilder b, ForeignKeyInfo s, ForeignKeyInfo t)
    {
        if (!_o.IgnoreSystemNamedConstraintNames || (!s.IsSystemNamed && !t.IsSystemNamed))
            b.Prop("Name", s.Name, t.Name);
        b.OrderedList("Columns", s.Columns.Select(c => c.Column), t.Columns.Select(c => c.Column));
        b.Prop("ReferencedTable", s.ReferencedKey, t.ReferencedKey);
        // Both column lists come from the same Columns pairs, so local and referenced columns are
        // compared position by position.
        b.OrderedList("ReferencedColumns", s.Columns.Select(c => c.ReferencedColumn), t.Columns.Select(c => c.ReferencedColumn));
        b.Prop("DeleteAction", s.DeleteAction, t.DeleteAction, false);
        b.Prop("UpdateAction", s.UpdateAction, t.UpdateAction, false);
        b.Prop("IsDisabled", s.IsDisabled, t.IsDisabled);
        if (!_o.IgnoreNotTrusted) b.Prop("IsNotTrusted", s.IsNotTrusted, t.IsNotTrusted);
        b.Prop("IsNotForReplication", s.IsNotForReplication, t.IsNotForReplication);
    }

    /// <summary>
    /// A system-named check is keyed by its normalized definition when the option is set. Two
    /// unnamed checks with equivalent text therefore match.
    /// </summary>
    private string CheckKey(CheckConstraintInfo c) =>
        (_o.IgnoreSystemNamedConstraintNames && c.IsSystemNamed)
            ? "CK:" + _o.NormalizeDefinition(c.Definition)
            : c.Name;

    private void CompareCheck(DetailBuilder b, CheckConstraintInfo s, CheckConstraintInfo t)
    {
        if (!_o.IgnoreSystemNamedConstraintNames || (!s.IsSystemNamed && !t.IsSystemNamed))
            b.Prop("Name", s.Name, t.Name);
        b.Text("Definition", s.Definition, t.Definition);
        b.Prop("IsDisabled", s.IsDisabled, t.IsDisabled);
        if (!_o.IgnoreNotTrusted) b.Prop("IsNotTrusted", s.IsNotTrusted, t.IsNotTrusted);
        b.Prop("IsNotForReplication", s.IsNotForReplication, t.IsNotForReplication);
    }

    private void CompareModule(DetailBuilder b, ModuleInfo s, ModuleInfo t)
    {
        b.Prop("Kind", s.Kind.ToString(), t.Kind.ToString(), false);
        b.Prop("IsEncrypted", s.IsEncrypted, t.IsEncrypted);
        // Definitions are compared only when neither module is encrypted; otherwise the
        // IsEncrypted difference is the only signal.
        if (!s.IsEncrypted && !t.IsEncrypted)
            b.Text("Definition", s.Definition, t.Definition);
        if (!_o.IgnoreAnsiQuotedSettings)
        {
            b.Prop("UsesAnsiNulls", s.UsesAnsiNulls, t.UsesAnsiNulls);
            b.Prop("UsesQuotedIdentifier", s.UsesQuotedIdentifier, t.UsesQuotedIdentifier);
        }
        // Assembly details are compared when either side is CLR, so a switch between CLR and T-SQL
        // also shows up as assembly differences.
        if (s.IsClr || t.IsClr)
        {
            b.Prop("AssemblyName", s.AssemblyName, t.AssemblyName);
            b.Prop("AssemblyClass", s.AssemblyClass, t.AssemblyClass, false);
            b.Prop("AssemblyMethod", s.AssemblyMethod, t.AssemblyMethod, false);
        }
    }

    private void CompareTrigger(DetailBuilder b, TriggerInfo s, TriggerInfo t)
    {
        b.Prop("ParentTable", s.ParentTable, t.ParentTable);
        b.Prop("IsEncrypted", s.IsEncrypted, t.IsEncrypted);
        // As with modules, trigger text is compared only when both sides are unencrypted. Events
        // are compared as a set, so their order does not matter.
        if (!s.IsEncrypted && !t.IsEncrypted)
            b.Text("Definition", s.Definition, t.Definition);
        b.Prop("IsDisabled", s.IsDisabled, t.IsDisabled);
        b.Prop("IsInsteadOf", s.IsInsteadOf, t.IsInsteadOf);
        b.Prop("IsClr", s.IsClr, t.IsClr);
        b.Set("Event", s.Events, t.Events);
        if (!_o.IgnoreAnsiQuotedSettings)
        {
            b.Prop("UsesAnsiNulls", s.UsesAnsiNulls, t.UsesAnsiNulls);
            b.Prop("UsesQuotedIdentifier", s.UsesQuotedIdentifier, t.UsesQuotedIdentifier);
        }
    }

    private void CompareSequence(DetailBuilder b, SequenceInfo s, SequenceInfo t)
    {
        b.Prop("DataType", s.DataType, t.DataType);
        b.Prop("StartValue", s.StartValue, t.StartValue, false);
        b.Prop("Increment", s.Increment, t.Increment, false);
        b.Prop("MinimumValue", s.MinimumValue, t.MinimumValue, false);
        b.Prop("MaximumValue", s.MaximumValue, t.MaximumValue, false);
        b.Prop("IsCycling", s.IsCycling, t.IsCycling);
        b.Prop("IsCached", s.IsCached, t.IsCached);
        b.Prop("CacheSize", s.CacheSize, t.CacheSize);
        // The current value is compared only when IgnoreSequenceCurrentValue is off; every other
        // sequence property is always compared.
        if (!_o.IgnoreSequenceCurrentValue)
            b.Prop("CurrentValue", s.CurrentValue, t.CurrentValue, false);
    }
}
