using SqlCompare.Core.Comparison;

namespace SqlCompare.Core.Reporting;

/// <summary>
/// Formats a ComparisonResult; Extension tells callers which file suffix suits the output.
/// </summary>
public interface IReportWriter
{
    /// <summary>Default file extension including the leading dot, e.g. ".html".</summary>
    string Extension { get; }

    string Write(ComparisonResult result);
}
