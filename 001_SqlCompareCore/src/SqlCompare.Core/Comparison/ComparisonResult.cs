using SqlCompare.Core.Model;

namespace SqlCompare.Core.Comparison;

/// <summary>
/// One field-level difference within an object ("Column [OrderDate].DataType: 'datetime' → 'datetime2(3)'",
/// "Index [IX_Orders_Date]" only in target).
/// </summary>
public sealed record DetailDifference(
    string Path,
    DifferenceKind Kind,
    string? SourceValue,
    string? TargetValue
)
{
    /// <summary>True when either side spans several lines.</summary>
    public bool IsMultiline => (SourceValue?.Contains('\n') ?? false)
                            || (TargetValue?.Contains('\n') ?? false);
}

/// <summary>
/// One object that differs between the two sides, typed so that a renderer can group by type
/// with a plain query (<c>result.Differences.Where(d => d.Type == X)</c>).
/// </summary>
public sealed class ObjectDifference
{
    /// <summary>
    /// Type, Name and Kind are fixed at construction, but Details and Metadata stay mutable, so
    /// comparers fill them in afterwards.
    /// </summary>
    public ObjectDifference(ObjectType type, string name, DifferenceKind kind)
    {
        Type = type;
        Name = name;
        Kind = kind;
    }

    public ObjectType Type { get; }
    public string Name { get; }
    public DifferenceKind Kind { get; }

    /// <summary>The field-level differences of this object.</summary>
    public List<DetailDifference> Details { get; } = new();

    /// <summary>
    /// Free-form extra information; keys are case-insensitive and kept sorted.
    /// </summary>
    public SortedDictionary<string, string> Metadata { get; } = new(StringComparer.OrdinalIgnoreCase);

    public override string ToString() => $"{Kind} {Type} {Name} ({Details.Count} details)";
}

/// <summary>
/// Comparison counts per object type.
/// </summary>
public sealed class ObjectTypeSummary
{
    /// <summary>
    /// These counts are set independently and nothing keeps them consistent with Differences.
    /// Identical is left out of TotalDifferences.
    /// </summary>
    public ObjectType Type { get; set; }
    public int SourceCount { get; set; }
    public int TargetCount { get; set; }
    public int OnlyInSource { get; set; }
    public int OnlyInTarget { get; set; }
    public int Different { get; set; }
    public int Identical { get; set; }

    /// <summary>
    /// Only-In-Source + Only-In-Target + Different.
    /// </summary>
    public int TotalDifferences => OnlyInSource + OnlyInTarget + Different;
}

/// <summary>
/// Everything a comparison collects.
/// </summary>
public sealed class ComparisonResult
{
    /// <summary>
    /// Names default to empty rather than null, so renderers can print them without a null check.
    /// </summary>
    public string SourceName { get; set; } = "";
    public string TargetName { get; set; } = "";
    /// <summary>
    /// The default is the moment this result object is constructed, in UTC, unless a comparer
    /// overwrites it.
    /// </summary>
    public DateTime ComparedAtUtc { get; set; } = DateTime.UtcNow;
    public ComparisonKind Kind { get; set; }

    /// <summary>
    /// Extra values set by the comparers, sorted.
    /// </summary>
    public SortedDictionary<string, string> Metadata { get; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Warnings to show in the report.
    /// </summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Per-type summary counts.
    /// </summary>
    public List<ObjectTypeSummary> Summary { get; } = new();

    /// <summary>
    /// Only the Differences list counts here, so a result with warnings or identical objects but no
    /// differences reports false.
    /// </summary>
    public bool HasDifferences => Differences.Count > 0;

    /// <summary>Number of objects only in the source.</summary>
    public int OnlyInSourceCount
        => Differences.Count(static d => d.Kind == DifferenceKind.OnlyInSource);

    /// <summary>Number of objects only in the target.</summary>
    public int OnlyInTargetCount
        => Differences.Count(static d => d.Kind == DifferenceKind.OnlyInTarget);

    /// <summary>
    /// The differences of the given type.
    /// </summary>
    public IEnumerable<ObjectDifference> DifferencesOf(ObjectType type)
        => Differences.Where(d => d.Type == type);

    /// <summary>
    /// Like the other count properties, this scans Differences on every access. A count taken
    /// before more differences are added goes stale.
    /// </summary>
    public int DifferentCount
        => Differences.Count(static d => d.Kind == DifferenceKind.Different);

    /// <summary>
    /// The differences the comparers found.
    /// </summary>
    public List<ObjectDifference> Differences { get; } = new();

    /// <summary>
    /// The objects that are the same on both sides.
    /// </summary>
    public List<(ObjectType Type, string Name)> IdenticalObjects { get; } = new();
}
