/*
 * Writes opt-in diagnostic lines to a fixed file in the temp directory. Enabled is read once, when
 * the type initialises, so setting the variable later has no effect. Time runs the action either
 * way and logs its duration only when enabled.
 */
using System.Diagnostics;
using System.IO;

namespace SqlCompare.App.Services;

/// <summary>
/// Opt-in diagnostic log: set SQLCOMPARE_DEBUG=1 and each operation appends a
/// timed line to a file in the temp directory.
/// </summary>
public static class DebugLog
{
    public static bool Enabled { get; } = Environment.GetEnvironmentVariable("SQLCOMPARE_DEBUG") == "1";
    public static string FilePath { get; } = Path.Combine(Path.GetTempPath(), "sqlcompare-debug.log");

    private static readonly Stopwatch Clock = Stopwatch.StartNew();
    private static readonly object Gate = new();

    public static void Write(string message)
    {
        if (!Enabled)
        {
            return;
        }
        // Each line holds wall-clock time plus seconds since first use of the type, e.g. "+
        // 12.345s".
        var line = $"{DateTime.Now:HH:mm:ss.fff} +{Clock.Elapsed.TotalSeconds,8:0.000}s  {message}{Environment.NewLine}";
        lock (Gate)
        {
            // The lock serialises appends from concurrent callers; write errors are swallowed so
            // logging never fails the caller.
            try { File.AppendAllText(FilePath, line); } catch { }
        }
    }

    public static void Time(string what, Action action)
    {
        if (!Enabled)
        {
            action();
            return;
        }
        var sw = Stopwatch.StartNew();
        // If the action throws, no timing line is written.
        action();
        Write($"{what}: {sw.Elapsed.TotalMilliseconds:0} ms");
    }
}
