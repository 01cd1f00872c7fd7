/*
 * Serializes a ComparisonResult to JSON in two steps. It first copies the result into the plain
 * DTO classes nested here, then calls System.Text.Json with one shared set of options. ToDto is
 * public, so callers can get the object graph without serializing it. The DTOs move the totals
 * into their own object, add a category to each difference and drop empty per-difference metadata.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;

namespace SqlCompare.Core.Reporting;

/// <summary>
/// Renders a machine-readable JSON report.
/// </summary>
public sealed class JsonReportWriter : IReportWriter
{
    /// <summary>
    /// These options are shared by every call: camelCase property names, enums written as their
    /// names rather than numbers, and null properties left out. Under these options, null detail
    /// values and null difference metadata do not appear in the output.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter() },
    };

    public string Extension => ".json";

    public string Write(ComparisonResult result) =>
        JsonSerializer.Serialize(ToDto(result), Options);

    /// <summary>
    /// Lists are built with ToList. Metadata and Warnings are assigned directly from the result
    /// rather than rebuilt.
    /// </summary>
    public static ReportDto ToDto(ComparisonResult result) => new()
    {
        Kind = result.Kind,
        Source = result.SourceName,
        Target = result.TargetName,
        ComparedAtUtc = result.ComparedAtUtc,
        Metadata = result.Metadata,
        Warnings = result.Warnings,
        HasDifferences = result.HasDifferences,
        Totals = new TotalsDto
        {
            Differences = result.Differences.Count,
            OnlyInSource = result.OnlyInSourceCount,
            OnlyInTarget = result.OnlyInTargetCount,
            Different = result.DifferentCount,
            Identical = result.IdenticalObjects.Count,
        },
        Summary = result.Summary.Select(s => new SummaryDto
        {
            Type = s.Type,
            SourceCount = s.SourceCount,
            TargetCount = s.TargetCount,
            OnlyInSource = s.OnlyInSource,
            OnlyInTarget = s.OnlyInTarget,
            Different = s.Different,
            Identical = s.Identical,
        }).ToList(),
        Differences = result.Differences.Select(d => new DifferenceDto
        {
            Type = d.Type,
            Category = ObjectTypes.Category(d.Type),
            Name = d.Name,
            Kind = d.Kind,
            Metadata = d.Metadata.Count == 0 ? null : d.Metadata,
            Details = d.Details.Select(x => new DetailDto { Path = x.Path, Kind = x.Kind, Source = x.SourceValue, Target = x.TargetValue }).ToList(),
        }).ToList(),
        Identical = result.IdenticalObjects.Select(i => new IdenticalDto { Type = i.Type, Name = i.Name }).ToList(),
    };

    /// <summary>
    /// Sets the top-level shape of the JSON; with the camelCase policy its keys come out as kind,
    /// source, target, comparedAtUtc and so on.
    /// </summary>
    public sealed class ReportDto
    {
        public ComparisonKind Kind { get; set; }
        public string Source { get; set; } = "";
        public string Target { get; set; } = "";
        public DateTime ComparedAtUtc { get; set; }
        /// <summary>
        /// The null! initializers on Metadata and Warnings rely on ToDto always assigning both.
        /// </summary>
        public IDictionary<string, string> Metadata { get; set; } = null!;
        public List<string> Warnings { get; set; } = null!;
        public bool HasDifferences { get; set; }
        public TotalsDto Totals { get; set; } = new();
        public List<SummaryDto> Summary { get; set; } = new();
        public List<DifferenceDto> Differences { get; set; } = new();
        public List<IdenticalDto> Identical { get; set; } = new();
    }

    /// <summary>
    /// Holds the report-wide counts; Differences is the number of difference entries, and the other
    /// fields split those entries by kind.
    /// </summary>
    public sealed class TotalsDto
    {
        public int Differences { get; set; }
        public int OnlyInSource { get; set; }
        public int OnlyInTarget { get; set; }
        public int Different { get; set; }
        public int Identical { get; set; }
    }

    public sealed class SummaryDto
    {
        public ObjectType Type { get; set; }
        public int SourceCount { get; set; }
        public int TargetCount { get; set; }
        public int OnlyInSource { get; set; }
        public int OnlyInTarget { get; set; }
        public int Different { get; set; }
        public int Identical { get; set; }
    }

    public sealed class DifferenceDto
    {
        public ObjectType Type { get; set; }
        /// <summary>
        /// Filled from ObjectTypes.Category, so consumers can group differences without knowing
        /// every ObjectType value.
        /// </summary>
        public string Category { get; set; } = "";
        public string Name { get; set; } = "";
        public DifferenceKind Kind { get; set; }
        /// <summary>
        /// Null when the difference had no metadata; under the shared options the key is then
        /// omitted.
        /// </summary>
        public IDictionary<string, string> Metadata { get; set; } = null!;
        public List<DetailDto> Details { get; set; } = new();
    }

    public sealed class DetailDto
    {
        public string Path { get; set; } = "";
        public DifferenceKind Kind { get; set; }
        /// <summary>
        /// Source and Target are null when that side has no value, and are then left out of the
        /// JSON.
        /// </summary>
        public string? Source { get; set; }
        public string? Target { get; set; }
    }

    /// <summary>
    /// Records only the type and name of an object that matched, with no details.
    /// </summary>
    public sealed class IdenticalDto
    {
        public ObjectType Type { get; set; }
        public string Name { get; set; } = "";
    }
}
