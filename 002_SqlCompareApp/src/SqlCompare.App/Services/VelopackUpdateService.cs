using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace SqlCompare.App.Services;

/// <summary>Result of a background check against the update feed.</summary>
public sealed class UpdateCheckResult
{
    public string Version { get; init; } = "";
    public string? ReleaseNotes { get; init; }
    public long SizeBytes { get; init; }

    /// <summary>Opaque handle (the Velopack update info), consumed by Download/ApplyRestart.</summary>
    public object Handle { get; init; } = null!;
}

/// <summary>
/// Updates through Velopack: a GitHub repository URL is read as a GitHub
/// releases source, any other URL as a static web feed.
/// </summary>
public sealed class VelopackUpdateService : IUpdateService
{
    /// <summary>
    /// Default release feed: the public GitHub repository that hosts the
    /// releases and their installers.
    /// </summary>
    public const string DefaultFeedUrl = "https://github.com/NorneTix/sqlcompare-releases";

    /// <summary>
    /// The manager is created on first use. If creation fails, the null and the message in _error
    /// are cached, and this instance never retries.
    /// </summary>
    private readonly Lazy<UpdateManager?> _manager;
    private string? _error;

    public VelopackUpdateService(string feedUrl, bool betaChannel)
    {
        // A settings file written before the feed URL existed carries an empty
        // value (or a stale example host); an empty URL would disable updates
        // entirely, so keep the effective feed always usable.
        var configured = feedUrl?.Trim();
        FeedUrl = string.IsNullOrEmpty(configured) ||
            configured.Contains("sqlcompare.example.com", StringComparison.OrdinalIgnoreCase)
                ? DefaultFeedUrl
                : configured;
        _manager = new Lazy<UpdateManager?>(() =>
        {
            try
            {
                // Beta pins the "beta" channel. null leaves the channel to Velopack's default.
                var options = new UpdateOptions { ExplicitChannel = betaChannel ? "beta" : null };
                // A GitHub repository URL goes to GithubSource; any other URL
                // is treated as a static web feed.
                var source = FeedUrl.StartsWith("https://github.com/", StringComparison.OrdinalIgnoreCase)
                    ? (IUpdateSource)new GithubSource(FeedUrl, null, betaChannel, null)
                    : new SimpleWebSource(FeedUrl);
                return new UpdateManager(source, options);
            }
            catch (Exception ex)
            {
                _error = ex.Message;
                return null;
            }
        });
    }

    /// <summary>Effective feed URL: the configured one, or the default feed.</summary>
    public string FeedUrl { get; }

    /// <summary>True when running from a Velopack install.</summary>
    public bool IsSupported => _manager.Value?.IsInstalled == true;

    /// <summary>
    /// This is null exactly when IsSupported is true.
    /// </summary>
    public string? UnsupportedReason
    {
        get
        {
            if (_manager.Value is null)
            {
                return _error ?? "The update service could not be initialized.";
            }
            return _manager.Value.IsInstalled
                ? null
                : "Automatic updates are only available in the installed version of RalteVia Compare.";
        }
    }

    /// <summary>
    /// When not running from an install, the app's own version is reported.
    /// </summary>
    public string CurrentVersion => _manager.Value?.CurrentVersion?.ToString() ?? AppVersion.Current;

    public async Task<UpdateCheckResult?> CheckAsync(CancellationToken ct)
    {
        var mgr = _manager.Value;
        // Not being installed is reported the same way as "no update available".
        if (mgr is null || !mgr.IsInstalled)
        {
            return null;
        }

        // CheckForUpdatesAsync takes no CancellationToken; run it on the thread
        // pool so it never stalls the UI thread.
        var info = await Task.Run(() => mgr.CheckForUpdatesAsync(), ct).ConfigureAwait(false);
        // null means the installed version is already current.
        if (info is null)
        {
            return null;
        }

        var asset = info.TargetFullRelease;
        return new UpdateCheckResult
        {
            Version = asset.Version.ToString(),
            ReleaseNotes = asset.NotesMarkdown,
            SizeBytes = asset.Size,
            Handle = info,
        };
    }

    public async Task DownloadAsync(UpdateCheckResult update, IProgress<int> progress, CancellationToken ct)
    {
        var mgr = _manager.Value ?? throw new InvalidOperationException("Update service not available.");
        // The handle must come from CheckAsync on this service type; any other object throws
        // InvalidCastException.
        var info = (UpdateInfo)update.Handle;
        await mgr.DownloadUpdatesAsync(info, p =>
        {
            progress.Report(p);
        }, ct).ConfigureAwait(false);
    }

    public void ApplyAndRestart(UpdateCheckResult update)
    {
        var mgr = _manager.Value ?? throw new InvalidOperationException("Update service not available.");
        var info = (UpdateInfo)update.Handle;
        // Velopack exits the current process here to apply the update, so code after this call
        // should not be relied on to run.
        mgr.ApplyUpdatesAndRestart(info.TargetFullRelease);
    }
}
