/*
 * Turns a ComparisonResult between a source and a target schema into one T-SQL deployment script
 * that makes the target match the source. Each Generate call creates a fresh Context, which holds
 * the run's mutable state: the batch list, warnings, sets of dropped names and a per-table cache
 * of affected columns. Build appends batches in a fixed phase order: blocking foreign keys,
 * target-only objects, security, schemas, types, sequences, then tables, modules and triggers in
 * dependency order, then foreign keys, synonyms, permissions, extended properties and schema
 * drops. Render then wraps the batches with a header, session settings and an optional
 * transaction.
 */
using System.Text;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Scripting;

/// <summary>
/// Generates a T-SQL script that transforms the target database into the source database.
/// </summary>
public sealed class SyncScriptGenerator
{
    /// <summary>
    /// Shared with every Context: it supplies the key functions and equivalence checks that match
    /// foreign keys, indexes and checks between the two schemas.
    /// </summary>
    private readonly SchemaComparer _cmp;
    private readonly ScriptOptions _o;
    private readonly ObjectScripter _s;

    /// <summary>
    /// A null scriptOptions falls back to a default ScriptOptions; comparisonOptions is handed to
    /// SchemaComparer as given, even when null.
    /// </summary>
    public SyncScriptGenerator(ComparisonOptions? comparisonOptions = null, ScriptOptions? scriptOptions = null)
    {
        _cmp = new SchemaComparer(comparisonOptions);
        _o = scriptOptions ?? new ScriptOptions();
        // Built from the same options object the generator keeps, so the scripter and the
        // generator's own option checks read the same settings.
        _s = new ObjectScripter(_o);
    }

    /// <summary>Key used to select objects via the UI: "{ObjectType}:{Name}".</summary>
    public static string SelectionKey(ObjectDifference d) => SelectionKey(d.Type, d.Name);

    /// <summary>
    /// Formats a selection key from the enum member name and the object name; for example,
    /// ObjectType.Table and "dbo.Orders" give "Table:dbo.Orders".
    /// </summary>
    public static string SelectionKey(ObjectType type, string name) => $"{type}:{name}";

    /// <summary>
    /// A new Context per call keeps batches and warnings from leaking between calls. Build must run
    /// before Render, because Render only formats what Build collected. A null selection includes
    /// every difference.
    /// </summary>
    public string Generate(DatabaseSchema source, DatabaseSchema target, ComparisonResult result, ISet<string>? selection = null)
    {
        var ctx = new Context(source, target, result, selection, _cmp, _o, _s);
        ctx.Build();
        return ctx.Render();
    }

    /// <summary>
    /// Per-run state for one script. Build fills _batches and _warnings, and Render reads them. The
    /// dropped-name sets are written in early phases and read in later ones, so the order of the
    /// steps inside Build matters.
    /// </summary>
    private sealed class Context
    {
        private readonly DatabaseSchema _src;
        private readonly DatabaseSchema _tgt;
        private readonly ComparisonResult _result;
        private readonly ISet<string>? _selection;
        private readonly SchemaComparer _cmp;
        private readonly ScriptOptions _o;
        private readonly ObjectScripter _s;

        /// <summary>
        /// Batches in execution order; Render emits each one followed by GO.
        /// </summary>
        private readonly List<string> _batches = [];
        private readonly List<string> _warnings = [];
        /// <summary>
        /// Keys of target tables that the script drops. It is filled before foreign keys are
        /// handled, because DropForeignKeys, CreateForeignKeys and TableWillExist all consult it.
        /// </summary>
        private readonly HashSet<string> _droppedTables = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Mixes object keys, "table.column" names, user names and role names. Later phases read it
        /// to skip revokes, member drops and extended-property drops on things already gone.
        /// </summary>
        private readonly HashSet<string> _droppedObjects = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Entries take the form "{tableKey}:{fkName}". CreateForeignKeys uses them to recreate
        /// constraints that were dropped only so that other changes could go through.
        /// </summary>
        private readonly HashSet<string> _droppedForeignKeys = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, TableInfo> _srcTables;
        private readonly Dictionary<string, TableInfo> _tgtTables;
        /// <summary>
        /// Keyed by target table key, so each table's affected columns are computed once, even
        /// though DropForeignKeys asks for a referenced table's columns once for every foreign key.
        /// </summary>
        private readonly Dictionary<string, HashSet<string>> _affectedCache = new(StringComparer.OrdinalIgnoreCase);

        public Context(DatabaseSchema src, DatabaseSchema tgt, ComparisonResult result, ISet<string>? selection, SchemaComparer cmp, ScriptOptions o, ObjectScripter s)
        {
            _src = src;
            _tgt = tgt;
            _result = result;
            _selection = selection;
            _cmp = cmp;
            _o = o;
            _s = s;
            // Keyed by table Key. Later lookups index these dictionaries directly with difference
            // names, so a Table difference name must equal a table Key or the indexer throws.
            _srcTables = DetailBuilder.ToDictionary(src.Tables, t => t.Key);
            _tgtTables = DetailBuilder.ToDictionary(tgt.Tables, t => t.Key);
        }

        /// <summary>
        /// With no selection every object counts as selected. Otherwise the object's
        /// "{Type}:{Name}" key must be in the set.
        /// </summary>
        private bool Selected(ObjectType type, string name) =>
            _selection == null || _selection.Contains(SelectionKey(type, name));

        /// <summary>
        /// Lazy: each enumeration re-filters the full difference list by type, by the optional kind
        /// and by selection.
        /// </summary>
        private IEnumerable<ObjectDifference> Diffs(ObjectType type, DifferenceKind? kind = null) =>
            _result.Differences.Where(d => d.Type == type && (kind == null || d.Kind == kind) && Selected(d.Type, d.Name));

        /// <summary>
        /// Whitespace-only SQL is ignored, so an empty scripter result never becomes an empty GO
        /// batch. A non-null comment becomes a "-- " line above the statement, and trailing
        /// whitespace is trimmed because Render appends its own line break and GO.
        /// </summary>
        private void Batch(string sql, string? comment = null)
        {
            if (string.IsNullOrWhiteSpace(sql)) return;
            var sb = new StringBuilder();
            if (comment != null) sb.Append("-- ").AppendLine(comment);
            sb.Append(sql.TrimEnd());
            _batches.Add(sb.ToString());
        }

        /// <summary>
        /// The phase order is significant. Foreign keys go first because they block table and
        /// column drops. Dependents are dropped before what they depend on, and creates run in
        /// dependency order. Schema drops come last, after everything that could live in those
        /// schemas.
        /// </summary>
        public void Build()
        {
            // Without IncludeDrops the list is empty, so no table is marked dropped and no foreign
            // key is dropped on behalf of a table drop.
            var dropTables = _o.IncludeDrops
                ? Diffs(ObjectType.Table, DifferenceKind.OnlyInTarget).Select(d => _tgtTables[d.Name]).ToList()
                : [];

            // Must run before DropForeignKeys, which decides from this set whether a foreign key
            // goes away with its table.
            foreach (var t in dropTables)
                _droppedTables.Add(t.Key);

            // Drop foreign keys that would otherwise block table/column drops or recreation.
            DropForeignKeys(dropTables);

            if (_o.IncludeDrops)
            {
                // Triggers on tables that get dropped are removed along with the table; drop the
                // ones that have to go first (objects that depend on tables/columns).
                foreach (var d in Diffs(ObjectType.Trigger, DifferenceKind.OnlyInTarget))
                {
                    // First throws if a target-only trigger difference has no matching target
                    // trigger.
                    var t = _tgt.Triggers.First(x => x.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
                    // The trigger is not added to _droppedObjects here; it disappears with its
                    // table, and the table key is recorded when the table is dropped.
                    if (t.ParentTable != null && _droppedTables.Contains(t.ParentTable)) continue;
                    Batch(ObjectScripter.ScriptDropTrigger(t), $"Drop trigger {t.QuotedName}");
                    _droppedObjects.Add(t.Key);
                }

                // Procedures, views and functions are combined into one list, so that drops across
                // kinds still respect module-to-module references.
                foreach (var m in ReverseDependencyOrder(Diffs(ObjectType.Procedure, DifferenceKind.OnlyInTarget)
                    .Concat(Diffs(ObjectType.View, DifferenceKind.OnlyInTarget))
                    .Concat(Diffs(ObjectType.Function, DifferenceKind.OnlyInTarget))
                    .Select(d => _tgt.Modules.First(x => x.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase) && x.ObjectType == d.Type)).ToList()))
                {
                    Batch(ObjectScripter.ScriptDropModule(m), $"Drop {m.ObjectType.ToString().ToLowerInvariant()} {m.QuotedName}");
                    _droppedObjects.Add(m.Key);
                }

                // Tables are dropped after their blocking foreign keys, triggers and dependent
                // modules have gone.
                foreach (var t in dropTables)
                {
                    Batch(ObjectScripter.ScriptDropTable(t), $"Drop table {t.QuotedName} -- WARNING: all data in this table will be lost");
                    _droppedObjects.Add(t.Key);
                }

                foreach (var d in Diffs(ObjectType.Sequence, DifferenceKind.OnlyInTarget))
                {
                    Batch(ObjectScripter.ScriptDropSequence(_tgt.Sequences.First(s => s.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase))), $"Drop sequence {d.Name}");
                    // The difference name is recorded, so later permission and extended-property
                    // phases skip this sequence.
                    _droppedObjects.Add(d.Name);
                }
                foreach (var d in Diffs(ObjectType.Synonym, DifferenceKind.OnlyInTarget))
                {
                    Batch(ObjectScripter.ScriptDropSynonym(_tgt.Synonyms.First(s => s.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase))), $"Drop synonym {d.Name}");
                    _droppedObjects.Add(d.Name);
                }
                foreach (var d in Diffs(ObjectType.UserDefinedType, DifferenceKind.OnlyInTarget))
                {
                    Batch(ObjectScripter.ScriptDropType(_tgt.Types.First(t => t.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase))), $"Drop type {d.Name}");
                    _droppedObjects.Add(d.Name);
                }
            }

            // Users and roles come before the schemas that name them as owners.
            if (_o.IncludeUsersAndRoles)
                ScriptSecurity();

            // Create missing schemas
            foreach (var d in Diffs(ObjectType.Schema, DifferenceKind.OnlyInSource))
                Batch(_s.ScriptSchema(_src.Schemas.First(s => s.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase))), $"Create schema [{d.Name}]");
            // For a differing schema, only an ownership change is scripted. When the source owner
            // is null, nothing is emitted.
            foreach (var d in Diffs(ObjectType.Schema, DifferenceKind.Different))
            {
                var schema = _src.Schemas.First(x => x.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
                if (schema.Owner != null)
                    Batch($"ALTER AUTHORIZATION ON SCHEMA::{ObjectScripter.Q(schema.Name)} TO {ObjectScripter.Q(schema.Owner)}", $"Change owner of schema [{schema.Name}]");
            }

            // Types are dependencies of tables, so (re)create them before tables. Types that
            // differ are dropped and re-created; this fails for a type that is still in use,
            // which the warnings explain.
            foreach (var kind in new[] { UserDefinedTypeKind.Alias, UserDefinedTypeKind.Clr, UserDefinedTypeKind.Table })
                foreach (var d in Diffs(ObjectType.UserDefinedType))
                {
                    // Target-only types have no source entry, so they are skipped here; the drop
                    // phase handled them.
                    var t = _src.Types.FirstOrDefault(x => x.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
                    if (t == null || t.Kind != kind) continue;
                    if (d.Kind == DifferenceKind.Different)
                    {
                        var targetType = _tgt.Types.First(x => x.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
                        _warnings.Add($"Type {t.QuotedName} differs and is dropped and re-created; this fails if the type is still in use.");
                        Batch(ObjectScripter.ScriptDropType(targetType), $"Drop type {targetType.QuotedName} (definition differs)");
                    }
                    Batch(_s.ScriptType(t), $"Create type {t.QuotedName}");
                }

            foreach (var d in Diffs(ObjectType.Sequence))
            {
                // A target-only sequence has no source match and is skipped; it was dropped
                // earlier when drops are enabled.
                var seq = _src.Sequences.FirstOrDefault(s => s.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
                if (seq == null) continue;
                if (d.Kind == DifferenceKind.OnlyInSource)
                    Batch(ObjectScripter.ScriptSequence(seq), $"Create sequence {seq.QuotedName}");
                else
                {
                    // ALTER SEQUENCE cannot change the data type, that needs a re-create.
                    var tseq = _tgt.Sequences.First(s => s.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
                    // Compares the type names case-insensitively. For example, "int" against
                    // "bigint" leads to a drop and create, while "INT" against "int" leads to an
                    // ALTER SEQUENCE.
                    if (!seq.DataType.Equals(tseq.DataType, StringComparison.OrdinalIgnoreCase))
                    {
                        Batch(ObjectScripter.ScriptDropSequence(tseq), $"Drop sequence {tseq.QuotedName} (data type differs)");
                        Batch(ObjectScripter.ScriptSequence(seq), $"Create sequence {seq.QuotedName}");
                    }
                    else
                        Batch(ObjectScripter.ScriptAlterSequence(seq), $"Alter sequence {seq.QuotedName}");
                }
            }

            // Both lists index _srcTables directly, so every OnlyInSource or Different table
            // difference must exist in the source.
            var createTables = Diffs(ObjectType.Table, DifferenceKind.OnlyInSource).Select(d => _srcTables[d.Name]).ToList();
            var alterTables = Diffs(ObjectType.Table, DifferenceKind.Different).Select(d => _srcTables[d.Name]).ToList();

            // Tables, modules and triggers reference each other, so they are scripted together
            // in dependency order, before foreign keys are created.
            var modules = Diffs(ObjectType.Function)
                .Concat(Diffs(ObjectType.View))
                .Concat(Diffs(ObjectType.Procedure))
                .Where(d => d.Kind != DifferenceKind.OnlyInTarget)
                .Select(d => (Diff: d, Module: _src.Modules.First(m => m.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase) && m.ObjectType == d.Type)))
                .ToList();
            var triggers = Diffs(ObjectType.Trigger)
                .Where(d => d.Kind != DifferenceKind.OnlyInTarget)
                .Select(d => (Diff: d, Trigger: _src.Triggers.First(t => t.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase))))
                .ToList();

            // Rank only breaks ties among nodes that are ready at the same time: altered tables 0,
            // new tables 1, modules 2, triggers 3. Dependencies always take precedence over rank.
            var nodes = new List<Node>();
            foreach (var t in createTables)
                nodes.Add(new Node(t.Key, 1, t.HistoryTable is null ? t.Dependencies : [.. t.Dependencies, t.HistoryTable], () => Batch(_s.ScriptTable(t, true), $"Create table {t.QuotedName}")));
            foreach (var t in alterTables)
                nodes.Add(new Node(t.Key, 0, t.Dependencies, () => AlterTable(t, _tgtTables[t.Key])));
            foreach (var (d, m) in modules)
            {
                var dependencies = m.Dependencies;
                nodes.Add(new Node(m.Key, 2, dependencies, () => ScriptModule(d, m)));
            }

            foreach (var (d, tr) in triggers)
            {
                var deps = tr.Dependencies.ToList();
                // The parent table is added as a dependency if it is missing, so a trigger on a
                // table being created or altered is emitted after that table.
                if (tr.ParentTable != null && !deps.Contains(tr.ParentTable, StringComparer.OrdinalIgnoreCase))
                    deps.Add(tr.ParentTable);
                nodes.Add(new Node(tr.Key, 3, deps, () => ScriptTrigger(d, tr)));
            }

            // Each Emit action appends its batches at this point, so the graph order becomes the
            // order of the script.
            foreach (var node in TopologicalOrder(nodes))
                node.Emit();

            // Runs after every table in the graph exists, so foreign keys among new and altered
            // tables can reference one another.
            CreateForeignKeys(createTables, alterTables);

            // Synonyms last: they may reference any object
            foreach (var d in Diffs(ObjectType.Synonym))
            {
                // Target-only synonyms return null here and are skipped; they were dropped in the
                // drop phase.
                var created = _src.Synonyms.FirstOrDefault(s => s.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
                if (created == null) continue;
                // A differing synonym is dropped and recreated rather than altered.
                if (d.Kind == DifferenceKind.Different)
                    Batch(ObjectScripter.ScriptDropSynonym(created), $"Drop synonym {created.QuotedName} (base object differs)");
                Batch(ObjectScripter.ScriptSynonym(created), $"Create synonym {created.QuotedName}");
            }

            if (_o.IncludePermissions)
            {
                // Revokes first: a revoke of a target-only DENY would also remove a new GRANT.
                if (_o.IncludeDrops)
                    foreach (var d in Diffs(ObjectType.Permission, DifferenceKind.OnlyInTarget))
                    {
                        // First throws when a target-only permission difference has no matching
                        // target permission.
                        var perm = _tgt.Permissions.First(p => p.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
                        // Permissions on a dropped object, column or grantee are removed along with it.
                        if (!SecurableDropped(perm.ColumnName is null ? perm.Securable : perm.Securable + "." + perm.ColumnName) && !_droppedObjects.Contains(perm.Grantee))
                            Batch(ObjectScripter.ScriptPermission(perm, revoke: true));
                    }
                foreach (var d in Diffs(ObjectType.Permission, DifferenceKind.OnlyInSource))
                    Batch(ObjectScripter.ScriptPermission(_src.Permissions.First(p => p.Key.Equals(d.Name, StringComparison.OrdinalIgnoreCase)), revoke: false), null);
            }

            if (_o.IncludeExtendedProperties)
            {
                // Extended property names are "{property} on {securable}".
                foreach (var d in Diffs(ObjectType.ExtendedProperty))
                {
                    // For example, "MS_Description on dbo.T" splits into "MS_Description" and
                    // "dbo.T", which FindExtendedProperty then matches case-insensitively.
                    var (pname, plevel) = SplitExtendedPropertyName(d.Name);
                    switch (d.Kind)
                    {
                        case DifferenceKind.OnlyInSource:
                            Batch(ObjectScripter.ScriptExtendedProperty(FindExtendedProperty(_src, pname, plevel), ExtendedPropertyAction.Add));
                            break;
                        case DifferenceKind.Different:
                            Batch(ObjectScripter.ScriptExtendedProperty(FindExtendedProperty(_src, pname, plevel), ExtendedPropertyAction.Update));
                            break;
                        case DifferenceKind.OnlyInTarget:
                            // Target-only properties are dropped only when drops are enabled and
                            // their securable, or the object that holds it, has not already been
                            // dropped.
                            if (_o.IncludeDrops && !SecurableDropped(plevel))
                                Batch(ObjectScripter.ScriptExtendedProperty(FindExtendedProperty(_tgt, pname, plevel), ExtendedPropertyAction.Drop));
                            break;
                    }
                }
            }

            // Comes after every object drop, so that schemas being removed have already been
            // emptied by the script.
            if (_o.IncludeDrops)
                foreach (var d in Diffs(ObjectType.Schema, DifferenceKind.OnlyInTarget))
                    Batch($"DROP SCHEMA {ObjectScripter.Q(d.Name)}", $"Drop schema [{d.Name}]");
        }

        /// <summary>
        /// True when the securable belongs to an object (the name up to the second part) or is
        /// the securable itself; those are removed along with the dropped object.
        /// </summary>
        private bool SecurableDropped(string securable)
        {
            // Cuts a dotted name down to its first two parts. For example, "dbo.Orders.Id" becomes
            // "dbo.Orders", while "dbo.Orders" and "Orders" stay unchanged; the method returns
            // true if either form has been dropped.
            var objName = securable.Split('.').Length >= 2
                ? string.Join(".", securable.Split('.').Take(2))
                : securable;
            return _droppedObjects.Contains(objName) || _droppedObjects.Contains(securable);
        }

        /// <summary>Splits "{property} on {securable}" into its parts.</summary>
        private static (string Name, string Securable) SplitExtendedPropertyName(string diffName)
        {
            // Splits at the first " on ", found with an ordinal search. If the text is missing,
            // the whole name becomes the property name.
            var idx = diffName.IndexOf(" on ", StringComparison.Ordinal);
            return idx >= 0
                ? (diffName[..idx], diffName[(idx + 4)..])
                : (diffName, "");
        }

        /// <summary>
        /// First throws if no property matches both the name and the securable.
        /// </summary>
        private static ExtendedPropertyInfo FindExtendedProperty(DatabaseSchema schema, string name, string securable) =>
            schema.ExtendedProperties.First(p => p.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && p.Securable.Equals(securable, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Walks every target table and drops a foreign key for one of these reasons: its table is
        /// dropped while its referenced table stays or is changed, its referenced table is dropped,
        /// its own or referenced columns are rebuilt, or the key is missing or different in the
        /// source. Each drop is recorded for CreateForeignKeys.
        /// </summary>
        private void DropForeignKeys(List<TableInfo> dropTables)
        {
            foreach (var tt in _tgt.Tables)
            {
                _srcTables.TryGetValue(tt.Key, out var st);
                var tableDropping = _droppedTables.Contains(tt.Key);
                var selected = Selected(ObjectType.Table, tt.Key);
                // Columns that are rebuilt or altered require the foreign keys on them to be
                // dropped first.
                var affected = st != null && selected ? AffectedColumns(st, tt) : [];

                // Source foreign keys are keyed with the comparer's key function, so the same
                // function decides which target key counts as the "same" constraint.
                var sourceFks = st == null ? new Dictionary<string, ForeignKeyInfo>() : DetailBuilder.ToDictionary(st.ForeignKeys, _cmp.GetForeignKeyKey);

                foreach (var fk in tt.ForeignKeys)
                {
                    var referencedDropped = _droppedTables.Contains(fk.ReferencedKey);
                    // FK selected for recreation: missing in the source or different there.
                    var fkSelectedAltered = selected && st != null && (!sourceFks.TryGetValue(_cmp.GetForeignKeyKey(fk), out var srcFk) || !_cmp.ForeignKeysEquivalent(srcFk, fk));
                    bool referencedAffected;
                    if (referencedDropped)
                        referencedAffected = false;
                    else if (_srcTables.TryGetValue(fk.ReferencedKey, out var refSrc) && _tgtTables.TryGetValue(fk.ReferencedKey, out var refTgt) && Selected(ObjectType.Table, fk.ReferencedKey))
                        referencedAffected = fk.Columns.Any(c => AffectedColumns(refSrc, refTgt).Contains(c.ReferencedColumn));
                    else
                        referencedAffected = false;

                    // FKs of a dropped table go away with the table.
                    if (tableDropping && !referencedDropped && !referencedAffected)
                        continue;

                    // An untouched foreign key on a kept table is skipped: its table and
                    // referenced table stay, and none of its columns change.
                    var columnAffected = fk.Columns.Any(c => affected.Contains(c.Column));
                    if (!tableDropping && !referencedDropped && !referencedAffected && !columnAffected && !fkSelectedAltered)
                        continue;

                    // FKs that no longer exist in the source are dropped only when drops are requested.
                    if (fkSelectedAltered && !_o.IncludeDrops && !sourceFks.ContainsKey(_cmp.GetForeignKeyKey(fk)))
                        continue;

                    Batch(ObjectScripter.ScriptDropForeignKey(tt, fk), $"Drop foreign key {ObjectScripter.Q(fk.Name)} on {tt.QuotedName}");
                    // Recording the drop lets CreateForeignKeys add the key back even when the
                    // target already lists it.
                    _droppedForeignKeys.Add($"{tt.Key}:{fk.Name}");
                }
            }
        }

        /// <summary>
        /// Works in three passes. New tables get all their source foreign keys. Existing tables get
        /// keys that are missing or were dropped, taken from the source definition. Tables that are
        /// target-only or unselected get their dropped keys back in their target form.
        /// </summary>
        private void CreateForeignKeys(List<TableInfo> createTables, List<TableInfo> alterTables)
        {
            // New tables get their full constraint set
            foreach (var t in createTables)
                foreach (var fk in t.ForeignKeys)
                    if (TableWillExist(fk.ReferencedKey))
                        Batch(ObjectScripter.ScriptForeignKey(t, fk), $"Add foreign key {ObjectScripter.Q(fk.Name)} on {t.QuotedName}");
                    else
                        _warnings.Add($"Foreign key {fk.Name} on {t.Key} skipped: referenced table {fk.ReferencedKey} does not exist in the target.");

            // Existing tables: create FKs that are missing in the target or were dropped above.
            foreach (var tgtT in _tgt.Tables)
            {
                // Skips target-only tables and tables being dropped; both are covered by other
                // passes or go away entirely.
                if (!_srcTables.TryGetValue(tgtT.Key, out var srcT) || _droppedTables.Contains(tgtT.Key)) continue;
                var targetFks = DetailBuilder.ToDictionary(tgtT.ForeignKeys, _cmp.GetForeignKeyKey);
                var tableSelected = Selected(ObjectType.Table, tgtT.Key);
                foreach (var fk in srcT.ForeignKeys)
                {
                    var key = _cmp.GetForeignKeyKey(fk);
                    var existsInTarget = targetFks.TryGetValue(key, out var existingFk);
                    // FKs dropped above need recreating even when they exist in the target.
                    var dropped = existsInTarget && _droppedForeignKeys.Contains($"{tgtT.Key}:{existingFk!.Name}");
                    var needs = !existsInTarget || dropped;
                    if (!needs)
                        continue;
                    // A key missing from the target is added only when its table is selected.
                    // Dropped keys are recreated whatever the selection.
                    if (!existsInTarget && !tableSelected)
                        continue;
                    if (!TableWillExist(fk.ReferencedKey))
                    {
                        _warnings.Add($"Foreign key {fk.Name} on {srcT.Key} skipped: referenced table {fk.ReferencedKey} does not exist in the target.");
                        continue;
                    }
                    Batch(ObjectScripter.ScriptForeignKey(srcT, fk), $"Add foreign key {ObjectScripter.Q(fk.Name)} on {srcT.QuotedName}");
                }
            }

            // FKs dropped above on target-only or unselected tables that the source does not
            // recreate are added back as they were.
            foreach (var tgtT in _tgt.Tables.Where(t => !_droppedTables.Contains(t.Key)))
            {
                // Only tables that are absent from the source, or unselected, are handled here;
                // the previous pass covered the rest.
                if (_srcTables.TryGetValue(tgtT.Key, out var srcT) && Selected(ObjectType.Table, tgtT.Key)) continue;
                var sourceFks = srcT == null ? new Dictionary<string, ForeignKeyInfo>() : DetailBuilder.ToDictionary(srcT.ForeignKeys, _cmp.GetForeignKeyKey);
                foreach (var fk in tgtT.ForeignKeys)
                    if (_droppedForeignKeys.Contains($"{tgtT.Key}:{fk.Name}") && !sourceFks.ContainsKey(_cmp.GetForeignKeyKey(fk)) && TableWillExist(fk.ReferencedKey))
                        Batch(ObjectScripter.ScriptForeignKey(tgtT, fk), $"Add foreign key {ObjectScripter.Q(fk.Name)} on {tgtT.QuotedName}");
            }
        }

        /// <summary>
        /// True if the table is in the target and not dropped, or in the source and selected. For
        /// example, a selected source-only table counts, but an unselected one does not.
        /// </summary>
        private bool TableWillExist(string key) =>
            (_tgtTables.ContainsKey(key) && !_droppedTables.Contains(key)) || (_srcTables.ContainsKey(key) && Selected(ObjectType.Table, key));

        /// <summary>
        /// Columns that are replaced by dropping and adding (data loss) or otherwise rebuilt in
        /// ALTER TABLE, which requires dependent indexes, defaults, checks and foreign keys to
        /// be dropped first.
        /// </summary>
        private HashSet<string> AffectedColumns(TableInfo st, TableInfo tt)
        {
            // The cache is keyed on the target table key alone; callers pair each key with the
            // same source and target tables.
            if (_affectedCache.TryGetValue(tt.Key, out var cached)) return cached;
            var result = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var srcByName = DetailBuilder.ToDictionary(st.Columns, c => c.Name);
            foreach (var tc in tt.Columns)
            {
                // A column that exists only in the target counts as affected only when drops are
                // enabled, because only then is it removed.
                if (!srcByName.TryGetValue(tc.Name, out var sc)) { if (_o.IncludeDrops) result.Add(tc.Name); continue; }
                // A column counts as affected if it needs a rebuild or its type, nullability,
                // collation or sparseness changes.
                if (RequiresRebuild(sc, tc) || !ColumnDefinitionEquivalent(sc, tc))
                    result.Add(tc.Name);
            }
            _affectedCache[tt.Key] = result;
            return result;
        }

        /// <summary>
        /// Identity, computed expression, row guid, filestream and generated-always attributes
        /// cannot be changed with ALTER COLUMN.
        /// </summary>
        private static bool RequiresRebuild(ColumnInfo s, ColumnInfo t) =>
            s.IsIdentity != t.IsIdentity ||
            s.IsComputed != t.IsComputed ||
            (s.IsComputed && !string.Equals(s.ComputedDefinition, t.ComputedDefinition, StringComparison.OrdinalIgnoreCase)) ||
            s.IsRowGuidCol != t.IsRowGuidCol ||
            s.IsFileStream != t.IsFileStream ||
            s.GeneratedAlwaysType != t.GeneratedAlwaysType;

        /// <summary>
        /// Defaults are added/dropped separately, so they are excluded here.
        /// </summary>
        private bool ColumnDefinitionEquivalent(ColumnInfo s, ColumnInfo t)
        {
            // Data types are compared as plain strings, ignoring case, so "nvarchar(50)" and
            // "nvarchar(100)" differ.
            if (!s.DataType.Equals(t.DataType, StringComparison.OrdinalIgnoreCase)) return false;
            if (s.IsNullable != t.IsNullable) return false;
            // Collation counts only when the comparer's options do not ignore it.
            if (!_cmp.Options.IgnoreCollation && !string.Equals(s.Collation, t.Collation, StringComparison.OrdinalIgnoreCase)) return false;
            if (s.IsSparse != t.IsSparse) return false;
            return true;
        }

        /// <summary>
        /// Works in three steps: drop indexes and checks that differ or touch affected columns,
        /// then drop, add, alter and re-default columns, then recreate what was dropped and create
        /// what is new. Step 1 must come first, because a dependent index or check blocks changes
        /// to its column.
        /// </summary>
        private void AlterTable(TableInfo st, TableInfo tt)
        {
            var tableName = st.QuotedName;

            // Table-level differences that ALTER TABLE cannot resolve are reported instead.
            foreach (var pd in _cmp.TablePropertyDifferences(st, tt))
                _warnings.Add($"Table {st.Key}: property {pd.Path} differs ({pd.SourceValue} vs {pd.TargetValue}) and is not changed by this script.");

            var srcColumns = DetailBuilder.ToDictionary(st.Columns, c => c.Name);
            var tgtColumns = DetailBuilder.ToDictionary(tt.Columns, c => c.Name);
            var affected = AffectedColumns(st, tt);

            var srcIndexes = DetailBuilder.ToDictionary(st.Indexes, _cmp.GetIndexKey);
            var tgtIndexes = DetailBuilder.ToDictionary(tt.Indexes, _cmp.GetIndexKey);
            var srcChecks = DetailBuilder.ToDictionary(st.CheckConstraints, _cmp.GetCheckKey);
            var tgtChecks = DetailBuilder.ToDictionary(tt.CheckConstraints, _cmp.GetCheckKey);

            // 1. Drop indexes/constraints that are removed, different in the target, or reference
            //    changed columns (which must be dropped before ALTER COLUMN can resolve them).
            var dropIndexFirst = new List<string>();
            foreach (var (key, ti) in tgtIndexes)
            {
                var exists = srcIndexes.TryGetValue(key, out var si);
                // An index is also affected through its filter text, which is searched for the
                // bracketed column name. For example, filter "([Status]=(1))" references an
                // affected "Status".
                var refsAffected = ti.KeyColumns.Any(c => affected.Contains(c.Name)) || ti.IncludedColumns.Any(c => affected.Contains(c))
                    || (ti.FilterDefinition != null && affected.Any(c => ti.FilterDefinition.Contains($"[{c}]", StringComparison.OrdinalIgnoreCase)));
                // An index that matches the source and touches no affected column is left in
                // place.
                if (exists && _cmp.IndexesEquivalent(si!, ti) && !refsAffected) continue;
                // An index that exists only in the target stays when drops are off, unless it
                // touches an affected column.
                if (!exists && !_o.IncludeDrops && !refsAffected) continue;
                var what = ti.IsConstraint ? "constraint" : "index";
                var sqlDrop = ObjectScripter.ScriptDropIndex(tt, ti);
                Batch(sqlDrop, $"Drop {what} {ObjectScripter.Q(ti.Name)} on {tableName}");
                // Only indexes that also exist in the source are queued for recreation;
                // target-only ones stay dropped.
                if (exists) dropIndexFirst.Add(key);
            }

            var dropCheckFirst = new List<string>();
            foreach (var (key, tc) in tgtChecks)
            {
                var exists = srcChecks.TryGetValue(key, out var sc);
                // A check references a column when its definition contains the bracketed name,
                // matched case-insensitively.
                var refsAffected = affected.Any(c => tc.Definition.Contains($"[{c}]", StringComparison.OrdinalIgnoreCase));
                if (exists && _cmp.ChecksEquivalent(sc!, tc) && !refsAffected) continue;
                if (!exists && !_o.IncludeDrops && !refsAffected) continue;
                Batch(ObjectScripter.ScriptDropCheck(tt, tc), $"Drop check constraint {ObjectScripter.Q(tc.Name)} on {tableName}");
                if (exists) dropCheckFirst.Add(key);
            }

            // 2. Columns: drop removed ones, add missing ones, alter/rebuild changed ones.
            foreach (var tc in tt.Columns.OrderBy(c => c.Ordinal))
            {
                var exists = srcColumns.TryGetValue(tc.Name, out var sc);
                if (exists && !RequiresRebuild(sc!, tc)) continue;
                if (!exists && !_o.IncludeDrops) continue;
                if (tc.DefaultName != null)
                    Batch(ObjectScripter.ScriptDropDefault(tt, tc), $"Drop default of column {ObjectScripter.Q(tc.Name)} on {tableName}");
                Batch(ObjectScripter.ScriptDropColumn(tt, tc), $"Drop column {ObjectScripter.Q(tc.Name)} on {tableName} -- WARNING: data in this column will be lost");
                // Recording "table.column" lets later phases skip permissions and extended
                // properties on this column.
                _droppedObjects.Add($"{tt.Key}.{tc.Name}");
            }

            // Columns that are new, or that were dropped above for a rebuild, are added back from
            // the source definition. All others are altered in place.
            foreach (var sc in st.Columns.OrderBy(c => c.Ordinal))
            {
                var exists = tgtColumns.TryGetValue(sc.Name, out var tc);
                if (!exists || RequiresRebuild(sc, tc!))
                {
                    // Warns only for a NOT NULL column with no default, identity or computed
                    // value, because filling existing rows needs one of those.
                    if (!sc.IsNullable && !sc.IsComputed && sc.DefaultDefinition == null && !sc.IsIdentity)
                        _warnings.Add($"Table {st.Key}: column {sc.Name} is added as NOT NULL without a default; this fails if the table contains rows.");
                    Batch(ObjectScripter.ScriptAddColumn(st, sc, _s), $"Add column {ObjectScripter.Q(sc.Name)} to {tableName}");
                    continue;
                }

                // The default is dropped and added back when it differs, and when the column is altered (a default blocks ALTER COLUMN).
                var defaultDifferent = !_cmp.Options.NormalizeDefinition(sc.DefaultDefinition).Equals(_cmp.Options.NormalizeDefinition(tc!.DefaultDefinition), StringComparison.Ordinal)
                    || (sc.DefaultName != null && tc.DefaultName != null && !sc.DefaultIsSystemNamed && !tc.DefaultIsSystemNamed && !sc.DefaultName.Equals(tc.DefaultName, StringComparison.OrdinalIgnoreCase))
                    || (tc.DefaultName != null && !ColumnDefinitionEquivalent(sc, tc));

                if (defaultDifferent && tc.DefaultName != null)
                    Batch(ObjectScripter.ScriptDropDefault(tt, tc), $"Drop default of column {ObjectScripter.Q(tc.Name)} on {tableName}");

                // Computed columns are skipped, because a change to them already forces a rebuild
                // and was handled above.
                if (!ColumnDefinitionEquivalent(sc, tc) && !sc.IsComputed)
                {
                    if (!sc.IsNullable && tc.IsNullable)
                        _warnings.Add($"Table {st.Key}: column {sc.Name} becomes NOT NULL; this fails if the column contains NULL values.");
                    if (!sc.DataType.Equals(tc.DataType, StringComparison.OrdinalIgnoreCase))
                        _warnings.Add($"Table {st.Key}: column {sc.Name} changes from {tc.DataType} to {sc.DataType}; data may be truncated or the conversion may fail.");
                    Batch(ObjectScripter.ScriptAlterColumn(st, sc), $"Alter column {ObjectScripter.Q(sc.Name)} on {tableName}");
                }

                // Added after the ALTER COLUMN, so the new default applies to the column's final
                // definition.
                if (defaultDifferent && sc.DefaultDefinition != null)
                    Batch(ObjectScripter.ScriptAddDefault(st, sc), $"Add default for column {ObjectScripter.Q(sc.Name)} on {tableName}");
            }

            // 3. Recreate changed/added indexes and checks
            foreach (var (key, si) in srcIndexes.OrderByDescending(p => p.Value.IsPrimaryKey).ThenByDescending(p => p.Value.IsClustered).ThenBy(p => p.Key))
            {
                // An index present in the target is recreated only if step 1 dropped it.
                if (tgtIndexes.ContainsKey(key) && !dropIndexFirst.Contains(key)) continue;
                var what = si.IsConstraint ? "constraint" : "index";
                var sqlCreate = _s.ScriptIndex(st, si);
                Batch(sqlCreate, $"Create {what} {ObjectScripter.Q(si.Name)} on {tableName}");
                // A disabled source index is created and then disabled in a separate batch.
                if (si.IsDisabled)
                    Batch($"ALTER INDEX {ObjectScripter.Q(si.Name)} ON {tableName} DISABLE");
            }

            foreach (var (key, sc) in srcChecks)
            {
                // A check present in the target is recreated only if step 1 dropped it.
                if (tgtChecks.ContainsKey(key) && !dropCheckFirst.Contains(key)) continue;
                Batch(ObjectScripter.ScriptCheck(st, sc), $"Add check constraint {ObjectScripter.Q(sc.Name)} on {tableName}");
            }
        }

        /// <summary>
        /// A module whose kind changed, or where either side is CLR, is dropped and created. Other
        /// differing modules get a create-or-alter, and new modules a plain create. The drop here
        /// is not recorded in _droppedObjects.
        /// </summary>
        private void ScriptModule(ObjectDifference d, ModuleInfo m)
        {
            var kind = m.ObjectType.ToString().ToLowerInvariant();
            if (d.Kind == DifferenceKind.Different)
            {
                var target = _tgt.Modules.First(x => x.Key.Equals(m.Key, StringComparison.OrdinalIgnoreCase) && x.ObjectType == m.ObjectType);
                if (target.Kind != m.Kind || target.IsClr || m.IsClr)
                {
                    Batch(ObjectScripter.ScriptDropModule(target), $"Drop {kind} {m.QuotedName} (kind differs)");
                    Batch(_s.ScriptModule(m, createOrAlter: false), $"Create {kind} {m.QuotedName}");
                }
                else
                    Batch(_s.ScriptModule(m, createOrAlter: true), $"Alter {kind} {m.QuotedName}");
            }
            else
                Batch(_s.ScriptModule(m, createOrAlter: false), $"Create {kind} {m.QuotedName}");
        }

        private void ScriptTrigger(ObjectDifference d, TriggerInfo tr)
        {
            if (d.Kind == DifferenceKind.Different)
            {
                var target = _tgt.Triggers.First(x => x.Key.Equals(tr.Key, StringComparison.OrdinalIgnoreCase));
                // When only the enabled state differs and the normalized definitions match, the
                // trigger is enabled or disabled instead of being redefined.
                if (target.IsDisabled != tr.IsDisabled && _cmp.Options.NormalizeDefinition(target.Definition) == _cmp.Options.NormalizeDefinition(tr.Definition))
                    Batch(ObjectScripter.ScriptTriggerState(tr), $"{(tr.IsDisabled ? "Disable" : "Enable")} trigger {tr.QuotedName}");
                else
                    Batch(_s.ScriptTrigger(tr, createOrAlter: true), $"Alter trigger {tr.QuotedName}");
            }
            else
                Batch(_s.ScriptTrigger(tr, createOrAlter: false), $"Create trigger {tr.QuotedName}");
        }

        /// <summary>
        /// Users come before roles, so a user dropped here is already in _droppedObjects when role
        /// member drops are filtered.
        /// </summary>
        private void ScriptSecurity()
        {
            foreach (var d in Diffs(ObjectType.User))
            {
                var su = _src.Users.FirstOrDefault(u => u.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
                switch (d.Kind)
                {
                    case DifferenceKind.OnlyInSource:
                        Batch(ObjectScripter.ScriptUser(su!), $"Create user [{d.Name}]");
                        break;
                    case DifferenceKind.Different:
                        Batch(ObjectScripter.ScriptAlterUser(su!), $"Alter user [{d.Name}]");
                        break;
                    case DifferenceKind.OnlyInTarget:
                        if (_o.IncludeDrops)
                        {
                            Batch(ObjectScripter.ScriptDropUser(_tgt.Users.First(u => u.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase))), $"Drop user [{d.Name}]");
                            // Recording the user prevents later role-member drops and permission
                            // revokes for it.
                            _droppedObjects.Add(d.Name);
                        }
                        break;
                }
            }

            foreach (var d in Diffs(ObjectType.Role))
            {
                var sr = _src.Roles.FirstOrDefault(r => r.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
                var tr = _tgt.Roles.FirstOrDefault(r => r.Name.Equals(d.Name, StringComparison.OrdinalIgnoreCase));
                switch (d.Kind)
                {
                    case DifferenceKind.OnlyInSource:
                        Batch(ObjectScripter.ScriptRole(sr!, includeMembers: true), $"Create role [{d.Name}]");
                        break;
                    case DifferenceKind.Different:
                        // Adds source members that are missing from the target role, matching
                        // names case-insensitively.
                        foreach (var m in sr!.Members.Where(m => !tr!.Members.Contains(m, StringComparer.OrdinalIgnoreCase)))
                            Batch(ObjectScripter.ScriptAddMember(sr.Name, m));
                        if (_o.IncludeDrops)
                            foreach (var m in tr!.Members.Where(m => !sr.Members.Contains(m, StringComparer.OrdinalIgnoreCase) && !_droppedObjects.Contains(m)))
                                Batch(ObjectScripter.ScriptDropMember(sr.Name, m));
                        // Ownership changes are scripted only for non-fixed roles whose source
                        // owner is set and differs from the target's.
                        if (!sr.IsFixedRole && sr.Owner != null && !string.Equals(sr.Owner, tr!.Owner, StringComparison.OrdinalIgnoreCase))
                            Batch($"ALTER AUTHORIZATION ON ROLE::{ObjectScripter.Q(sr.Name)} TO {ObjectScripter.Q(sr.Owner)}");
                        break;
                    case DifferenceKind.OnlyInTarget:
                        // Members are removed before the role is dropped, skipping already dropped
                        // principals. Fixed roles are never dropped.
                        if (_o.IncludeDrops && !tr!.IsFixedRole)
                        {
                            foreach (var m in tr.Members.Where(m => !_droppedObjects.Contains(m)))
                                Batch(ObjectScripter.ScriptDropMember(tr.Name, m));
                            Batch(ObjectScripter.ScriptDropRole(tr), $"Drop role [{d.Name}]");
                            _droppedObjects.Add(tr.Name);
                        }
                        break;
                }
            }
        }

        /// <summary>
        /// Emits nodes layer by layer: each round takes every node whose remaining dependencies are
        /// all gone. Self-references and dependencies outside the node set are ignored, so, for
        /// example, a trigger on an unchanged table has no blocking dependency.
        /// </summary>
        private List<Node> TopologicalOrder(List<Node> nodes)
        {
            var byKey = new Dictionary<string, Node>(StringComparer.OrdinalIgnoreCase);
            foreach (var n in nodes)
                byKey.TryAdd(n.Key, n);

            var remaining = new HashSet<string>(byKey.Keys, StringComparer.OrdinalIgnoreCase);
            var result = new List<Node>();
            while (remaining.Count > 0)
            {
                var ready = remaining.Select(k => byKey[k])
                    .Where(n => !n.Dependencies.Any(d => remaining.Contains(d) && !d.Equals(n.Key, StringComparison.OrdinalIgnoreCase)))
                    .OrderBy(n => n.Rank).ThenBy(n => n.Key, StringComparer.OrdinalIgnoreCase).ToList();
                // No node is ready, so the rest form a cycle or depend on one. They are emitted in
                // rank and key order, with a warning that names them.
                if (ready.Count == 0)
                {
                    // Circular dependency: emit the rest in a stable order and warn.
                    var rest = remaining.Select(k => byKey[k]).OrderBy(n => n.Rank).ThenBy(n => n.Key, StringComparer.OrdinalIgnoreCase).ToList();
                    _warnings.Add($"Circular dependencies detected between: {string.Join(", ", rest.Select(n => n.Key))}. Review the order of these objects.");
                    result.AddRange(rest);
                    break;
                }
                foreach (var n in ready)
                {
                    result.Add(n);
                    remaining.Remove(n.Key);
                }
            }
            return result;
        }

        /// <summary>
        /// Orders modules so that dependent objects are dropped before the objects they
        /// depend on (referencing objects first).
        /// </summary>
        private static List<ModuleInfo> ReverseDependencyOrder(List<ModuleInfo> modules)
        {
            var keys = new HashSet<string>(modules.Select(m => m.Key), StringComparer.OrdinalIgnoreCase);
            var result = new List<ModuleInfo>();
            var remaining = modules.ToList();
            while (remaining.Count > 0)
            {
                // Dependencies between modules, within this set only.
                var referenced = new HashSet<string>(remaining.SelectMany(m => m.Dependencies).Where(keys.Contains), StringComparer.OrdinalIgnoreCase);
                var ready = remaining.Where(m => !referenced.Contains(m.Key)).OrderBy(m => m.Key, StringComparer.OrdinalIgnoreCase).ToList();
                if (ready.Count == 0)
                {
                    result.AddRange(remaining.OrderBy(m => m.Key, StringComparer.OrdinalIgnoreCase));
                    break;
                }
                result.AddRange(ready);
                foreach (var m in ready)
                    remaining.Remove(m);
            }
            return result;
        }

        /// <summary>
        /// Writes a header comment with the schema display names, the local time, the batch count
        /// and each distinct warning. If there are batches, it then adds session settings, an
        /// optional transaction and each batch followed by GO.
        /// </summary>
        public string Render()
        {
            var sb = new StringBuilder();
            sb.AppendLine("/*");
            sb.AppendLine("    RalteVia Compare deployment script");
            sb.AppendLine($"    Source: {_src.DisplayName}");
            sb.AppendLine($"    Target: {_tgt.DisplayName}");
            sb.AppendLine($"    Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"    Statements: {_batches.Count}");
            if (_warnings.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("    WARNINGS:");
                foreach (var w in _warnings.Distinct())
                    sb.AppendLine("    - " + w);
            }
            sb.AppendLine("*/");

            // With no batches, only the header and a note are returned: no SET statements and no
            // transaction.
            if (_batches.Count == 0)
            {
                sb.AppendLine("-- No changes required.");
                return sb.ToString();
            }

            // Session options are set once at the top, before any batch or transaction.
            sb.AppendLine("SET NUMERIC_ROUNDABORT OFF");
            sb.AppendLine("SET ANSI_PADDING, ANSI_WARNINGS, CONCAT_NULL_YIELDS_NULL, ARITHABORT, QUOTED_IDENTIFIER, ANSI_NULLS ON");
            sb.AppendLine("SET XACT_ABORT ON");
            sb.AppendLine("GO");
            if (_o.UseTransaction)
            {
                sb.AppendLine("BEGIN TRANSACTION");
                sb.AppendLine("GO");
            }

            foreach (var batch in _batches)
            {
                sb.AppendLine(batch);
                sb.AppendLine("GO");
                if (_o.UseTransaction)
                {
                    // Stop executing further batches if one fails, but keep the transaction open
                    // so the close block below can still commit or roll it back.
                    sb.AppendLine("IF @@ERROR <> 0 SET NOEXEC ON\nGO");
                }
            }

            if (_o.UseTransaction)
            {
                sb.AppendLine("COMMIT TRANSACTION");
                sb.AppendLine("GO");
                sb.AppendLine("IF @@ERROR <> 0 SET NOEXEC ON");
                sb.AppendLine("GO");
                sb.AppendLine("DECLARE @Success AS BIT");
                sb.AppendLine("SET @Success = 1");
                sb.AppendLine("SET NOEXEC OFF");
                sb.AppendLine("IF (@Success = 1) PRINT 'The database update succeeded'");
                sb.AppendLine("ELSE BEGIN");
                sb.AppendLine("    IF @@TRANCOUNT > 0 ROLLBACK TRANSACTION");
                sb.AppendLine("    PRINT 'The database update failed'");
                sb.AppendLine("END");
                sb.AppendLine("GO");
            }

            return sb.ToString();
        }

        /// <summary>
        /// Emit defers scripting until TopologicalOrder has placed the node. Dependencies are keys
        /// matched case-insensitively against other nodes' keys.
        /// </summary>
        private sealed record Node(string Key, int Rank, IReadOnlyList<string> Dependencies, Action Emit);
    }
}
