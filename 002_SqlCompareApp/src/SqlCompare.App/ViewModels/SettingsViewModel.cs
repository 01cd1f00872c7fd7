/*
 * Backs the settings page by copying values from the main view model's settings into observable
 * fields once, at construction. Each generated change hook then writes the new value back to those
 * settings and saves at once, so no separate save step is needed. The other properties pass
 * through update, license, version and folder details from the main view model and from static
 * services. Commands check for updates, clear recent projects or saved connections, and open legal
 * text, the website or the settings folder. Computed texts raise their own change notifications
 * after commands that alter what they read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlCompare.App.Services;

namespace SqlCompare.App.ViewModels;

/// <summary>
/// Value is what gets stored in settings and passed to the theme service. Label is the text shown
/// to the user.
/// </summary>
public sealed record ThemeOption(string Value, string Label);

public partial class SettingsViewModel : ObservableObject
{
    /// <summary>
    /// Index 0 ("System") is the fallback the constructor uses when the stored theme matches no
    /// entry.
    /// </summary>
    public static readonly IReadOnlyList<ThemeOption> Themes = new[]
    {
        new ThemeOption("System", "Use Windows setting"),
        new ThemeOption("Light", "Light"),
        new ThemeOption("Dark", "Dark"),
    };

    private readonly MainViewModel _main;

    /// <summary>
    /// The constructor assigns these fields directly rather than through the generated properties.
    /// As a result, loading the page fires no change hooks and causes no save.
    /// </summary>
    [ObservableProperty] private ThemeOption _theme;
    [ObservableProperty] private bool _checkForUpdates;
    [ObservableProperty] private int _updateIntervalHours;
    [ObservableProperty] private bool _useBetaChannel;
    [ObservableProperty] private string _updateFeedUrl;
    [ObservableProperty] private bool _rememberConnections;

    public SettingsViewModel(MainViewModel main)
    {
        _main = main;
        // A null or unrecognised stored theme, such as "Blue", resolves to the "System" option.
        _theme = Themes.FirstOrDefault(t => t.Value == main.Settings.Theme) ?? Themes[0];
        _checkForUpdates = main.Settings.CheckForUpdates;
        _updateIntervalHours = main.Settings.UpdateIntervalHours;
        _useBetaChannel = main.Settings.UseBetaChannel;
        // A null feed URL is shown as an empty box. OnUpdateFeedUrlChanged turns an empty or blank
        // entry back into null.
        _updateFeedUrl = main.Settings.UpdateFeedUrl ?? "";
        _rememberConnections = main.Settings.RememberConnections;
    }

    public UpdateBannerViewModel Update => _main.Update;

    public LicenseViewModel License => _main.License;

    public string Version => AppVersion.Current;

    public string SettingsFolder => SettingsStore.Folder;

    public bool UpdatesSupported => Update.IsSupported;

    public string UpdatesUnsupportedReason => Update.UnsupportedReason ?? "";

    /// <summary>
    /// The "g" format gives a short local date and time. The text is recomputed only when a change
    /// is raised for it, which CheckNowAsync does.
    /// </summary>
    public string LastCheckText => _main.Settings.LastUpdateCheck is { } last
        ? $"Last checked {last.ToLocalTime():g}"
        : "Not checked yet";

    public string RestartHint =>
        "Changes to the update channel or feed take effect after restarting RalteVia Compare.";

    [RelayCommand]
    private async System.Threading.Tasks.Task CheckNowAsync()
    {
        await Update.CheckAsync(true);
        // The check may update the stored last-check time, so bound views are told to re-read the
        // text.
        OnPropertyChanged(nameof(LastCheckText));
    }

    public string SavedConnectionsText
    {
        get
        {
            var count = _main.Settings.SavedConnections.Count;
            // A count of 0 gets no password suffix. For 3 connections with 1 password, the text is
            // "3 saved connections, 1 with a stored password."
            return count switch
            {
                0 => "No saved connections.",
                1 => "1 saved connection" + PasswordCountSuffix(),
                _ => $"{count} saved connections" + PasswordCountSuffix(),
            };
        }
    }

    private string PasswordCountSuffix()
    {
        var withPassword = _main.Settings.SavedConnections.Count(c => c.HasPassword);
        return withPassword == 0
            ? ", no passwords stored."
            : $", {withPassword} with a stored password.";
    }

    [RelayCommand]
    private void ClearRecentProjects()
    {
        // The list is cleared and saved before the start page refreshes, so the refresh reads the
        // already emptied list.
        _main.Settings.RecentProjects.Clear();
        _main.SaveSettings();
        _main.Start.RefreshRecent();
    }

    [RelayCommand]
    private async System.Threading.Tasks.Task ClearSavedConnectionsAsync()
    {
        // If the user cancels the dialog, the command returns without changing anything.
        if (!await DialogService.ConfirmAsync(
                "Clear saved connections",
                "This removes every remembered server name, login and saved password from this computer. "
                + "Project files you saved keep their own connection details.",
                "Clear",
                "Cancel"))
        {
            return;
        }
        _main.ClearSavedConnections();
        OnPropertyChanged(nameof(SavedConnectionsText));
    }

    public string Copyright =>
        typeof(SettingsViewModel).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyCopyrightAttribute>()?.Copyright ?? "";

    [RelayCommand]
    private void ShowEula()
    {
        Views.LegalTextWindow.Show(
            "RalteVia Compare license agreement",
            LegalTexts.Eula,
            _main.Owner,
            monospace: false);
    }

    [RelayCommand]
    private void ShowNotices()
    {
        Views.LegalTextWindow.Show(
            "Third-party notices",
            LegalTexts.ThirdPartyNotices,
            _main.Owner,
            monospace: true);
    }

    [RelayCommand]
    private void OpenWebsite()
    {
        try
        {
            // Any failure to launch the shell handler is swallowed, so the command has no visible
            // effect.
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo("https://www.raltevia.com/sqlcompare")
                    { UseShellExecute = true });
        }
        catch
        {
            // No-op when no browser is associated.
        }
    }

    [RelayCommand]
    private void OpenSettingsFolder()
    {
        try
        {
            // The folder is created first so the shell has an existing path to open. Creating a
            // folder that already exists does nothing.
            System.IO.Directory.CreateDirectory(SettingsFolder);
            System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(SettingsFolder) { UseShellExecute = true });
        }
        catch
        {
            // Ignore failures to open the folder.
        }
    }

    partial void OnThemeChanged(ThemeOption value)
    {
        _main.Settings.Theme = value.Value;
        // The theme is applied to the running UI before it is saved, so the switch shows at once.
        ThemeService.Apply(value.Value);
        _main.SaveSettings();
    }

    partial void OnCheckForUpdatesChanged(bool value)
    {
        _main.Settings.CheckForUpdates = value;
        _main.SaveSettings();
    }

    partial void OnUpdateIntervalHoursChanged(int value)
    {
        // Stored hours are kept within 1 to 168. An entry of 0 is saved as 1 and 500 as 168, while
        // the bound property keeps the value as entered.
        _main.Settings.UpdateIntervalHours = Math.Clamp(value, 1, 168);
        _main.SaveSettings();
    }

    partial void OnUseBetaChannelChanged(bool value)
    {
        _main.Settings.UseBetaChannel = value;
        _main.SaveSettings();
        OnPropertyChanged(nameof(RestartHint));
    }

    partial void OnUpdateFeedUrlChanged(string value)
    {
        // A blank or whitespace entry is stored as null. An entry like " x " is stored as "x".
        _main.Settings.UpdateFeedUrl = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        _main.SaveSettings();
        OnPropertyChanged(nameof(RestartHint));
    }

    partial void OnRememberConnectionsChanged(bool value)
    {
        _main.Settings.RememberConnections = value;
        _main.SaveSettings();
    }
}
