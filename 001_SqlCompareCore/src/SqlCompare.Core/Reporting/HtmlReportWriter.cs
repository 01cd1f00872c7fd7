/*
 * Builds one self-contained HTML page as a string from a ComparisonResult. The page holds an
 * embedded stylesheet, a metadata table, any warnings, summary badges and a per-type count table,
 * then every difference grouped by object type, and optionally the identical objects. Write drives
 * the page and calls WriteObject for each difference. WriteObject puts single-line details into a
 * three-column table and sends multiline ones either to WriteSideBySide for a line diff or into a
 * plain code block. All text taken from the result passes through E for HTML encoding before it is
 * appended.
 */
using System.Linq;
using System.Net;
using System.Text;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;
using SqlCompare.Core.Text;

namespace SqlCompare.Core.Reporting;

/// <summary>Renders a self-contained HTML report with expandable objects and inline diffs.</summary>
public sealed class HtmlReportWriter : IReportWriter
{
    /// <summary>
    /// When set to true, Write adds an "Identical objects" section that lists names per type; the
    /// section is left out while this stays false.
    /// </summary>
    public bool ShowIdentical { get; set; }

    public string Extension => ".html";

    /// <summary>
    /// The stylesheet is embedded in the head, so the report needs no external files; the row and
    /// badge classes written below (src, tgt, diff, same, rem, add, mod) select these rules.
    /// </summary>
    private const string Css = @"
body{font-family:Segoe UI,Arial,sans-serif;font-size:14px;margin:24px;color:#222;background:#fff}
h1{font-size:22px}h2{font-size:18px;margin-top:28px;border-bottom:1px solid #ddd;padding-bottom:4px}h3{font-size:15px;margin:18px 0 6px}
table{border-collapse:collapse}table.meta th{text-align:left;padding:2px 12px 2px 0;color:#555}
table.summary td,table.summary th{border:1px solid #ddd;padding:4px 10px;text-align:right}table.summary th:first-child,table.summary td:first-child{text-align:left}
table.props{margin:6px 0 6px 18px}table.props td,table.props th{border:1px solid #e3e3e3;padding:3px 8px;text-align:left;vertical-align:top;font-family:Consolas,monospace;font-size:12px}
table.props th{background:#f4f4f4;font-family:Segoe UI,Arial,sans-serif}
table.props tr.src td{background:#e8f6e8}table.props tr.tgt td{background:#fbe9e9}table.props tr.diff td{background:#fff7dc}
.badge{display:inline-block;padding:1px 8px;border-radius:10px;font-size:12px;margin-right:4px;color:#fff}.badge.src{background:#2e8b57}.badge.tgt{background:#c0392b}.badge.diff{background:#d29a00}.badge.same{background:#6c757d}
details.obj{margin:4px 0;padding:4px 8px;border:1px solid #e5e5e5;border-radius:4px}details.obj summary{cursor:pointer;font-weight:600}
.deftitle{margin:8px 0 2px 18px;font-weight:600}
pre.code{margin:0 0 6px 18px;padding:8px;background:#f7f7f7;border:1px solid #e3e3e3;font-family:Consolas,monospace;font-size:12px;white-space:pre-wrap}
table.diff{margin:0 0 8px 18px;width:calc(100% - 18px);table-layout:fixed;font-family:Consolas,monospace;font-size:12px}
table.diff th{background:#f4f4f4;border:1px solid #ddd;padding:3px}table.diff td{border:1px solid #eee;padding:1px 6px;white-space:pre-wrap;word-break:break-all;vertical-align:top}
table.diff td.ln{width:40px;color:#999;text-align:right;background:#fafafa}
table.diff tr.rem td.src,table.diff tr.mod td.src{background:#fbe9e9}table.diff tr.add td.tgt,table.diff tr.mod td.tgt{background:#e8f6e8}
.warnings{background:#fff3cd;border:1px solid #ffeeba;padding:6px 12px;border-radius:4px;margin-top:12px}
footer{margin-top:32px;color:#888;font-size:12px}";

    public string Write(ComparisonResult result)
    {
        var sb = new StringBuilder();
        // Any kind other than Schema or Server falls into the default arm and is titled as a data
        // comparison.
        string title = result.Kind switch
        {
            ComparisonKind.Schema => "Schema comparison",
            ComparisonKind.Server => "Server comparison",
            _ => "Data comparison",
        };

        sb.Append("<!DOCTYPE html><html lang=\"en\"><head><meta charset=\"utf-8\"><title>RalteVia Compare - ").Append(E(title)).Append("</title><style>").Append(Css).Append("</style></head><body>");
        sb.Append("<h1>RalteVia Compare &ndash; ").Append(E(title)).Append("</h1>");

        // Metadata block
        sb.Append("<table class=\"meta\">");
        sb.Append("<tr><th>Source</th><td>").Append(E(result.SourceName)).Append("</td></tr>");
        sb.Append("<tr><th>Target</th><td>").Append(E(result.TargetName)).Append("</td></tr>");
        // The timestamp is formatted without any conversion and labelled UTC, so ComparedAtUtc
        // must already hold UTC time.
        sb.Append("<tr><th>Compared</th><td>").Append(result.ComparedAtUtc.ToString("yyyy-MM-dd HH:mm:ss")).Append(" UTC</td></tr>");
        // The Options row appears only when metadata exists. Pairs are joined as key=value and the
        // whole string is encoded once, e.g. {ignoreCase: true, timeout: 30} gives
        // "ignoreCase=true, timeout=30".
        if (result.Metadata.Count > 0)
            sb.Append("<tr><th>Options</th><td>").Append(E(string.Join(", ", result.Metadata.Select(kv => kv.Key + "=" + kv.Value)))).Append("</td></tr>");
        sb.Append("</table>");

        if (result.Warnings.Count > 0)
        {
            sb.Append("<div class=\"warnings\"><b>Warnings</b><ul>");
            foreach (var w in result.Warnings) sb.Append("<li>").Append(E(w)).Append("</li>");
            sb.Append("</ul></div>");
        }

        // Summary
        sb.Append("<h2>Summary</h2>");
        // The four count badges appear only when there are differences; otherwise a single "No
        // differences found" badge replaces them, so the identical count is not shown in that
        // case.
        sb.Append(result.HasDifferences
            ? $"<p class=\"totals\"><span class=\"badge src\">{result.OnlyInSourceCount} only in source</span> <span class=\"badge tgt\">{result.OnlyInTargetCount} only in target</span> <span class=\"badge diff\">{result.DifferentCount} different</span> <span class=\"badge same\">{result.IdenticalObjects.Count} identical</span></p>"
            : "<p class=\"totals\"><span class=\"badge same\">No differences found</span></p>");

        sb.Append("<table class=\"summary\"><tr><th>Object type</th><th>Source</th><th>Target</th><th>Only in source</th><th>Only in target</th><th>Different</th><th>Identical</th></tr>");
        // Types whose source and target counts are both zero are skipped, so the table lists only
        // object types that exist on at least one side; the counts are integers and need no
        // encoding.
        foreach (var s in result.Summary.Where(s => s.SourceCount + s.TargetCount > 0))
            sb.Append("<tr><td>").Append(E(ObjectTypes.PluralDisplayName(s.Type))).Append($"</td><td>{s.SourceCount}</td><td>{s.TargetCount}</td><td>{s.OnlyInSource}</td><td>{s.OnlyInTarget}</td><td>{s.Different}</td><td>{s.Identical}</td></tr>");
        sb.Append("</table>");

        // Differences by type
        if (result.HasDifferences)
        {
            sb.Append("<h2>Differences</h2>");
            // GroupBy keeps types in order of first appearance and keeps each type's differences
            // in their original order, so this section follows the order of result.Differences.
            foreach (var group in result.Differences.GroupBy(d => d.Type))
            {
                sb.Append("<h3>").Append(E(ObjectTypes.PluralDisplayName(group.Key))).Append($" <small>({group.Count()})</small></h3>");
                foreach (var diff in group) WriteObject(sb, diff);
            }
        }

        if (ShowIdentical && result.IdenticalObjects.Count > 0)
        {
            sb.Append("<h2>Identical objects</h2>");
            foreach (var grp in result.IdenticalObjects.GroupBy(i => i.Type))
            {
                // Each type becomes a collapsed details element whose body is the encoded,
                // comma-separated list of object names.
                sb.Append("<details><summary>").Append(E(ObjectTypes.PluralDisplayName(grp.Key))).Append($" ({grp.Count()})</summary><p>").Append(E(string.Join(", ", grp.Select(i => i.Name)))).Append("</p></details>");
            }
        }

        sb.Append("<footer>Generated by RalteVia Compare</footer></body></html>");
        return sb.ToString();
    }

    /// <summary>
    /// WriteObject renders one difference as a collapsible block whose class and badge text come
    /// from its kind: OnlyInSource maps to src, OnlyInTarget maps to tgt, and any other kind maps
    /// to diff. An optional metadata table, a scalar property table and the multiline definitions
    /// follow, in that order.
    /// </summary>
    private static void WriteObject(StringBuilder sb, ObjectDifference d)
    {
        string cls = d.Kind switch { DifferenceKind.OnlyInSource => "src", DifferenceKind.OnlyInTarget => "tgt", _ => "diff" };
        string kindText = d.Kind switch { DifferenceKind.OnlyInSource => "only in source", DifferenceKind.OnlyInTarget => "only in target", _ => "different" };
        sb.Append($"<details class=\"obj {cls}\"><summary><span class=\"badge {cls}\">{kindText}</span> ").Append(E(d.Name)).Append("</summary>");

        if (d.Metadata.Count > 0)
        {
            sb.Append("<table class=\"props\">");
            foreach (var kv in d.Metadata)
                sb.Append("<tr><th>").Append(E(kv.Key)).Append("</th><td colspan=\"2\">").Append(E(kv.Value)).Append("</td></tr>");
            sb.Append("</table>");
        }

        // Details are split by IsMultiline. Single-line details share one table, while each
        // multiline detail gets its own block after it, and both groups keep their relative order.
        var scalar = d.Details.Where(x => !x.IsMultiline).ToList();
        if (scalar.Count > 0)
        {
            sb.Append("<table class=\"props\"><tr><th>Property</th><th>Source</th><th>Target</th></tr>");
            foreach (var diff in scalar)
            {
                string rcls = diff.Kind switch { DifferenceKind.OnlyInSource => "src", DifferenceKind.OnlyInTarget => "tgt", _ => "diff" };
                // A missing side renders as an empty cell. For example, a property found only in
                // the target shows a blank Source column in a tgt-coloured row.
                sb.Append($"<tr class=\"{rcls}\"><td>").Append(E(diff.Path)).Append("</td><td>").Append(E(diff.SourceValue ?? "")).Append("</td><td>").Append(E(diff.TargetValue ?? "")).Append("</td></tr>");
            }
            sb.Append("</table>");
        }

        foreach (var diff in d.Details.Where(x => x.IsMultiline))
        {
            sb.Append("<div class=\"deftitle\">").Append(E(diff.Path)).Append("</div>");
            // Only Different multiline details get a line diff. A one-sided detail shows whichever
            // value is present, checking the source first, as a plain code block.
            if (diff.Kind == DifferenceKind.Different)
            {
                WriteSideBySide(sb, diff.SourceValue, diff.TargetValue);
            }
            else
            {
                sb.Append("<pre class=\"code\">").Append(E(diff.SourceValue ?? diff.TargetValue ?? "")).Append("</pre>");
            }
        }

        sb.Append("</details>");
    }

    /// <summary>
    /// Asks LineDiff.Compute for aligned rows, with whitespace treated as significant, and writes a
    /// four-column table: source line number, source text, target line number and target text.
    /// </summary>
    private static void WriteSideBySide(StringBuilder sb, string? source, string? target)
    {
        var rows = LineDiff.Compute(source, target, ignoreWhitespace: false);
        sb.Append("<table class=\"diff\"><tr><th colspan=\"2\">Source</th><th colspan=\"2\">Target</th></tr>");
        foreach (var row in rows)
        {
            // Equal maps to eq, Removed to rem, Added to add, and any other kind to mod; the
            // stylesheet colours the source cell of rem and mod rows and the target cell of add
            // and mod rows.
            string cls = row.Kind switch
            {
                DiffLineKind.Equal => "eq",
                DiffLineKind.Removed => "rem",
                DiffLineKind.Added => "add",
                _ => "mod",
            };
            // Null text on either side becomes an empty cell, so an added line shows blank source
            // columns.
            sb.Append($"<tr class=\"{cls}\"><td class=\"ln\">{row.SourceLineNumber}</td><td class=\"src\">{E(row.SourceText ?? "")}</td><td class=\"ln\">{row.TargetLineNumber}</td><td class=\"tgt\">{E(row.TargetText ?? "")}</td></tr>");
        }
        sb.Append("</table>");
    }

    /// <summary>
    /// Every result-derived string goes through WebUtility.HtmlEncode, so names or definitions
    /// containing &lt;, &amp; or quotes cannot break the markup, e.g. "a&lt;b" is written as
    /// "a&amp;lt;b".
    /// </summary>
    private static string E(string s) => WebUtility.HtmlEncode(s);
}
