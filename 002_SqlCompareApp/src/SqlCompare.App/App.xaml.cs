using System.Windows;
using SqlCompare.App.Models;
using SqlCompare.App.Services;
using SqlCompare.App.ViewModels;
using SqlCompare.Core.Licensing;

namespace SqlCompare.App;

/// <summary>
/// The WPF application: loads the settings, applies the theme, starts the licence and the update
/// service, and shows the main window.
/// </summary>
public partial class App : Application
{
    /// <summary>The settings the program runs with; the same instance <see cref="MainViewModel.Settings"/> holds.</summary>
    public static AppSettings Settings { get; private set; } = new();

    /// <summary>Set SQLCOMPARE_FAKE_UPDATES=1 to simulate an available update instead of asking the feed.</summary>
    private static bool FakeUpdates { get; } = Environment.GetEnvironmentVariable("SQLCOMPARE_FAKE_UPDATES") == "1";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Settings load first because the theme, the update feed and the licence service URL below
        // are all read from them.
        Settings = SettingsStore.Load();
        ThemeService.Apply(Settings.Theme);

        IUpdateService updates = FakeUpdates
            ? new FakeUpdateService()
            : new VelopackUpdateService(Settings.UpdateFeedUrl ?? "", Settings.UseBetaChannel);

        // The licence is set up before the view model is built, so the first bindings already see
        // its status.
        var license = new LicenseManager(new LicenseStore(), new LicenseClient(Settings.LicenseServiceUrl), AppVersion.Current);
        license.EnsureTrial();
        license.RegisterStart();

        var main = new MainViewModel(Settings, updates, license);
        var window = new MainWindow { DataContext = main };
        // Owner is set only after the window exists, since the window takes the view model as its
        // DataContext.
        main.Owner = window;
        MainWindow = window;
        window.Show();

        main.Scheduler.Start();
        // Not awaited: the window is already shown, and the licence view model raises its bindings
        // again when the check finishes.
        _ = main.License.RefreshAsync();
    }
}
