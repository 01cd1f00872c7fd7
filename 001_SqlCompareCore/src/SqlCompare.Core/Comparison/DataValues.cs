using System.Globalization;
using System.Runtime.CompilerServices;

namespace SqlCompare.Core.Comparison;

/// <summary>
/// Compares ADO.NET data values across providers and formats them for display.
/// </summary>
public static class DataValues
{
    /// <summary>
    /// Orders two key values. NULLs sort first; strings ordinal; GUIDs and binary
    /// by unsigned byte value; numbers (any numeric type) numerically; same-typed
    /// comparable values by their own ordering; otherwise by formatted text.
    /// This ordering is used solely for the sorted merge of two
    /// key-sorted row sets — it need only be a consistent total order, not one that
    /// matches any particular server's collation.
    /// </summary>
    public static int Compare(object? a, object? b)
    {
        // NULL and DBNull are treated alike and sort before every other value, so two NULL keys
        // compare equal.
        if (a is null or DBNull)
        {
            return b is null or DBNull ? 0 : -1;
        }
        if (b is null or DBNull)
        {
            return 1;
        }
        if (a is string sa && b is string sb)
        {
            return string.CompareOrdinal(sa, sb);
        }
        if (a is Guid ga && b is Guid gb)
        {
            // ToByteArray stores the first three Guid fields little-endian, so this order differs
            // from the order of the printed GUID text.
            return CompareBytes(ga.ToByteArray(), gb.ToByteArray());
        }
        if (a is byte[] ba && b is byte[] bb)
        {
            // When one array is a prefix of the other, the shorter sorts first: 0x01 comes before
            // 0x0100.
            return CompareBytes(ba, bb);
        }
        if (IsNumeric(a) && IsNumeric(b))
        {
            // double/float comparison can match where decimal won't due to float
            // representation. For mixed numeric types, keep double comparison for
            // float/real.
            if (a is double or float || b is double or float)
            {
                // Any float or double operand sends both values through double. For example, int 1
                // against double 1.0 compares equal.
                return Convert.ToDouble(a, CultureInfo.InvariantCulture)
                    .CompareTo(Convert.ToDouble(b, CultureInfo.InvariantCulture));
            }
            // Integer and decimal types all fit in decimal, ulong included, so int 5 against long
            // 5 returns 0.
            return Convert.ToDecimal(a, CultureInfo.InvariantCulture)
                .CompareTo(Convert.ToDecimal(b, CultureInfo.InvariantCulture));
        }
        // The same-type check keeps IComparable.CompareTo from throwing on an argument of another
        // type.
        if (a.GetType() == b.GetType() && a is IComparable comparable)
        {
            return comparable.CompareTo(b);
        }
        // last resort: general comparison via formatted string
        return string.CompareOrdinal(Format(a, 200), Format(b, 200));
    }

    /// <summary>Compares two key-value tuples column by column via <see cref="Compare"/>.</summary>
    public static int CompareKeys(object?[] a, object?[] b, int[] keyIndexes)
    {
        // The first non-zero column decides the order. An empty index list makes every pair equal.
        foreach (int i in keyIndexes)
        {
            int c = Compare(a[i], b[i]);
            if (c != 0)
            {
                return c;
            }
        }
        return 0;
    }

    /// <summary>
    /// Whether two values are equal for data-comparison purposes: binary values by exact
    /// bytes, strings ordinal (trailing spaces matter), DateTimes to the tick, other
    /// numerics by numeric value, everything else by <see cref="object.Equals(object?)"/>.
    /// Two NULLs are equal; a NULL never equals a non-NULL.
    /// </summary>
    public static bool AreEqual(object? a, object? b)
    {
        if (a is null or DBNull)
        {
            return b is null or DBNull;
        }
        if (b is null or DBNull)
        {
            return false;
        }
        if (a is byte[] x && b is byte[] y)
        {
            return x.AsSpan().SequenceEqual(y);
        }
        if (a is string sx && b is string sy)
        {
            return string.Equals(sx, sy, StringComparison.Ordinal);
        }
        // DateTimeOffset values are not handled here; they fall through to Equals, which compares
        // the UTC instant.
        if (a is DateTime da && b is DateTime db)
        {
            // ADO.NET drivers return DateTime in different kinds (Unspecified vs UTC).
            // Compare by ticks ignoring kind, so a differences-free table compares
            // as equal regardless of driver interpretation.
            return da.Ticks == db.Ticks;
        }
        if (IsNumeric(a) && IsNumeric(b))
        {
            // double/float comparison can match where decimal won't due to float
            // representation. For mixed numeric types, keep double comparison for
            // float/real.
            if (a is double or float || b is double or float)
            {
                // double.Equals treats NaN as equal to NaN, unlike the == operator, so two NaN
                // values count as the same.
                return Convert.ToDouble(a, CultureInfo.InvariantCulture)
                    .Equals(Convert.ToDouble(b, CultureInfo.InvariantCulture));
            }
            // Decimal equality ignores scale: 1.0m equals 1.00m.
            return Convert.ToDecimal(a, CultureInfo.InvariantCulture)
                == Convert.ToDecimal(b, CultureInfo.InvariantCulture);
        }
        // Values of different non-numeric types, such as a DateTime and a DateTimeOffset, are
        // never equal here.
        return a.Equals(b);
    }

    /// <summary>
    /// Formats a value for display: NULL as NULL, binary as hex, dates in a stable
    /// culture-invariant round-trip format, and capped at <paramref name="maxLength"/>.
    /// </summary>
    public static string Format(object? value, int maxLength = 200)
    {
        // Binary values are cut to 64 bytes before hex encoding, giving at most "0x" plus 128 hex
        // digits before the maxLength cap applies. bool prints as 1/0, the way SQL bit values
        // print.
        string text = value switch
        {
            null or DBNull => "NULL",
            string s => s,
            byte[] b => "0x" + Convert.ToHexString(b.Length > 64 ? b[..64] : b)
                        + (b.Length > 64 ? "…" : ""),
            DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff", CultureInfo.InvariantCulture),
            DateTimeOffset d => d.ToString("yyyy-MM-dd HH:mm:ss.fffffff zzz",
                CultureInfo.InvariantCulture),
            TimeSpan t => t.ToString("c", CultureInfo.InvariantCulture),
            bool b => b ? "1" : "0",
            Guid g => g.ToString(),
            IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
            _ => value.ToString() ?? ""
        };
        // The appended ellipsis makes a truncated result maxLength + 1 characters long.
        return text.Length <= maxLength ? text : text[..maxLength] + "…";
    }

    /// <summary>
    /// bool and char are not numeric here, so a bool against an int goes through Equals and is
    /// never equal.
    /// </summary>
    private static bool IsNumeric(object v) => v is byte or sbyte or short or ushort or int or uint or long or ulong
        or float or double or decimal;

    private static int CompareBytes(byte[] a, byte[] b)
        => a.AsSpan().SequenceCompareTo(b);
}
