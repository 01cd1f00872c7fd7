namespace SqlCompare.App.Models;

/// <summary>A project file on the start page's recent list.</summary>
public sealed class RecentProject
{
    /// <summary>
    /// Path is the key used to open or remove the entry.
    /// </summary>
    public string Path { get; set; } = "";
    public string Name { get; set; } = "";
    public ComparisonMode Mode { get; set; }
    /// <summary>
    /// The start page lists entries newest first by this value.
    /// </summary>
    public DateTime LastOpened { get; set; }

    /// <summary>"source → target" line shown under the name.</summary>
    public string Subtitle { get; set; } = "";
}
