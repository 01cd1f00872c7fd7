/*
 * Runs a comparison for a project and packages the result as a ComparisonSession. For Schema and
 * Server modes, RunAsync extracts both sides at the same time, then runs the comparer on the
 * thread pool. Any other mode goes to DataComparer, which reads both connections itself. Swap
 * reuses the models already held by a session and compares them with the sides reversed, so it
 * never goes back to the databases. Swap returns null when those models are absent, which is
 * always the case for sessions from the data branch.
 */
using SqlCompare.App.Models;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Extraction;
using SqlCompare.Core.Model;

namespace SqlCompare.App.Services;

public static class ComparisonService
{
    /// <summary>
    /// Only the stored models are re-compared; options are shared with the old session, and
    /// Duration covers the comparison alone.
    /// </summary>
    public static ComparisonSession? Swap(ComparisonSession session)
    {
        var started = DateTime.UtcNow;
        switch (session.Mode)
        {
            case ComparisonMode.Schema when session.SourceSchema is { } s && session.TargetSchema is { } t:
            {
                // Arguments are reversed so the old target becomes the new source, and the new
                // session stores them in that reversed order.
                var result = new SchemaComparer(session.Options).Compare(t, s);
                return new ComparisonSession
                {
                    Mode = session.Mode, Result = result, Options = session.Options,
                    SourceSchema = t, TargetSchema = s, Duration = DateTime.UtcNow - started,
                };
            }
            case ComparisonMode.Server when session.SourceServer is { } s && session.TargetServer is { } t:
            {
                var result = new ServerComparer(session.Options).Compare(t, s);
                return new ComparisonSession
                {
                    Mode = session.Mode, Result = result, Options = session.Options,
                    SourceServer = t, TargetServer = s, Duration = DateTime.UtcNow - started,
                };
            }
            // Reached for data mode, and for Schema or Server sessions where either side's model
            // is null.
            default:
                return null;
        }
    }

    public static async Task<ComparisonSession> RunAsync(Project project, IProgress<string> progress, CancellationToken ct)
    {
        var started = DateTime.UtcNow;
        // The cloned instance, not project.Options itself, is the one passed to the comparer and
        // stored on the session.
        var options = project.Options.Clone();
        var sourceString = project.Source.BuildConnectionString(!project.Mode.Equals(ComparisonMode.Server));
        var targetString = project.Target.BuildConnectionString(!project.Mode.Equals(ComparisonMode.Server));

        switch (project.Mode)
        {
            case ComparisonMode.Schema:
            {
                var extractor = new SqlSchemaExtractor();
                // Each side gets its own Progress wrapper that prefixes its messages, so the two
                // interleaved extractions can be told apart in one progress stream.
                var sourceTask = extractor.ExtractAsync(sourceString, ct, new Progress<string>(m => progress.Report("Source: " + m)));
                var targetTask = extractor.ExtractAsync(targetString, ct, new Progress<string>(m => progress.Report("Target: " + m)));
                // If either extraction faults or is cancelled, the exception surfaces here and no
                // session is built.
                await Task.WhenAll(sourceTask, targetTask).ConfigureAwait(false);
                // Because both extractions ran concurrently, this elapsed time covers both
                // together, not their sum.
                DebugLog.Write($"schema extraction: {(DateTime.UtcNow - started).TotalMilliseconds:0} ms " +
                    $"({sourceTask.Result.Tables.Count}+{targetTask.Result.Tables.Count} tables, " +
                    $"{sourceTask.Result.Modules.Count}+{targetTask.Result.Modules.Count} modules)");

                progress.Report("Comparing schemas");
                var compareStarted = DateTime.UtcNow;
                // Compare is synchronous, so Task.Run keeps it off the caller's thread; ct only
                // stops the work item from starting and does not interrupt a comparison already
                // running.
                var result = await Task.Run(() => new SchemaComparer(options).Compare(sourceTask.Result, targetTask.Result), ct).ConfigureAwait(false);
                DebugLog.Write($"schema comparison: {(DateTime.UtcNow - compareStarted).TotalMilliseconds:0} ms ({result.Differences.Count} differences, {result.IdenticalObjects.Count} identical)");

                return new ComparisonSession
                {
                    Mode = project.Mode, Result = result, Options = options,
                    SourceSchema = sourceTask.Result, TargetSchema = targetTask.Result,
                    Duration = DateTime.UtcNow - started,
                };
            }
            case ComparisonMode.Server:
            {
                var extractor = new SqlServerExtractor();
                var sourceTask = extractor.ExtractAsync(sourceString, ct, new Progress<string>(m => progress.Report("Source: " + m)));
                var targetTask = extractor.ExtractAsync(targetString, ct, new Progress<string>(m => progress.Report("Target: " + m)));
                await Task.WhenAll(sourceTask, targetTask).ConfigureAwait(false);

                progress.Report("Comparing servers");
                var result = await Task.Run(() => new ServerComparer(options).Compare(sourceTask.Result, targetTask.Result), ct).ConfigureAwait(false);

                return new ComparisonSession
                {
                    Mode = project.Mode, Result = result, Options = options,
                    SourceServer = sourceTask.Result, TargetServer = targetTask.Result,
                    Duration = DateTime.UtcNow - started,
                };
            }
            default:
            {
                // Covers every mode except Schema and Server; the session gets no extracted
                // models, so Swap returns null for it.
                var comparer = new DataComparer(options);
                var result = await comparer.CompareAsync(
                    new SqlTableDataSource(sourceString),
                    new SqlTableDataSource(targetString),
                    ct, progress).ConfigureAwait(false);

                return new ComparisonSession { Mode = project.Mode, Result = result, Options = options, Duration = DateTime.UtcNow - started };
            }
        }
    }
}
