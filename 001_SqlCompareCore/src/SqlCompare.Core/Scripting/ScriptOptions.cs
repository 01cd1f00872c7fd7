namespace SqlCompare.Core.Scripting;

/// <summary>
/// Toggles for which post-CREATE statements (compression, fill factor, permissions,
/// extended properties, ...) are included in the generated script.
/// </summary>
public sealed class ScriptOptions
{
    /// <summary>
    /// When true, emit ALTER TABLE / ALTER INDEX statements that move indexes and LOB data
    /// onto destination-side filegroups for tables that currently live on different
    /// filegroups on source vs destination. Off by default.
    /// </summary>
    public bool IncludeFileGroups { get; set; }

    /// <summary>When true, emit DROP statements for objects that exist on the destination but not the source.</summary>
    public bool IncludeDrops { get; set; } = true;

    /// <summary>When true, wrap the generated sync script in a transaction.</summary>
    public bool UseTransaction { get; set; } = true;

    /// <summary>When true, emit data-compression options.</summary>
    public bool IncludeDataCompression { get; set; } = true;

    /// <summary>When true, emit FILLFACTOR options.</summary>
    public bool IncludeFillFactor { get; set; } = true;

    /// <summary>When true, emit GRANT / DENY permission statements.</summary>
    public bool IncludePermissions { get; set; } = true;

    /// <summary>When true, emit extended-property statements.</summary>
    public bool IncludeExtendedProperties { get; set; } = true;

    /// <summary>When true, emit statements for users and roles.</summary>
    public bool IncludeUsersAndRoles { get; set; } = true;
}
