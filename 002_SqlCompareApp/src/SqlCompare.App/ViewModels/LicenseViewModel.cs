/*
 * Presents the state held by a LicenseManager to WPF bindings as text, InfoBar severities and a
 * dismissible banner, and gates restricted features. Every derived property reads the manager on
 * each access, and Refresh raises change notifications for all of them after manager events, key
 * verification, key removal and revalidation. Callers await RequireAsync before a restricted
 * action. It either allows the action at once or shows a dialog that leads to the purchase page or
 * to the settings callback. The verify and remove commands share IsBusy, which disables them while
 * work runs.
 */
using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlCompare.Core.Licensing;
using Wpf.Ui.Controls;

namespace SqlCompare.App.ViewModels;

public partial class LicenseViewModel : ObservableObject
{
    private readonly LicenseManager _manager;
    private readonly Action _openSettings;

    /// <summary>
    /// Once set, the banner stays hidden until a verify attempt clears this flag.
    /// </summary>
    [ObservableProperty] private bool _isBannerDismissed;
    /// <summary>
    /// Blocks a second licence dialog while one is showing; any call that arrives meanwhile returns
    /// false without prompting.
    /// </summary>
    private bool _promptOpen;

    public LicenseViewModel(LicenseManager manager, Action openSettings)
    {
        _manager = manager;
        _openSettings = openSettings;
        // Writes the backing field so construction raises no notification; a missing stored key
        // becomes empty, which leaves CanVerify false.
        _keyInput = manager.State.LicenseKey ?? "";
        // CurrentDispatcher is the constructing thread's dispatcher, so the view model must be
        // built on the UI thread; Invoke blocks the raising thread until Refresh completes.
        var ui = System.Windows.Threading.Dispatcher.CurrentDispatcher; // Changed may come from a worker thread
        manager.Changed += (_, _) => ui.Invoke(Refresh);
    }

    public LicenseManager Manager => _manager;
    public LicenseStatus Status => _manager.Status;
    public string StatusText => _manager.StatusText;
    public bool IsAllowed => _manager.IsAllowed;
    public bool IsLicensed => _manager.IsLicensed;
    public bool IsTrial => Status is LicenseStatus.Trial or LicenseStatus.TrialExpired;
    public bool HasKey => _manager.State.HasKey;
    public int? DaysLeft => _manager.DaysLeft;
    public string LicensedTo => _manager.State.LicensedTo ?? "";
    public string MachineName => _manager.State.MachineName;

    public string ExpiresText
    {
        get
        {
            var when = _manager.State.HasKey ? _manager.State.ExpiresUtc : _manager.State.TrialExpiresUtc;
            // A null value, DateTime.MinValue or any year from 2100 on shows "-"; for example
            // 2099-12-31 still prints as a short local date.
            return when is { } d && d != DateTime.MinValue && d.Year < 2100 ? d.ToLocalTime().ToString("d") : "-";
        }
    }

    public string LastVerifiedText =>
        _manager.State.LastValidatedUtc is { } d ? d.ToLocalTime().ToString("g") : "never";

    public string ServiceMessage => _manager.State.Message ?? "";

    public string PurchaseUrl => "https://www.vendor.example/sqlcompare";

    public string ShortStatus => Status switch
    {
        LicenseStatus.Trial => $"Trial · {DaysLeft} day(s) left",
        LicenseStatus.Licensed => string.IsNullOrWhiteSpace(LicensedTo) ? "Licensed" : "Licensed to " + LicensedTo,
        LicenseStatus.Unverified => "License verification pending",
        LicenseStatus.TrialExpired => "Trial expired",
        LicenseStatus.Expired => "License expired",
        LicenseStatus.Deactivated => "License deactivated",
        LicenseStatus.Tampered => "Trial data damaged",
        _ => "No valid license"
    };

    /// <summary>
    /// The guarded Trial arm is tested first, so a trial with 8 days left is Informational while 7
    /// or fewer, or a null DaysLeft, falls to Warning.
    /// </summary>
    public InfoBarSeverity Severity => Status switch
    {
        LicenseStatus.Licensed => InfoBarSeverity.Success,
        LicenseStatus.Trial when DaysLeft is > 7 => InfoBarSeverity.Informational,
        LicenseStatus.Trial or LicenseStatus.Unverified => InfoBarSeverity.Warning,
        _ => InfoBarSeverity.Error
    };

    /// <summary>
    /// A trial shows the banner only at 7 days or fewer; a null DaysLeft fails the pattern and
    /// hides it.
    /// </summary>
    public bool ShowBanner => !IsBannerDismissed && Status switch
    {
        LicenseStatus.Licensed => false,
        LicenseStatus.Trial => DaysLeft is <= 7,
        _ => true
    };

    public string BannerTitle => Status switch
    {
        LicenseStatus.Trial => DaysLeft is 0 ? "Your trial ends today" : $"Your trial ends in {DaysLeft} day(s)",
        LicenseStatus.TrialExpired => "Your trial has expired",
        LicenseStatus.Expired => "Your license has expired",
        LicenseStatus.Deactivated => "Your license has been deactivated",
        LicenseStatus.Unverified => "License not verified yet",
        LicenseStatus.Tampered => "Trial information is damaged",
        _ => "License key invalid"
    };

    /// <summary>
    /// Covers three cases: trial, allowed without a trial (grace), and not allowed (view only).
    /// </summary>
    public string BannerMessage => Status == LicenseStatus.Trial
        ? "After the trial you can still compare and look at every difference, but copying, saving, exporting and deploying then need a license key. Enter a key or buy one online to keep everything."
        : IsAllowed
            ? "Everything keeps working for now. Enter a valid license key to keep copying, saving, exporting and deploying."
            : "You can still compare and look at every difference and script. Copying, saving, exporting and deploying require a valid license key.";

    /// <summary>
    /// Null when the app is allowed and not in trial, so a binding can hide the note.
    /// </summary>
    public string? TrialNote => Status == LicenseStatus.Trial
        ? "All features until " + ExpiresText + ". After the trial you can still compare and look at every difference; copying, saving, exporting, deploying and the command line then need a license."
        : IsAllowed ? null : "View only: you can compare and look at every difference and script. Copying, saving, exporting, deploying and the command line need a license.";

    /// <summary>Returns true when the feature can run; otherwise asks the user and returns false.</summary>
    public async Task<bool> RequireAsync(string feature, Action? beforeEnterKey = null)
    {
        if (IsAllowed) return true;
        if (_promptOpen) return false;
        _promptOpen = true;
        try
        {
            var box = new MessageBox
            {
                Title = "License required",
                Content = feature + " requires a valid license key. " + StatusText +
                          "\n\nComparing and viewing the differences keep working without a license.",
                PrimaryButtonText = "Buy a license",
                SecondaryButtonText = "Enter license key",
                CloseButtonText = "Close"
            };
            // _promptOpen stays set for as long as the dialog is awaited; the finally block clears
            // it even if the dialog throws.
            var result = await box.ShowDialogAsync();
            if (result == MessageBoxResult.Primary) BuyCommand.Execute(null);
            else if (result == MessageBoxResult.Secondary)
            {
                // Lets the caller act before the settings callback opens key entry.
                beforeEnterKey?.Invoke();
                EnterKeyCommand.Execute(null);
            }
        }
        finally
        {
            _promptOpen = false;
        }
        // Returns false even after the user buys or enters a key, so the requested action must be
        // started again once licensed.
        return false;
    }

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(VerifyCommand))]
    private string _keyInput;

    [ObservableProperty] [NotifyCanExecuteChangedFor(nameof(VerifyCommand), nameof(RemoveKeyCommand))]
    private bool _isBusy;

    [ObservableProperty] private string? _lastResult;
    [ObservableProperty] private InfoBarSeverity _lastResultSeverity;

    /// <summary>
    /// Used as VerifyCommand's CanExecute, which is re-evaluated when KeyInput or IsBusy changes.
    /// </summary>
    public bool CanVerify => !IsBusy && !string.IsNullOrWhiteSpace(KeyInput);

    [RelayCommand(CanExecute = nameof(CanVerify))]
    private async Task VerifyAsync()
    {
        IsBusy = true;
        try
        {
            var status = await _manager.ApplyKeyAsync(KeyInput);
            LastResult = _manager.StatusText;
            // Unverified maps to Warning, Licensed to Success, and any other result to Error.
            LastResultSeverity = status == LicenseStatus.Unverified ? InfoBarSeverity.Warning
                : status == LicenseStatus.Licensed ? InfoBarSeverity.Success
                : InfoBarSeverity.Error;
            // Clears the dismissal so the banner can show again after a new key is applied.
            IsBannerDismissed = false;
        }
        catch (ArgumentException ex)
        {
            // Only ArgumentException is reported here; other exceptions propagate after the
            // finally block runs.
            LastResult = ex.Message;
            LastResultSeverity = InfoBarSeverity.Error;
        }
        finally
        {
            IsBusy = false;
            // Runs on failure as well, so bindings always reflect the manager afterwards.
            Refresh();
        }
    }

    private bool CanRemove() => !IsBusy && HasKey;

    [RelayCommand(CanExecute = nameof(CanRemove))]
    private void RemoveKey()
    {
        _manager.RemoveKey();
        KeyInput = "";
        LastResult = "License key removed. " + _manager.StatusText;
        LastResultSeverity = InfoBarSeverity.Informational;
        // Also refreshes RemoveKeyCommand, whose CanRemove depends on HasKey being false now.
        Refresh();
    }

    public async Task RefreshAsync()
    {
        // With no stored key there is nothing to validate, so only notifications are raised.
        if (!_manager.State.HasKey)
        {
            Refresh();
            return;
        }
        IsBusy = true;
        // Refresh still runs if ValidateAsync throws, and the exception then reaches the caller.
        try { await _manager.ValidateAsync(); }
        finally { IsBusy = false; Refresh(); }
    }

    [RelayCommand]
    private void EnterKey() => _openSettings();

    [RelayCommand]
    private void Buy()
    {
        // UseShellExecute is required for a URL to open through the shell's default handler.
        try { Process.Start(new ProcessStartInfo(PurchaseUrl) { UseShellExecute = true }); }
        catch { }
    }

    [RelayCommand]
    private void DismissBanner()
    {
        IsBannerDismissed = true;
        // ShowBanner is computed, so the generated notification for IsBannerDismissed does not
        // cover it.
        OnPropertyChanged(nameof(ShowBanner));
    }

    public void Refresh()
    {
        // A newly added derived property must be listed here, or bindings to it will not update.
        foreach (var p in new[]
        {
            nameof(Status), nameof(StatusText), nameof(IsAllowed), nameof(IsLicensed), nameof(IsTrial), nameof(HasKey),
            nameof(DaysLeft), nameof(LicensedTo), nameof(MachineName), nameof(ExpiresText), nameof(LastVerifiedText),
            nameof(ServiceMessage), nameof(ShortStatus), nameof(Severity), nameof(ShowBanner), nameof(BannerTitle),
            nameof(BannerMessage), nameof(TrialNote)
        }) OnPropertyChanged(p);
        // CanRemove reads HasKey, which raises no notification of its own; VerifyCommand updates
        // through its attributes.
        RemoveKeyCommand.NotifyCanExecuteChanged();
    }
}
