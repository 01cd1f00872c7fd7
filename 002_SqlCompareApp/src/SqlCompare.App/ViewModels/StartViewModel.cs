/*
 * Backs the Start page by exposing recent projects, version text, and update and license state
 * taken from the main view model, and every command here forwards to that view model. The
 * update-derived properties are computed, so the constructor re-raises their change notifications
 * whenever the shared update state changes. RecentProjects is a local copy of the settings list,
 * current only as of the last RefreshRecent call.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlCompare.App.Models;
using SqlCompare.App.Services;

namespace SqlCompare.App.ViewModels;

public partial class StartViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    public ObservableCollection<RecentProject> RecentProjects { get; } = new();
    public bool HasRecent => RecentProjects.Count > 0;
    public string Version => "Version " + AppVersion.Current;
    public string VersionNumber => AppVersion.Current;

    /// <summary>Shared update state, surfaced here so the Start page can show an update line.</summary>
    public UpdateBannerViewModel Update => _main.Update;

    /// <summary>License state, surfaced here so the Start page can show a License line.</summary>
    public LicenseViewModel License => _main.License;

    /// <summary>
    /// Hidden while an update can be installed or a restart is pending, so the check button is
    /// offered only when neither applies.
    /// </summary>
    public bool ShowCheckButton => !Update.CanUpdate && !Update.CanRestart;
    public string UpdateButtonText => "Update to " + Update.AvailableVersion;

    /// <summary>
    /// When the update state is Hidden but updating is supported, a prompt replaces the state's own
    /// status text.
    /// </summary>
    public string UpdateStatusText => Update.State == UpdateState.Hidden && Update.IsSupported
        ? "Click to check whether a newer version is available."
        : Update.StatusText;

    public string LastCheckedText => _main.Settings.LastUpdateCheck is { } t
        ? $"Last checked {t.ToLocalTime():g}"
        : "Not checked yet";

    public StartViewModel(MainViewModel main)
    {
        _main = main;
        // Any property change re-raises all four dependent properties, whichever property actually
        // changed.
        main.Update.PropertyChanged += (_, _) =>
        {
            OnPropertyChanged(nameof(ShowCheckButton));
            OnPropertyChanged(nameof(UpdateButtonText));
            OnPropertyChanged(nameof(LastCheckedText));
            OnPropertyChanged(nameof(UpdateStatusText));
        };
        RefreshRecent();
    }

    public void RefreshRecent()
    {
        RecentProjects.Clear();
        // Newest first by LastOpened.
        foreach (var r in _main.Settings.RecentProjects.OrderByDescending(r => r.LastOpened))
            RecentProjects.Add(r);
        // HasRecent is derived from Count, so the view must be told explicitly after the rebuild.
        OnPropertyChanged(nameof(HasRecent));
    }

    [RelayCommand] private void NewSchemaCompare() => _main.NewProject(ComparisonMode.Schema);
    [RelayCommand] private void NewServerCompare() => _main.NewProject(ComparisonMode.Server);
    [RelayCommand] private void NewDataCompare() => _main.NewProject(ComparisonMode.Data);
    [RelayCommand] private Task OpenProject() => _main.OpenProjectFileAsync(null);
    [RelayCommand] private Task OpenRecent(RecentProject recent) => _main.OpenProjectFileAsync(recent.Path);
    [RelayCommand] private void RemoveRecent(RecentProject recent) => _main.RemoveRecent(recent.Path);
    [RelayCommand] private void OpenSettings() => _main.OpenSettingsCommand.Execute(null);
}
