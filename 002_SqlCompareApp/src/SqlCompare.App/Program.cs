namespace SqlCompare.App;

/// <summary>
/// Custom entry point. Velopack runs its install and update lifecycle hooks
/// before the WPF application is created and shows its window.
/// </summary>
public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        // Runs before the App exists so that Velopack's lifecycle hooks come before any WPF
        // startup.
        Velopack.VelopackApp.Build().Run();

        var app = new App();
        app.InitializeComponent();
        return app.Run();
    }
}
