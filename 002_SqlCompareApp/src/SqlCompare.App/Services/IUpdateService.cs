using System.Threading;
using System.Threading.Tasks;

namespace SqlCompare.App.Services;

/// <summary>
/// Application update service: checks for, downloads and applies updates.
/// </summary>
public interface IUpdateService
{
    /// <summary>
    /// True when this is a published, packaged build that can self-update.
    /// </summary>
    bool IsSupported { get; }

    /// <summary>Human‑readable reason the service is unsupported.</summary>
    string? UnsupportedReason { get; }

    /// <summary>The version the running application is currently on.</summary>
    string CurrentVersion { get; }

    /// <summary>
    /// Asks the update feed whether a newer version is available.
    /// </summary>
    Task<UpdateCheckResult?> CheckAsync(CancellationToken ct);

    /// <summary>
    /// Downloads an update without applying it.
    /// </summary>
    Task DownloadAsync(UpdateCheckResult update, System.IProgress<int> progress, CancellationToken ct);

    /// <summary>
    /// Applies a downloaded update and restarts the application.
    /// </summary>
    void ApplyAndRestart(UpdateCheckResult update);
}
