// Stand-in for the WPF-UI package (Wpf.Ui), which is not served here. It is used only when the App is
// built elsewhere than on Windows and holds only the members the App's code and XAML use, each doing its
// plain work with standard WPF controls.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]
[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Markup")]
[assembly: ThemeInfo(ResourceDictionaryLocation.None, ResourceDictionaryLocation.SourceAssembly)]

namespace Wpf.Ui.Controls;

/// <summary>The App's window type.</summary>
public class FluentWindow : Window
{
}

/// <summary>A window's title line.</summary>
public class TitleBar : Control
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(TitleBar));

    static TitleBar() => DefaultStyleKeyProperty.OverrideMetadata(typeof(TitleBar), new FrameworkPropertyMetadata(typeof(TitleBar)));

    public string? Title
    {
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }
}

public class Button : System.Windows.Controls.Button
{
}

public enum InfoBarSeverity { Informational, Success, Warning, Error }

/// <summary>A message bar with an icon, a title and a message; shown while <see cref="IsOpen"/>. Its look is the implicit style in <see cref="Markup.ControlsDictionary"/>.</summary>
public class InfoBar : ContentControl
{
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(InfoBar));

    public static readonly DependencyProperty MessageProperty =
        DependencyProperty.Register(nameof(Message), typeof(string), typeof(InfoBar));

    public static readonly DependencyProperty SeverityProperty =
        DependencyProperty.Register(nameof(Severity), typeof(InfoBarSeverity), typeof(InfoBar), new PropertyMetadata(InfoBarSeverity.Informational));

    public static readonly DependencyProperty IsOpenProperty =
        DependencyProperty.Register(nameof(IsOpen), typeof(bool), typeof(InfoBar), new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

    public static readonly DependencyProperty IsClosableProperty =
        DependencyProperty.Register(nameof(IsClosable), typeof(bool), typeof(InfoBar), new PropertyMetadata(true));

    /// <summary>Closes the bar (its close button).</summary>
    public static readonly RoutedCommand CloseCommand = new();

    static InfoBar()
    {
        DefaultStyleKeyProperty.OverrideMetadata(typeof(InfoBar), new FrameworkPropertyMetadata(typeof(InfoBar)));
        CommandManager.RegisterClassCommandBinding(typeof(InfoBar), new CommandBinding(CloseCommand, (s, _) => ((InfoBar)s).IsOpen = false));
    }

    public string? Title { get => (string?)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Message { get => (string?)GetValue(MessageProperty); set => SetValue(MessageProperty, value); }
    public InfoBarSeverity Severity { get => (InfoBarSeverity)GetValue(SeverityProperty); set => SetValue(SeverityProperty, value); }
    public bool IsOpen { get => (bool)GetValue(IsOpenProperty); set => SetValue(IsOpenProperty, value); }
    public bool IsClosable { get => (bool)GetValue(IsClosableProperty); set => SetValue(IsClosableProperty, value); }
}

/// <summary>Shows a <see cref="SymbolRegular"/>; the stand-in has no icon font and shows the symbol's name.</summary>
public class SymbolIcon : TextBlock
{
    public static readonly DependencyProperty SymbolProperty =
        DependencyProperty.Register(nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
            new PropertyMetadata(SymbolRegular.Empty, (d, e) => ((SymbolIcon)d).Text = e.NewValue.ToString()!.TrimEnd('0', '1', '2', '4', '6', '8')));

    public SymbolRegular Symbol { get => (SymbolRegular)GetValue(SymbolProperty); set => SetValue(SymbolProperty, value); }
}

/// <summary>Icon names the App uses.</summary>
public enum SymbolRegular
{
    Empty, Alert24, AppsList24, ArrowSort24, CheckmarkCircle24, ChevronDown16, ChevronRight16, Code24,
    DataBarHorizontal20, Database24, Document24, ErrorCircle24, Eye24, Flash24, Grid24, Info24, LinkMultiple24,
    NumberSymbol24, BoardSplit24, Password24, People24, Person24, PuzzlePiece24, Server24, Warning24
}

/// <summary>A password box whose <see cref="Password"/> can be bound.</summary>
public class PasswordBox : ContentControl
{
    public static readonly DependencyProperty PasswordProperty =
        DependencyProperty.Register(nameof(Password), typeof(string), typeof(PasswordBox),
            new PropertyMetadata("", OnPasswordChanged));

    private readonly System.Windows.Controls.PasswordBox _box = new();

    public PasswordBox()
    {
        Content = _box;
        _box.PasswordChanged += (_, _) => Password = _box.Password;
    }

    public string Password { get => (string)GetValue(PasswordProperty); set => SetValue(PasswordProperty, value); }

    private static void OnPasswordChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var box = ((PasswordBox)d)._box;
        var value = (string?)e.NewValue ?? "";
        if (box.Password != value) box.Password = value;
    }
}

public enum WindowBackdropType { None, Auto, Mica, Acrylic, Tabbed }
