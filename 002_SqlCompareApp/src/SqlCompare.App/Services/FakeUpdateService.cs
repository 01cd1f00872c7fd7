/*
 * Simulated update source that always offers a next version. It fakes a download with progress and
 * installs nothing. It lets the update flow be exercised end to end.
 */
namespace SqlCompare.App.Services;

public sealed class FakeUpdateService : IUpdateService
{
    public bool IsSupported => true;
    public string? UnsupportedReason => null;
    public string CurrentVersion => AppVersion.Current;

    public Task<UpdateCheckResult?> CheckAsync(CancellationToken ct)
    {
        // For example, current "2.3.1" offers "2.4.0". An unparseable version is treated as 0.1.0
        // and offers "0.2.0".
        var current = Version.TryParse(AppVersion.Current, out var v) ? v : new Version(0, 1, 0);
        var next = new Version(current.Major, current.Minor + 1, 0);
        var update = new UpdateCheckResult
        {
            Version = next.ToString(),
            ReleaseNotes = "## What's new\n\n- Simulated update for testing the update experience.\n- Nothing will actually be installed.",
            SizeBytes = 42_000_000
        };
        return Task.FromResult<UpdateCheckResult?>(update);
    }

    public async Task DownloadAsync(UpdateCheckResult update, IProgress<int>? progress, CancellationToken ct)
    {
        // This reports 0, 4, …, 100 (26 steps) with 80 ms between them, about two seconds.
        // Cancellation is checked before each step and during each delay.
        for (int i = 0; i <= 100; i += 4)
        {
            ct.ThrowIfCancellationRequested();
            progress.Report(i);
            await Task.Delay(80, ct).ConfigureAwait(false);
        }
    }

    public void ApplyAndRestart(UpdateCheckResult update)
    {
        // Nothing is downloaded in fake mode, so there is nothing to apply.
    }
}
