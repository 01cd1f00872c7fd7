/*
 * Holds the results screen for one comparison session. The constructor turns the session's
 * differences and identical objects into sorted rows. It wraps them in a ListCollectionView
 * grouped by status, whose filter reads the search text, the four status toggles and the type
 * filter. Each filter change refreshes the view through RunBusyAsync, which sets the busy state
 * and yields to the dispatcher so it renders before the synchronous refresh. The checked count
 * follows single-row changes through a PropertyChanged handler, except during BulkSelect, which
 * silences that handler and recounts once. Choosing a row fills the two script panes, and the
 * deploy, export, swap and recompare commands hand off to other view models, windows and dialogs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlCompare.App.Models;
using SqlCompare.App.Services;
using SqlCompare.App.Views;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;
using SqlCompare.Core.Reporting;
using SqlCompare.Core.Scripting;
using Wpf.Ui.Controls;

namespace SqlCompare.App.ViewModels;

/// <summary>
/// The result of a comparison: rows grouped by status, with filters, selection and the
/// side-by-side script panes for the selected object.
/// </summary>
public partial class ResultsViewModel : ObservableObject
{
    private readonly MainViewModel _main;
    private readonly ProjectViewModel _projectVm;
    private readonly ObjectScripter _scripter;
    /// <summary>
    /// Names of the groups the user has collapsed; a group absent from the set counts as expanded,
    /// so every group starts open. Names are compared ordinally, so they must match the Status text
    /// exactly.
    /// </summary>
    private readonly HashSet<string> _collapsedGroups = new(StringComparer.Ordinal);

    /// <summary>
    /// Empty or whitespace text turns the search off in Filter; other text is trimmed and matched
    /// case-insensitively.
    /// </summary>
    [ObservableProperty] private string _searchText = "";
    [ObservableProperty] private bool _showIdentical;
    /// <summary>
    /// The three difference kinds start visible, while identical rows follow the saved setting.
    /// </summary>
    [ObservableProperty] private bool _showOnlyInSource = true;
    [ObservableProperty] private bool _showOnlyInTarget = true;
    [ObservableProperty] private bool _showDifferent = true;
    /// <summary>
    /// Assigned in the constructor to the first TypeFilters entry, whose null type means no type
    /// restriction.
    /// </summary>
    [ObservableProperty] private TypeFilterItem _typeFilter = null!;

    /// <summary>Bumped whenever a group is expanded or collapsed, so bindings read the group state again.</summary>
    [ObservableProperty] private int _groupStateVersion;

    /// <summary>How many selectable rows are checked.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ContextDeployCheckedHeader))]
    private int _selectedCount;

    /// <summary>
    /// Builds every row in one pass from the session's result, then sets up the view, the type
    /// filters, the checked count and the first selection, in that order.
    /// </summary>
    public ResultsViewModel(MainViewModel main, ProjectViewModel projectVm, ComparisonSession session)
    {
        // Times construction for the debug log line written at the end.
        var stopwatch = Stopwatch.StartNew();
        _main = main;
        _projectVm = projectVm;
        Session = session;
        // Scripts in the panes follow the project's own script options.
        _scripter = new ObjectScripter(projectVm.Project.ScriptOptions);
        // Writing the backing field skips OnShowIdenticalChanged, which would save settings and
        // refresh the view before View is set up.
        _showIdentical = main.Settings.ShowIdenticalObjects;

        // Differences pass CanScript to their row and identical objects pass false with no
        // difference. Sorting is by status order, then category, type name and name, each
        // case-insensitive, so two rows of equal status and category order by type name, then by
        // name.
        foreach (var row in session.Result.Differences.Select(d => new ResultRowViewModel(d.Type, d.Name, d, CanScript))
                     .Concat(session.Result.IdenticalObjects.Select(i => new ResultRowViewModel(i.Type, i.Name, null, false)))
                     .OrderBy(r => r.StatusOrder)
                     .ThenBy(r => r.Category, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(r => r.TypeName, StringComparer.OrdinalIgnoreCase)
                     .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Selecting many rows at once uses BulkSelect instead, which counts them without
            // watching every property of every row.
            row.PropertyChanged += Row_PropertyChanged;
            Rows.Add(row);
        }

        // GetDefaultView returns the shared view of Rows, so the grouping and filter set here
        // apply to every binding on that collection.
        View = (ListCollectionView)CollectionViewSource.GetDefaultView(Rows);
        // The Status text becomes each group's name, which is the key that ToggleGroup,
        // IsGroupExpanded and GroupCount take.
        View.GroupDescriptions.Add(new PropertyGroupDescription(nameof(ResultRowViewModel.Status)));
        // Filter runs once per row on every View.Refresh.
        View.Filter = Filter;

        // The leading entry has a null type and counts every non-identical row.
        TypeFilters.Add(new TypeFilterItem(null, "All object types", Rows.Count(r => !r.IsIdentical)));
        // One entry per object type found among the differences, ordered by category and then
        // plural name. Identical rows are left out, so a type seen only among identical objects
        // gets no entry.
        foreach (var group in Rows.Where(r => !r.IsIdentical).GroupBy(r => r.Type)
                     .OrderBy(g => ObjectTypes.Category(g.Key)).ThenBy(g => ObjectTypes.PluralDisplayName(g.Key)))
            TypeFilters.Add(new TypeFilterItem(group.Key, ObjectTypes.PluralDisplayName(group.Key), group.Count()));

        // Backing field again, so OnTypeFilterChanged does not start a refresh during
        // construction.
        _typeFilter = TypeFilters[0];
        // Row handlers only track later changes, so the starting count is taken here in full.
        UpdateSelectedCount();
        // Selecting the first difference runs OnSelectedRowChanged and fills the panes; with no
        // differences nothing is selected and the panes stay null.
        SelectedRow = Rows.FirstOrDefault(r => !r.IsIdentical);
        DebugLog.Write($"results view model built: {stopwatch.Elapsed.TotalMilliseconds:0} ms ({Rows.Count} rows)");
        Created = Stopwatch.StartNew();
    }

    /// <summary>Started when construction finishes.</summary>
    public Stopwatch Created { get; }

    public ComparisonSession Session { get; }
    public Project Project => _projectVm.Project;
    public ComparisonResult Result => Session.Result;
    public ObservableCollection<ResultRowViewModel> Rows { get; } = [];
    public ObservableCollection<TypeFilterItem> TypeFilters { get; } = [];
    public ListCollectionView View { get; }

    // -- Header ----------------------------------------------------------

    public bool IsSchema => Session.Mode == ComparisonMode.Schema;
    public bool IsServer => Session.Mode == ComparisonMode.Server;
    public bool IsData => Session.Mode == ComparisonMode.Data;

    /// <summary>A data comparison reports differing rows, it does not produce a script to run.</summary>
    public bool CanScript => IsSchema || IsServer;

    public string ScriptButtonText => IsSchema ? "Deploy…" : "Script…";
    public string Title => _projectVm.Title;
    public string SourceName => Result.SourceName;
    public string TargetName => Result.TargetName;

    public string SourceServer => Project.Source.Server;
    public string TargetServer => Project.Target.Server;

    /// <summary>
    /// Empty means the connection's own default database rather than any particular one, which
    /// matters most for the server comparison this same window also shows.
    /// </summary>
    public string SourceDatabase => string.IsNullOrWhiteSpace(Project.Source.Database) ? "(server instance)" : Project.Source.Database;
    /// <summary>
    /// Null, empty and whitespace-only names all show the placeholder, as for the source side.
    /// </summary>
    public string TargetDatabase => string.IsNullOrWhiteSpace(Project.Target.Database) ? "(server instance)" : Project.Target.Database;

    public string SourceTileLabel => IsServer ? "SOURCE SERVER" : "SOURCE DATABASE";
    public string TargetTileLabel => IsServer ? "TARGET SERVER" : "TARGET DATABASE";
    public SymbolRegular SideSymbol => IsServer ? SymbolRegular.Server24 : SymbolRegular.DataBarHorizontal20;

    /// <summary>
    /// These counts come from the result, not from the rows, so filtering never changes them.
    /// </summary>
    public int OnlyInSourceCount => Result.OnlyInSourceCount;
    public int OnlyInTargetCount => Result.OnlyInTargetCount;
    public int DifferentCount => Result.DifferentCount;
    public int IdenticalCount => Result.IdenticalObjects.Count;
    public string OnlyInSourceLabel => $"{OnlyInSourceCount} only in source";
    public string DifferentLabel => $"{DifferentCount} different";
    public string OnlyInTargetLabel => $"{OnlyInTargetCount} only in target";
    public string IdenticalLabel => $"{IdenticalCount} identical";

    /// <summary>
    /// True when at least one difference exists regardless of the current type filter,
    /// so the empty-state message can tell whether a filter is hiding rows.
    /// </summary>
    public bool HasDifferences => Result.HasDifferences;
    public bool HasWarnings => Result.Warnings.Count > 0;
    /// <summary>
    /// Warnings are separated by one blank line.
    /// </summary>
    public string WarningsText => string.Join(Environment.NewLine + Environment.NewLine, Result.Warnings);
    /// <summary>
    /// Only a count of exactly one is singular; zero reads "0 warnings".
    /// </summary>
    public string WarningsButtonText => Result.Warnings.Count == 1 ? "1 warning" : $"{Result.Warnings.Count} warnings";

    /// <summary>The heading above the list, with how long the comparison took and when it finished.</summary>
    public string StatusLine => $"Compared in {Session.Duration.TotalSeconds:0.0} s at {Session.CompletedAt:HH:mm:ss}";
    /// <summary>
    /// Reflects the filtered view; RefreshView raises its change, since View.IsEmpty does not
    /// notify this class.
    /// </summary>
    public bool IsEmpty => View.IsEmpty;

    /// <summary>Whether a group's rows are shown.</summary>
    public bool IsGroupExpanded(string group) => !_collapsedGroups.Contains(group);

    /// <summary>
    /// Remove returns false when the group was expanded, and the Add then collapses it, so each
    /// call flips the state once. The set raises no notices, so the version bump is what makes
    /// bindings read the state again.
    /// </summary>
    public void ToggleGroup(string group)
    {
        if (!_collapsedGroups.Remove(group))
            _collapsedGroups.Add(group);
        GroupStateVersion++;
    }

    /// <summary>
    /// Finds the current view group with this exact name and returns its item count; returns 0 when
    /// View.Groups is null or no group matches, as when every row of that status is filtered out.
    /// </summary>
    public int GroupCount(string group)
        => View.Groups?.OfType<CollectionViewGroup>().FirstOrDefault(g => string.Equals(g.Name?.ToString(), group, StringComparison.Ordinal))?.ItemCount ?? 0;

    /// <summary>
    /// With differences present the list is empty only because of filters or collapsed groups;
    /// without any, the message points to the identical rows instead.
    /// </summary>
    public string EmptyMessage => HasDifferences
        ? "No objects match the current filter, or every group is hidden. Click the coloured pills above the list to show a group."
        : $"No differences found. {IdenticalCount} object(s) are identical; click the grey 'identical' pill above the list to show them.";

    // -- Filtering and selection ----------------------------------------

    partial void OnSearchTextChanged(string value) => RefreshViewAsync("Filtering objects…");
    /// <summary>
    /// The choice is saved at once so it carries over to later result screens.
    /// </summary>
    partial void OnShowIdenticalChanged(bool value)
    {
        _main.Settings.ShowIdenticalObjects = value;
        _main.SaveSettings();
        RefreshViewAsync(value ? "Showing identical objects…" : "Hiding identical objects…");
    }

    /// <summary>
    /// Each status toggle refreshes the view under its own busy text.
    /// </summary>
    partial void OnShowOnlyInSourceChanged(bool value) => RefreshViewAsync(value ? "Showing objects only in source…" : "Hiding objects only in source…");
    partial void OnShowDifferentChanged(bool value) => RefreshViewAsync(value ? "Showing different objects…" : "Hiding different objects…");
    partial void OnShowOnlyInTargetChanged(bool value) => RefreshViewAsync(value ? "Showing objects only in target…" : "Hiding objects only in target…");
    partial void OnTypeFilterChanged(TypeFilterItem value) => RefreshViewAsync("Filtering objects…");

    /// <summary>
    /// View.Refresh runs Filter over every row and rebuilds the groups; IsEmpty and EmptyMessage
    /// are computed, so their changes are raised by hand.
    /// </summary>
    private void RefreshView()
    {
        View.Refresh();
        OnPropertyChanged(nameof(IsEmpty));
        OnPropertyChanged(nameof(EmptyMessage));
    }

    /// <summary>
    /// Shows the busy state and lets it render before running the work, then clears it again.
    /// </summary>
    private async Task RunBusyAsync(string text, Action work)
    {
        // The text is set before IsBusy so the indicator never shows stale text.
        BusyText = text;
        IsBusy = true;
        try
        {
            // Awaiting an empty operation at Background priority lets higher-priority render work
            // run first, so the busy state is drawn before the work occupies the UI thread.
            await Application.Current.Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
            DebugLog.Time(text, work);

            // Logs once the dispatcher has caught up with the layout that followed the work.
            if (DebugLog.Enabled)
                await Application.Current.Dispatcher.InvokeAsync(() => DebugLog.Write(text + " layout done"), System.Windows.Threading.DispatcherPriority.ContextIdle);
        }
        finally
        {
            // Cleared in finally, so the indicator goes off even when the work throws.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Every filter change goes through here, so each refresh shows its own busy text.
    /// </summary>
    private Task RefreshViewAsync(string text) => RunBusyAsync(text, RefreshView);

    /// <summary>
    /// The text for the two script panes: object scripts for a schema comparison, descriptions
    /// for a server comparison, and the recorded facts for a data comparison.
    /// </summary>
    private (string? Source, string? Target) BuildScripts(ResultRowViewModel row)
    {
        switch (Session.Mode)
        {
            case ComparisonMode.Schema:
                // A side whose schema is absent gets a null script and an empty pane.
                var source = Session.SourceSchema is null ? null : _scripter.ScriptObject(Session.SourceSchema, row.Type, row.Name);
                var target = Session.TargetSchema is null ? null : _scripter.ScriptObject(Session.TargetSchema, row.Type, row.Name);
                return (source, target);

            case ComparisonMode.Server:
                // Server mode describes the object from each side's server snapshot, with null for
                // a missing snapshot.
                var sourceText = Session.SourceServer is null ? null : ServerObjectDescriber.Describe(Session.SourceServer, row.Type, row.Name);
                var targetText = Session.TargetServer is null ? null : ServerObjectDescriber.Describe(Session.TargetServer, row.Type, row.Name);
                return (sourceText, targetText);
        }

        // Data differences are rows rather than objects, so the pane description is built from
        // the differences themselves instead of from the two schemas.
        if (row.Difference is null)
            return ("(identical)", "(identical)");

        // A table found on one side only leaves the other pane null.
        if (row.Kind == DifferenceKind.OnlyInSource)
            return ("Table exists only in the source database.", null);
        if (row.Kind == DifferenceKind.OnlyInTarget)
            return (null, "Table exists only in the target database.");

        // Both panes start with the same metadata facts, one "key: value" line each, followed by
        // one line per detail.
        var sideA = new StringBuilder();
        var sideB = new StringBuilder();
        foreach (var fact in row.Difference.Metadata)
        {
            sideA.AppendLine($"{fact.Key}: {fact.Value}");
            sideB.AppendLine($"{fact.Key}: {fact.Value}");
        }
        foreach (var detail in row.Details)
        {
            // A detail missing from one side writes an empty line there, so the panes stay
            // aligned. For details A (different) and B (only in target) the source gets "A: x" and
            // a blank line, and the target gets "A: y" and "B: z".
            sideA.AppendLine(detail.Kind == DifferenceKind.OnlyInTarget ? "" : $"{detail.Path}: {detail.SourceValue}");
            sideB.AppendLine(detail.Kind == DifferenceKind.OnlyInSource ? "" : $"{detail.Path}: {detail.TargetValue}");
        }
        return (sideA.ToString(), sideB.ToString());
    }

    private bool Filter(object item)
    {
        // Items that are not rows are hidden.
        if (item is not ResultRowViewModel row) return false;

        // Identical rows pass only with ShowIdentical on; difference rows pass by their kind's
        // toggle, and any other kind always passes.
        if (row.IsIdentical && !ShowIdentical) return false;
        if (!row.IsIdentical)
        {
            var kindOk = row.Kind switch
            {
                DifferenceKind.OnlyInSource => ShowOnlyInSource,
                DifferenceKind.OnlyInTarget => ShowOnlyInTarget,
                DifferenceKind.Different => ShowDifferent,
                _ => true
            };
            if (!kindOk) return false;
        }

        // A null TypeFilter or a null type passes every type; otherwise the row's type must equal
        // the chosen one.
        if (TypeFilter?.Type is { } wanted && row.Type != wanted) return false;

        if (!string.IsNullOrWhiteSpace(SearchText))
        {
            // A search for " orders " is trimmed to "orders" and matches a name such as
            // "dbo.Orders".
            var needle = SearchText.Trim();
            if (!(row.Name.Contains(needle, StringComparison.OrdinalIgnoreCase)
                  || row.TypeName.Contains(needle, StringComparison.OrdinalIgnoreCase)
                  || row.Summary.Contains(needle, StringComparison.OrdinalIgnoreCase)))
                return false;
        }

        return true;
    }

    /// <summary>Set while BulkSelect rewrites the selection, so the row handler leaves the count alone.</summary>
    private bool _bulkSelection;

    /// <summary>
    /// Adjusts the count by one per IsSelected notice instead of recounting every row.
    /// </summary>
    private void Row_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // During a bulk rewrite the count is left alone, since BulkSelect recounts once at the
        // end.
        if (_bulkSelection) return;
        if (e.PropertyName == nameof(ResultRowViewModel.IsSelected))
            SelectedCount += ((ResultRowViewModel)sender!).IsSelected ? 1 : -1;
    }

    /// <summary>
    /// Full recount over selectable checked rows only.
    /// </summary>
    private void UpdateSelectedCount() => SelectedCount = Rows.Count(r => r.CanSelect && r.IsSelected);

    /// <summary>The selection keys of the checked rows.</summary>
    public System.Collections.Generic.ISet<string> SelectedKeys()
        => Rows.Where(r => r.CanSelect && r.IsSelected).Select(r => r.SelectionKey).ToHashSet();

    /// <summary>
    /// Watching every row for property changes is the most expensive part of a bulk click, so it is
    /// switched off while the selection is rewritten — which also counts the rows exactly once.
    /// </summary>
    private void BulkSelect(Func<ResultRowViewModel, bool> select)
    {
        // Set before the first row changes so none of the changes reach the handler.
        _bulkSelection = true;
        try
        {
            // Only selectable rows are rewritten; the others keep their state.
            foreach (var row in Rows.Where(r => r.CanSelect))
                row.IsSelected = select(row);
        }
        finally
        {
            // In finally, so the flag is reset and the count matches the rows even if the
            // predicate throws.
            _bulkSelection = false;
            UpdateSelectedCount();
        }
    }

    [RelayCommand]
    private Task SelectAll() => RunBusyAsync("Checking all objects…", () => BulkSelect(_ => true));

    [RelayCommand]
    private Task SelectNone() => RunBusyAsync("Unchecking all objects…", () => BulkSelect(_ => false));

    /// <summary>
    /// Passing Filter checks the rows the current filters show and unchecks every other selectable
    /// row.
    /// </summary>
    [RelayCommand]
    private Task SelectVisible() => RunBusyAsync("Checking visible objects…", () => BulkSelect(Filter));

    // -- Context menu ------------------------------------------------------

    /// <summary>Headers for one difference, the checked rows, or everything. The checked count keeps its header live.</summary>
    public string ContextDeployOneHeader => IsSchema ? "Deploy this object…" : "Script this object…";
    /// <summary>
    /// Stays current because SelectedCount raises this header's change.
    /// </summary>
    public string ContextDeployCheckedHeader => $"{(IsSchema ? "Deploy" : "Script")} checked objects ({SelectedCount})…";
    /// <summary>
    /// Counts every difference in the result, whatever the filters show.
    /// </summary>
    public string ContextDeployAllHeader => $"{(IsSchema ? "Deploy" : "Script")} all differences ({Result.Differences.Count})…";

    [RelayCommand]
    private Task Script() => RunDeployAsync(SelectedKeys(), "Check at least one difference to include in the script.");

    /// <summary>
    /// Enabled only for a selectable row in a scripting mode; SelectedRow re-evaluates this
    /// whenever it changes.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanScriptSelectedRow))]
    private Task ScriptSelectedRowAsync()
        => RunDeployAsync(SelectedRow is { CanSelect: true } row ? new HashSet<string> { row.SelectionKey } : [], "Select a difference first.");

    private bool CanScriptSelectedRow() => CanScript && SelectedRow?.CanSelect is true;

    /// <summary>
    /// Takes every selectable row, including those hidden by filters.
    /// </summary>
    [RelayCommand]
    private Task ScriptAllAsync() => RunDeployAsync(Rows.Where(r => r.CanSelect).Select(r => r.SelectionKey).ToHashSet(), "There are no differences to script.");

    /// <summary>True when the feature may be used; false when the caller should stop.</summary>
    public Task<bool> RequireLicenseAsync(string feature) => _main.License.RequireAsync(feature);

    public LicenseViewModel License => _main.License;

    private async Task RunDeployAsync(System.Collections.Generic.ISet<string> keys, string emptyMessage)
    {
        // Data comparisons return here without any message.
        if (!CanScript)
            return;

        // An empty key set shows the caller's message rather than opening the deploy window.
        if (keys.Count == 0)
        {
            await DialogService.ShowErrorAsync("Nothing to script", emptyMessage);
            return;
        }

        // The deploy window works on the chosen keys within this session and project.
        var deploy = new DeployViewModel(Session, Project, keys, _main.License);
        var ok = await DeployWindow.ShowAsync(_main.Owner, deploy);
        // A recompare is offered only when the window reports success, and runs only if the user
        // confirms.
        if (ok && await DialogService.ConfirmAsync("Deployment finished", "The script ran successfully. Compare again to verify the result?", "Compare again", "Close"))
            await RecompareAsync();
    }

    [RelayCommand]
    private Task CheckOnlySelected()
    {
        // Does nothing unless the selected row can be checked; BulkSelect then checks that one row
        // by reference and unchecks the rest.
        if (SelectedRow is not { CanSelect: true } target) return Task.CompletedTask;
        return RunBusyAsync("Checking one object…", () => BulkSelect(r => r == target));
    }

    [RelayCommand]
    private async Task CopyName()
    {
        // The license check comes after the null check, so nothing prompts when no row is
        // selected.
        if (SelectedRow is null || !await RequireLicenseAsync("Copying")) return;
        DialogService.CopyToClipboard(SelectedRow.Name);
    }

    // -- Toolbar actions -------------------------------------------------

    [RelayCommand]
    private async Task Export(string? format)
    {
        // The license is checked before any save dialog appears.
        if (!await RequireLicenseAsync("Exporting reports")) return;

        // "json" and "text" pick those writers; any other value, null included, writes HTML. Text
        // always lists identical objects, while HTML follows the current toggle.
        IReportWriter writer = format switch
        {
            "json" => new JsonReportWriter(),
            "text" => new TextReportWriter { ShowIdentical = true },
            _ => new HtmlReportWriter { ShowIdentical = ShowIdentical }
        };

        // The extension comes from the writer, so the suggested name and the dialog agree.
        var extension = writer.Extension;
        var filter = format switch
        {
            "json" => "JSON report (*.json)|*.json",
            "text" => "Text report (*.txt)|*.txt",
            _ => "HTML report (*.html)|*.html"
        };

        // A schema comparison suggests a name such as "SqlCompare-Schema-<yyyyMMdd>-1405.html".
        var suggested = $"SqlCompare-{Session.Mode}-{DateTime.Now:yyyyMMdd-HHmm}{extension}";
        var path = DialogService.SaveFile(filter, suggested, extension);
        // A cancelled save dialog returns null.
        if (path is null)
            return;

        try
        {
            // The report covers the whole result, not the filtered view.
            await File.WriteAllTextAsync(path, writer.Write(Result));
            // The offer to open appears only for the exact "html" value; HTML written through the
            // default case is saved without it.
            if (format == "html" && await DialogService.ConfirmAsync("Report saved", $"The report was saved to {path}. Open it now?", "Open", "Close"))
                Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            // A failed write or launch shows the exception's message instead of propagating.
            await DialogService.ShowErrorAsync("Could not save report", ex.Message);
        }
    }

    [RelayCommand]
    private async Task RecompareAsync()
    {
        // Navigates back to the project page before running its compare command.
        _main.Navigate(_projectVm, false);
        await _projectVm.CompareCommand.ExecuteAsync(null);
    }

    [RelayCommand]
    private void EditProject() => _main.Navigate(_projectVm, false);

    [RelayCommand]
    private async Task Swap()
    {
        // Swapping the directions reverses every difference, so the session is flipped too
        // rather than recompared, unless it cannot be flipped.
        _projectVm.SwapCommand.Execute(null);
        var flipped = ComparisonService.Swap(Session);
        // A null session means it cannot be flipped, so a full comparison runs instead.
        if (flipped is null)
            await RecompareAsync();
        else
            _main.Navigate(new ResultsViewModel(_main, _projectVm, flipped), false);
    }

    [RelayCommand]
    private Task SaveProject() => _projectVm.SaveProjectCommand.ExecuteAsync(null);

    // -- Script panes ----------------------------------------------------

    /// <summary>Scripts for the difference currently shown in the side-by-side panes.</summary>
    [ObservableProperty] private string? _sourceScript;
    [ObservableProperty] private string? _targetScript;

    /// <summary>
    /// Every property derived from the selected row is listed here so the details area updates with
    /// one assignment.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSelectedRow), nameof(SelectedHeader), nameof(SelectedTitle),
        nameof(SelectedTypeName), nameof(SelectedStatus), nameof(SelectedSymbol), nameof(HasSimpleDetails),
        nameof(HasMetadata), nameof(SourcePaneTitle), nameof(TargetPaneTitle))]
    [NotifyCanExecuteChangedFor(nameof(ScriptSelectedRowCommand))]
    private ResultRowViewModel? _selectedRow;

    /// <summary>The panes need the scripts of the selected object; everything else reads the selected row.</summary>
    partial void OnSelectedRowChanged(ResultRowViewModel? value)
    {
        // Without a selection both panes are cleared.
        if (value is null)
        {
            SourceScript = TargetScript = null;
            return;
        }

        // Scripts are built synchronously on every selection change.
        var (source, target) = BuildScripts(value);
        SourceScript = source;
        TargetScript = target;
    }


    [RelayCommand]
    private async Task CopySourceScript()
    {
        // With no script nothing is copied and no license prompt appears.
        if (SourceScript is null || !await RequireLicenseAsync("Copying scripts")) return;
        DialogService.CopyToClipboard(SourceScript);
    }

    [RelayCommand]
    private async Task CopyTargetScript()
    {
        if (TargetScript is null || !await RequireLicenseAsync("Copying scripts")) return;
        DialogService.CopyToClipboard(TargetScript);
    }

    public bool HasSelectedRow => SelectedRow is not null;
    /// <summary>
    /// A null row gives null, and null &gt; 0 is false, so with no selection both flags are false.
    /// </summary>
    public bool HasSimpleDetails => SelectedRow?.SimpleDetails.Count > 0;
    public bool HasMetadata => SelectedRow?.Difference?.Metadata.Count > 0;

    /// <summary>
    /// Reads "&lt;type&gt;  &lt;name&gt;  —  &lt;status&gt;", with two spaces between parts.
    /// </summary>
    public string SelectedHeader => SelectedRow is null ? "Select an object to see its differences" : $"{SelectedRow.TypeName}  {SelectedRow.Name}  —  {SelectedRow.Status}";
    public string SelectedTitle => SelectedRow?.Name ?? "Select an object to see its differences";
    public string SelectedTypeName => SelectedRow?.TypeName ?? "";
    public string? SelectedStatus => SelectedRow?.Status;
    /// <summary>
    /// Fallback icon shown when nothing is selected.
    /// </summary>
    public SymbolRegular SelectedSymbol => SelectedRow?.Symbol ?? SymbolRegular.BoardSplit24;

    public string SourcePaneTitle => $"Source: {SourceName}";
    public string TargetPaneTitle => $"Target: {TargetName}";

    /// <summary>
    /// Set and cleared by RunBusyAsync around each busy operation.
    /// </summary>
    [ObservableProperty] private bool _isBusy;

    /// <summary>What the busy state says.</summary>
    [ObservableProperty] private string _busyText = "";

    /// <summary>Shows the comparison's warnings in a scrollable dialog.</summary>
    [RelayCommand]
    private async Task ShowWarnings()
    {
        var dialog = new Wpf.Ui.Controls.MessageBox { Title = "Comparison warnings" };
        // The size caps make long warning lists scroll, and wrapping keeps lines within the width.
        dialog.Content = new System.Windows.Controls.ScrollViewer
        {
            MaxHeight = 420,
            MaxWidth = 700,
            Content = new System.Windows.Controls.TextBlock { Text = WarningsText, TextWrapping = System.Windows.TextWrapping.Wrap }
        };
        dialog.CloseButtonText = "Close";
        await dialog.ShowDialogAsync();
    }
}
