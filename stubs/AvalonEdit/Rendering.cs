// Stand-in for the AvalonEdit package: the text view, its visual lines and background renderers.
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Rendering;

namespace ICSharpCode.AvalonEdit.Editing
{
    /// <summary>The editing area; holds the text view.</summary>
    public class TextArea
    {
        public TextArea(TextView textView) => TextView = textView;

        public TextView TextView { get; }
    }
}

namespace ICSharpCode.AvalonEdit.Document
{
    public class DocumentLine
    {
        public DocumentLine(int lineNumber) => LineNumber = lineNumber;

        /// <summary>1-based line number.</summary>
        public int LineNumber { get; }
    }
}

namespace ICSharpCode.AvalonEdit.Rendering
{
    public enum KnownLayer { Background, Selection, Text, Caret }

    /// <summary>Draws behind the text of a <see cref="TextView"/>.</summary>
    public interface IBackgroundRenderer
    {
        KnownLayer Layer { get; }

        void Draw(TextView textView, DrawingContext drawingContext);
    }

    /// <summary>A line on screen: its document line, its top in document coordinates and its height.</summary>
    public class VisualLine
    {
        public VisualLine(DocumentLine line, double visualTop, double height)
        {
            FirstDocumentLine = line;
            VisualTop = visualTop;
            Height = height;
        }

        public DocumentLine FirstDocumentLine { get; }
        public double VisualTop { get; }
        public double Height { get; }
    }

    /// <summary>Lies behind the editor's TextBox and lets the background renderers draw on its visible lines.</summary>
    public class TextView : FrameworkElement
    {
        private readonly TextBox _box;
        private readonly List<VisualLine> _lines = new();

        public TextView(TextBox box)
        {
            _box = box;
            _box.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, _) =>
            {
                ScrollOffsetChanged?.Invoke(this, EventArgs.Empty);
                Redraw();
            }));
            VisualLines = new ReadOnlyCollection<VisualLine>(_lines);
        }

        public event EventHandler? ScrollOffsetChanged;

        public Vector ScrollOffset => new(_box.HorizontalOffset, _box.VerticalOffset);
        public double VerticalOffset => _box.VerticalOffset;
        public double HorizontalOffset => _box.HorizontalOffset;

        public IList<IBackgroundRenderer> BackgroundRenderers { get; } = new List<IBackgroundRenderer>();

        public ReadOnlyCollection<VisualLine> VisualLines { get; }

        public void Redraw() => InvalidateVisual();

        /// <summary>Measures the lines the TextBox shows now.</summary>
        public void EnsureVisualLines()
        {
            _lines.Clear();
            var first = _box.GetFirstVisibleLineIndex();
            var last = _box.GetLastVisibleLineIndex();
            for (var i = Math.Max(0, first); i <= last && i < _box.LineCount; i++)
            {
                var rect = _box.GetRectFromCharacterIndex(_box.GetCharacterIndexFromLineIndex(i));
                if (rect.IsEmpty) continue;
                _lines.Add(new VisualLine(new DocumentLine(i + 1), rect.Top + _box.VerticalOffset, rect.Height));
            }
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            foreach (var renderer in BackgroundRenderers)
                renderer.Draw(this, drawingContext);
        }
    }
}
