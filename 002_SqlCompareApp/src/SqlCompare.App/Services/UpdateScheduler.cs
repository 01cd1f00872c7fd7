/*
 * Runs background update checks through a supplied delegate. Start fires one check about four
 * seconds later, then a five-minute timer re-checks only when the configured interval has passed
 * since LastUpdateCheck. That value is only read here, and exceptions from the delegate are
 * swallowed.
 */
using System.Windows.Threading;
using SqlCompare.App.Models;

namespace SqlCompare.App.Services;

public sealed class UpdateScheduler
{
    private readonly Func<bool, Task> _check;
    private readonly AppSettings _settings;
    private readonly DispatcherTimer _timer;

    public UpdateScheduler(AppSettings settings, Func<bool, Task> check)
    {
        _settings = settings;
        _check = check;
        // The timer runs on the UI dispatcher at background priority, so ticks don't compete with
        // input and rendering.
        _timer = new DispatcherTimer(DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMinutes(5)
        };
        _timer.Tick += async (_, _) => await TickAsync();
    }

    public void Start()
    {
        _timer.Start();
        // This runs without awaiting so Start returns immediately. The startup check ignores
        // LastUpdateCheck and depends only on CheckForUpdates.
        _ = StartupCheckAsync();
    }

    public void Stop() => _timer.Stop();

    private async Task StartupCheckAsync()
    {
        // The delay runs before the setting is read, so turning checks off within those four
        // seconds still skips this run.
        await Task.Delay(TimeSpan.FromSeconds(4));
        if (_settings.CheckForUpdates)
        {
            await RunAsync();
        }
    }

    private async Task TickAsync()
    {
        if (!_settings.CheckForUpdates)
        {
            return;
        }
        // For example, UpdateIntervalHours 4 with a last check 3 h ago skips the check, while 5 h
        // ago runs it. Values below 1 are treated as 1 hour.
        var interval = TimeSpan.FromHours(Math.Max(1, _settings.UpdateIntervalHours));
        if (_settings.LastUpdateCheck is { } last && DateTime.UtcNow - last < interval)
        {
            return;
        }
        await RunAsync();
    }

    private async Task RunAsync()
    {
        try
        {
            // Any exception from a background check is swallowed, so it never reaches the timer or
            // the fire-and-forget startup task.
            await _check(false);
        }
        catch
        {
            // background checks stay silent
        }
    }
}
