/*
 * Builds a DatabaseSchema snapshot of one database by running a fixed series of catalog-view
 * queries over a single connection, one family of objects at a time. Each phase reports a progress
 * message, and every read gets the same cancellation token. Earlier phases fill id-keyed
 * dictionaries (tables, table types, indexes, foreign keys, modules, triggers, roles). Later
 * phases use these to attach child rows to their parents, so the order of the reads matters, and
 * rows whose parent was not captured are dropped. The temporal-period, dependency and user reads
 * catch SqlException and record a warning instead of aborting. A final pass removes objects tagged
 * with the tools-support extended property.
 */
using Microsoft.Data.SqlClient;
using SqlCompare.Core.Model;
using SqlCompare.Core.Text;

namespace SqlCompare.Core.Extraction;

/// <summary>
/// Reads user-database schema metadata from a SQL Server / Azure SQL database.
/// Only objects in user schemas are extracted; system objects and SQL Server
/// internal tables are excluded by design.
/// </summary>
public sealed class SqlSchemaExtractor
{
    private const string UserObjectIds = "(SELECT object_id FROM sys.tables WHERE is_ms_shipped = 0 UNION ALL SELECT type_table_object_id FROM sys.table_types)";

    /// <summary>
    /// Opens its own connection through Db.OpenAsync and disposes it when extraction finishes or
    /// throws, because of the await using. All reading is delegated to the connection-based
    /// overload.
    /// </summary>
    public async Task<DatabaseSchema> ExtractAsync(string connectionString, CancellationToken ct = default, IProgress<string>? progress = null)
    {
        await using var conn = await Db.OpenAsync(connectionString, ct).ConfigureAwait(false);
        return await ExtractAsync(conn, ct, progress).ConfigureAwait(false);
    }

    /// <summary>
    /// Does not dispose conn, so the caller keeps ownership of the connection. The phases must stay
    /// in this order: columns, indexes and constraints look up parents registered by the table and
    /// type reads; index and foreign-key column reads need the index and key maps; dependencies
    /// need modules, tables and triggers; role members need roles; the tools-support filter needs
    /// the extended properties.
    /// </summary>
    public async Task<DatabaseSchema> ExtractAsync(SqlConnection conn, CancellationToken ct = default, IProgress<string>? progress = null)
    {
        var schema = new DatabaseSchema();

        progress?.Report("Reading database properties");
        // Single-row query. Server and database names go through StrOrEmpty, while version,
        // collation and compatibility level are stored as Db returns them.
        await Db.ReadAsync(conn, """
            SELECT @@SERVERNAME AS server_name, DB_NAME() AS db_name,
                   CONVERT(nvarchar(128), SERVERPROPERTY('ProductVersion')) AS version,
                   CONVERT(nvarchar(128), DATABASEPROPERTYEX(DB_NAME(), 'Collation')) AS collation,
                   (SELECT compatibility_level FROM sys.databases WHERE database_id = DB_ID()) AS compat
            """, r =>
        {
            schema.ServerName = Db.StrOrEmpty(r, "server_name");
            schema.DatabaseName = Db.StrOrEmpty(r, "db_name");
            schema.ServerVersion = Db.Str(r, "version");
            schema.Collation = Db.Str(r, "collation");
            schema.CompatibilityLevel = Db.Int(r, "compat");
        }, ct: ct).ConfigureAwait(false);

        progress?.Report("Reading schemas");
        // The [_] escapes the LIKE wildcard, so only names that literally start with "db_" are
        // excluded. For example, "db_owner" is dropped but "dbo" is kept; with a bare 'db_%', the
        // underscore would match the "o" and "dbo" would be filtered out too.
        await Db.ReadAsync(conn, """
            SELECT s.name, p.name AS owner
            FROM sys.schemas s JOIN sys.database_principals p ON p.principal_id = s.principal_id
            WHERE s.name NOT IN ('guest', 'INFORMATION_SCHEMA', 'sys') AND s.name NOT LIKE 'db[_]%'
            ORDER BY s.name
            """, r => schema.Schemas.Add(new SchemaInfo { Name = Db.StrOrEmpty(r, "name"), Owner = Db.Str(r, "owner") }), ct: ct).ConfigureAwait(false);

        progress?.Report("Reading tables");
        // Maps catalog object_id to the TableInfo built for it. Later phases use it to find the
        // owning table for periods, columns, indexes, foreign keys, check constraints and
        // dependencies.
        var tablesById = new Dictionary<int, TableInfo>();
        // The sys.indexes join is limited to index_id 0 (heap) or 1 (clustered index), which gives
        // at most one storage row per table, so filegroup names the data space that holds the
        // table's rows. Change tracking is derived from whether a sys.change_tracking_tables row
        // exists.
        await Db.ReadAsync(conn, """
            SELECT t.object_id, s.name AS schema_name, t.name, t.lock_escalation_desc, t.is_memory_optimized, t.durability_desc,
                   t.temporal_type_desc, t.uses_ansi_nulls, t.text_in_row_limit, t.large_value_types_out_of_row, t.is_tracked_by_cdc,
                   t.is_external, hs.name AS history_schema, ht.name AS history_name, ds.name AS filegroup,
                   CASE WHEN ctt.object_id IS NULL THEN 0 ELSE 1 END AS is_change_tracked
            FROM sys.tables t
            JOIN sys.schemas s ON s.schema_id = t.schema_id
            LEFT JOIN sys.tables ht ON ht.object_id = t.history_table_id
            LEFT JOIN sys.schemas hs ON hs.schema_id = ht.schema_id
            LEFT JOIN sys.indexes i ON i.object_id = t.object_id AND i.index_id IN (0, 1)
            LEFT JOIN sys.data_spaces ds ON ds.data_space_id = i.data_space_id
            LEFT JOIN sys.change_tracking_tables ctt ON ctt.object_id = t.object_id
            WHERE t.is_ms_shipped = 0
            ORDER BY s.name, t.name
            """, r =>
        {
            var t = new TableInfo
            {
                Schema = Db.StrOrEmpty(r, "schema_name"), Name = Db.StrOrEmpty(r, "name"),
                LockEscalation = Db.Str(r, "lock_escalation_desc"), IsMemoryOptimized = Db.Bool(r, "is_memory_optimized"),
                Durability = Db.Str(r, "durability_desc"), TemporalType = Db.Str(r, "temporal_type_desc"),
                UsesAnsiNulls = Db.Bool(r, "uses_ansi_nulls"), TextInRowLimit = Db.Int(r, "text_in_row_limit"),
                LargeValueTypesOutOfRow = Db.Bool(r, "large_value_types_out_of_row"), IsTrackedByCdc = Db.Bool(r, "is_tracked_by_cdc"),
                IsExternal = Db.Bool(r, "is_external"), FileGroup = Db.Str(r, "filegroup"), IsChangeTrackingEnabled = Db.Bool(r, "is_change_tracked"),
            };
            var historySchema = Db.Str(r, "history_schema");
            var historyName = Db.Str(r, "history_name");
            // HistoryTable is set only when both parts were found, as "schema.name", e.g.
            // "dbo.OrdersHistory". Tables without a history table leave it unset.
            if (historySchema != null && historyName != null) t.HistoryTable = historySchema + "." + historyName;
            // Registering the table here, before any later phase runs, is what lets period,
            // column, index and constraint rows find it by id.
            tablesById[Db.Int(r, "object_id")] = t;
            schema.Tables.Add(t);
        }, ct: ct).ConfigureAwait(false);

        try
        {
            // Fills the period start and end column names of tables already in tablesById; period
            // rows for any other object are ignored. A SqlException from this query is turned into
            // a warning and extraction continues without period data.
            await Db.ReadAsync(conn, """
                SELECT p.object_id, sc.name AS start_col, ec.name AS end_col
                FROM sys.periods p
                JOIN sys.columns sc ON sc.object_id = p.object_id AND sc.column_id = p.start_column_id
                JOIN sys.columns ec ON ec.object_id = p.object_id AND ec.column_id = p.end_column_id
                """, r =>
            {
                if (tablesById.TryGetValue(Db.Int(r, "object_id"), out var t))
                {
                    t.PeriodStartColumn = Db.Str(r, "start_col");
                    t.PeriodEndColumn = Db.Str(r, "end_col");
                }
            }, ct: ct).ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            schema.Warnings.Add("Temporal period information not available: " + ex.Message);
        }

        progress?.Report("Reading user-defined types");
        // Keyed by type_table_object_id, not user_type_id, because the column, index and
        // check-constraint rows of a table type refer to the type's backing object id. This lets
        // OwnerOf treat table types like tables.
        var tableTypesByObjectId = new Dictionary<int, TableInfo>();
        // The sys.types self-join on system_type_id gives the built-in base type of alias types.
        // The assembly and table-type joins supply data only for CLR and table types respectively.
        await Db.ReadAsync(conn, """
            SELECT t.user_type_id, s.name AS schema_name, t.name, bt.name AS base_type, t.max_length, t.precision, t.scale, t.is_nullable,
                   t.is_table_type, t.is_assembly_type, tt.type_table_object_id, tt.is_memory_optimized, a.name AS assembly_name, at.assembly_class
            FROM sys.types t
            JOIN sys.schemas s ON s.schema_id = t.schema_id
            LEFT JOIN sys.types bt ON bt.user_type_id = t.system_type_id
            LEFT JOIN sys.table_types tt ON tt.user_type_id = t.user_type_id
            LEFT JOIN sys.assembly_types at ON at.user_type_id = t.user_type_id
            LEFT JOIN sys.assemblies a ON a.assembly_id = at.assembly_id
            WHERE t.is_user_defined = 1
            ORDER BY s.name, t.name
            """, r =>
        {
            var udt = new UserDefinedTypeInfo
            {
                Schema = Db.StrOrEmpty(r, "schema_name"), Name = Db.StrOrEmpty(r, "name"), IsNullable = Db.Bool(r, "is_nullable"),
            };
            // The kind is decided in this order: table type first, then CLR assembly type, and
            // otherwise an alias of a built-in type.
            if (Db.Bool(r, "is_table_type"))
            {
                udt.Kind = UserDefinedTypeKind.Table;
                udt.IsMemoryOptimized = Db.Bool(r, "is_memory_optimized");
                // Only schema and name are set here. Columns, indexes and check constraints of the
                // table type are added later by the phases that resolve owners through OwnerOf.
                var table = new TableInfo { Schema = udt.Schema, Name = udt.Name };
                udt.TableDefinition = table;
                tableTypesByObjectId[Db.Int(r, "type_table_object_id")] = table;
            }
            else if (Db.Bool(r, "is_assembly_type"))
            {
                udt.Kind = UserDefinedTypeKind.Clr;
                udt.AssemblyName = Db.Str(r, "assembly_name");
                udt.AssemblyClass = Db.Str(r, "assembly_class");
            }
            else
            {
                udt.Kind = UserDefinedTypeKind.Alias;
                // The base type is formatted as a built-in type from schema "sys" with the
                // user-defined flag false. max_length, precision and scale are passed as they
                // appear in sys.types, narrowed to short and byte.
                udt.BaseType = DataTypeFormatter.Format(Db.StrOrEmpty(r, "base_type"), "sys", false, (short)Db.Int(r, "max_length"), (byte)Db.Int(r, "precision"), (byte)Db.Int(r, "scale"));
            }
            schema.Types.Add(udt);
        }, ct: ct).ConfigureAwait(false);

        // Resolves an object id to its owning TableInfo, checking real tables first and then table
        // types; it returns null when the id belongs to neither. Callers use the null to skip rows
        // of objects that were not extracted.
        TableInfo? OwnerOf(int objectId) => tablesById.TryGetValue(objectId, out var t) ? t : tableTypesByObjectId.TryGetValue(objectId, out var tt) ? tt : null;

        progress?.Report("Reading columns");
        // Rows are ordered by object_id and column_id, so each owner's Columns list is filled in
        // ordinal order. The computed, identity, default and XML-collection joins are left joins,
        // so their fields are empty for columns they do not apply to.
        await Db.ReadAsync(conn, """
            SELECT c.object_id, c.column_id, c.name, t.name AS type_name, ts.name AS type_schema, t.is_user_defined, c.max_length, c.precision, c.scale,
                   c.collation_name, c.is_nullable, c.is_identity, c.is_computed, c.is_rowguidcol, c.is_sparse, c.is_filestream, c.is_xml_document,
                   c.is_hidden, c.generated_always_type_desc, xs.name AS xml_schema, xsc.name AS xml_collection,
                   cc.definition AS computed_definition, cc.is_persisted,
                   CONVERT(nvarchar(40), ic.seed_value) AS seed_value, CONVERT(nvarchar(40), ic.increment_value) AS increment_value,
                   ic.is_not_for_replication AS identity_nfr,
                   dc.name AS default_name, dc.definition AS default_definition, dc.is_system_named AS default_system_named
            FROM sys.columns c
            JOIN sys.types t ON t.user_type_id = c.user_type_id
            JOIN sys.schemas ts ON ts.schema_id = t.schema_id
            LEFT JOIN sys.computed_columns cc ON cc.object_id = c.object_id AND cc.column_id = c.column_id
            LEFT JOIN sys.identity_columns ic ON ic.object_id = c.object_id AND ic.column_id = c.column_id
            LEFT JOIN sys.default_constraints dc ON dc.parent_object_id = c.object_id AND dc.parent_column_id = c.column_id
            LEFT JOIN sys.xml_schema_collections xsc ON xsc.xml_collection_id = c.xml_collection_id AND c.xml_collection_id <> 0
            LEFT JOIN sys.schemas xs ON xs.schema_id = xsc.schema_id
            WHERE c.object_id IN (SELECT object_id FROM sys.tables WHERE is_ms_shipped = 0 UNION ALL SELECT type_table_object_id FROM sys.table_types)
            ORDER BY c.object_id, c.column_id
            """, r =>
        {
            var owner = OwnerOf(Db.Int(r, "object_id"));
            // Skips columns of any object that was not registered as a table or table type.
            if (owner == null) return;
            // DataType is built from the column's own type name and schema, passing the
            // user-defined flag, so alias and CLR column types keep their schema while built-in
            // types are formatted by size, precision and scale.
            var col = new ColumnInfo
            {
                Name = Db.StrOrEmpty(r, "name"), Ordinal = Db.Int(r, "column_id"),
                DataType = DataTypeFormatter.Format(Db.StrOrEmpty(r, "type_name"), Db.Str(r, "type_schema"), Db.Bool(r, "is_user_defined"), (short)Db.Int(r, "max_length"), (byte)Db.Int(r, "precision"), (byte)Db.Int(r, "scale")),
                Collation = Db.Str(r, "collation_name"), IsNullable = Db.Bool(r, "is_nullable"), IsIdentity = Db.Bool(r, "is_identity"), IsComputed = Db.Bool(r, "is_computed"),
                IsRowGuidCol = Db.Bool(r, "is_rowguidcol"), IsSparse = Db.Bool(r, "is_sparse"), IsFileStream = Db.Bool(r, "is_filestream"), IsXmlDocument = Db.Bool(r, "is_xml_document"), IsHidden = Db.Bool(r, "is_hidden"),
                ComputedDefinition = Db.Str(r, "computed_definition"), IsPersisted = Db.Bool(r, "is_persisted"),
                IdentitySeed = Db.Str(r, "seed_value"), IdentityIncrement = Db.Str(r, "increment_value"), IdentityNotForReplication = Db.Bool(r, "identity_nfr"),
                DefaultName = Db.Str(r, "default_name"), DefaultDefinition = Db.Str(r, "default_definition"), DefaultIsSystemNamed = Db.Bool(r, "default_system_named"),
            };
            var generated = Db.Str(r, "generated_always_type_desc");
            // Ordinary columns report NOT_APPLICABLE, so GeneratedAlwaysType stays unset for them.
            // It is set only for the generated kinds, such as the temporal row start and end
            // columns.
            if (generated != null && generated != "NOT_APPLICABLE") col.GeneratedAlwaysType = generated;
            var xmlCollection = Db.Str(r, "xml_collection");
            // Stores the bound XML schema collection in bracketed two-part form, e.g. schema dbo
            // and collection OrderSchemas give "[dbo].[OrderSchemas]".
            if (xmlCollection != null) col.XmlSchemaCollection = $"[{Db.Str(r, "xml_schema")}].[{xmlCollection}]";
            owner.Columns.Add(col);
        }, ct: ct).ConfigureAwait(false);

        progress?.Report("Reading indexes");
        // Keyed by (object_id, index_id) because index_id is only unique within one object. The
        // index-column phase uses this key to find its parent index.
        var indexesByKey = new Dictionary<(int ObjectId, int IndexId), IndexInfo>();
        // index_id > 0 and type <> 0 exclude heaps, and hypothetical indexes are skipped. The
        // partition join is limited to partition 1, so there is one row per index and compression
        // reflects that partition only. The key-constraint join supplies is_system_named for
        // primary-key and unique-constraint indexes, and the hash-index join supplies
        // bucket_count.
        await Db.ReadAsync(conn, """
            SELECT i.object_id, i.index_id, i.name, i.type_desc, i.is_unique, i.is_primary_key, i.is_unique_constraint, i.fill_factor, i.is_padded,
                   i.is_disabled, i.ignore_dup_key, i.allow_row_locks, i.allow_page_locks, i.filter_definition, ds.name AS data_space,
                   p.data_compression_desc, kc.is_system_named, hi.bucket_count
            FROM sys.indexes i
            LEFT JOIN sys.data_spaces ds ON ds.data_space_id = i.data_space_id
            LEFT JOIN sys.partitions p ON p.object_id = i.object_id AND p.index_id = i.index_id AND p.partition_number = 1
            LEFT JOIN sys.key_constraints kc ON kc.parent_object_id = i.object_id AND kc.unique_index_id = i.index_id
            LEFT JOIN sys.hash_indexes hi ON hi.object_id = i.object_id AND hi.index_id = i.index_id
            WHERE i.index_id > 0 AND i.is_hypothetical = 0 AND i.type <> 0 AND i.object_id IN (SELECT object_id FROM sys.tables WHERE is_ms_shipped = 0 UNION ALL SELECT type_table_object_id FROM sys.table_types)
            ORDER BY i.object_id, i.index_id
            """, r =>
        {
            var owner = OwnerOf(Db.Int(r, "object_id"));
            if (owner == null) return;
            var idx = new IndexInfo
            {
                Name = Db.StrOrEmpty(r, "name"), Type = Db.StrOrEmpty(r, "type_desc"), IsUnique = Db.Bool(r, "is_unique"), IsPrimaryKey = Db.Bool(r, "is_primary_key"), IsUniqueConstraint = Db.Bool(r, "is_unique_constraint"),
                IsSystemNamed = Db.Bool(r, "is_system_named"), FillFactor = Db.Int(r, "fill_factor"), IsPadded = Db.Bool(r, "is_padded"), IsDisabled = Db.Bool(r, "is_disabled"), IgnoreDupKey = Db.Bool(r, "ignore_dup_key"),
                AllowRowLocks = Db.Bool(r, "allow_row_locks"), AllowPageLocks = Db.Bool(r, "allow_page_locks"), FilterDefinition = Db.Str(r, "filter_definition"), DataSpace = Db.Str(r, "data_space"),
                DataCompression = Db.Str(r, "data_compression_desc"), BucketCount = Db.IntOrNull(r, "bucket_count"),
            };
            owner.Indexes.Add(idx);
            // Indexes whose owner was not found are never registered, so their column rows are
            // ignored in the next phase.
            indexesByKey[(Db.Int(r, "object_id"), Db.Int(r, "index_id"))] = idx;
        }, ct: ct).ConfigureAwait(false);

        // Rows are ordered by key_ordinal and then index_column_id. Key columns are therefore
        // appended in key order, and included columns, which have key_ordinal 0, come first in
        // index_column_id order.
        await Db.ReadAsync(conn, """
            SELECT ic.object_id, ic.index_id, ic.key_ordinal, ic.index_column_id, c.name, ic.is_descending_key, ic.is_included_column
            FROM sys.index_columns ic
            JOIN sys.columns c ON c.object_id = ic.object_id AND c.column_id = ic.column_id
            WHERE ic.object_id IN (SELECT object_id FROM sys.tables WHERE is_ms_shipped = 0 UNION ALL SELECT type_table_object_id FROM sys.table_types)
            ORDER BY ic.object_id, ic.index_id, ic.key_ordinal, ic.index_column_id
            """, r =>
        {
            if (!indexesByKey.TryGetValue((Db.Int(r, "object_id"), Db.Int(r, "index_id")), out var idx)) return;
            var colName = Db.StrOrEmpty(r, "name");
            if (idx.Type == "CLUSTERED COLUMNSTORE") return; // columnstore indexes cover all columns
            // Rows with key_ordinal 0 are not part of the index key, so they go to IncludedColumns
            // even when is_included_column is false. All other rows become key columns with their
            // sort direction.
            if (Db.Bool(r, "is_included_column") || Db.Int(r, "key_ordinal") == 0) idx.IncludedColumns.Add(colName);
            else idx.KeyColumns.Add(new IndexColumnInfo { Name = colName, IsDescending = Db.Bool(r, "is_descending_key") });
        }, ct: ct).ConfigureAwait(false);

        progress?.Report("Reading constraints");
        // Maps a foreign key's own object_id to its ForeignKeyInfo, so the column query can attach
        // column pairs to it.
        var fksById = new Dictionary<int, ForeignKeyInfo>();
        await Db.ReadAsync(conn, """
            SELECT fk.object_id, fk.parent_object_id, fk.name, rs.name AS ref_schema, rt.name AS ref_table, fk.delete_referential_action_desc,
                   fk.update_referential_action_desc, fk.is_disabled, fk.is_not_trusted, fk.is_not_for_replication, fk.is_system_named
            FROM sys.foreign_keys fk
            JOIN sys.objects rt ON rt.object_id = fk.referenced_object_id
            JOIN sys.schemas rs ON rs.schema_id = rt.schema_id
            WHERE fk.is_ms_shipped = 0
            ORDER BY fk.name
            """, r =>
        {
            // Only parents found in tablesById are accepted; table types are not looked up here.
            if (!tablesById.TryGetValue(Db.Int(r, "parent_object_id"), out var owner)) return;
            var fk = new ForeignKeyInfo
            {
                Name = Db.StrOrEmpty(r, "name"), ReferencedSchema = Db.StrOrEmpty(r, "ref_schema"), ReferencedTable = Db.StrOrEmpty(r, "ref_table"),
                DeleteAction = Db.StrOrEmpty(r, "delete_referential_action_desc"), UpdateAction = Db.StrOrEmpty(r, "update_referential_action_desc"),
                IsDisabled = Db.Bool(r, "is_disabled"), IsNotTrusted = Db.Bool(r, "is_not_trusted"), IsNotForReplication = Db.Bool(r, "is_not_for_replication"), IsSystemNamed = Db.Bool(r, "is_system_named"),
            };
            owner.ForeignKeys.Add(fk);
            fksById[Db.Int(r, "object_id")] = fk;
        }, ct: ct).ConfigureAwait(false);

        // Ordered by constraint_column_id, so column pairs keep their declared positions. For
        // example, a key (OrderId, LineNo) referencing (Id, LineNo) yields OrderId→Id and then
        // LineNo→LineNo.
        await Db.ReadAsync(conn, """
            SELECT fkc.constraint_object_id, fkc.constraint_column_id, pc.name AS parent_column, rc.name AS referenced_column
            FROM sys.foreign_key_columns fkc
            JOIN sys.columns pc ON pc.object_id = fkc.parent_object_id AND pc.column_id = fkc.parent_column_id
            JOIN sys.columns rc ON rc.object_id = fkc.referenced_object_id AND rc.column_id = fkc.referenced_column_id
            ORDER BY fkc.constraint_object_id, fkc.constraint_column_id
            """, r =>
        {
            // Pairs whose constraint was not registered in fksById are dropped.
            if (fksById.TryGetValue(Db.Int(r, "constraint_object_id"), out var fk))
                fk.Columns.Add(new ForeignKeyColumnInfo { Column = Db.StrOrEmpty(r, "parent_column"), ReferencedColumn = Db.StrOrEmpty(r, "referenced_column") });
        }, ct: ct).ConfigureAwait(false);

        // The column join applies only when parent_column_id > 0. A table-level check constraint
        // therefore gets a null ColumnName, and a column-level one gets its column's name.
        await Db.ReadAsync(conn, """
            SELECT cc.parent_object_id, cc.name, cc.definition, cc.is_disabled, cc.is_not_trusted, cc.is_not_for_replication, cc.is_system_named,
                   c.name AS column_name
            FROM sys.check_constraints cc
            LEFT JOIN sys.columns c ON c.object_id = cc.parent_object_id AND c.column_id = cc.parent_column_id AND cc.parent_column_id > 0
            WHERE cc.is_ms_shipped = 0
            ORDER BY cc.name
            """, r =>
        {
            // OwnerOf is used, so check constraints on table types are kept along with those on
            // tables.
            var owner = OwnerOf(Db.Int(r, "parent_object_id"));
            if (owner == null) return;
            owner.CheckConstraints.Add(new CheckConstraintInfo
            {
                Name = Db.StrOrEmpty(r, "name"), Definition = Db.StrOrEmpty(r, "definition"), IsDisabled = Db.Bool(r, "is_disabled"),
                IsNotTrusted = Db.Bool(r, "is_not_trusted"), IsNotForReplication = Db.Bool(r, "is_not_for_replication"), IsSystemNamed = Db.Bool(r, "is_system_named"),
                ColumnName = Db.Str(r, "column_name"),
            });
        }, ct: ct).ConfigureAwait(false);

        progress?.Report("Reading views, procedures and functions");
        // Maps module object ids to ModuleInfo for the dependency phase.
        var modulesById = new Dictionary<int, ModuleInfo>();
        // The sql_modules join gives T-SQL definitions and options. The assembly_modules join
        // gives the CLR class, method and assembly for CLR modules, which have no sql_modules row.
        await Db.ReadAsync(conn, """
            SELECT o.object_id, s.name AS schema_name, o.name, o.type, m.definition, m.uses_ansi_nulls, m.uses_quoted_identifier, m.is_schema_bound,
                   m.is_recompiled, m.null_on_null_input, ep.name AS execute_as, am.assembly_class, am.assembly_method, a.name AS assembly_name
            FROM sys.objects o
            JOIN sys.schemas s ON s.schema_id = o.schema_id
            LEFT JOIN sys.sql_modules m ON m.object_id = o.object_id
            LEFT JOIN sys.database_principals ep ON ep.principal_id = m.execute_as_principal_id
            LEFT JOIN sys.assembly_modules am ON am.object_id = o.object_id
            LEFT JOIN sys.assemblies a ON a.assembly_id = am.assembly_id
            WHERE o.type IN ('V', 'P', 'PC', 'FN', 'IF', 'TF', 'FS', 'FT', 'AF') AND o.is_ms_shipped = 0
            ORDER BY s.name, o.name
            """, r =>
        {
            // sys.objects.type is a two-character code, so single-letter codes come back padded,
            // such as "V ", and must be trimmed before the switch will match.
            var typeDesc = Db.StrOrEmpty(r, "type").Trim();
            // The WHERE clause admits only the nine listed codes, so each row maps to its own
            // kind.
            var kind = typeDesc switch
            {
                "V" => ModuleKind.View, "P" => ModuleKind.Procedure, "PC" => ModuleKind.ClrProcedure, "FN" => ModuleKind.ScalarFunction,
                "IF" => ModuleKind.InlineTableFunction, "TF" => ModuleKind.TableFunction, "FS" => ModuleKind.ClrScalarFunction,
                "FT" => ModuleKind.ClrTableFunction, "AF" => ModuleKind.AggregateFunction, _ => ModuleKind.Procedure,
            };
            // When there is no sql_modules row, as with CLR modules, the ANSI_NULLS and
            // QUOTED_IDENTIFIER settings are null and default to true here.
            var m = new ModuleInfo
            {
                Schema = Db.StrOrEmpty(r, "schema_name"), Name = Db.StrOrEmpty(r, "name"), Kind = kind,
                Definition = Db.Str(r, "definition"), UsesAnsiNulls = Db.BoolOrNull(r, "uses_ansi_nulls") ?? true,
                UsesQuotedIdentifier = Db.BoolOrNull(r, "uses_quoted_identifier") ?? true, IsSchemaBound = Db.Bool(r, "is_schema_bound"),
                IsRecompiled = Db.Bool(r, "is_recompiled"), NullOnNullInput = Db.Bool(r, "null_on_null_input"), ExecuteAs = Db.Str(r, "execute_as"),
                AssemblyClass = Db.Str(r, "assembly_class"), AssemblyMethod = Db.Str(r, "assembly_method"), AssemblyName = Db.Str(r, "assembly_name"),
            };
            // A null definition on a module that ModuleInfo does not report as CLR is taken to
            // mean the module is encrypted.
            m.IsEncrypted = m.Definition == null && !m.IsClr;
            modulesById[Db.Int(r, "object_id")] = m;
            schema.Modules.Add(m);
        }, ct: ct).ConfigureAwait(false);

        progress?.Report("Reading triggers");
        var triggersById = new Dictionary<int, TriggerInfo>();
        // Both object-level triggers (parent_class 1) and database-level triggers are read. The
        // parent object join applies only to parent_class 1, so database triggers get no parent
        // name.
        await Db.ReadAsync(conn, """
            SELECT tr.object_id, tr.name, tr.parent_class, tr.type, tr.is_disabled, tr.is_instead_of_trigger, m.definition, m.uses_ansi_nulls,
                   m.uses_quoted_identifier, ep.name AS execute_as, s.name AS parent_schema, o.name AS parent_name
            FROM sys.triggers tr
            LEFT JOIN sys.sql_modules m ON m.object_id = tr.object_id
            LEFT JOIN sys.database_principals ep ON ep.principal_id = m.execute_as_principal_id
            LEFT JOIN sys.objects o ON o.object_id = tr.parent_id AND tr.parent_class = 1
            LEFT JOIN sys.schemas s ON s.schema_id = o.schema_id
            WHERE tr.is_ms_shipped = 0
            ORDER BY tr.name
            """, r =>
        {
            var t = new TriggerInfo
            {
                Name = Db.StrOrEmpty(r, "name"), IsDisabled = Db.Bool(r, "is_disabled"), IsInsteadOf = Db.Bool(r, "is_instead_of_trigger"), IsClr = Db.StrOrEmpty(r, "type").Trim() == "TA",
                Definition = Db.Str(r, "definition"), UsesAnsiNulls = Db.BoolOrNull(r, "uses_ansi_nulls") ?? true, UsesQuotedIdentifier = Db.BoolOrNull(r, "uses_quoted_identifier") ?? true,
                ExecuteAs = Db.Str(r, "execute_as"),
            };
            if (Db.Int(r, "parent_class") == 1)
            {
                t.Schema = Db.StrOrEmpty(r, "parent_schema");
                // The parent is recorded as "schema.name", e.g. "dbo.Orders". Database-level
                // triggers leave Schema and ParentTable unset.
                t.ParentTable = t.Schema + "." + Db.Str(r, "parent_name");
            }
            // Uses the same rule as modules: a missing definition on a non-CLR trigger marks it
            // encrypted.
            t.IsEncrypted = t.Definition == null && !t.IsClr;
            triggersById[Db.Int(r, "object_id")] = t;
            schema.Triggers.Add(t);
        }, ct: ct).ConfigureAwait(false);

        // A trigger can fire on several events, so each row appends one event description to a
        // trigger registered above, ordered by event type. Events of unknown triggers are ignored.
        await Db.ReadAsync(conn, "SELECT object_id, type_desc FROM sys.trigger_events ORDER BY object_id, type", r =>
        {
            if (triggersById.TryGetValue(Db.Int(r, "object_id"), out var t)) t.Events.Add(Db.StrOrEmpty(r, "type_desc"));
        }, ct: ct).ConfigureAwait(false);

        progress?.Report("Reading dependencies");
        try
        {
            // Only resolved, same-database, object-to-object references are kept, and
            // self-references and references to shipped objects are excluded. DISTINCT collapses
            // repeated rows for the same referencing/referenced pair.
            await Db.ReadAsync(conn, """
                SELECT DISTINCT d.referencing_id, rs.name AS ref_schema, ro.name AS ref_name
                FROM sys.sql_expression_dependencies d
                JOIN sys.objects ro ON ro.object_id = d.referenced_id
                JOIN sys.schemas rs ON rs.schema_id = ro.schema_id
                WHERE d.referenced_id IS NOT NULL AND d.referencing_class = 1 AND d.referenced_class = 1
                  AND d.referencing_id <> d.referenced_id AND d.referenced_database_name IS NULL AND ro.is_ms_shipped = 0
                """, r =>
            {
                var refId = Db.Int(r, "referencing_id");
                // The referenced object is recorded as "schema.name", e.g. "dbo.Customers".
                var refName = Db.Str(r, "ref_schema") + "." + Db.Str(r, "ref_name");
                // The referencing id is looked up among modules, then tables, then triggers. Ids
                // found in none of them are dropped.
                if (modulesById.TryGetValue(refId, out var m)) m.Dependencies.Add(refName);
                else if (tablesById.TryGetValue(refId, out var t)) t.Dependencies.Add(refName);
                else if (triggersById.TryGetValue(refId, out var tr)) tr.Dependencies.Add(refName);
            }, ct: ct).ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            schema.Warnings.Add("Dependency information not available: " + ex.Message);
        }

        progress?.Report("Reading sequences and synonyms");
        // Sequence values are converted to nvarchar(40), so they are stored as text whatever the
        // sequence's numeric type is. Its data type is formatted the same way as column types.
        await Db.ReadAsync(conn, """
            SELECT s.name AS schema_name, sq.name, t.name AS type_name, ts.name AS type_schema, t.is_user_defined, sq.precision, sq.scale, t.max_length,
                   CONVERT(nvarchar(40), sq.start_value) AS start_value, CONVERT(nvarchar(40), sq.increment) AS increment,
                   CONVERT(nvarchar(40), sq.minimum_value) AS minimum_value, CONVERT(nvarchar(40), sq.maximum_value) AS maximum_value,
                   sq.is_cycling, sq.is_cached, sq.cache_size, CONVERT(nvarchar(40), sq.current_value) AS current_value
            FROM sys.sequences sq
            JOIN sys.schemas s ON s.schema_id = sq.schema_id
            JOIN sys.types t ON t.user_type_id = sq.user_type_id
            JOIN sys.schemas ts ON ts.schema_id = t.schema_id
            ORDER BY s.name, sq.name
            """, r => schema.Sequences.Add(new SequenceInfo
            {
                Schema = Db.StrOrEmpty(r, "schema_name"), Name = Db.StrOrEmpty(r, "name"),
                DataType = DataTypeFormatter.Format(Db.StrOrEmpty(r, "type_name"), Db.Str(r, "type_schema"), Db.Bool(r, "is_user_defined"), (short)Db.Int(r, "max_length"), (byte)Db.Int(r, "precision"), (byte)Db.Int(r, "scale")),
                StartValue = Db.Str(r, "start_value"), Increment = Db.Str(r, "increment"), MinimumValue = Db.Str(r, "minimum_value"), MaximumValue = Db.Str(r, "maximum_value"),
                IsCycling = Db.Bool(r, "is_cycling"), IsCached = Db.Bool(r, "is_cached"), CacheSize = Db.IntOrNull(r, "cache_size"), CurrentValue = Db.Str(r, "current_value"),
            }), ct: ct).ConfigureAwait(false);

        // base_object_name is stored as the catalog text, without resolving it against the schema.
        await Db.ReadAsync(conn, """
            SELECT s.name AS schema_name, sy.name, sy.base_object_name
            FROM sys.synonyms sy JOIN sys.schemas s ON s.schema_id = sy.schema_id
            ORDER BY s.name, sy.name
            """, r => schema.Synonyms.Add(new SynonymInfo
            {
                Schema = Db.StrOrEmpty(r, "schema_name"), Name = Db.StrOrEmpty(r, "name"), BaseObjectName = Db.StrOrEmpty(r, "base_object_name"),
            }), ct: ct).ConfigureAwait(false);

        progress?.Report("Reading users, roles and permissions");
        try
        {
            // The type filter keeps SQL, Windows, certificate, asymmetric-key and external users
            // and groups. principal_id > 4 skips dbo, guest, INFORMATION_SCHEMA and sys, and names
            // starting with ## are internal principals. The login is matched by SID and stays null
            // when there is no server principal with that SID.
            await Db.ReadAsync(conn, """
                SELECT p.name, p.type_desc, p.authentication_type_desc, p.default_schema_name, sp.name AS login_name
                FROM sys.database_principals p
                LEFT JOIN sys.server_principals sp ON sp.sid = p.sid
                WHERE p.type IN ('S', 'U', 'G', 'C', 'K', 'E', 'X') AND p.principal_id > 4 AND p.name NOT LIKE '##%' AND p.is_fixed_role = 0
                ORDER BY p.name
                """, r => schema.Users.Add(new DatabaseUserInfo
                {
                    Name = Db.StrOrEmpty(r, "name"), Type = Db.StrOrEmpty(r, "type_desc"), AuthenticationType = Db.Str(r, "authentication_type_desc"),
                    DefaultSchema = Db.Str(r, "default_schema_name"), LoginName = Db.Str(r, "login_name"),
                }), ct: ct).ConfigureAwait(false);
        }
        catch (SqlException ex)
        {
            // A SqlException while reading users is turned into a warning, and the Users list is
            // left with whatever was added before the failure.
            schema.Warnings.Add("Database users could not be read: " + ex.Message);
        }

        // Role lookup ignores case, so member rows match roles by name regardless of casing. Fixed
        // roles are included and flagged; only public is left out.
        var rolesByName = new Dictionary<string, DatabaseRoleInfo>(StringComparer.OrdinalIgnoreCase);
        await Db.ReadAsync(conn, """
            SELECT r.name, r.is_fixed_role, o.name AS owner
            FROM sys.database_principals r
            LEFT JOIN sys.database_principals o ON o.principal_id = r.owning_principal_id
            WHERE r.type = 'R' AND r.name <> 'public'
            ORDER BY r.name
            """, r =>
        {
            var role = new DatabaseRoleInfo { Name = Db.StrOrEmpty(r, "name"), IsFixedRole = Db.Bool(r, "is_fixed_role"), Owner = Db.Str(r, "owner") };
            rolesByName[role.Name] = role;
            schema.Roles.Add(role);
        }, ct: ct).ConfigureAwait(false);

        await Db.ReadAsync(conn, """
            SELECT r.name AS role_name, m.name AS member_name
            FROM sys.database_role_members rm
            JOIN sys.database_principals r ON r.principal_id = rm.role_principal_id
            JOIN sys.database_principals m ON m.principal_id = rm.member_principal_id
            ORDER BY r.name, m.name
            """, r =>
        {
            // Members are added only to roles read above, so memberships of public or of any
            // unread role are dropped.
            if (rolesByName.TryGetValue(Db.StrOrEmpty(r, "role_name"), out var role)) role.Members.Add(Db.StrOrEmpty(r, "member_name"));
        }, ct: ct).ConfigureAwait(false);

        // The securable is named by permission class: database, schema-qualified object, schema,
        // principal, assembly, schema-qualified type, schema-qualified XML collection, or key and
        // certificate names. Any other class falls back to the numeric major_id. A column-level
        // object permission (class 1, minor_id > 0) also carries the column name.
        await Db.ReadAsync(conn, """
            SELECT p.class_desc, p.permission_name, p.state_desc, gr.name AS grantee, gor.name AS grantor,
                   CASE p.class
                        WHEN 0 THEN 'database'
                        WHEN 1 THEN os.name + '.' + o.name
                        WHEN 3 THEN sch.name
                        WHEN 4 THEN dp.name
                        WHEN 5 THEN asm.name
                        WHEN 6 THEN ts.name + '.' + ty.name
                        WHEN 10 THEN xs.name + '.' + xsc.name
                        WHEN 24 THEN sym.name
                        WHEN 25 THEN cert.name
                        WHEN 26 THEN ak.name
                        ELSE CONVERT(nvarchar(20), p.major_id) END AS securable,
                   CASE WHEN p.class = 1 AND p.minor_id > 0 THEN c.name END AS column_name
            FROM sys.database_permissions p
            JOIN sys.database_principals gr ON gr.principal_id = p.grantee_principal_id
            JOIN sys.database_principals gor ON gor.principal_id = p.grantor_principal_id
            LEFT JOIN sys.objects o ON p.class = 1 AND o.object_id = p.major_id
            LEFT JOIN sys.schemas os ON os.schema_id = o.schema_id
            LEFT JOIN sys.columns c ON p.class = 1 AND c.object_id = p.major_id AND c.column_id = p.minor_id
            LEFT JOIN sys.schemas sch ON p.class = 3 AND sch.schema_id = p.major_id
            LEFT JOIN sys.database_principals dp ON p.class = 4 AND dp.principal_id = p.major_id
            LEFT JOIN sys.assemblies asm ON p.class = 5 AND asm.assembly_id = p.major_id
            LEFT JOIN sys.types ty ON p.class = 6 AND ty.user_type_id = p.major_id
            LEFT JOIN sys.schemas ts ON ts.schema_id = ty.schema_id
            LEFT JOIN sys.xml_schema_collections xsc ON p.class = 10 AND xsc.xml_collection_id = p.major_id
            LEFT JOIN sys.schemas xs ON xs.schema_id = xsc.schema_id
            LEFT JOIN sys.symmetric_keys sym ON p.class = 24 AND sym.symmetric_key_id = p.major_id
            LEFT JOIN sys.certificates cert ON p.class = 25 AND cert.certificate_id = p.major_id
            LEFT JOIN sys.asymmetric_keys ak ON p.class = 26 AND ak.asymmetric_key_id = p.major_id
            WHERE p.major_id >= 0 AND (p.class <> 1 OR o.is_ms_shipped = 0) AND gr.name NOT LIKE '##%'
            """, r => schema.Permissions.Add(new PermissionInfo
            {
                Class = Db.StrOrEmpty(r, "class_desc"), Permission = Db.StrOrEmpty(r, "permission_name").Trim(), State = Db.StrOrEmpty(r, "state_desc"),
                Grantee = Db.StrOrEmpty(r, "grantee"), Grantor = Db.Str(r, "grantor"), Securable = Db.StrOrEmpty(r, "securable"), ColumnName = Db.Str(r, "column_name"),
            }), ct: ct).ConfigureAwait(false);

        progress?.Report("Reading extended properties");
        // Only the object join is limited to classes 1, 2 and 7 (object/column, parameter, index),
        // and the WHERE clause drops properties of shipped objects in those classes. Properties of
        // other classes are all kept.
        await Db.ReadAsync(conn, """
            SELECT ep.class, ep.class_desc, ep.name, CONVERT(nvarchar(max), ep.value) AS value, ep.major_id, ep.minor_id,
                   o.type AS object_type, os.name AS object_schema, o.name AS object_name, po.name AS parent_name,
                   c.name AS column_name, prm.name AS parameter_name, ix.name AS index_name, sch.name AS schema_name,
                   ts.name AS type_schema, ty.name AS type_name
            FROM sys.extended_properties ep
            LEFT JOIN sys.objects o ON ep.class IN (1, 2, 7) AND o.object_id = ep.major_id
            LEFT JOIN sys.schemas os ON os.schema_id = o.schema_id
            LEFT JOIN sys.objects po ON po.object_id = o.parent_object_id
            LEFT JOIN sys.columns c ON ep.class = 1 AND ep.minor_id > 0 AND c.object_id = ep.major_id AND c.column_id = ep.minor_id
            LEFT JOIN sys.parameters prm ON ep.class = 2 AND prm.object_id = ep.major_id AND prm.parameter_id = ep.minor_id
            LEFT JOIN sys.indexes ix ON ep.class = 7 AND ix.object_id = ep.major_id AND ix.index_id = ep.minor_id
            LEFT JOIN sys.schemas sch ON ep.class = 3 AND sch.schema_id = ep.major_id
            LEFT JOIN sys.types ty ON ep.class = 6 AND ty.user_type_id = ep.major_id
            LEFT JOIN sys.schemas ts ON ts.schema_id = ty.schema_id
            WHERE ep.class NOT IN (1, 2, 7) OR o.is_ms_shipped = 0
            ORDER BY ep.class, ep.major_id, ep.minor_id, ep.name
            """, r =>
        {
            // Each property's location is described with the same three-level SCHEMA / object /
            // child scheme as the extended-property procedures, plus a dotted Securable used by
            // the tools-support filter.
            var prop = new ExtendedPropertyInfo { Name = Db.StrOrEmpty(r, "name"), Class = Db.StrOrEmpty(r, "class_desc"), Value = Db.Str(r, "value") };
            var cls = Db.Int(r, "class");
            // The object type code is trimmed for the same padding reason as in the module query.
            var objType = Db.Str(r, "object_type")?.Trim();
            var objSchema = Db.Str(r, "object_schema");
            var objName = Db.Str(r, "object_name");
            switch (cls)
            {
                case 0:
                    prop.Securable = "database";
                    break;
                case 1: // object / column / trigger
                case 2: // parameter
                case 7: // index
                    var colName = Db.Str(r, "column_name");
                    var paramName = Db.Str(r, "parameter_name");
                    var idxName = Db.Str(r, "index_name");
                    prop.Level0Type = "SCHEMA";
                    prop.Level0Name = objSchema;
                    // Triggers and constraints are addressed under their parent table. For
                    // example, trigger audit on dbo.Orders gives SCHEMA dbo / TABLE Orders /
                    // TRIGGER audit and Securable "dbo.Orders.audit".
                    if (objType is "TR" or "PK" or "UQ" or "F" or "C" or "D")
                    {
                        prop.Level1Type = "TABLE";
                        prop.Level1Name = Db.Str(r, "parent_name");
                        prop.Level2Type = objType == "TR" ? "TRIGGER" : "CONSTRAINT";
                        prop.Level2Name = objName;
                        prop.Securable = $"{objSchema}.{prop.Level1Name}.{objName}";
                    }
                    else
                    {
                        // Any object type not listed falls back to TABLE.
                        prop.Level1Type = objType switch
                        {
                            "U" => "TABLE", "V" => "VIEW", "P" or "PC" => "PROCEDURE", "FN" or "FS" or "FT" or "IF" or "TF" or "AF" => "FUNCTION",
                            "SN" => "SYNONYM", "SO" => "SEQUENCE", "TT" => "TYPE", _ => "TABLE",
                        };
                        prop.Level1Name = objName;
                        prop.Securable = objSchema + "." + objName;
                        // The child is chosen as column first, then parameter, then index. When
                        // none is present, default leaves Item1 null and the property stays at
                        // object level, e.g. "dbo.Orders" rather than "dbo.Orders.Status".
                        var child = colName != null ? ("COLUMN", colName) : paramName != null ? ("PARAMETER", paramName) : idxName != null ? ("INDEX", idxName) : default;
                        if (child.Item1 != null)
                        {
                            prop.Level2Type = child.Item1;
                            prop.Level2Name = child.Item2;
                            prop.Securable += "." + child.Item2;
                        }
                    }
                    break;
                case 3: // schema
                    prop.Level0Type = "SCHEMA";
                    prop.Level0Name = Db.Str(r, "schema_name");
                    // Level0Name keeps a possible null from Str, while Securable uses StrOrEmpty.
                    prop.Securable = Db.StrOrEmpty(r, "schema_name");
                    break;
                case 6: // type
                    prop.Level0Type = "SCHEMA";
                    prop.Level0Name = Db.Str(r, "type_schema");
                    prop.Level1Type = "TYPE";
                    prop.Level1Name = Db.Str(r, "type_name");
                    // The type's securable is "schema.type", e.g. "dbo.PhoneNumber".
                    prop.Securable = prop.Level0Name + "." + prop.Level1Name;
                    break;
                default:
                    // Classes without a naming rule get "class_desc:major_id", such as
                    // "ASSEMBLY:65536".
                    prop.Securable = $"{prop.Class}:{Db.Int(r, "major_id")}";
                    break;
            }
            schema.ExtendedProperties.Add(prop);
        }, ct: ct).ConfigureAwait(false);

        // Objects marked as database tools support objects are skipped from
        // comparison output just like system objects.
        var toolSupport = schema.ExtendedProperties
            .Where(p => p.Name.Equals("microsoft_database_tools_support", StringComparison.OrdinalIgnoreCase))
            .Select(p => p.Securable).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The property name is compared case-insensitively and its value is ignored. Removal
        // matches Securable strings, which for object-level properties have the "schema.name"
        // form, against each table's and module's Key.
        if (toolSupport.Count > 0)
        {
            schema.Tables.RemoveAll(t => toolSupport.Contains(t.Key));
            schema.Modules.RemoveAll(m => toolSupport.Contains(m.Key));
            // Only properties whose Securable equals a tagged securable exactly are removed,
            // including the tag itself; child-level properties have a longer Securable and do not
            // match.
            schema.ExtendedProperties.RemoveAll(p => toolSupport.Contains(p.Securable));
        }

        // The timestamp is taken after every phase and the filter have run.
        schema.ExtractedAtUtc = DateTime.UtcNow;
        return schema;
    }
}
