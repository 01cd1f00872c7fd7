/*
 * Renders a ComparisonResult as plain text in this order: a header with source, target, time and
 * options, any warnings, a per-type summary table, the differences grouped by object type, and
 * optionally the identical objects. Each object and detail line starts with + (only in source), -
 * (only in target) or ~ (different), and is wrapped in ANSI color codes when UseColor is set.
 * Multiline details are shown as unified diffs from LineDiff.ToUnified, using DiffContextLines
 * lines of context. Write reads the properties on every call, so set them before calling it.
 */
using System.Linq;
using System.Text;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;
using SqlCompare.Core.Text;

namespace SqlCompare.Core.Reporting;

/// <summary>Plain-text comparison report.</summary>
public sealed class TextReportWriter : IReportWriter
{
    /// <summary>
    /// When true and at least one identical object exists, a final section lists the identical
    /// object names, one line per type.
    /// </summary>
    public bool ShowIdentical { get; set; }
    public bool UseColor { get; set; }
    public int DiffContextLines { get; set; } = 3;
    public string Extension => ".txt";

    public string Write(ComparisonResult result)
    {
        var sb = new StringBuilder();
        // Any kind other than Schema or Server is labeled "Data comparison".
        var kind = result.Kind switch { ComparisonKind.Schema => "Schema comparison", ComparisonKind.Server => "Server comparison", _ => "Data comparison" };
        sb.AppendLine($"RalteVia Compare - {kind}");
        sb.AppendLine($"Source:   {result.SourceName}");
        sb.AppendLine($"Target:   {result.TargetName}");
        // Prints ComparedAtUtc with a fixed pattern and a literal "UTC" suffix; no time zone
        // conversion happens here.
        sb.AppendLine($"Compared: {result.ComparedAtUtc:yyyy-MM-dd HH:mm:ss} UTC");
        if (result.Metadata.Count > 0)
            sb.AppendLine("Options:  " + string.Join(", ", result.Metadata.Select(kv => kv.Key + "=" + kv.Value)));
        if (result.Warnings.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Warnings:");
            foreach (var w in result.Warnings) sb.AppendLine("  ! " + w);
        }

        sb.AppendLine();
        sb.AppendLine("Summary");
        // Interpolation alignment pads but never truncates: the type name is left-aligned in 28
        // characters and each count is right-aligned in 8 or 7. A longer name would shift the rest
        // of its row.
        sb.AppendLine($"{"Object type",-28}{"Source",8}{"Target",8}{"+Src",7}{"+Tgt",7}{"Diff",7}{"Same",7}");
        // Types with zero objects on both sides are left out of the table.
        foreach (var row in result.Summary.Where(s => s.SourceCount + s.TargetCount > 0))
            sb.AppendLine($"{ObjectTypes.PluralDisplayName(row.Type),-28}{row.SourceCount,8}{row.TargetCount,8}{row.OnlyInSource,7}{row.OnlyInTarget,7}{row.Different,7}{row.Identical,7}");

        sb.AppendLine();
        if (!result.HasDifferences)
        {
            sb.AppendLine("No differences found.");
        }
        else
        {
            sb.AppendLine($"Total differences: {result.Differences.Count} ({result.OnlyInSourceCount} only in source, {result.OnlyInTargetCount} only in target, {result.DifferentCount} different)");

            sb.AppendLine();
            sb.AppendLine("Differences  (+ only in source, - only in target, ~ different)");
            // GroupBy keeps each type's first-appearance order and the original order of
            // differences within a type.
            foreach (var group in result.Differences.GroupBy(d => d.Type))
            {
                sb.AppendLine();
                sb.AppendLine($"== {ObjectTypes.PluralDisplayName(group.Key)} ==");
                foreach (var diff in group)
                    WriteObject(sb, diff);
            }
        }

        if (ShowIdentical && result.IdenticalObjects.Count > 0)
        {
            sb.AppendLine();
            sb.AppendLine("Identical objects");
            foreach (var group in result.IdenticalObjects.GroupBy(i => i.Type))
                sb.AppendLine($"  {ObjectTypes.PluralDisplayName(group.Key)}: {string.Join(", ", group.Select(i => i.Name))}");
        }

        return sb.ToString();
    }

    private void WriteObject(StringBuilder sb, ObjectDifference d)
    {
        var marker = Marker(d.Kind);
        var suffix = d.Kind switch { DifferenceKind.OnlyInSource => "  (only in source)", DifferenceKind.OnlyInTarget => "  (only in target)", _ => "" };
        sb.AppendLine(Color(d.Kind, marker + " " + d.Name + suffix));

        foreach (var kv in d.Metadata)
            sb.AppendLine($"      {kv.Key}: {kv.Value}");

        // For an object present on only one side whose only detail is "Definition", that detail is
        // skipped because the header line already shows the one-sided state. Objects of kind
        // Different always print their details.
        if (d.Kind != DifferenceKind.Different && d.Details.Count == 1 && d.Details[0].Path == "Definition")
            return;

        foreach (var detail in d.Details)
            WriteDetail(sb, detail);
    }

    private void WriteDetail(StringBuilder sb, DetailDifference detail)
    {
        var marker = Marker(detail.Kind);
        if (detail.IsMultiline)
        {
            sb.AppendLine(Color(detail.Kind, $"    {marker} {detail.Path}:"));
            // Each line of the unified diff is indented under its path. Trailing '\r' is trimmed
            // so CRLF definitions don't leave stray carriage returns. The diff lines themselves
            // are never colored.
            var context = LineDiff.ToUnified(detail.SourceValue, detail.TargetValue, DiffContextLines);
            foreach (var line in context.Split('\n'))
                sb.AppendLine("        " + line.TrimEnd('\r'));
            return;
        }

        // A one-sided detail prints only the value that exists, without Show, so a null there
        // prints as nothing. A changed value prints as "source -> target".
        string text = detail.Kind switch
        {
            DifferenceKind.OnlyInSource => $"    {marker} {detail.Path}: {detail.SourceValue}",
            DifferenceKind.OnlyInTarget => $"    {marker} {detail.Path}: {detail.TargetValue}",
            _ => $"    {marker} {detail.Path}: {Show(detail.SourceValue)} -> {Show(detail.TargetValue)}"
        };
        sb.AppendLine(Color(detail.Kind, text));
    }

    private static string? Show(string? value) => value is null ? "<none>" : value.Length == 0 ? "<empty>" : value;

    private static string Marker(DifferenceKind kind) => kind switch
    {
        DifferenceKind.OnlyInSource => "+",
        DifferenceKind.OnlyInTarget => "-",
        _ => "~"
    };

    private string Color(DifferenceKind kind, string text)
    {
        if (!UseColor) return text;
        string code = kind switch
        {
            DifferenceKind.OnlyInSource => "32", // green
            DifferenceKind.OnlyInTarget => "31", // red
            _ => "33"                            // yellow
        };
        // Wraps the whole line, including its indentation, in an SGR color code and resets with
        // ESC[0m, so the color does not run into the next line.
        return "\u001b[" + code + "m" + text + "\u001b[0m";
    }
}
