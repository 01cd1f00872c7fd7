/*
 * Holds the editable state of one comparison project and runs the comparison. The project's source
 * and target connections are mirrored into observable fields, which the user can edit through the
 * connection dialog or swap. Comparing first copies option edits into the project with
 * Options.Apply, then runs ComparisonService, showing its progress in ProgressText, and on success
 * navigates to a results view. Saving also applies the options first, then writes through
 * ProjectStore and registers the project as recent with the main view model. IsBusy, SourceInfo
 * and TargetInfo together decide whether the compare command is enabled.
 */
using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlCompare.App.Models;
using SqlCompare.App.Services;
using SqlCompare.App.Views;

namespace SqlCompare.App.ViewModels;

/// <summary>Source/target + options for one comparison (the "home" view of a loaded project).</summary>
public partial class ProjectViewModel : ObservableObject
{
    /// <summary>
    /// Supplies the dialog owner window, navigation, and the memory of recent connections and
    /// projects.
    /// </summary>
    private readonly MainViewModel _main;

    public ProjectViewModel(MainViewModel main, Project project)
    {
        _main = main;
        Project = project;
        // Sets the backing fields directly, so no change notifications are raised during
        // construction.
        _sourceInfo = project.Source;
        _targetInfo = project.Target;
        Options = new OptionsViewModel(project.Mode, project.Options, project.ScriptOptions);
    }

    public Project Project { get; }
    public OptionsViewModel Options { get; }

    public ComparisonMode Mode => Project.Mode;
    public bool IsSchema => Mode == ComparisonMode.Schema;
    public bool IsServer => Mode == ComparisonMode.Server;
    public bool IsData => Mode == ComparisonMode.Data;

    public string Title => Project.FilePath is null ? "New " + Project.ModeTitle.ToLowerInvariant() : Project.DisplayName;

    public string Description => Mode switch
    {
        ComparisonMode.Schema => "Compare tables, views, procedures, functions, security and more between two databases, then deploy the differences.",
        ComparisonMode.Server => "Compare instance settings, logins, SQL Server Agent, Database Mail, Resource Governor and database options between two servers.",
        _ => "Compare the rows of matching tables in two databases.",
    };

    public string SourceLabel => IsServer ? "Source server" : "Source database";
    public string TargetLabel => IsServer ? "Target server" : "Target database";
    public Wpf.Ui.Controls.SymbolRegular SideSymbol => IsServer ? Wpf.Ui.Controls.SymbolRegular.Server24 : Wpf.Ui.Controls.SymbolRegular.Database24;

    /// <summary>
    /// Any change to either connection or to IsBusy re-raises CanCompare and re-checks
    /// CompareCommand, so Compare becomes enabled once both sides are configured.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCompare)), NotifyCanExecuteChangedFor(nameof(CompareCommand))]
    private ConnectionInfo _sourceInfo;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCompare)), NotifyCanExecuteChangedFor(nameof(CompareCommand))]
    private ConnectionInfo _targetInfo;

    [ObservableProperty]
    private string _progressText = "";

    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanCompare)), NotifyCanExecuteChangedFor(nameof(CompareCommand))]
    private bool _isBusy;

    [ObservableProperty]
    private string? _error;

    public bool CanCompare => !IsBusy && SourceInfo.IsConfigured && TargetInfo.IsConfigured;

    [RelayCommand]
    private async Task EditSourceAsync()
    {
        // A server comparison needs only an instance, so a database is required only in schema and
        // data modes.
        var result = await ConnectionDialog.ShowAsync(_main.Owner, SourceInfo, requiresDatabase: !IsServer, main: _main, isSource: true);
        // A null result means the dialog was dismissed, and the current connection is kept.
        if (result is null) return;
        // Both copies are updated: the project is what gets compared and saved, while the
        // observable field drives bindings and CanCompare.
        Project.Source = result;
        SourceInfo = result;
        _main.RememberConnection(result, isSource: true);
    }

    [RelayCommand]
    private async Task EditTargetAsync()
    {
        var result = await ConnectionDialog.ShowAsync(_main.Owner, TargetInfo, requiresDatabase: !IsServer, main: _main, isSource: false);
        if (result is null) return;
        Project.Target = result;
        TargetInfo = result;
        _main.RememberConnection(result, isSource: false);
    }

    [RelayCommand]
    private void Swap()
    {
        (Project.Source, Project.Target) = (Project.Target, Project.Source);
        // After the tuple swap inside the project, the fields are reassigned so that bindings and
        // CompareCommand see the new sides.
        SourceInfo = Project.Source;
        TargetInfo = Project.Target;
    }

    /// <summary>
    /// IncludeCancelCommand generates a companion cancel command that signals ct while a run is in
    /// progress.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanCompare), IncludeCancelCommand = true)]
    private async Task CompareAsync(CancellationToken ct)
    {
        Error = null;
        // Applied before the run so the comparison uses the option choices currently shown.
        Options.Apply();
        IsBusy = true;
        ProgressText = "Connecting…";
        try
        {
            // Progress<string> posts each report to the context it was created on, so the UI-bound
            // ProgressText is updated from there.
            var progress = new Progress<string>(m => ProgressText = m);
            var session = await ComparisonService.RunAsync(Project, progress, ct);
            // Reached only after a successful run, so a failed or cancelled run is neither
            // remembered nor shown.
            _main.RememberLastPair(Project);
            _main.Navigate(new ResultsViewModel(_main, this, session), true);
        }
        catch (OperationCanceledException)
        {
            ProgressText = "Cancelled.";
        }
        catch (Exception ex)
        {
            // Any other failure is shown through Error instead of being rethrown.
            Error = ex.Message;
        }
        finally
        {
            // Runs on every outcome, which clears the busy state and re-enables Compare.
            IsBusy = false;
        }
    }

    // --- Project file ------------------------------------------------------

    [RelayCommand]
    private async Task SaveProjectAsync()
    {
        // A project that has never been saved has no path, so Save behaves as Save As.
        if (Project.FilePath is null)
        {
            await SaveProjectAsAsync();
            return;
        }
        Options.Apply();
        try
        {
            ProjectStore.Save(Project, Project.FilePath);
            _main.RegisterRecent(Project);
        }
        catch (Exception ex)
        {
            // Save failures are reported in a dialog and the project stays open.
            await DialogService.ShowErrorAsync("Could not save project", ex.Message);
        }
    }

    [RelayCommand]
    private async Task SaveProjectAsAsync()
    {
        // With no project name, the suggestion uses each side's database, or its server when the
        // database is empty; e.g. database "Sales" and server "db01\prod" give
        // "Sales-vs-db01_prod".
        var suggested = string.IsNullOrWhiteSpace(Project.Name)
            ? Sanitize(SourceInfo.Database.Length > 0 ? SourceInfo.Database : SourceInfo.Server) + "-vs-" + Sanitize(TargetInfo.Database.Length > 0 ? TargetInfo.Database : TargetInfo.Server)
            : Project.Name;
        var path = DialogService.SaveFile(ProjectStore.Filter, suggested + ProjectStore.Extension, ProjectStore.Extension);
        // A null path means the user cancelled, so nothing is applied or saved.
        if (path is null) return;
        Options.Apply();
        // The chosen file name becomes the project name only when the project has none yet.
        if (string.IsNullOrWhiteSpace(Project.Name))
            Project.Name = Path.GetFileNameWithoutExtension(path);
        try
        {
            ProjectStore.Save(Project, path);
            _main.RegisterRecent(Project);
            // Raised so the view re-reads Title after the save.
            OnPropertyChanged(nameof(Title));
            _main.GoHomeCommand.NotifyCanExecuteChanged();
        }
        catch (Exception ex)
        {
            await DialogService.ShowErrorAsync("Could not save project", ex.Message);
        }
    }

    /// <summary>Makes a string safe to use as part of a file name.</summary>
    private static string Sanitize(string s)
    {
        var invalid = Path.GetInvalidFileNameChars();
        // Invalid characters and backslashes become '_', and leading or trailing underscores are
        // trimmed; e.g. a backslash, then "srv", then a backslash becomes "_srv_" and then "srv".
        var clean = new string(s.Select(c => invalid.Contains(c) || c == '\\' ? '_' : c).ToArray()).Trim('_');
        // Falls back to "project" when nothing is left, e.g. when the input is made up only of
        // backslashes.
        return clean.Length > 0 ? clean : "project";
    }
}
