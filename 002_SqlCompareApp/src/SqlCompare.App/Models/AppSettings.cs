/*
 * Holds user preferences: remembered connections, window layout, theme, and update-check settings.
 * UpdateScheduler reads the update fields from it.
 */
using System.Collections.Generic;

namespace SqlCompare.App.Models;

public sealed class AppSettings
{
    public SavedConnection? LastSource { get; set; }
    public SavedConnection? LastTarget { get; set; }
    public string Theme { get; set; } = "System";
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
    public bool ShowIdenticalObjects { get; set; }
    public bool CheckForUpdates { get; set; } = true;
    /// <summary>
    /// UpdateScheduler treats values below 1 as one hour, so 0 means a check at most hourly.
    /// </summary>
    public int UpdateIntervalHours { get; set; } = 4;
    public bool UseBetaChannel { get; set; }
    public string? UpdateFeedUrl { get; set; }
    public string? LicenseServiceUrl { get; set; }
    /// <summary>
    /// UpdateScheduler compares this against DateTime.UtcNow to decide whether a check is due.
    /// </summary>
    public DateTime? LastUpdateCheck { get; set; }
    public string? SkippedVersion { get; set; }
    public List<RecentProject> RecentProjects { get; set; } = new();
    public List<string> RecentServers { get; set; } = new();
    public bool RememberConnections { get; set; } = true;
    public List<SavedConnection> SavedConnections { get; set; } = new();
}
