using System.Windows;
using System.Windows.Input;

namespace SqlCompare.App.Services;

/// <summary>
/// Blocks the Copy and Cut commands on an element unless the given predicate
/// allows them. The predicate is evaluated each time the command executes, so
/// a change in permission takes effect immediately.
/// </summary>
public static class CopyGuard
{
    public static void Attach(UIElement element, Func<bool> isAllowed, Action onBlocked)
    {
        // Preview - so a disallowed action never reaches the clipboard, and the
        // clipboard is left untouched (we do not clear it: that would also
        // destroy anything the user copied from elsewhere).
        CommandManager.AddPreviewExecutedHandler(element, (_, e) =>
        {
            // Only Copy and Cut are guarded; every other command passes through untouched.
            if (!ReferenceEquals(e.Command, ApplicationCommands.Copy) &&
                !ReferenceEquals(e.Command, ApplicationCommands.Cut))
            {
                return;
            }
            if (isAllowed())
            {
                return;
            }
            // Marking the command handled stops it before the element's own Copy or Cut runs.
            // onBlocked fires once for each blocked attempt.
            e.Handled = true;
            onBlocked();
        });
    }
}
