/*
 * Wraps WPF-UI message boxes and the Win32 file dialogs in static helpers that return plain
 * values. The message boxes are awaited. The file dialogs block and return a path, or null on
 * cancel.
 */
using System.Windows;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;
using MessageBoxResult = Wpf.Ui.Controls.MessageBoxResult;

namespace SqlCompare.App.Services;

public static class DialogService
{
    /// <summary>
    /// Fluent message dialog with a single Close button.
    /// </summary>
    public static async Task ShowErrorAsync(string title, string message)
    {
        var dialog = new MessageBox
        {
            Title = title,
            Content = message,
            CloseButtonText = "Close",
        };
        await dialog.ShowDialogAsync(true);
    }

    public static async Task<bool> ConfirmAsync(string title, string message, string primaryText = "Continue", string closeText = "Cancel")
    {
        var dialog = new MessageBox
        {
            Title = title,
            Content = message,
            PrimaryButtonText = primaryText,
            CloseButtonText = closeText,
        };
        // True only for the primary button; the close button or any other result gives false.
        return await dialog.ShowDialogAsync(true) == MessageBoxResult.Primary;
    }

    public static string? OpenFile(string filter, string? initialDirectory = null)
    {
        var dialog = new OpenFileDialog { Filter = filter, CheckFileExists = true };
        if (initialDirectory is not null)
        {
            dialog.InitialDirectory = initialDirectory;
        }
        // ShowDialog returns bool?, so both null and false count as cancelled and yield null.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public static string? SaveFile(string filter, string defaultFileName, string defaultExtension)
    {
        // With AddExtension set, a name typed without an extension gets DefaultExt appended.
        var dialog = new SaveFileDialog { Filter = filter, FileName = defaultFileName, DefaultExt = defaultExtension, AddExtension = true };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public static void CopyToClipboard(string text)
    {
        // Any clipboard exception is swallowed, so a failed copy is silent.
        try { Clipboard.SetText(text); } catch { }
    }
}
