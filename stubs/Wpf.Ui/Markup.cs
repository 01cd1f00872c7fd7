// Stand-in for the WPF-UI package: the theme and control dictionaries the App merges into its resources.
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Appearance;

namespace Wpf.Ui.Markup;

/// <summary>The theme brushes the App's views use, for the light or the dark theme.</summary>
public class ThemesDictionary : ResourceDictionary
{
    private ApplicationTheme _theme = ApplicationTheme.Light;

    public ThemesDictionary() => Fill();

    public ApplicationTheme Theme
    {
        get => _theme;
        set
        {
            _theme = value;
            Fill();
        }
    }

    private void Fill()
    {
        var dark = _theme == ApplicationTheme.Dark;
        this["ApplicationBackgroundBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x20, 0x20, 0x20) : Color.FromRgb(0xFA, 0xFA, 0xFA));
        this["CardBackgroundFillColorDefaultBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0x2B, 0x2B, 0x2B) : Colors.White);
        this["TextFillColorPrimaryBrush"] = new SolidColorBrush(dark ? Colors.White : Color.FromRgb(0x1A, 0x1A, 0x1A));
        this["TextFillColorSecondaryBrush"] = new SolidColorBrush(dark ? Color.FromRgb(0xC5, 0xC5, 0xC5) : Color.FromRgb(0x5F, 0x5F, 0x5F));
    }
}

/// <summary>The control styles the App merges: the implicit InfoBar style (ControlsDictionary.xaml).</summary>
public partial class ControlsDictionary : ResourceDictionary
{
    public ControlsDictionary() => InitializeComponent();
}
