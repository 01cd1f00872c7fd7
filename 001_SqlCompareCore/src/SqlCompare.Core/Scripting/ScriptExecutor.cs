using Microsoft.Data.SqlClient;
using System.Text.RegularExpressions;
using SqlCompare.Core.Extraction;

namespace SqlCompare.Core.Scripting;

public sealed class ScriptExecutor
{
    public int CommandTimeoutSeconds { get; set; } = 600; // 0 = no limit

    private static readonly Regex BatchSeparator = new(@"^\s*GO(?<count>(?:\s+\d+)?)\s*(?:--.*)?$",
        RegexOptions.Multiline | RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex BlockComment = new(@"/\*.*?\*/", RegexOptions.Singleline | RegexOptions.Compiled);
    private static readonly Regex LineComment = new(@"--[^\r\n]*", RegexOptions.Compiled);
    private static readonly Regex TransactionKeyword = new(@"TRAN|COMMIT|ROLLBACK", RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>Static review of the script; nothing is executed.</summary>
    public static ScriptAnalysis Analyze(string script)
    {
        var batches = SplitBatches(script);
        var changes = 0;
        var drops = 0;
        var dataLoss = 0;

        foreach (var batch in batches)
        {
            var code = LineComment.Replace(BlockComment.Replace(batch, ""), "");
            var lines = code.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList();
            // A batch counts as a change only if at least one non-empty line is more than
            // generator boilerplate. Trim also removes the '\r' of CRLF lines.
            if (lines.Count > 0 && lines.Any(l => !BoilerplateLine.IsMatch(l)))
                changes++;
            // This counts occurrences, not batches. DELETE FROM and the data-loss forms are
            // counted here and again as data loss, and batches repeated by GO are counted each
            // time.
            drops += DropStatement.Matches(code).Count;
            dataLoss += DataLossStatement.Matches(code).Count;
        }

        return new ScriptAnalysis(batches.Count, changes, drops, dataLoss);
    }

    // Statements that destroy data: dropping tables, columns or databases,
    // TRUNCATE and DELETE.
    private static readonly Regex DataLossStatement = new(
        @"\b(DROP\s+TABLE|DROP\s+COLUMN|TRUNCATE\s+TABLE|DELETE\s+FROM|DROP\s+DATABASE)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Every statement that removes something from the target.
    private static readonly Regex DropStatement = new(
        @"\b(DROP\s+(TABLE|COLUMN|CONSTRAINT|INDEX|VIEW|PROC(?:EDURE)?|FUNCTION|TRIGGER|SCHEMA|SEQUENCE|SYNONYM|TYPE|USER|ROLE|LOGIN|DATABASE|CREDENTIAL|SERVER\s+ROLE|SERVER\s+AUDIT(?:\s+SPECIFICATION)?|RESOURCE\s+POOL|EXTERNAL\s+RESOURCE\s+POOL|WORKLOAD\s+GROUP|EVENT\s+SESSION)|TRUNCATE\s+TABLE|DELETE\s+FROM|sp_(?:delete|drop)\w*|sysmail_delete_\w+)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Lines that are just connection plumbing emitted by generators (the SET block,
    // the self-printing success/rollback check and variable declarations) rather than
    // work a person needs to read.
    private static readonly Regex BoilerplateLine = new(
        @"^\s*(SET\s+[\w ,]+\s+(ON|OFF)|BEGIN\s+TRANSACTION|COMMIT(\s+TRANSACTION)?|IF\s+@@ERROR\s*<>\s*0\s+SET\s+NOEXEC\s+ON|DECLARE\s+@Success\s+AS\s+BIT|SET\s+@Success\s*=\s*1|IF\s*\(@Success\s*=\s*1\)\s*PRINT\s+.*|ELSE\s+BEGIN|IF\s+@@TRANCOUNT\s*>\s*0\s+ROLLBACK(\s+TRANSACTION)?|PRINT\s+.*|END|USE\s+\[[^\]]+\])\s*;?\s*$",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    public static List<string> SplitBatches(string script)
    {
        var batches = new List<string>();
        // Each chunk is followed by its separator's repeat count: GO 3 runs the batch three times.
        var chunks = BatchSeparator.Split(script);
        // Regex.Split also returns the captured count, so chunks alternate text and count. For
        // "A\nGO 3\nB" that gives ["A\n", " 3", "\nB"]: A runs three times, then B once.
        for (var i = 0; i < chunks.Length; i += 2)
        {
            var trimmed = chunks[i].Trim();
            // The last chunk has no separator and defaults to 1. So do an empty count and one too
            // large for int. "GO 0" repeats nothing, so that batch is skipped.
            var count = i + 1 < chunks.Length && int.TryParse(chunks[i + 1], out var n) ? n : 1;
            // Empty chunks, such as two GO lines in a row, are dropped along with their count.
            if (trimmed.Length > 0) batches.AddRange(Enumerable.Repeat(trimmed, count));
        }
        return batches;
    }

    public async Task<ScriptExecutionResult> ExecuteAsync(string connectionString, string script,
        CancellationToken ct = default, IProgress<(int done, int total, string? current)>? progress = null)
    {
        var batches = SplitBatches(script);
        var result = new ScriptExecutionResult { BatchesTotal = batches.Count };
        var started = DateTime.UtcNow;

        await using var conn = await Db.OpenAsync(connectionString, ct).ConfigureAwait(false);

        // PRINT output from the script comes back as connection messages.
        conn.InfoMessage += (_, e) => result.Messages.Add(e.Message);
        // With this off, errors raise SqlException instead of arriving as info messages, which the
        // catch below depends on.
        conn.FireInfoMessageEventOnUserErrors = false;

        var inTransaction = false;
        for (var i = 0; i < batches.Count; i++)
        {
            if (ct.IsCancellationRequested) await TryRollbackAsync(conn).ConfigureAwait(false);
            ct.ThrowIfCancellationRequested();
            // The count is 1-based and reported before the batch runs. FailedBatchIndex is 0-based
            // into the same list, repeats included.
            progress?.Report((i + 1, batches.Count, batches[i]));

            try
            {
                await using var cmd = new SqlCommand(batches[i], conn) { CommandTimeout = CommandTimeoutSeconds };
                await cmd.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                result.BatchesExecuted++;

                // A match only triggers one @@TRANCOUNT round trip. Other batches keep the last
                // known state.
                if (TransactionKeyword.IsMatch(batches[i]))
                    inTransaction = await HasOpenTransactionAsync(conn, ct).ConfigureAwait(false);
            }
            catch (SqlException ex)
            {
                result.Succeeded = false;
                result.Error = ex.Message;
                result.FailedBatchIndex = i;
                result.FailedBatch = batches[i];
                // Starts from the last observed state and becomes true if the cleanup below
                // actually rolls back.
                result.RolledBack = inTransaction;

                // A transaction our connection still holds keeps its locks and
                // keeps any pooled connection busy, so release it explicitly.
                result.RolledBack |= await TryRollbackAsync(conn).ConfigureAwait(false);

                result.Duration = DateTime.UtcNow - started;
                return result;
            }
        }

        result.Succeeded = true;
        result.Duration = DateTime.UtcNow - started;
        return result;
    }

    /// <summary>
    /// Whether the connection currently holds an open transaction (@@TRANCOUNT above zero).
    /// </summary>
    private static async Task<bool> HasOpenTransactionAsync(SqlConnection conn, CancellationToken ct)
    {
        await using var cmd = new SqlCommand("SELECT @@TRANCOUNT", conn);
        // A null or non-int result reads as no transaction.
        return await cmd.ExecuteScalarAsync(ct).ConfigureAwait(false) is int count && count > 0;
    }

    /// <summary>
    /// Release whatever transaction the script left open. Connection-local, so it undoes
    /// this connection's work and nothing else.
    /// Includes SET NOEXEC OFF, which a failed generated script leaves on: a connection
    /// returned to the pool in that state runs nothing at all.
    /// Returns whether a transaction was rolled back.
    /// </summary>
    private static async Task<bool> TryRollbackAsync(SqlConnection conn)
    {
        try
        {
            await using var cmd = new SqlCommand(
                "SET NOEXEC OFF; IF @@TRANCOUNT > 0 BEGIN ROLLBACK TRANSACTION; SELECT 1; END", conn);
            // SELECT 1 runs only inside the rollback branch. Without an open transaction the
            // result is null, so this returns false.
            return await cmd.ExecuteScalarAsync().ConfigureAwait(false) is int;
        }
        catch { /* broken connection - nothing left to clean up */ return false; }
    }
}

/// <summary>What would happen if the script were applied; nothing executed.</summary>
public sealed record ScriptAnalysis(int Batches, int Changes, int DropStatements, int DataLossStatements)
{
    public bool HasDrops => DropStatements > 0;
    public bool HasDataLoss => DataLossStatements > 0;
}

public sealed class ScriptExecutionResult
{
    public int BatchesExecuted { get; set; }
    public int BatchesTotal { get; set; }
    public bool Succeeded { get; set; }
    public string? Error { get; set; }
    public int? FailedBatchIndex { get; set; }
    public string? FailedBatch { get; set; }
    public bool RolledBack { get; set; }
    public List<string> Messages { get; } = new();

    public string FailureOutcome => RolledBack
        ? "the transaction was rolled back"
        : "the script was not running in a transaction, so the changes made by the batches before it stay applied";

    public TimeSpan Duration { get; set; }
}
