using System.Data;
using System.Globalization;
using Microsoft.Data.SqlClient;

namespace SqlCompare.Core.Extraction;

/// <summary>SQL Server access and small reader helpers.</summary>
public static class Db
{
	/// <summary>Application name reported to SQL Server when the connection string names none.</summary>
	public const string ApplicationName = "SqlCompare";

	/// <summary>Sets the application name when none is given, trusts the server certificate unless the connection string says otherwise, and optionally switches the database.</summary>
	public static string Prepare(string connectionString, string? databaseOverride = null)
	{
		var b = new SqlConnectionStringBuilder(connectionString);
		// A fresh builder's value is SqlClient's default name, so that default counts as not set.
		if (string.IsNullOrEmpty(b.ApplicationName) || b.ApplicationName == new SqlConnectionStringBuilder().ApplicationName)
		{
			// No application name, or SqlClient's default one: report ours.
			b.ApplicationName = ApplicationName;
		}
		if (!connectionString.Contains("TrustServerCertificate", StringComparison.OrdinalIgnoreCase) && !connectionString.Contains("Trust Server Certificate", StringComparison.OrdinalIgnoreCase))
		{
			b.TrustServerCertificate = true;
		}
		// A null or empty override keeps the catalog from the connection string.
		if (!string.IsNullOrEmpty(databaseOverride))
		{
			b.InitialCatalog = databaseOverride;
		}
		return b.ConnectionString;
	}

	/// <summary>
	/// On failure the connection is disposed before rethrowing. On success the caller owns and
	/// disposes it.
	/// </summary>
	public static async Task<SqlConnection> OpenAsync(string connectionString, CancellationToken ct)
	{
		var conn = new SqlConnection(Prepare(connectionString));
		try
		{
			await conn.OpenAsync(ct).ConfigureAwait(false);
			return conn;
		}
		catch
		{
			await conn.DisposeAsync().ConfigureAwait(false);
			throw;
		}
	}

	/// <summary>Short human description of a connection string (server/database).</summary>
	public static string DescribeConnection(string connectionString)
	{
		var b = new SqlConnectionStringBuilder(connectionString);
		// Without a database only the server is shown, for example "srv" rather than "srv/Sales".
		return string.IsNullOrEmpty(b.InitialCatalog) ? b.DataSource : $"{b.DataSource}/{b.InitialCatalog}";
	}

	/// <summary>Runs a query against an already open connection and feeds each row to <paramref name="row"/>.</summary>
	public static async Task ReadAsync(this SqlConnection conn, string sql, Action<SqlDataReader> row, CancellationToken ct, int timeoutSeconds = 300)
	{
		// The reader is handed to the callback while live. The callback must copy values before
		// returning, since the reader advances and is then disposed.
		await conn.EnsureOpenAsync(ct).ConfigureAwait(false);
		await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = timeoutSeconds };
		await using var reader = await cmd.ExecuteReaderAsync(ct).ConfigureAwait(false);
		while (await reader.ReadAsync(ct).ConfigureAwait(false))
		{
			row(reader);
		}
	}

	public static async Task<T?> ScalarAsync<T>(this SqlConnection conn, string sql, CancellationToken ct)
	{
		await conn.EnsureOpenAsync(ct).ConfigureAwait(false);
		await using var cmd = new SqlCommand(sql, conn) { CommandTimeout = 60 };
		var value = await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false);
		// SQL NULL and no row both give default(T), which is 0 for int and null for string. A
		// value that cannot convert to T throws.
		return value is null or DBNull ? default : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
	}

	/// <summary>Opens (or re-opens a broken) connection.</summary>
	public static async Task EnsureOpenAsync(this SqlConnection conn, CancellationToken ct)
	{
		// Any state other than Open, including Broken, is closed before reopening, because a
		// broken connection cannot be opened directly.
		if (conn.State == System.Data.ConnectionState.Open)
		{
			return;
		}
		try
		{
			await conn.CloseAsync().ConfigureAwait(false);
		}
		catch
		{
			// broken connections cannot close
		}
		await conn.OpenAsync(ct).ConfigureAwait(false);
	}

	// cell readers
	// ------------

	/// <summary>The column's text, null for a database NULL. Bits read as 1/0, binary as 0x hex, dates and numbers in the invariant culture.</summary>
	public static string? Str(this IDataRecord r, string name)
	{
		var ordinal = r.GetOrdinal(name);
		if (r.IsDBNull(ordinal))
		{
			return null;
		}
		// DateTime must come before IFormattable, or it would take the general format. Fractional
		// seconds beyond milliseconds are dropped.
		return r.GetValue(ordinal) switch
		{
			string s => s,
			bool b => b ? "1" : "0",
			byte[] bytes => "0x" + Convert.ToHexString(bytes),
			DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture),
			IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
			var v => v.ToString(),
		};
	}

	/// <summary>The column's text, "" for a database NULL.</summary>
	public static string StrOrEmpty(this IDataRecord r, string name) => r.Str(name) ?? "";

	/// <summary>A bit column; also accepts "1"/"true" text and any non-zero number. A database NULL reads as false.</summary>
	public static bool Bool(this IDataRecord r, string name)
	{
		var ordinal = r.GetOrdinal(name);
		if (r.IsDBNull(ordinal))
		{
			return false;
		}
		// Text other than "1" or "true", such as "0" or "yes", reads as false. A value that is
		// neither text nor numeric throws in Convert.
		return r.GetValue(ordinal) switch
		{
			bool b => b,
			string s => s == "1" || s.Equals("true", StringComparison.OrdinalIgnoreCase),
			var v => Convert.ToInt64(v, CultureInfo.InvariantCulture) != 0,
		};
	}

	public static bool? BoolOrNull(this IDataRecord r, string name) => r.IsDBNull(r.GetOrdinal(name)) ? null : r.Bool(name);

	public static int Int(this IDataRecord r, string name)
	{
		var ordinal = r.GetOrdinal(name);
		// NULL reads as 0, the same as a stored 0. Use IntOrNull when the two must differ.
		return r.IsDBNull(ordinal) ? 0 : Convert.ToInt32(r.GetValue(ordinal), CultureInfo.InvariantCulture);
	}

	public static int? IntOrNull(this IDataRecord r, string name)
	{
		var ordinal = r.GetOrdinal(name);
		return r.IsDBNull(ordinal) ? null : Convert.ToInt32(r.GetValue(ordinal), CultureInfo.InvariantCulture);
	}

	public static long Long(this IDataRecord r, string name)
	{
		var ordinal = r.GetOrdinal(name);
		return r.IsDBNull(ordinal) ? 0L : Convert.ToInt64(r.GetValue(ordinal), CultureInfo.InvariantCulture);
	}

	public static long? LongOrNull(this IDataRecord r, string name)
	{
		var ordinal = r.GetOrdinal(name);
		return r.IsDBNull(ordinal) ? null : Convert.ToInt64(r.GetValue(ordinal), CultureInfo.InvariantCulture);
	}

	/// <summary>Whether the record has the column at all.</summary>
	public static bool HasColumn(this IDataRecord r, string name)
	{
		// GetOrdinal throws for an unknown column, so optional columns need this case-insensitive
		// check first.
		for (var i = 0; i < r.FieldCount; i++)
		{
			if (string.Equals(r.GetName(i), name, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
		}
		return false;
	}
}
