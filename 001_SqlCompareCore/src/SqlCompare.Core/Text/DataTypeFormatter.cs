namespace SqlCompare.Core.Text;

/// <summary>
/// Formats SQL Server data type metadata into T-SQL declarations.
/// </summary>
public static class DataTypeFormatter
{
    /// <summary>
    /// Builds a T-SQL type declaration from catalog metadata. maxLength is in bytes and -1 means
    /// max, so nvarchar with maxLength 100 gives nvarchar(50).
    /// </summary>
    public static string Format(string typeName, string typeSchema, bool isUserDefined,
        short maxLength, byte precision, byte scale)
    {
        // User-defined types ignore length, precision and scale. A null schema falls back to dbo.
        if (isUserDefined)
            return $"[{typeSchema ?? "dbo"}].[{typeName}]";

        // Only the lookup is lowercased; the output keeps the caller's casing of typeName.
        switch (typeName.ToLowerInvariant())
        {
            // Unicode character types use byte length / 2 for character count.
            case "nvarchar":
            case "nchar":
                return maxLength == -1 ? $"{typeName}(max)" : $"{typeName}({maxLength / 2})";

            case "varchar":
            case "char":
            case "varbinary":
            case "binary":
                return maxLength == -1 ? $"{typeName}(max)" : $"{typeName}({maxLength})";

            case "decimal":
            case "numeric":
                return $"{typeName}({precision},{scale})";

            case "time":
            case "datetime2":
            case "datetimeoffset":
                return $"{typeName}({scale})";

            case "float":
                // precision=0 is treated as the default 53.
                return precision == 53 || precision == 0
                    ? "float"
                    : $"float({precision})";

            // maxLength is emitted unchanged here, with no byte-to-count conversion.
            case "vector":
                return $"vector({maxLength})";

            // Any other type is emitted as its bare name, and length, precision and scale are
            // dropped.
            default:
                return typeName;
        }
    }

    /// <summary>
    /// Strips quoting characters (<c>[</c>, <c>]</c>, <c>"</c>) and spaces from a schema-qualified
    /// identifier (e.g., <c>[dbo].[Foo]</c> → <c>dbo.Foo</c>). Returns <see cref="string.Empty"/>
    /// when the input is null or empty. Case is preserved.
    /// </summary>
    public static string NormalizeIdentifier(string identifier)
    {
        if (string.IsNullOrEmpty(identifier))
            return "";

        return identifier.Replace("[", "").Replace("]", "").Replace("\"", "").Replace(" ", "");
    }

    /// <summary>
    /// Wraps an identifier in <c>[brackets]</c>, escaping any embedded <c>]</c> by doubling it.
    /// </summary>
    public static string Quote(string identifier)
        => "[" + identifier.Replace("]", "]]") + "]";

    /// <summary>
    /// Formats a string value as an N-prefixed Unicode literal: single quotes escaped by
    /// doubling, no added spaces or padding. Returns <c>NULL</c> for a null input.
    /// </summary>
    public static string QuoteLiteral(string? value)
        => value is null ? "NULL" : "N'" + value.Replace("'", "''") + "'";
}
