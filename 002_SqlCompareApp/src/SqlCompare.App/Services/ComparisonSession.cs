using SqlCompare.App.Models;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;

namespace SqlCompare.App.Services;

/// <summary>
/// Everything one finished comparison produced, snapshotted the moment the comparison completes.
///
/// Historical sessions must outlive the current one: the user can start a new comparison, change
/// Options, or switch connections while a result from earlier is still on screen. Holding
/// references to the live schemas and options would smear the new run's state onto the old
/// report, so each finished run freezes its own copy — including the option knobs, which is what
/// lets a later report still say <em>how</em> its rows were computed.
/// </summary>
public sealed class ComparisonSession
{
    public ComparisonMode Mode { get; init; }
    public DatabaseSchema? SourceSchema { get; init; }
    public DatabaseSchema? TargetSchema { get; init; }
    /// <summary>
    /// Result and Options fall back to fresh instances, so a session never holds null for either.
    /// </summary>
    public ComparisonResult Result { get; init; } = new();
    public ComparisonOptions Options { get; init; } = new();
    public ServerInfo? SourceServer { get; init; }
    public ServerInfo? TargetServer { get; init; }
    public TimeSpan Duration { get; init; }
    /// <summary>
    /// Defaults to local time at the moment the object is built, so a caller that leaves it unset
    /// gets construction time, not a UTC stamp.
    /// </summary>
    public DateTime CompletedAt { get; init; } = DateTime.Now;
}
