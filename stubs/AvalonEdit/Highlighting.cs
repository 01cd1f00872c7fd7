// Stand-in for the AvalonEdit package: the highlighting registry. It holds no highlighting
// definitions, so text shows without colouring.
namespace ICSharpCode.AvalonEdit.Highlighting;

public interface IHighlightingDefinition
{
    string Name { get; }
}

public class HighlightingManager
{
    private readonly Dictionary<string, IHighlightingDefinition> _definitions = new(StringComparer.OrdinalIgnoreCase);

    public static HighlightingManager Instance { get; } = new();

    /// <summary>The definition registered under <paramref name="name"/>, or null.</summary>
    public IHighlightingDefinition? GetDefinition(string name) => _definitions.GetValueOrDefault(name);
}
