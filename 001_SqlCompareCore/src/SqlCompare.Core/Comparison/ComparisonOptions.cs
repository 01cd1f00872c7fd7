using System.Text.RegularExpressions;
using SqlCompare.Core.Model;
using SqlCompare.Core.Text;

namespace SqlCompare.Core.Comparison;

/// <summary>
/// Controls which objects are compared and which differences are ignored.
/// </summary>
public sealed class ComparisonOptions
{
    /// <summary>When non-null, only these object types are compared.</summary>
    public HashSet<ObjectType>? IncludeTypes { get; set; }

    /// <summary>Object types that are never compared.</summary>
    public HashSet<ObjectType> ExcludeTypes { get; } = new();

    /// <summary>Schema name filters (wildcards supported). Empty = all schemas.</summary>
    public List<string> IncludeSchemas { get; } = new();

    /// <summary>Schemas to skip (wildcards supported).</summary>
    public List<string> ExcludeSchemas { get; } = new();

    /// <summary>Object name filters in <c>schema.name</c> form (wildcards supported).</summary>
    public List<string> IncludeObjects { get; } = new();

    /// <summary>Object names to skip in <c>schema.name</c> form (wildcards supported).</summary>
    public List<string> ExcludeObjects { get; } = new();

    /// <summary>Collapse whitespace/line-ending differences in definitions. Default on.</summary>
    public bool IgnoreWhitespace { get; set; } = true;

    /// <summary>Case-insensitive comparison of definitions (for case-sensitive servers).</summary>
    public bool IgnoreCase { get; set; }

    /// <summary>Strip SQL comments before comparing definitions.</summary>
    public bool IgnoreComments { get; set; }

    /// <summary>Ignore column collation and identity seed/increment differences.</summary>
    public bool IgnoreCollation { get; set; }

    /// <summary>Ignore the filegroup a table/index/trigger resides on (common when comparing the
    /// same schema across servers/environments that use different storage layouts). Default on.</summary>
    public bool IgnoreFileGroups { get; set; } = true;

    /// <summary>Ignore index fill factor differences.</summary>
    public bool IgnoreFillFactor { get; set; }

    /// <summary>Ignore data compression (ROW/PAGE) differences.</summary>
    public bool IgnoreDataCompression { get; set; }

    /// <summary>Compare column order using column name rather than ordinal. Default: ordinal.</summary>
    public bool IgnoreColumnOrder { get; set; }

    /// <summary>Ignore sequence/identity seed values.</summary>
    public bool IgnoreIdentitySeed { get; set; }

    /// <summary>Ignore system named constraint names (DF__Foo__Bar__ABC123) — compare them
    /// positionally instead. Default on, so the same table declared on different servers
    /// (where SQL Server auto-generates different content-addressed constraint suffixes)
    /// doesn't look modified. Explicit or ALTER TABLE-added (not system-named) constraints
    /// still compare by name.</summary>
    public bool IgnoreSystemNamedConstraintNames { get; set; } = true;

    /// <summary>Ignore sequence current values. Default on (value is volatile).</summary>
    public bool IgnoreSequenceCurrentValue { get; set; } = true;

    /// <summary>Ignore check constraint "is trusted" flag.</summary>
    public bool IgnoreNotTrusted { get; set; }

    /// <summary>Ignore SET ANSI_NULLS / SET QUOTED_IDENTIFIER in module text.</summary>
    public bool IgnoreAnsiQuotedSettings { get; set; }

    /// <summary>Ignore index lock options (ALLOW_ROW_LOCKS, ALLOW_PAGE_LOCKS).</summary>
    public bool IgnoreLockOptions { get; set; }

    /// <summary>Ignore schema owner differences.</summary>
    public bool IgnoreSchemaOwners { get; set; }

    /// <summary>Ignore database user login/SID mapping differences.</summary>
    public bool IgnoreUserLoginMappings { get; set; }

    /// <summary>Only include databases matching these names (wildcards). Empty = all databases.</summary>
    public List<string> IncludeDatabases { get; } = new();

    /// <summary>Skip databases matching these names (wildcards).</summary>
    public List<string> ExcludeDatabases { get; } = new();

    /// <summary>Include built-in system databases (master, msdb, tempdb, model). Default off.</summary>
    public bool IncludeSystemDatabases { get; set; }

    /// <summary>Ignore database file path differences. Default off.</summary>
    public bool IgnoreDatabaseFilePaths { get; set; }

    /// <summary>Ignore database file size differences (DataSpaceUsed, LogSpaceUsed, MaxSize, Growth). Default on.</summary>
    public bool IgnoreDatabaseFileSizes { get; set; } = true;

    /// <summary>Ignore server hardware/operating context differences (CPU count, memory, NUMA, worker threads).</summary>
    public bool IgnoreServerHardware { get; set; }

    /// <summary>Ignore server path differences (error log path, backup directory, master path).</summary>
    public bool IgnoreServerPaths { get; set; }

    /// <summary>Ignore server version/patch differences (edition, product level, version, machine name, etc.).</summary>
    public bool IgnoreServerVersion { get; set; }

    /// <summary>Ignore fixed server role membership differences (sysadmin, dbcreator, etc.).</summary>
    public bool IgnoreFixedServerRoleMembership { get; set; }

    /// <summary>Ignore execution-variant values in server configuration: <c>value_in_use</c> (config settings) and runtimes/startup/running/CPU (trace flags). Setting-style change types are not affected.</summary>
    public bool IgnoreConfigurationValueInUse { get; set; }

    /// <summary>Max example differences reported per changed table in data comparison.</summary>
    public int MaxRowDifferencesPerTable { get; set; } = 100;

    /// <summary>Counts-only mode: report added/removed/changed counts without per-object row data.</summary>
    public bool CountsOnly { get; set; }

    /// <summary>Column names (wildcards supported) that are ignored during comparison.</summary>
    public List<string> IgnoreColumns { get; } = new();

    /// <summary>Per-table key column overrides: <c>schema.table</c> → key columns.</summary>
    public Dictionary<string, string[]> KeyOverrides { get; } =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Exclusion wins over inclusion. A null IncludeTypes means every type, but an empty, non-null
    /// set lets no type through.
    /// </summary>
    public bool IsTypeIncluded(ObjectType type)
    {
        if (ExcludeTypes.Contains(type)) return false;
        return IncludeTypes is null || IncludeTypes.Contains(type);
    }

    /// <summary>
    /// Exclusion is checked first, so a schema matching both lists is skipped. An empty include
    /// list accepts every schema not excluded.
    /// </summary>
    public bool IsSchemaIncluded(string schema)
    {
        if (ExcludeSchemas.Any(p => WildcardMatcher.IsMatch(p, schema))) return false;
        return IncludeSchemas.Count == 0
            || IncludeSchemas.Any(p => WildcardMatcher.IsMatch(p, schema));
    }

    public bool IsObjectIncluded(string schema, string name)
    {
        // The schema filter runs first, so an object in an excluded schema stays out even when an
        // IncludeObjects pattern names it.
        if (!IsSchemaIncluded(schema)) return false;
        if (ExcludeObjects.Any(p => WildcardMatcher.MatchesObject(p, schema, name))) return false;
        return IncludeObjects.Count == 0
            || IncludeObjects.Any(p => WildcardMatcher.MatchesObject(p, schema, name));
    }

    /// <summary>Returns whether a database should be included in comparison by its name. System
    /// databases (master, msdb, tempdb, model) are excluded by default unless IncludeSystemDatabases
    /// is enabled.</summary>
    public bool IsDatabaseIncluded(string name, bool isSystem)
    {
        // System databases are rejected before any pattern is tried, so IncludeDatabases naming
        // "master" brings it in only when IncludeSystemDatabases is also set.
        if (isSystem && !IncludeSystemDatabases) return false;
        if (ExcludeDatabases.Any(p => WildcardMatcher.IsMatch(p, name))) return false;
        return IncludeDatabases.Count == 0
            || IncludeDatabases.Any(p => WildcardMatcher.IsMatch(p, name));
    }

    /// <summary>Returns whether a column should be ignored during comparison. Matches against the
    /// bare column name (not schema.table.column) and supports wildcards.</summary>
    public bool IsColumnIgnored(string column)
        => IgnoreColumns.Any(p => WildcardMatcher.IsMatch(p, column));

    /// <summary>Normalizes definition text per options (whitespace, comments, case, CREATE OR
    /// ALTER) so keyword/casing, spacing, and line-ending differences in DDL are not reported.
    /// Always applied, even when whitespace ignoring is off.</summary>
    public string NormalizeDefinition(string text)
    {
        // The replacement keeps the first six characters of the match itself, so "Create  Or
        // Alter" becomes "Create" with its casing preserved. Only the first match is rewritten;
        // later occurrences, such as inside string literals, stay as they are.
        string normalized = SqlTextNormalizer.Normalize(text, IgnoreWhitespace, IgnoreCase, IgnoreComments);
        // Scripting can emit CREATE OR ALTER where the database text says CREATE
        // (or vice versa); the keyword itself is not a meaningful difference.
        return CreateOrAlter.Replace(normalized,
            m => m.Value[.."CREATE".Length], 1);
    }

    // Matches CREATE OR ALTER across any whitespace run, in any casing.
    private static readonly Regex CreateOrAlter = new Regex(@"\bCREATE\s+OR\s+ALTER\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>Only the options that differ from their defaults, for the session metadata.
    /// Type lists, filter patterns and ignored columns are joined.</summary>
    public SortedDictionary<string, string> Describe()
    {
        // The defaults passed to Flag below, and the 100 for MaxRowDifferencesPerTable, must match
        // the property initializers. If a default changes in only one place, Describe will report
        // the new default as a change or drop a real one. Keys sort case-insensitively, so the
        // metadata order is stable.
        var d = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        void Flag(string name, bool value, bool defaultValue)
        {
            // Only values that differ from their default are recorded, so options left entirely at
            // defaults yield an empty dictionary.
            if (value != defaultValue)
                d[name] = value ? "on" : "off";
        }
        Flag(nameof(IgnoreWhitespace), IgnoreWhitespace, true);
        Flag(nameof(IgnoreCase), IgnoreCase, false);
        Flag(nameof(IgnoreComments), IgnoreComments, false);
        Flag(nameof(IgnoreCollation), IgnoreCollation, false);
        Flag(nameof(IgnoreFileGroups), IgnoreFileGroups, true);
        Flag(nameof(IgnoreFillFactor), IgnoreFillFactor, false);
        Flag(nameof(IgnoreDataCompression), IgnoreDataCompression, false);
        Flag(nameof(IgnoreColumnOrder), IgnoreColumnOrder, false);
        Flag(nameof(IgnoreIdentitySeed), IgnoreIdentitySeed, false);
        Flag(nameof(IgnoreSystemNamedConstraintNames), IgnoreSystemNamedConstraintNames, true);
        Flag(nameof(IgnoreNotTrusted), IgnoreNotTrusted, false);
        Flag(nameof(IgnoreSequenceCurrentValue), IgnoreSequenceCurrentValue, true);
        Flag(nameof(IgnoreAnsiQuotedSettings), IgnoreAnsiQuotedSettings, false);
        Flag(nameof(IgnoreLockOptions), IgnoreLockOptions, false);
        Flag(nameof(IgnoreSchemaOwners), IgnoreSchemaOwners, false);
        Flag(nameof(IgnoreUserLoginMappings), IgnoreUserLoginMappings, false);
        Flag(nameof(IncludeSystemDatabases), IncludeSystemDatabases, false);
        Flag(nameof(IgnoreDatabaseFileSizes), IgnoreDatabaseFileSizes, true);
        Flag(nameof(IgnoreDatabaseFilePaths), IgnoreDatabaseFilePaths, false);
        Flag(nameof(IgnoreServerHardware), IgnoreServerHardware, false);
        Flag(nameof(IgnoreServerPaths), IgnoreServerPaths, false);
        Flag(nameof(IgnoreServerVersion), IgnoreServerVersion, false);
        Flag(nameof(IgnoreFixedServerRoleMembership), IgnoreFixedServerRoleMembership, false);
        Flag(nameof(IgnoreConfigurationValueInUse), IgnoreConfigurationValueInUse, false);
        Flag(nameof(CountsOnly), CountsOnly, false);
        // Types are ordered by enum value so the text does not depend on HashSet iteration order.
        // A null set and an empty set both leave no entry here, even though they filter
        // differently.
        if (IncludeTypes is { Count: > 0 })
            d[nameof(IncludeTypes)] = string.Join(",", IncludeTypes.OrderBy(t => t));
        if (ExcludeTypes.Count > 0)
            d[nameof(ExcludeTypes)] = string.Join(",", ExcludeTypes.OrderBy(t => t));
        // Pattern lists are joined in the order they were added, unsorted, so the same patterns
        // entered in a different order produce different text.
        if (IncludeSchemas.Count > 0)
            d[nameof(IncludeSchemas)] = string.Join(",", IncludeSchemas);
        if (ExcludeSchemas.Count > 0)
            d[nameof(ExcludeSchemas)] = string.Join(",", ExcludeSchemas);
        if (IncludeObjects.Count > 0)
            d[nameof(IncludeObjects)] = string.Join(",", IncludeObjects);
        if (ExcludeObjects.Count > 0)
            d[nameof(ExcludeObjects)] = string.Join(",", ExcludeObjects);
        if (IncludeDatabases.Count > 0)
            d[nameof(IncludeDatabases)] = string.Join(",", IncludeDatabases);
        if (ExcludeDatabases.Count > 0)
            d[nameof(ExcludeDatabases)] = string.Join(",", ExcludeDatabases);
        if (IgnoreColumns.Count > 0)
            d[nameof(IgnoreColumns)] = string.Join(",", IgnoreColumns);
        if (MaxRowDifferencesPerTable != 100)
            d[nameof(MaxRowDifferencesPerTable)] = MaxRowDifferencesPerTable.ToString();
        return d;
    }

    /// <summary>
    /// A deep copy of these options — the collections are copied, not shared — so
    /// a comparator can safely hold its own working copy when a caller reuses or
    /// mutates the original afterward. Comparison is single-threaded, but that's
    /// no guarantee the caller's options object is done being mutated by then.
    /// </summary>
    public ComparisonOptions Clone()
    {
        // Every settable property must be listed here. A property added to the class but not to
        // this initializer is silently reset to its default in the copy.
        var clone = new ComparisonOptions
        {
            IncludeTypes = IncludeTypes is null ? null : new HashSet<ObjectType>(IncludeTypes),
            IgnoreWhitespace = IgnoreWhitespace,
            IgnoreCase = IgnoreCase,
            IgnoreComments = IgnoreComments,
            IgnoreCollation = IgnoreCollation,
            IgnoreFileGroups = IgnoreFileGroups,
            IgnoreFillFactor = IgnoreFillFactor,
            IgnoreDataCompression = IgnoreDataCompression,
            IgnoreColumnOrder = IgnoreColumnOrder,
            IgnoreIdentitySeed = IgnoreIdentitySeed,
            IgnoreSystemNamedConstraintNames = IgnoreSystemNamedConstraintNames,
            IgnoreNotTrusted = IgnoreNotTrusted,
            IgnoreSequenceCurrentValue = IgnoreSequenceCurrentValue,
            IgnoreAnsiQuotedSettings = IgnoreAnsiQuotedSettings,
            IgnoreLockOptions = IgnoreLockOptions,
            IgnoreSchemaOwners = IgnoreSchemaOwners,
            IgnoreUserLoginMappings = IgnoreUserLoginMappings,
            IncludeSystemDatabases = IncludeSystemDatabases,
            IgnoreDatabaseFileSizes = IgnoreDatabaseFileSizes,
            IgnoreDatabaseFilePaths = IgnoreDatabaseFilePaths,
            IgnoreServerHardware = IgnoreServerHardware,
            IgnoreServerPaths = IgnoreServerPaths,
            IgnoreServerVersion = IgnoreServerVersion,
            IgnoreFixedServerRoleMembership = IgnoreFixedServerRoleMembership,
            IgnoreConfigurationValueInUse = IgnoreConfigurationValueInUse,
            MaxRowDifferencesPerTable = MaxRowDifferencesPerTable,
            CountsOnly = CountsOnly
        };
        // The collection properties are get-only, so they cannot be set in the initializer above;
        // the clone's own empty instances are filled here instead.
        clone.ExcludeTypes.UnionWith(ExcludeTypes);
        clone.IncludeSchemas.AddRange(IncludeSchemas);
        clone.ExcludeSchemas.AddRange(ExcludeSchemas);
        clone.IncludeObjects.AddRange(IncludeObjects);
        clone.ExcludeObjects.AddRange(ExcludeObjects);
        clone.IncludeDatabases.AddRange(IncludeDatabases);
        clone.ExcludeDatabases.AddRange(ExcludeDatabases);
        clone.IgnoreColumns.AddRange(IgnoreColumns);
        // Each key array is cloned so later edits to the original's arrays do not reach the copy.
        // The clone's dictionary comes from its own initializer, so lookups stay case-insensitive.
        foreach (var kv in KeyOverrides)
            clone.KeyOverrides[kv.Key] = (string[])kv.Value.Clone();
        return clone;
    }
}
