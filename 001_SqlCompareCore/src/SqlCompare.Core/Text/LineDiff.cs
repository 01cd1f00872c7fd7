namespace SqlCompare.Core.Text;

/// <summary>A single row in a side-by-side line diff.</summary>
public sealed record DiffRow(
    DiffLineKind Kind,
    int? SourceLineNumber,
    string? SourceText,
    int? TargetLineNumber,
    string? TargetText);

/// <summary>
/// Line-based diff computation. Uses a classic LCS dynamic-programming backtrace, with an
/// affix-trimming fast path and a no-LCS fallback for very large inputs.
/// </summary>
public static class LineDiff
{
    // Above this many DP cells fall back to remove-all/add-all to bound time and memory.
    private const long MaxLcsCells = 4_000_000;

    /// <summary>
    /// Splits text into lines, tolerating a trailing newline and normalizing CRLF.
    /// Returns an empty array for empty or null input.
    /// </summary>
    public static string[] SplitLines(string text)
    {
        if (string.IsNullOrEmpty(text))
            return Array.Empty<string>();

        // Handle a lone \r in addition to \r\n so identical scripts compare equal
        // regardless of line-ending style.
        text = SqlTextNormalizer.NormalizeLineEndings(text);
        // Dropping one trailing newline makes "a\n" split to a single line instead of ["a", ""].
        if (text.EndsWith('\n'))
            text = text[..^1];

        return text.Split('\n');
    }

    /// <summary>Computes a line diff between two texts. When <paramref name="ignoreWhitespace"/> is true, lines are compared with whitespace runs collapsed.</summary>
    public static List<DiffRow> Compute(string? source, string? target, bool ignoreWhitespace = false)
    {
        var src = SplitLines(source ?? "");
        var dst = SplitLines(target ?? "");
        return Compute(src, dst, ignoreWhitespace);
    }

    /// <summary>Computes a line diff between two pre-split line arrays.</summary>
    public static List<DiffRow> Compute(string[] a, string[] b, bool ignoreWhitespace = false)
    {
        // Comparison keys - identical to the originals unless ignoreWhitespace is set.
        string[] ka = ignoreWhitespace ? a.Select(Collapse).ToArray() : a;
        string[] kb = ignoreWhitespace ? b.Select(Collapse).ToArray() : b;

        // Trim the common prefix and suffix; only the middle needs an LCS.
        int pre = 0;
        // The common prefix and suffix become Equal rows directly, which keeps the quadratic LCS
        // table small.
        while (pre < ka.Length && pre < kb.Length && ka[pre] == kb[pre])
            pre++;

        int post = 0;
        // Bounding post by Length - pre stops the suffix from overlapping the prefix. For a=[x,x]
        // and b=[x], pre=1 and post=0.
        while (post < ka.Length - pre && post < kb.Length - pre
               && ka[ka.Length - 1 - post] == kb[kb.Length - 1 - post])
            post++;

        var rows = new List<DiffRow>(Math.Max(a.Length, b.Length));

        for (int k = 0; k < pre; k++)
            rows.Add(new DiffRow(DiffLineKind.Equal, k + 1, a[k], k + 1, b[k]));

        // Middle region: ka[pre .. ka.Length - post), kb[pre .. kb.Length - post)
        int n = ka.Length - pre - post;
        int m = kb.Length - pre - post;

        // Build an edit script over the middle as (op, srcIndex, dstIndex), 0-based, -1 = absent.
        var ops = new List<(char Op, int Si, int Di)>();
        // The cast to long keeps n*m from overflowing int. When either side is empty, the fallback
        // branch emits only removals or only additions.
        if (n > 0 && m > 0 && (long)n * m <= MaxLcsCells)
        {
            // LCS length table, filled from the bottom right.
            var lcs = new int[n + 1, m + 1];
            // lcs[i,j] holds the LCS length of the middle suffixes starting at i and j. Row n and
            // column m stay zero as the base case.
            for (int i = n - 1; i >= 0; i--)
                for (int j = m - 1; j >= 0; j--)
                    lcs[i, j] = ka[pre + i] == kb[pre + j]
                        ? lcs[i + 1, j + 1] + 1
                        : Math.Max(lcs[i + 1, j], lcs[i, j + 1]);

            int si = 0, di = 0;
            while (si < n && di < m)
            {
                if (ka[pre + si] == kb[pre + di])
                {
                    ops.Add(('=', pre + si, pre + di));
                    si++; di++;
                }
                else if (lcs[si + 1, di] >= lcs[si, di + 1])
                {
                    ops.Add(('-', pre + si, -1));
                    si++;
                }
                else
                {
                    ops.Add(('+', -1, pre + di));
                    di++;
                }
            }

            // Once one side is exhausted, whatever is left on the other side is all removals or
            // all additions.
            while (si < n) { ops.Add(('-', pre + si, -1)); si++; }
            while (di < m) { ops.Add(('+', -1, pre + di)); di++; }
        }
        else
        {
            for (int si = 0; si < n; si++)
                ops.Add(('-', pre + si, -1));
            for (int di = 0; di < m; di++)
                ops.Add(('+', -1, pre + di));
        }

        // Pair each contiguous change run's removals with its additions as Modified rows.
        int oi = 0;
        while (oi < ops.Count)
        {
            if (ops[oi].Op == '=')
            {
                // Rows carry the original lines from a and b, not the collapsed keys. Line numbers
                // are 1-based.
                rows.Add(new DiffRow(DiffLineKind.Equal, ops[oi].Si + 1, a[ops[oi].Si], ops[oi].Di + 1, b[ops[oi].Di]));
                oi++;
                continue;
            }

            var srcIdx = new List<int>();
            var dstIdx = new List<int>();
            while (oi < ops.Count && ops[oi].Op != '=')
            {
                if (ops[oi].Op == '-')
                    srcIdx.Add(ops[oi].Si);
                else
                    dstIdx.Add(ops[oi].Di);
                oi++;
            }

            int max = Math.Max(srcIdx.Count, dstIdx.Count);
            for (int k = 0; k < max; k++)
            {
                bool hasSrc = k < srcIdx.Count;
                bool hasDst = k < dstIdx.Count;
                var kind = hasSrc && hasDst ? DiffLineKind.Modified
                    : hasSrc ? DiffLineKind.Removed
                    : DiffLineKind.Added;

                rows.Add(new DiffRow(
                    kind,
                    hasSrc ? srcIdx[k] + 1 : null,
                    hasSrc ? a[srcIdx[k]] : null,
                    hasDst ? dstIdx[k] + 1 : null,
                    hasDst ? b[dstIdx[k]] : null));
            }
        }

        for (int k = 0; k < post; k++)
        {
            // Suffix indexes are counted back from each array's own end, because a and b can
            // differ in length.
            int si = a.Length - post + k;
            int di = b.Length - post + k;
            rows.Add(new DiffRow(DiffLineKind.Equal, si + 1, a[si], di + 1, b[di]));
        }

        return rows;
    }

    /// <summary>
    /// Renders a diff as unified-diff style text: changed lines are prefixed with -/+,
    /// unchanged lines with a space, and each non-empty block is wrapped in an
    /// @@ source,target @@ header.
    /// </summary>
    public static string ToUnified(string? source, string? target, int context = 3, bool ignoreWhitespace = false)
    {
        var rows = Compute(source, target, ignoreWhitespace);
        var sb = new System.Text.StringBuilder();

        // Mark rows that are part of a change, then expand each by the context window.
        var changed = rows.Select(r => r.Kind != DiffLineKind.Equal).ToArray();
        var include = new bool[rows.Count];
        for (int i = 0; i < rows.Count; i++)
        {
            if (!changed[i]) continue;
            for (int j = Math.Max(0, i - context); j <= Math.Min(rows.Count - 1, i + context); j++)
                include[j] = true;
        }

        // Starting at -2 means row 0 always opens a new block, since 0 != -1.
        int lastIncluded = -2;
        for (int i = 0; i < rows.Count; i++)
        {
            if (!include[i]) continue;

            if (i != lastIncluded + 1)
            {
                var first = rows[i];
                // The header shows the first row's line numbers, with "-" for a side the row
                // lacks, such as the source of an Added row.
                sb.AppendLine($"@@ {(first.SourceLineNumber?.ToString()) ?? "-"},{(first.TargetLineNumber?.ToString()) ?? "-"} @@");
            }
            lastIncluded = i;

            var r = rows[i];
            switch (r.Kind)
            {
                case DiffLineKind.Equal:
                    sb.Append("  ").AppendLine(r.SourceText);
                    break;
                case DiffLineKind.Removed:
                    sb.Append("- ").AppendLine(r.SourceText);
                    break;
                case DiffLineKind.Added:
                    sb.Append("+ ").AppendLine(r.TargetText);
                    break;
                // A Modified row prints both its old and new line.
                case DiffLineKind.Modified:
                    sb.Append("- ").AppendLine(r.SourceText);
                    sb.Append("+ ").AppendLine(r.TargetText);
                    break;
            }
        }

        // This removes the newline left by the final AppendLine.
        return sb.ToString().TrimEnd('\r', '\n');
    }

    // Collapses runs of whitespace to single spaces and trims the ends, for whitespace-insensitive comparison.
    private static string Collapse(string line)
    {
        var sb = new System.Text.StringBuilder(line.Length);
        bool pendingSpace = false;
        foreach (char c in line)
        {
            if (char.IsWhiteSpace(c))
            {
                pendingSpace = true;
                continue;
            }

            // Requiring sb.Length > 0 drops leading whitespace, and a trailing run is never
            // flushed. For example, "  a \t b " becomes "a b".
            if (pendingSpace && sb.Length > 0)
                sb.Append(' ');
            pendingSpace = false;
            sb.Append(c);
        }
        return sb.ToString();
    }
}
