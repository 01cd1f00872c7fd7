/*
 * Backs the deployment dialog: it builds a SQL script from the comparison session, shows the
 * warnings and a summary of the script, and lets the user copy, save or run it against the target.
 * The constructor copies the project's script options into the toggles and calls Regenerate once.
 * Each later toggle change writes the options back to the project and regenerates. Copy, save and
 * deploy each await a license check first. Deploy then asks for confirmation, runs the script
 * through ScriptExecutor with progress reporting, and puts the outcome into the result properties,
 * while short status sentences appear for four seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlCompare.App.Models;
using SqlCompare.App.Services;
using SqlCompare.Core.Licensing;
using SqlCompare.Core.Scripting;
using Wpf.Ui.Controls;

namespace SqlCompare.App.ViewModels;

/// <summary>
/// Deployment dialog. Schema needs <see cref="ComparisonSession.SourceSchema"/> and
/// <see cref="ComparisonSession.TargetSchema"/>. Server needs
/// <see cref="ComparisonSession.SourceServer"/> and <see cref="ComparisonSession.TargetServer"/>.
/// </summary>
public partial class DeployViewModel : ObservableObject
{
    private readonly ComparisonSession _session;
    private readonly Project _project;
    private readonly ISet<string> _selection;
    /// <summary>
    /// Source for the pending hide of the current status sentence; each FlashAsync call cancels it
    /// and replaces it.
    /// </summary>
    private CancellationTokenSource? _statusCts;
    /// <summary>
    /// Stays false until the first Regenerate finishes, so the constructor's generation doesn't
    /// flash a "regenerated" message.
    /// </summary>
    private bool _initialized;

    public DeployViewModel(ComparisonSession session, Project project,
        ISet<string> selection, LicenseViewModel license)
    {
        _session = session;
        _project = project;
        _selection = selection;
        License = license;
        // Setting the backing fields, not the generated properties, skips OnIncludeDropsChanged
        // and OnUseTransactionChanged, so they can't trigger Regenerate before every field is
        // assigned.
        _includeDrops = project.ScriptOptions.IncludeDrops;
        _useTransaction = project.ScriptOptions.UseTransaction;
        Regenerate();
    }

    public LicenseViewModel License { get; }

    // All deployment actions (running, copying, saving the script) need a
    // license; without one they can still be seen but not used.
    public bool IsViewOnly => !License.IsAllowed;
    public string ViewOnlyMessage => IsSchema
        ? "You can read the script. Copying, saving and deploying it require a license key."
        : "You can read the script. Copying, saving and running it require a license key.";

    /// <summary>
    /// Null outside a trial. For a schema session with 3 days left, this gives "Part of your trial:
    /// copying, saving and deploying scripts need a license in 3 day(s)."
    /// </summary>
    public string? TrialReminder => License.Status == LicenseStatus.Trial
        ? "Part of your trial: copying, saving and " + (IsSchema ? "deploying" : "running") +
          " scripts need a license in " + License.DaysLeft + " day(s)."
        : null;

    /// <summary>Asks for a license before running, saving or copying. True when allowed.</summary>
    public Task<bool> RequireLicenseAsync(string feature)
        => License.RequireAsync(feature, () => CloseRequested?.Invoke());

    public event Action? CloseRequested;

    [ObservableProperty]
    private string _script = "";

    [ObservableProperty]
    private List<string> _warnings = new();

    [ObservableProperty]
    private bool _includeDrops;

    [ObservableProperty]
    private bool _useTransaction;

    /// <summary>
    /// Changing this re-queries CanExecute on Deploy and Regenerate, which disables both during a
    /// run.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeployCommand), nameof(RegenerateCommand))]
    private bool _isDeploying;

    [ObservableProperty]
    private string _progressText = "";

    [ObservableProperty]
    private double _progressValue;

    [ObservableProperty]
    private string _resultText;

    [ObservableProperty]
    private InfoBarSeverity _resultSeverity;

    [ObservableProperty]
    private bool _hasResult;

    [ObservableProperty]
    private bool _succeeded;

    [ObservableProperty]
    private string _scriptSummary = "";

    [ObservableProperty]
    private string _statusMessage; // null hides the sentence

    /// <summary>
    /// Regenerate also stores the new value in the project's script options.
    /// </summary>
    partial void OnIncludeDropsChanged(bool value) => Regenerate();

    partial void OnUseTransactionChanged(bool value) => Regenerate();

    public bool IsSchema => _session.Mode == ComparisonMode.Schema;

    public string Title => IsSchema ? "Deploy schema changes" : "Server configuration script";

    public string TargetName => _project.Target.DisplayName;

    public string SourceName => _project.Source.DisplayName;

    public string SourceServer => _project.Source.Server;

    public string SourceDatabase => string.IsNullOrWhiteSpace(_project.Source.Database)
        ? "(server instance)" : _project.Source.Database;

    public string TargetServer => _project.Target.Server;

    public string TargetDatabase => string.IsNullOrWhiteSpace(_project.Target.Database)
        ? "(server instance)" : _project.Target.Database;

    public string TargetAuthentication => _project.Target.AuthenticationDisplay;

    public string TargetKindLabel => IsSchema ? "Target database - will be changed" : "Target server - will be changed";

    public int SelectionCount => _selection.Count;

    public string Explanation
    {
        get
        {
            return IsSchema
                ? $"The script below changes the target ({TargetName}) so that the {SelectionCount} selected object(s) match the source ({SourceName})."
                : $"The script below applies the {SelectionCount} selected setting(s) of the source ({SourceName}) to the target ({TargetName}). Secrets such as passwords must be filled in manually.";
        }
    }

    private async Task FlashAsync(string message)
    {
        // A newer message cancels the pending hide, so the sentence only disappears
        // four seconds after the *last* click.
        _statusCts?.Cancel();
        // The local copy ties this delay to its own source, so a cancelled older flash never
        // clears a newer message.
        var cts = _statusCts = new CancellationTokenSource();
        StatusMessage = message;
        try { await Task.Delay(TimeSpan.FromSeconds(4), cts.Token); StatusMessage = null; }
        catch (OperationCanceledException) { }
    }

    private void UpdateSummary()
    {
        // For example, 5 changes and 2 drops, one of which loses data, give "5 change(s) · 2 DROP
        // statement(s), 1 of which delete data".
        var analysis = ScriptExecutor.Analyze(Script);
        var drops = analysis.HasDataLoss
            ? $"{analysis.DropStatements} DROP statement(s), {analysis.DataLossStatements} of which delete data"
            : analysis.HasDrops ? $"{analysis.DropStatements} DROP statement(s), none deleting data" : "no DROP statements";
        ScriptSummary = $"{analysis.Changes} change(s) · {drops}";
    }

    public bool HasWarnings => Warnings.Count > 0;

    public string WarningsTitle => $"{Warnings.Count} warning(s) - review before deploying";

    public string WarningsText => string.Join(Environment.NewLine, Warnings.ConvertAll(w => "• " + w));

    /// <summary>Drops come from the current include-drops option.</summary>
    [RelayCommand(CanExecute = nameof(CanRegenerate))]
    private void Regenerate()
    {
        // The toggles are written into the project's options before generating, so the generator
        // uses them and the project keeps them.
        _project.ScriptOptions.IncludeDrops = IncludeDrops;
        _project.ScriptOptions.UseTransaction = UseTransaction;
        var opts = _project.ScriptOptions;
        // The schema generator needs both schemas. Otherwise the server generator runs if both
        // server snapshots exist, and failing that the script is a placeholder comment.
        if (IsSchema && _session.SourceSchema != null && _session.TargetSchema != null)
            Script = new SyncScriptGenerator(_session.Options, opts)
                .Generate(_session.SourceSchema, _session.TargetSchema, _session.Result, _selection);
        else if (_session.SourceServer != null && _session.TargetServer != null)
            Script = new ServerScriptGenerator(opts)
                .Generate(_session.SourceServer, _session.TargetServer, _session.Result, _selection);
        else
            Script = "-- Nothing to script.";
        Warnings = ExtractWarnings(Script);

        // Tell the page that the warning card's contents changed; the Visibility
        // binding reads HasWarnings, which would otherwise never be re-asked.
        OnPropertyChanged(nameof(HasWarnings));
        OnPropertyChanged(nameof(WarningsTitle));
        OnPropertyChanged(nameof(WarningsText));
        UpdateSummary();
        // Only regenerations after the first one show the status sentence.
        if (_initialized)
            _ = FlashAsync("Script regenerated: " + ScriptSummary);
        _initialized = true;
    }

    /// <summary>
    /// Regeneration is blocked while a deployment runs.
    /// </summary>
    private bool CanRegenerate() => !IsDeploying;

    private static List<string> ExtractWarnings(string script)
    {
        var list = new List<string>();
        var inBlock = false;
        foreach (var raw in script.Split('\n'))
        {
            // Trim also removes the '\r' left behind by splitting CRLF text on '\n'.
            var line = raw.Trim();
            if (line.StartsWith("/*")) { inBlock = true; continue; }
            if (line.StartsWith("*/")) break;
            if (inBlock && line.StartsWith("- "))
                list.Add(line.Substring(2));
        }
        return list;
    }

    [RelayCommand]
    private async Task SaveScriptAsync()
    {
        if (!await RequireLicenseAsync("Saving scripts")) return;
        // The file name becomes "deploy-" or "configure-" followed by local year-month-day and
        // hour-minute, plus ".sql".
        var stamp = DateTime.Now.ToString("yyyyMMdd-HHmm");
        var fileName = $"{(IsSchema ? "deploy" : "configure")}-{stamp}.sql";
        var path = DialogService.SaveFile(
            "SQL scripts (*.sql)|*.sql|All files (*.*)|*.*", fileName, ".sql");
        // A null path means the user closed the save dialog without choosing a file.
        if (path is null) return;
        try
        {
            await File.WriteAllTextAsync(path, Script);
            HasResult = true;
            // Succeeded describes a run, so a save reports through the same result bar with
            // Success severity but leaves Succeeded false.
            Succeeded = false;
            ResultSeverity = InfoBarSeverity.Success;
            ResultText = "Script saved to " + path + ".";
            _ = FlashAsync("Saved to " + System.IO.Path.GetFileName(path));
        }
        catch (Exception ex)
        {
            // Write failures appear in an error dialog; the result bar keeps its earlier state.
            await DialogService.ShowErrorAsync("Could not save script", ex.Message);
        }
    }

    [RelayCommand]
    private async Task CopyAsync()
    {
        if (!await RequireLicenseAsync("Copying scripts")) return;
        DialogService.CopyToClipboard(Script);
        _ = FlashAsync("Script copied to the clipboard");
    }

    [RelayCommand(CanExecute = nameof(CanDeploy))]
    private async Task DeployAsync()
    {
        // The license check comes before the analysis and confirmation, so an unlicensed user
        // never reaches the prompt.
        if (!await RequireLicenseAsync(IsSchema ? "Deploying schema changes" : "Running configuration scripts")) return;
        var verb = IsSchema ? "Deploy" : "Run";
        var analysis = ScriptExecutor.Analyze(Script);
        var warn = analysis.HasDataLoss
            ? $"It contains {analysis.DataLossStatements} statement(s) that delete data (DROP TABLE, DROP COLUMN or similar). "
            : analysis.HasDrops
                ? $"It contains {analysis.DropStatements} DROP statement(s); none of them delete table data. "
                : "It contains no DROP statements. ";
        var ok = await DialogService.ConfirmAsync(
            IsSchema ? "Deploy to target?" : "Run script on target?",
            $"{analysis.Changes} change(s) will be applied to {TargetName}.\n\n{warn}" +
            "Make sure you have a recent backup.",
            verb, "Cancel");
        if (!ok) return;

        // Setting this first disables Deploy and Regenerate until the finally block clears it.
        IsDeploying = true;
        // A stale sentence from a previous attempt must never outlive the run it refers to.
        HasResult = false;
        ProgressValue = 0;
        ProgressText = "Connecting…";
        try
        {
            var progress = new Progress<(int Index, int Total, string Batch)>(p =>
            {
                // The percentage comes from the batch index. Batch 3 of 12 gives 25, and a total
                // of 0 gives 0 instead of dividing by zero.
                ProgressValue = p.Total == 0 ? 0 : 100.0 * p.Index / p.Total;
                // The first non-comment line of the batch is what the user can
                // actually recognise - header boxes don't help here.
                var firstStatement = p.Batch.Split('\n')
                    .FirstOrDefault(l => !l.TrimStart().StartsWith("--"))?.Trim() ?? "";
                ProgressText = $"Batch {p.Index} of {p.Total}: {(firstStatement.Length > 90 ? firstStatement.Substring(0, 90) + "…" : firstStatement)}";
            });
            // The connection string depends on the mode. Passing CancellationToken.None means a
            // started run can't be cancelled from this dialog.
            var result = await new ScriptExecutor().ExecuteAsync(
                _project.Target.BuildConnectionString(IsSchema), Script, CancellationToken.None, progress);
            HasResult = true;
            Succeeded = result.Succeeded;
            if (result.Succeeded)
            {
                ResultSeverity = InfoBarSeverity.Success;
                ResultText = $"{result.BatchesExecuted} batch(es) executed successfully in {result.Duration.TotalSeconds:0.0} s.";
            }
            else
            {
                ResultSeverity = InfoBarSeverity.Error;
                // FailedBatchIndex counts from zero; for example, index 2 of 5 is shown as "Batch
                // 3 of 5 failed".
                ResultText = $"Batch {result.FailedBatchIndex + 1} of {result.BatchesTotal} failed; {result.FailureOutcome}:\n{result.Error}\n\n{result.FailedBatch}";
            }
        }
        catch (Exception ex)
        {
            // Exceptions thrown by the executor, such as connection failures, land in the same
            // result bar as batch failures.
            HasResult = true;
            Succeeded = false;
            ResultSeverity = InfoBarSeverity.Error;
            ResultText = ex.Message;
        }
        finally
        {
            // Runs on success, failure and exception alike, re-enabling the commands.
            // ProgressValue keeps its last value.
            IsDeploying = false;
            ProgressText = "";
        }
    }

    /// <summary>
    /// Same rule as CanRegenerate: no second deployment while one is running.
    /// </summary>
    private bool CanDeploy() => !IsDeploying;
}
