using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;

namespace SqlCompare.App.Views;

/// <summary>A plain read-only window showing legal text.</summary>
public partial class LegalTextWindow : FluentWindow
{
    public LegalTextWindow(string title, string text, bool monospace)
    {
        InitializeComponent();
        Title = title;
        Bar.Title = title;
        Body.Text = text;
        if (monospace)
        {
            // Hard-wrapped text; keep its shape intact.
            Body.FontFamily = new FontFamily("Cascadia Mono, Consolas, Courier New");
            Body.FontSize = 12;
            // The window is widened so that the hard-wrapped lines fit at the smaller monospace
            // size.
            Width = 1000;
        }
    }

    /// <summary>Opens non-modally; the owner is used for placement.</summary>
    public static void Show(string title, string text, Window? owner, bool monospace = false)
    {
        var window = new LegalTextWindow(title, text, monospace);
        // An owner that has not loaded yet is not used, and the window is centered on screen
        // instead.
        if (owner is { IsLoaded: true })
            window.Owner = owner;
        else
            window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.Show();
    }

    private void OnCopy(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(Body.Text);
        }
        catch
        {
            // Clipboard can be transiently locked; nothing to do.
        }
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
