/*
 * Lists seven update states; Hidden, at zero, is the default value.
 */
namespace SqlCompare.App.ViewModels;

public enum UpdateState
{
    Hidden,
    Checking,
    Available,
    Downloading,
    ReadyToRestart,
    UpToDate,
    Error
}
