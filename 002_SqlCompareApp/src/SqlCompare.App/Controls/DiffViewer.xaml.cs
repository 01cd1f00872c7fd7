/*
 * Shows two texts side by side as an aligned line diff in two editor panes and lets the user step
 * through the changes. Setting either text or the IgnoreWhitespace flag only queues a rebuild. The
 * rebuild diffs the inputs and writes one line per diff row into each pane, so a line number means
 * the same row on both sides. It also fills a per-line colour table that each pane's background
 * renderer reads when it paints, and lists the row where each change begins for Prev/Next.
 * Scrolling either pane moves the other to the same offset.
 */
using System.Collections.Generic;
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

using AvalonEdit = ICSharpCode.AvalonEdit;
using TextEditor = ICSharpCode.AvalonEdit.TextEditor;
using DiffLineKind = SqlCompare.Core.Text.DiffLineKind;

namespace SqlCompare.App.Controls;

/// <summary>
/// Side-by-side line diff using <see cref="TextEditor"/>.
/// Both sides share the same line numbering: the source string is one document,
/// the target string is the other, and a per-line row table keeps them aligned.
/// Insertion-only hunks are drawn on the left as placeholder rows so the two
/// panes stay level.
/// </summary>
public partial class DiffViewer : UserControl
{
    /// <summary>
    /// SourceText, TargetText and IgnoreWhitespace all share OnTextChanged, so changing any of them
    /// queues one rebuild.
    /// </summary>
    public static readonly DependencyProperty SourceTextProperty =
        DependencyProperty.Register(nameof(SourceText), typeof(string), typeof(DiffViewer),
            new PropertyMetadata(null, OnTextChanged));

    public static readonly DependencyProperty TargetTextProperty =
        DependencyProperty.Register(nameof(TargetText), typeof(string), typeof(DiffViewer),
            new PropertyMetadata(null, OnTextChanged));

    /// <summary>
    /// The callback runs only when a value changes, so this code never copies the default titles
    /// into the title blocks.
    /// </summary>
    public static readonly DependencyProperty SourceTitleProperty =
        DependencyProperty.Register(nameof(SourceTitle), typeof(string), typeof(DiffViewer),
            new PropertyMetadata("Source", OnTitleChanged));

    public static readonly DependencyProperty TargetTitleProperty =
        DependencyProperty.Register(nameof(TargetTitle), typeof(string), typeof(DiffViewer),
            new PropertyMetadata("Target", OnTitleChanged));

    public static readonly DependencyProperty IgnoreWhitespaceProperty =
        DependencyProperty.Register(nameof(IgnoreWhitespace), typeof(bool), typeof(DiffViewer),
            new PropertyMetadata(true, OnTextChanged));

    /// <summary>
    /// Until AllowCopy first changes, the editors keep their own drag-and-drop setting; keyboard
    /// copy is checked live in Setup.
    /// </summary>
    public static readonly DependencyProperty AllowCopyProperty =
        DependencyProperty.Register(nameof(AllowCopy), typeof(bool), typeof(DiffViewer),
            new PropertyMetadata(true, OnAllowCopyChanged));

    /// <summary>
    /// Highlighting is applied once per editor in Setup and again whenever this flag changes.
    /// </summary>
    public static readonly DependencyProperty UseSqlHighlightingProperty =
        DependencyProperty.Register(nameof(UseSqlHighlighting), typeof(bool), typeof(DiffViewer),
            new PropertyMetadata(true, OnHighlightingChanged));

    public string? SourceText
    {
        get => (string?)GetValue(SourceTextProperty);
        set => SetValue(SourceTextProperty, value);
    }

    public string? TargetText
    {
        get => (string?)GetValue(TargetTextProperty);
        set => SetValue(TargetTextProperty, value);
    }

    public string? SourceTitle
    {
        get => (string?)GetValue(SourceTitleProperty);
        set => SetValue(SourceTitleProperty, value);
    }

    public string? TargetTitle
    {
        get => (string?)GetValue(TargetTitleProperty);
        set => SetValue(TargetTitleProperty, value);
    }

    public bool IgnoreWhitespace
    {
        get => (bool)GetValue(IgnoreWhitespaceProperty);
        set => SetValue(IgnoreWhitespaceProperty, value);
    }

    public bool UseSqlHighlighting
    {
        get => (bool)GetValue(UseSqlHighlightingProperty);
        set => SetValue(UseSqlHighlightingProperty, value);
    }

    public bool AllowCopy
    {
        get => (bool)GetValue(AllowCopyProperty);
        set => SetValue(AllowCopyProperty, value);
    }

    private static void OnAllowCopyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var viewer = (DiffViewer)d;
        bool enable = (bool)e.NewValue;
        viewer.LeftEditor.Options.EnableTextDragDrop = enable;
        viewer.RightEditor.Options.EnableTextDragDrop = enable;
    }

    /// <summary>
    /// Each brush is semi-transparent, so the text stays readable over the fill. They are static
    /// and frozen, so every viewer shares them.
    /// </summary>
    private static readonly Brush RemovedBrush = Freeze(Color.FromArgb(0x55, 0xE7, 0x4C, 0x3C));
    private static readonly Brush AddedBrush = Freeze(Color.FromArgb(0x55, 0x2E, 0xCC, 0x71));
    private static readonly Brush ModifiedBrush = Freeze(Color.FromArgb(0x55, 0xF1, 0xC4, 0x0F));
    private static readonly Brush PlaceholderBrush = Freeze(Color.FromArgb(0x30, 0x80, 0x80, 0x80));

    /// <summary>
    /// A frozen brush can't be changed afterwards, which lets WPF share it between instances
    /// without tracking changes.
    /// </summary>
    private static Brush Freeze(Color c)
    {
        var b = new SolidColorBrush(c);
        b.Freeze();
        return b;
    }

    private readonly DiffBackgroundRenderer _leftRenderer = new DiffBackgroundRenderer();
    private readonly DiffBackgroundRenderer _rightRenderer = new DiffBackgroundRenderer();
    /// <summary>
    /// Holds the 1-based line number of the first row of each run of changed rows. Both documents
    /// share one row numbering, so each number is valid in either pane.
    /// </summary>
    private readonly List<int> _changeLines = new List<int>();

    /// <summary>
    /// _syncing stops the two scroll handlers from echoing each other. _rebuildPending merges
    /// queued rebuilds. _currentChange is -1 while no change is selected.
    /// </summary>
    private bool _syncing;
    private bool _rebuildPending;
    private int _currentChange = -1;

    public DiffViewer()
    {
        InitializeComponent();
        Setup(LeftEditor, _leftRenderer);
        Setup(RightEditor, _rightRenderer);

        LeftEditor.TextArea.TextView.ScrollOffsetChanged += (_, _) => Sync(LeftEditor, RightEditor);
        RightEditor.TextArea.TextView.ScrollOffsetChanged += (_, _) => Sync(RightEditor, LeftEditor);

        // Both texts are still null at this point, so the summary is blank and Prev/Next start
        // disabled.
        UpdateSummary();
    }

    private void Setup(TextEditor editor, DiffBackgroundRenderer renderer)
    {
        editor.Options.EnableHyperlinks = false;
        editor.Options.EnableEmailHyperlinks = false;
        editor.Options.HighlightCurrentLine = false;
        editor.ShowLineNumbers = false;
        // The renderer draws on the background layer, beneath the text, and reads its Kinds table
        // on every paint.
        editor.TextArea.TextView.BackgroundRenderers.Add(renderer);
        // Keyboard and context-menu copy follow AllowCopy like drag and drop.
        CommandManager.AddPreviewCanExecuteHandler(editor, (_, e) =>
        {
            // AllowCopy is read each time the command is queried, so toggling it takes effect
            // without registering the handler again.
            if (!AllowCopy && e.Command == ApplicationCommands.Copy)
            {
                e.CanExecute = false;
                e.Handled = true;
            }
        });
        ApplyHighlighting(editor);
    }

    private void ApplyHighlighting(TextEditor editor)
    {
        editor.SyntaxHighlighting = UseSqlHighlighting
            ? ICSharpCode.AvalonEdit.Highlighting.HighlightingManager.Instance.GetDefinition("TSQL")
            : null;
    }

    private static void OnHighlightingChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var viewer = (DiffViewer)d;
        viewer.ApplyHighlighting(viewer.LeftEditor);
        viewer.ApplyHighlighting(viewer.RightEditor);
    }

    private static void OnTitleChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        var viewer = (DiffViewer)d;
        viewer.LeftTitle.Text = viewer.SourceTitle;
        viewer.RightTitle.Text = viewer.TargetTitle;
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        => ((DiffViewer)d).ScheduleRebuild();

    /// <summary>
    /// Text and options are commonly applied back to back (changed Source, then changed Target, then
    /// IgnoreWhitespace), which would otherwise diff the same inputs several times. Coalesce them into
    /// one rebuild on the next layout pass.
    /// </summary>
    private void ScheduleRebuild()
    {
        // A rebuild is already queued, and it reads the property values when it runs, so this
        // change will still be picked up.
        if (_rebuildPending) return;
        _rebuildPending = true;
        // Loaded priority runs after property changes made in the same dispatcher pass. For
        // example, setting Source, Target and IgnoreWhitespace together queues one Rebuild.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // The flag is cleared before Rebuild, so a property change made during Rebuild queues
            // a fresh pass.
            _rebuildPending = false;
            Rebuild();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private void Rebuild()
    {
        var rows = SqlCompare.Core.Text.LineDiff.Compute(SourceText, TargetText, IgnoreWhitespace);

        var leftSb = new StringBuilder();
        var rightSb = new StringBuilder();
        var leftKinds = new List<LineKind>(rows.Count);
        var rightKinds = new List<LineKind>(rows.Count);
        _changeLines.Clear();

        for (int i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // A missing side becomes an empty line, so both documents get exactly rows.Count lines
            // plus the empty one after the final newline.
            leftSb.Append(row.SourceText ?? "").Append('\n');
            rightSb.Append(row.TargetText ?? "").Append('\n');

            switch (row.Kind)
            {
                case DiffLineKind.Equal:
                    leftKinds.Add(LineKind.None);
                    rightKinds.Add(LineKind.None);
                    break;
                case DiffLineKind.Removed:
                    leftKinds.Add(LineKind.Removed);
                    rightKinds.Add(LineKind.Placeholder);
                    break;
                case DiffLineKind.Added:
                    leftKinds.Add(LineKind.Placeholder);
                    rightKinds.Add(LineKind.Added);
                    break;
                // Any kind other than Equal, Removed or Added is coloured as modified on both
                // sides.
                default:
                    leftKinds.Add(LineKind.Modified);
                    rightKinds.Add(LineKind.Modified);
                    break;
            }

            if (row.Kind != DiffLineKind.Equal && (i == 0 || rows[i - 1].Kind == DiffLineKind.Equal))
                _changeLines.Add(i + 1);
        }

        // The new tables are assigned before the text is replaced, so any paint triggered by the
        // new text uses kinds that match it.
        _leftRenderer.Kinds = leftKinds;
        _rightRenderer.Kinds = rightKinds;

        LeftEditor.Text = leftSb.ToString();
        RightEditor.Text = rightSb.ToString();

        LeftEditor.TextArea.TextView.Redraw();
        RightEditor.TextArea.TextView.Redraw();

        // Reset before the jump; GoToChange(0) then selects the first change, so the counter shows
        // 1.
        _currentChange = -1;
        UpdateSummary();

        if (_changeLines.Count > 0)
            GoToChange(0);
        else
        {
            LeftEditor.ScrollToHome();
            RightEditor.ScrollToHome();
        }
    }

    private void UpdateSummary()
    {
        int total = _changeLines.Count;
        // If both inputs are empty the summary stays blank. The counter is 1-based: with
        // _currentChange 1 and three changes it reads "2 / 3 changes".
        SummaryText.Text = total == 0
            ? (string.IsNullOrEmpty(SourceText) && string.IsNullOrEmpty(TargetText) ? "" : "No differences")
            : $"{(_currentChange < 0 ? 0 : _currentChange + 1)} / {total} changes";

        PrevButton.IsEnabled = total > 0;
        NextButton.IsEnabled = total > 0;
    }

    private void GoToChange(int index)
    {
        if (_changeLines.Count == 0) return;
        // This double modulo wraps in both directions. With three changes, Prev from 0 gives ((-1
        // % 3) + 3) % 3 = 2, and Next from 2 gives 0.
        _currentChange = ((index % _changeLines.Count) + _changeLines.Count) % _changeLines.Count;
        int line = _changeLines[_currentChange];

        // Because the rows are aligned, the same line number brings the matching row into view in
        // both panes.
        LeftEditor.ScrollTo(line, 0);
        RightEditor.ScrollTo(line, 0);
        UpdateSummary();
    }

    private void Prev_Click(object sender, RoutedEventArgs e) => GoToChange(_currentChange - 1);
    private void Next_Click(object sender, RoutedEventArgs e) => GoToChange(_currentChange + 1);

    /// <summary>
    /// Mirrors the scroll position of <paramref name="from"/> onto <paramref name="to"/>.
    /// </summary>
    private void Sync(TextEditor from, TextEditor to)
    {
        if (_syncing) return;
        var fromOffset = from.TextArea.TextView.ScrollOffset;
        var toOffset = to.TextArea.TextView.ScrollOffset;

        // Differences under half a pixel are ignored, so tiny rounding gaps don't set off another
        // scroll. The panes settle once their offsets match.
        bool vertical = Math.Abs(fromOffset.Y - toOffset.Y) >= 0.5;
        bool horizontal = Math.Abs(fromOffset.X - toOffset.X) >= 0.5;
        if (!vertical && !horizontal) return;

        _syncing = true;
        try
        {
            if (vertical)
                to.ScrollToVerticalOffset(fromOffset.Y);
            if (horizontal)
                to.ScrollToHorizontalOffset(fromOffset.X);
            // This makes the scroll take effect now, while _syncing is still set, and not on a
            // later layout pass after the guard has been cleared.
            to.UpdateLayout();
        }
        finally { _syncing = false; }
    }

    /// <summary>
    /// LineKind is the colour role of one line in one pane. None gets no fill, and Placeholder
    /// marks the side that has no text for that row.
    /// </summary>
    private enum LineKind { None, Removed, Added, Modified, Placeholder }

    private sealed class DiffBackgroundRenderer : AvalonEdit.Rendering.IBackgroundRenderer
    {
        /// <summary>
        /// Index i holds the kind for document line i + 1.
        /// </summary>
        public List<LineKind> Kinds { get; set; } = new List<LineKind>();

        public AvalonEdit.Rendering.KnownLayer Layer => AvalonEdit.Rendering.KnownLayer.Background;

        public void Draw(AvalonEdit.Rendering.TextView textView, DrawingContext drawingContext)
        {
            if (Kinds.Count == 0) return;
            // This builds the visual lines if they are not built yet, so VisualLines covers the
            // visible area.
            textView.EnsureVisualLines();

            foreach (var vl in textView.VisualLines)
            {
                int line = vl.FirstDocumentLine.LineNumber;
                // The empty last line, rows.Count + 1, falls outside the table and is skipped.
                if (line < 1 || line > Kinds.Count) continue;

                // Each visual line takes its colour from the kind of its first document line.
                Brush? brush = Kinds[line - 1] switch
                {
                    LineKind.Removed => RemovedBrush,
                    LineKind.Added => AddedBrush,
                    LineKind.Modified => ModifiedBrush,
                    LineKind.Placeholder => PlaceholderBrush,
                    _ => null
                };
                if (brush == null) continue;

                // VisualTop is measured in document coordinates, so subtracting VerticalOffset
                // gives the position in the view. The width is ActualWidth plus HorizontalOffset:
                // for example 600 + 150 = 750.
                var rect = new Rect(0, vl.VisualTop - textView.VerticalOffset,
                    Math.Max(textView.ActualWidth, textView.DocumentWidth()), vl.Height);
                drawingContext.DrawRectangle(brush, null, rect);
            }
        }
    }
}

internal static class TextViewExtensions
{
    /// <summary>
    /// This is the visible width plus how far the view has scrolled horizontally; the diff renderer
    /// uses it as its band width.
    /// </summary>
    public static double DocumentWidth(this AvalonEdit.Rendering.TextView view)
        => view.ActualWidth + view.HorizontalOffset;
}
