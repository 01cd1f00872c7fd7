namespace SqlCompare.Core.Text;

/// <summary>
/// Whitespace, case, and comment normalization for SQL text used in definition comparisons.
/// The tokenizer understands the only constructs where case and whitespace are significant:
/// string literals (<c>'..'</c>, with <c>''</c> escapes), delimited identifiers
/// (<c>[..]</c> and <c>".."</c>), and comments (<c>--</c> and nestable block comments).
/// </summary>
public static class SqlTextNormalizer
{
    /// <summary>
    /// Null or empty input gives "". With every flag off, only line endings and trailing whitespace
    /// are changed.
    /// </summary>
    public static string Normalize(string? text, bool ignoreWhitespace, bool ignoreCase, bool ignoreComments)
    {
        if (string.IsNullOrEmpty(text))
            return "";

        // Normalize to LF up front so:
        //   - CompareLines is line-ending-agnostic (otherwise a lone or doubled \r would
        //     leak into the source/target dictionary key and generate false diffs).
        //   - the LineDiff preview doesn't show \r artifacts at every line break.
        text = NormalizeLineEndings(text);

        if (!ignoreWhitespace && !ignoreCase && !ignoreComments)
            return text.TrimEnd();

        var sb = new System.Text.StringBuilder(text.Length);
        int i = 0;
        bool pendingSpace = false;

        // A whitespace run is written as one space, but only between tokens and never at the
        // start.
        void Flush()
        {
            if (pendingSpace && sb.Length > 0)
                sb.Append(' ');
            pendingSpace = false;
        }

        while (i < text.Length)
        {
            char c = text[i];

            // The comment stops before the \n, so the newline is then handled as ordinary
            // whitespace.
            if (c == '-' && i + 1 < text.Length && text[i + 1] == '-')
            {
                int end = text.IndexOf('\n', i);
                if (end < 0) end = text.Length;
                if (!ignoreComments)
                {
                    Flush();
                    sb.Append(text, i, end - i);
                }
                else if (ignoreWhitespace)
                {
                    pendingSpace = true;
                }
                i = end;
            }
            else if (c == '/' && i + 1 < text.Length && text[i + 1] == '*')
            {
                int depth = 0;
                int j = i;
                while (j < text.Length)
                {
                    if (text[j] == '/' && j + 1 < text.Length && text[j + 1] == '*')
                    {
                        depth++;
                        j += 2;
                    }
                    else if (text[j] == '*' && j + 1 < text.Length && text[j + 1] == '/')
                    {
                        depth--;
                        j += 2;
                        if (depth == 0) break;
                    }
                    else
                    {
                        j++;
                    }
                }
                if (!ignoreComments)
                {
                    Flush();
                    sb.Append(text, i, j - i);
                }
                else if (ignoreWhitespace)
                {
                    pendingSpace = true;
                }
                i = j;
            }
            else if (c == '\'' || c == '"' || c == '[')
            {
                // Quoted text is copied verbatim, so its case and spacing survive ignoreCase and
                // ignoreWhitespace. A doubled closing character ('' or ]]) is an escape, and an
                // unterminated quote runs to the end.
                char close = c == '[' ? ']' : c;
                int j = i + 1;
                while (j < text.Length)
                {
                    if (text[j] == close)
                    {
                        if (j + 1 < text.Length && text[j + 1] == close)
                        {
                            j += 2; // escaped quote
                            continue;
                        }
                        j++;
                        break;
                    }
                    j++;
                }
                Flush();
                sb.Append(text, i, j - i);
                i = j;
            }
            else if (char.IsWhiteSpace(c))
            {
                // When whitespace is kept, newlines and indentation pass through unchanged.
                if (ignoreWhitespace)
                    pendingSpace = true;
                else
                    sb.Append(c);
                i++;
            }
            else
            {
                Flush();
                sb.Append(ignoreCase ? char.ToLowerInvariant(c) : c);
                i++;
            }
        }

        // Without ignoreWhitespace, leading whitespace is kept and only trailing whitespace is
        // removed.
        return ignoreWhitespace ? sb.ToString().Trim() : sb.ToString().TrimEnd();
    }

    /// <summary>
    /// CRLF and a lone CR each become one LF. For example, "a\r\r\nb" becomes "a\n\nb".
    /// </summary>
    public static string NormalizeLineEndings(string text)
    {
        // Fast path: nothing to do when the string has no CR.
        if (!text.Contains('\r')) return text;

        // Single StringBuilder pass: CRLF and lone CR both become LF.
        var sb = new System.Text.StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '\r')
            {
                sb.Append('\n');
                if (i + 1 < text.Length && text[i + 1] == '\n')
                    i++; // skip the paired \n of a CRLF
            }
            else
            {
                sb.Append(c);
            }
        }
        return sb.ToString();
    }

    public static bool AreEquivalent(string? a, string? b, bool ignoreWhitespace, bool ignoreCase, bool ignoreComments)
    {
        // null and "" count as equivalent. Everything else is compared ordinally after
        // normalization.
        if (ReferenceEquals(a, b))
            return true;
        if (a is null || b is null)
            return string.IsNullOrEmpty(a) && string.IsNullOrEmpty(b);

        return string.Equals(
            Normalize(a, ignoreWhitespace, ignoreCase, ignoreComments),
            Normalize(b, ignoreWhitespace, ignoreCase, ignoreComments),
            StringComparison.Ordinal);
    }
}
