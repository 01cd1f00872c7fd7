// Stand-in for the AvalonEdit package (ICSharpCode.AvalonEdit), which is not served here. It is used only
// when the App is built elsewhere than on Windows and holds only the members the App uses: a plain WPF
// TextBox shows and edits the text, and a TextView behind it lets background renderers draw on its lines.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using ICSharpCode.AvalonEdit.Editing;
using ICSharpCode.AvalonEdit.Highlighting;
using ICSharpCode.AvalonEdit.Rendering;

[assembly: XmlnsDefinition("http://icsharpcode.net/sharpdevelop/avalonedit", "ICSharpCode.AvalonEdit")]

namespace ICSharpCode.AvalonEdit;

/// <summary>A text editor: a TextBox over a <see cref="Rendering.TextView"/> that draws line backgrounds.</summary>
public class TextEditor : ContentControl
{
    private readonly TextBox _box = new()
    {
        AcceptsReturn = true,
        AcceptsTab = true,
        Background = null,
        BorderThickness = new Thickness(0),
        TextWrapping = TextWrapping.NoWrap,
    };

    public TextEditor()
    {
        TextArea = new TextArea(new TextView(_box));
        var grid = new Grid();
        grid.Children.Add(TextArea.TextView);
        grid.Children.Add(_box);
        Content = grid;
    }

    public string Text
    {
        get => _box.Text;
        set => _box.Text = value;
    }

    public bool IsReadOnly
    {
        get => _box.IsReadOnly;
        set => _box.IsReadOnly = value;
    }

    public TextEditorOptions Options { get; } = new();

    public TextArea TextArea { get; }

    public bool ShowLineNumbers { get; set; }

    public IHighlightingDefinition? SyntaxHighlighting { get; set; }

    public ScrollBarVisibility HorizontalScrollBarVisibility
    {
        get => _box.HorizontalScrollBarVisibility;
        set => _box.HorizontalScrollBarVisibility = value;
    }

    public ScrollBarVisibility VerticalScrollBarVisibility
    {
        get => _box.VerticalScrollBarVisibility;
        set => _box.VerticalScrollBarVisibility = value;
    }

    /// <summary>Scrolls so that the 1-based <paramref name="line"/> is visible.</summary>
    public void ScrollTo(int line, int column) => _box.ScrollToLine(Math.Clamp(line - 1, 0, Math.Max(0, _box.LineCount - 1)));

    public void ScrollToHome() => _box.ScrollToHome();

    public void ScrollToVerticalOffset(double offset) => _box.ScrollToVerticalOffset(offset);

    public void ScrollToHorizontalOffset(double offset) => _box.ScrollToHorizontalOffset(offset);
}

/// <summary>Editor options the App sets.</summary>
public class TextEditorOptions
{
    public bool EnableTextDragDrop { get; set; } = true;
    public bool EnableHyperlinks { get; set; } = true;
    public bool EnableEmailHyperlinks { get; set; } = true;
    public bool HighlightCurrentLine { get; set; }
}
