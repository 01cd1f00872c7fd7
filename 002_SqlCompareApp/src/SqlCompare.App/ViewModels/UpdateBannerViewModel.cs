using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlCompare.App.Models;
using SqlCompare.App.Services;
using SqlCompare.Core.Model;
using System.Windows.Controls;
using WpfUi = Wpf.Ui.Controls;

namespace SqlCompare.App.ViewModels;

/// <summary>
/// Drives the in-app update experience: the status InfoBar under the toolbar, the download, the
/// restart and the release-notes dialog. All of the update logic lives here so the shell only has
/// to bind to properties.
/// </summary>
public partial class UpdateBannerViewModel : ObservableObject
{
    private readonly IUpdateService _service;
    private readonly AppSettings _settings;
    private UpdateCheckResult? _update;
    private CancellationTokenSource? _downloadCts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanUpdate), nameof(CanRestart), nameof(IsBusy), nameof(StatusText))]
    [NotifyCanExecuteChangedFor(nameof(UpdateNowCommand), nameof(RestartCommand), nameof(CheckNowCommand))]
    private UpdateState _state;

    [ObservableProperty]
    private bool _isOpen;

    [ObservableProperty]
    private WpfUi.InfoBarSeverity _severity;

    [ObservableProperty]
    private int _progress;

    [ObservableProperty]
    private string? _releaseNotes;

    [ObservableProperty]
    private string? _availableVersion;

    [ObservableProperty]
    private DateTime? _lastChecked;

    [ObservableProperty]
    private string _title = "";

    [ObservableProperty]
    private string _message = "";

    public UpdateBannerViewModel(IUpdateService service, AppSettings settings)
    {
        _service = service;
        _settings = settings;
    }

    public bool IsSupported => _service.IsSupported;
    public string? UnsupportedReason => _service.UnsupportedReason;
    public string CurrentVersion => _service.CurrentVersion;
    public bool CanUpdate => State == UpdateState.Available;
    public bool CanRestart => State == UpdateState.ReadyToRestart;
    public bool IsBusy => State is UpdateState.Checking or UpdateState.Downloading;
    public bool HasReleaseNotes => !string.IsNullOrWhiteSpace(ReleaseNotes);

    /// <summary>One line describing the current state, for the modal About dialog.</summary>
    public string StatusText => State switch
    {
        UpdateState.Checking => "Checking for updates…",
        UpdateState.Available => $"Version {AvailableVersion} is available.",
        UpdateState.Downloading => $"Downloading version {AvailableVersion}… {Progress}%",
        UpdateState.ReadyToRestart => $"Version {AvailableVersion} is ready. Restart to finish the update.",
        UpdateState.UpToDate => "RalteVia Compare is up to date.",
        UpdateState.Error => Message,
        _ => IsSupported ? "No update check has run yet." : UnsupportedReason ?? "",
    };

    // --- checking -----------------------------------------------------------------------------------

    /// <param name="userInitiated">True for the "Check for updates" menu item; false for the
    /// background check on startup, which stays silent when there is nothing to offer.</param>
    public async Task CheckAsync(bool userInitiated)
    {
        if (IsBusy) return;

        if (!IsSupported)
        {
            // The button is always enabled, so a user-initiated check in this build has to say why
            // nothing happened rather than silently doing nothing.
            if (userInitiated)
            {
                Show(UpdateState.Error, WpfUi.InfoBarSeverity.Warning, "Updates not available",
                    UnsupportedReason ?? "Updates are not available for this build.");
                State = UpdateState.Hidden;
                OnPropertyChanged(nameof(StatusText));
            }
            return;
        }

        State = UpdateState.Checking;
        try
        {
            var result = await _service.CheckAsync(CancellationToken.None);
            _settings.LastUpdateCheck = DateTime.UtcNow;
            LastChecked = DateTime.Now;
            SettingsStore.Save(_settings);

            // The background check honours the "skip this version" choice; a manual check does not,
            // because a user asking "are there updates" expects an answer about what is published.
            if (result is null || (!userInitiated
                && string.Equals(result.Version, _settings.SkippedVersion, StringComparison.OrdinalIgnoreCase)))
            {
                _update = null;
                State = UpdateState.UpToDate;
                if (userInitiated)
                    Show(UpdateState.UpToDate, WpfUi.InfoBarSeverity.Success, "You're up to date",
                        $"RalteVia Compare {CurrentVersion} is the latest version.");
                return;
            }

            _update = result;
            AvailableVersion = result.Version;
            ReleaseNotes = result.ReleaseNotes;
            OnPropertyChanged(nameof(HasReleaseNotes));
            var size = result.SizeBytes > 0 ? $" ({result.SizeBytes / 1024d / 1024d:0.#} MB)" : "";
            Show(UpdateState.Available, WpfUi.InfoBarSeverity.Informational,
                $"RalteVia Compare {result.Version} is available{size}",
                "Update now to get the latest features and fixes. The application restarts automatically when the update is installed.");
        }
        catch (Exception ex)
        {
            _update = null;
            // A failed background check should not shout at the user every time the app opens.
            if (userInitiated)
                Show(UpdateState.Error, WpfUi.InfoBarSeverity.Error, "Update check failed", ex.Message);
            else
                State = UpdateState.Hidden;
        }
    }

    private void Show(UpdateState state, WpfUi.InfoBarSeverity severity, string title, string message)
    {
        State = state;
        Severity = severity;
        Title = title;
        Message = message;
        IsOpen = true;
    }

    // --- commands -----------------------------------------------------------------------------------

    [RelayCommand(CanExecute = nameof(CanUpdate))]
    private async Task UpdateNowAsync()
    {
        if (_update is null) return;
        _downloadCts = new CancellationTokenSource();
        try
        {
            Progress = 0;
            Show(UpdateState.Downloading, WpfUi.InfoBarSeverity.Informational,
                $"Downloading RalteVia Compare {_update.Version}…",
                "You can keep working while the update downloads.");
            var progress = new Progress<int>(p =>
            {
                Progress = p;
                Message = $"Downloading… {p}%";
                OnPropertyChanged(nameof(StatusText));
            });
            await _service.DownloadAsync(_update, progress, _downloadCts.Token);

            Show(UpdateState.ReadyToRestart, WpfUi.InfoBarSeverity.Success,
                $"RalteVia Compare {_update.Version} is ready to install",
                "Restart now to finish the update. Unsaved work is lost when the application restarts.");
        }
        catch (OperationCanceledException)
        {
            // Later cancels the download and has already closed the banner; it stays closed.
            if (!_downloadCts.IsCancellationRequested)
                Show(UpdateState.Available, WpfUi.InfoBarSeverity.Informational,
                    $"RalteVia Compare {_update.Version} is available", "The download was cancelled.");
        }
        catch (Exception ex)
        {
            Show(UpdateState.Error, WpfUi.InfoBarSeverity.Error, "Update failed", ex.Message);
            State = UpdateState.Available;
        }
    }

    [RelayCommand(CanExecute = nameof(CanRestart))]
    private void Restart()
    {
        if (_update is not null)
            _service.ApplyAndRestart(_update);
    }

    [RelayCommand]
    private void Later()
    {
        _downloadCts?.Cancel();
        IsOpen = false;
        // A finished download survives "Later": the update is still staged and the shell's
        // "apply on exit" flag keeps it from being lost when the user closes the application.
        if (State is UpdateState.Downloading or UpdateState.Available)
            State = UpdateState.Hidden;
    }

    [RelayCommand]
    private void Skip()
    {
        if (_update is not null)
        {
            _settings.SkippedVersion = _update.Version;
            SettingsStore.Save(_settings);
        }
        IsOpen = false;
        State = UpdateState.Hidden;
    }

    /// <summary>Opens the release notes for the offered version, with an Update button when one is
    /// available.</summary>
    [RelayCommand]
    private async Task ShowNotesAsync()
    {
        var dialog = new WpfUi.MessageBox
        {
            Title = $"What's new in {AvailableVersion}",
            Content = new ScrollViewer
            {
                MinWidth = 560,
                MaxWidth = 680,
                MaxHeight = 460,
                VerticalScrollBarVisibility = System.Windows.Controls.ScrollBarVisibility.Auto,
                Content = ReleaseNotesRenderer.Render(ReleaseNotes ?? "No release notes for this version.")
            },
            PrimaryButtonText = CanUpdate ? $"Update to {AvailableVersion}" : "",
            SecondaryButtonText = "All release notes",
            CloseButtonText = "Close"
        };
        var result = await dialog.ShowDialogAsync();
        switch (result)
        {
            case WpfUi.MessageBoxResult.Primary when CanUpdate:
                await UpdateNowCommand.ExecuteAsync(null);
                break;
            case WpfUi.MessageBoxResult.Secondary:
                try
                {
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(ReleaseNotesUrl) { UseShellExecute = true });
                }
                catch { /* no browser available; the notes are already visible */ }
                break;
        }
    }

    public const string ReleaseNotesUrl = "https://www.raltevia.example/releases/sqlcompare";

    [RelayCommand(CanExecute = nameof(CanCheckNow))]
    private Task CheckNowAsync() => CheckAsync(userInitiated: true);

    private bool CanCheckNow() => !IsBusy;
}
