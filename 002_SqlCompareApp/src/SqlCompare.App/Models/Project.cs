/*
 * Saved comparison project: mode, both connections, and comparison and scripting options. The file
 * path is not serialized but serves for display.
 */
using System.IO;
using System.Text.Json.Serialization;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Scripting;

namespace SqlCompare.App.Models;

public sealed class Project
{
    public int Version { get; set; } = 1;
    public string Name { get; set; } = "";
    public ComparisonMode Mode { get; set; }
    public ConnectionInfo Source { get; set; } = new();
    public ConnectionInfo Target { get; set; } = new();
    public ComparisonOptions Options { get; set; } = new();
    public ScriptOptions ScriptOptions { get; set; } = new();

    [JsonIgnore]
    public string? FilePath { get; set; }

    [JsonIgnore]
    public string DisplayName => string.IsNullOrWhiteSpace(Name)
        ? FilePath is null ? ModeTitle : Path.GetFileNameWithoutExtension(FilePath)
        : Name;

    [JsonIgnore]
    public string ModeTitle => Mode switch
    {
        ComparisonMode.Schema => "Schema comparison",
        ComparisonMode.Server => "Server comparison",
        _ => "Data comparison"
    };
}
