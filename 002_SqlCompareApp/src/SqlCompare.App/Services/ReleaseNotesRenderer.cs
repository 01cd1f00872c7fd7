/*
 * Turns markdown text into a StackPanel of wrapped TextBlocks, one line at a time. Consecutive
 * plain lines collect in a list and are joined with spaces into one paragraph. A blank line,
 * heading, bullet or the end of input flushes that list. Plain strips bold and inline-code markers
 * from every piece of text.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace SqlCompare.App.Services;

/// <summary>
/// Renders the small markdown subset the release notes use: headings, bullets,
/// bold and inline code (markers stripped) - in WPF text, so no web view is needed.
/// </summary>
public static class ReleaseNotesRenderer
{
    /// <summary>
    /// Needs one to six hashes followed by whitespace; "##Title" with no space is treated as plain
    /// text.
    /// </summary>
    private static readonly Regex Heading = new(@"^#{1,6}\s+(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Leading indentation is allowed, so nested bullets render at the same level as top-level
    /// ones.
    /// </summary>
    private static readonly Regex Bullet = new(@"^\s*[-*]\s+(.*)$", RegexOptions.Compiled);
    /// <summary>
    /// Lazy matches: group 1 is bold, group 2 is code; "**a** and `b`" becomes "a and b", while an
    /// unclosed marker is left as is.
    /// </summary>
    private static readonly Regex Emphasis = new(@"\*\*(.+?)\*\*|`(.+?)`", RegexOptions.Compiled);

    public static UIElement Render(string markdown)
    {
        var panel = new StackPanel { Margin = new Thickness(0, 0, 8, 0) };
        var paragraph = new List<string>();

        void FlushParagraph()
        {
            if (paragraph.Count == 0)
            {
                return;
            }
            panel.Children.Add(new TextBlock
            {
                Text = Plain(string.Join(' ', paragraph)),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 8),
            });
            paragraph.Clear();
        }

        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.Length == 0)
            {
                FlushParagraph();
                continue;
            }

            var heading = Heading.Match(line);
            if (heading.Success)
            {
                FlushParagraph();
                panel.Children.Add(new TextBlock
                {
                    Text = Plain(heading.Groups[1].Value),
                    FontWeight = FontWeights.SemiBold,
                    FontSize = 14,
                    TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, panel.Children.Count == 0 ? 0 : 10, 0, 6),
                });
                continue;
            }

            var bullet = Bullet.Match(line);
            if (bullet.Success)
            {
                FlushParagraph();
                // An auto-width column for the dot and a star column for the text keep wrapped
                // lines aligned under the text, not under the dot.
                var grid = new Grid { Margin = new Thickness(8, 1, 0, 3) };
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
                var dot = new TextBlock { Text = "•", Margin = new Thickness(0, 0, 8, 0) };
                var text = new TextBlock { Text = Plain(bullet.Groups[1].Value), TextWrapping = TextWrapping.Wrap };
                Grid.SetColumn(text, 1);
                grid.Children.Add(dot);
                grid.Children.Add(text);
                panel.Children.Add(grid);
                continue;
            }

            // Trimming keeps indentation out of the joined paragraph.
            paragraph.Add(line.Trim());
        }

        // Flushes the last paragraph when the text does not end with a blank line.
        FlushParagraph();
        return panel;
    }

    private static string Plain(string text)
        => Emphasis.Replace(text, m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value);
}
