using System.ComponentModel;
using System.Windows;
using SqlCompare.App.Services;
using SqlCompare.App.ViewModels;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace SqlCompare.App;

/// <summary>
/// Code-behind for the main shell window. It wires up window lifetime events
/// only; everything else lives in the view model and templates.
/// </summary>
public partial class MainWindow : FluentWindow
{
    public MainWindow()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Closing += OnClosing;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        var settings = App.Settings;

        // Restore the previous window geometry, guarding against off-screen
        // or degenerate sizes.
        if (settings.WindowWidth is { } width && width > 400 &&
            settings.WindowHeight is { } height && height > 300)
        {
            Width = width;
            Height = height;
        }

        if (settings.WindowMaximized)
            WindowState = WindowState.Maximized;

        if (settings.Theme == "System")
            SystemThemeWatcher.Watch(this, WindowBackdropType.Mica);
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        var settings = App.Settings;
        settings.WindowMaximized = WindowState == WindowState.Maximized;
        // Width and Height are saved only in the normal state, so closing while maximized or
        // minimized keeps the last restored size instead of the maximized or minimized bounds.
        if (WindowState == WindowState.Normal)
        {
            settings.WindowWidth = Width;
            settings.WindowHeight = Height;
        }

        // Settings are persisted only when the data context is a MainViewModel; otherwise the
        // values set above stay unsaved.
        if (DataContext is MainViewModel main)
            main.SaveSettings();
    }
}
