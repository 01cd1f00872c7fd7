/*
 * Acts as the root view-model. Its constructor builds the update banner, license view-model,
 * update scheduler and start page, and it tracks the current page plus a back stack of earlier
 * pages. Pages receive this instance and call back into it to navigate, to open or create
 * projects, and to record recent projects, servers and saved connections in the shared settings.
 * Each method here that changes those settings lists calls SettingsStore.Save itself, except
 * RegisterServer, which leaves saving to its caller. Changes to the recent-project list are
 * followed by Start.RefreshRecent so the start page shows them.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlCompare.App.Models;
using SqlCompare.App.Services;
using SqlCompare.Core.Licensing;

namespace SqlCompare.App.ViewModels;

/// <summary>
/// Root view-model: chrome, navigation between pages, shared services, recents.
/// </summary>
public partial class MainViewModel : ObservableObject
{
    /// <summary>
    /// Holds pages left through Navigate with remember set, newest on top. Back pops from it and
    /// GoHome empties it.
    /// </summary>
    private readonly Stack<object> _history = new();

    public MainViewModel(AppSettings settings, IUpdateService updateService, LicenseManager licenseManager)
    {
        Settings = settings;
        Update = new UpdateBannerViewModel(updateService, settings);
        // The license view-model gets a callback that runs the settings command, so it can open
        // the settings page through this instance's navigation.
        License = new LicenseViewModel(licenseManager, () => OpenSettingsCommand.Execute(null));
        // The scheduler triggers update checks through the banner view-model and passes on whether
        // the user asked for the check.
        Scheduler = new UpdateScheduler(settings, userInitiated => Update.CheckAsync(userInitiated));
        Start = new StartViewModel(this);
        // Set through the backing field, so no change notifications fire while the instance is
        // still being built.
        _currentPage = Start;
    }

    public AppSettings Settings { get; }
    public UpdateBannerViewModel Update { get; }
    public LicenseViewModel License { get; }
    public UpdateScheduler Scheduler { get; }
    public StartViewModel Start { get; }

    /// <summary>The window owning the UI, so dialogs attach properly.</summary>
    public Window? Owner { get; set; }

    public string AppTitle => "RalteVia Compare " + AppVersion.Current;

    /// <summary>The page currently shown.</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsHome), nameof(PageTitle))]
    [NotifyCanExecuteChangedFor(nameof(BackCommand))]
    private object? _currentPage;

    public bool IsHome => CurrentPage is StartViewModel;

    public string PageTitle => CurrentPage switch
    {
        ProjectViewModel pr => pr.Title,
        ResultsViewModel res => res.Title,
        SettingsViewModel => "Settings",
        _ => "RalteVia Compare",
    };

    /// <summary>Navigates to a page; <paramref name="remember"/> keeps it in history.</summary>
    public void Navigate(object page, bool remember = true)
    {
        // Only a real move is recorded. Navigating to the page already shown (compared by
        // reference), or with remember false, leaves history untouched. The push happens before
        // CurrentPage changes, so the CanExecute refresh raised by that change already sees the
        // new entry and enables Back.
        if (remember && CurrentPage != null && CurrentPage != page) _history.Push(CurrentPage);
        CurrentPage = page;
    }

    [RelayCommand]
    public void GoHome()
    {
        _history.Clear(); // home always means "a fresh start"
        // Refreshed before the start page is shown, so it displays the current recent list.
        Start.RefreshRecent();
        CurrentPage = Start;
    }

    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private void Back()
    {
        // Guards direct calls, because the command itself is disabled while the stack is empty.
        if (_history.Count == 0) return;
        CurrentPage = _history.Pop();
        // Popping before setting CurrentPage means the CanExecute refresh sees the smaller stack.
        // With one entry, for example, Back disables itself after this step.
        if (CurrentPage is StartViewModel) Start.RefreshRecent();
    }

    private bool CanGoBack() => _history.Count > 0;

    [RelayCommand]
    private void OpenSettings()
    {
        // Prevents a second settings page from being stacked on top of the first.
        if (CurrentPage is SettingsViewModel) return;
        Navigate(new SettingsViewModel(this));
    }

    // ------------------------------------------------------------------ projects

    /// <summary>Creates a fresh untitled project of the given mode and opens it.</summary>
    public void NewProject(ComparisonMode mode)
    {
        var project = new Project { Mode = mode };
        // Server comparisons start with hardware differences included, whatever default the new
        // Project carries.
        if (mode == ComparisonMode.Server) project.Options.IgnoreServerHardware = false;

        // start both ends from the last connections of the matching role
        var source = LastConnection(true);
        // LastConnection returns null when remembering is off or nothing was saved for that role,
        // and the project then keeps its own default end.
        if (source != null) project.Source = ForMode(source, mode);
        var target = LastConnection(false);
        if (target != null) project.Target = ForMode(target, mode);

        Navigate(new ProjectViewModel(this, project));
    }

    private static ConnectionInfo ForMode(ConnectionInfo info, ComparisonMode mode)
    {
        // Clears the database on the object that was passed in and returns that same object.
        if (mode == ComparisonMode.Server) info.Database = ""; // server mode ignores databases
        return info;
    }

    /// <summary>Opens a project file, from a path or via a dialog.</summary>
    public async Task OpenProjectFileAsync(string? path = null)
    {
        // A null result from the dialog means it was cancelled, so nothing happens.
        path ??= DialogService.OpenFile(ProjectStore.Filter);
        if (path == null) return;

        // Any exception from loading, registering or navigating lands in the catch below.
        try
        {
            var project = ProjectStore.Load(path);
            RegisterRecent(project);
            Navigate(new ProjectViewModel(this, project));
        }
        catch (Exception ex)
        {
            // A project that no longer opens (missing file, corrupt, renamed) should not
            // haunt the list - drop it so the next attempt does not start from it.
            RemoveRecent(path);
            await DialogService.ShowErrorAsync("Could not open project", $"{path}\n\n{ex.Message}");
        }
    }

    public void RegisterRecent(Project project)
    {
        if (project.FilePath == null) return;
        // Removing case-insensitively and then inserting at index 0 moves a reopened project to
        // the top instead of duplicating it. With 15 entries, a new path makes 16 and
        // RemoveRange(15, 1) drops the oldest. A path already present is removed first, so the
        // count stays at 15.
        Settings.RecentProjects.RemoveAll(r => string.Equals(r.Path, project.FilePath, StringComparison.OrdinalIgnoreCase));
        Settings.RecentProjects.Insert(0, new RecentProject
        {
            Path = project.FilePath,
            Name = project.DisplayName,
            Mode = project.Mode,
            LastOpened = DateTime.Now,
            Subtitle = $"{project.Source.DisplayName}  →  {project.Target.DisplayName}",
        });
        if (Settings.RecentProjects.Count > 15) Settings.RecentProjects.RemoveRange(15, Settings.RecentProjects.Count - 15);

        RegisterServer(project.Source.Server);
        RegisterServer(project.Target.Server);
        // One save covers both the project list and the servers recorded just above.
        SettingsStore.Save(Settings);
        Start.RefreshRecent();
    }

    public void RegisterServer(string? server)
    {
        if (string.IsNullOrWhiteSpace(server)) return;
        // Uses the same move-to-front pattern, capped at 20. This method does not save, so its
        // callers persist the change.
        Settings.RecentServers.RemoveAll(s => string.Equals(s, server, StringComparison.OrdinalIgnoreCase));
        Settings.RecentServers.Insert(0, server.Trim());
        if (Settings.RecentServers.Count > 20) Settings.RecentServers.RemoveRange(20, Settings.RecentServers.Count - 20);
    }

    // ------------------------------------------------------------ saved connections

    /// <summary>Remembers a connection's server and, when enabled, its parameters.</summary>
    public void RememberConnection(ConnectionInfo info, bool isSource)
    {
        // The server is recorded and settings are saved even when remembering connections is off.
        // Only the full parameters depend on that setting.
        RegisterServer(info.Server);
        if (Settings.RememberConnections && info.IsConfigured)
        {
            var saved = SavedConnection.From(info);
            Settings.SavedConnections.RemoveAll(c => c.Matches(info));
            // Matches decides which older entries this one replaces, and the list keeps at most
            // 40. The same instance goes into the list and into LastSource or LastTarget, which
            // lets ForgetConnection clear the last-used entry by reference.
            Settings.SavedConnections.Insert(0, saved);
            if (Settings.SavedConnections.Count > 40) Settings.SavedConnections.RemoveRange(40, Settings.SavedConnections.Count - 40);

            if (isSource) Settings.LastSource = saved;
            else Settings.LastTarget = saved;
        }
        SettingsStore.Save(Settings);
    }

    /// <summary>Remembers both ends of a project.</summary>
    public void RememberLastPair(Project project)
    {
        RememberConnection(project.Source, true);
        RememberConnection(project.Target, false);
    }

    /// <summary>The last connection used for this role, as an editable copy.</summary>
    public ConnectionInfo? LastConnection(bool isSource)
    {
        // Turning remembering off hides stored last connections without deleting them from the
        // settings.
        if (!Settings.RememberConnections) return null;
        var saved = isSource ? Settings.LastSource : Settings.LastTarget;
        return saved?.ToInfo();
    }

    public void ForgetConnection(SavedConnection saved)
    {
        Settings.SavedConnections.Remove(saved);
        // Last-used entries are compared by reference, so they are cleared only when they are the
        // exact object being forgotten.
        if (ReferenceEquals(Settings.LastSource, saved)) Settings.LastSource = null;
        if (ReferenceEquals(Settings.LastTarget, saved)) Settings.LastTarget = null;
        SettingsStore.Save(Settings);
    }

    public void ClearSavedConnections()
    {
        Settings.SavedConnections.Clear();
        // Recent servers are cleared too, but recent projects stay.
        Settings.RecentServers.Clear();
        Settings.LastSource = null;
        Settings.LastTarget = null;
        SettingsStore.Save(Settings);
    }

    public void RemoveRecent(string path)
    {
        Settings.RecentProjects.RemoveAll(r => string.Equals(r.Path, path, StringComparison.OrdinalIgnoreCase));
        SettingsStore.Save(Settings);
        Start.RefreshRecent();
    }

    public void SaveSettings() => SettingsStore.Save(Settings);
}
