/*
 * Maps a theme setting to a WPF-UI application theme and applies it with the Mica backdrop.
 */
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace SqlCompare.App.Services;

public static class ThemeService
{
    public static void Apply(string theme)
    {
        // Any value other than "Light" or "Dark" follows the system theme, where high-contrast
        // black counts as dark.
        var resolved = theme switch
        {
            "Light" => ApplicationTheme.Light,
            "Dark" => ApplicationTheme.Dark,
            _ => ApplicationThemeManager.GetSystemTheme() is SystemTheme.Dark or SystemTheme.HCBlack
                ? ApplicationTheme.Dark
                : ApplicationTheme.Light,
        };

        // Mica backdrop; the accent colour is updated along with the theme.
        ApplicationThemeManager.Apply(resolved, WindowBackdropType.Mica, updateAccent: true);
    }

    public static bool IsDark => ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark;
}
