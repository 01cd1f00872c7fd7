/*
 * Turns one compared object, with or without a difference, into the display values for a results
 * grid row. Everything except the selection flag is computed once in the constructor: status text,
 * a sort rank, the deploy action, the detail lists and a short summary. Only rows that have a
 * difference can be selected, and those start out selected. SelectionKey links the row to the sync
 * script generator's selection.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;
using SqlCompare.Core.Scripting;

namespace SqlCompare.App.ViewModels;

/// <summary>One row in the results grid: an object that exists in at least one database.</summary>
public partial class ResultRowViewModel : ObservableObject
{
    /// <summary>
    /// False for identical rows, whatever the caller passes.
    /// </summary>
    private readonly bool _selectable;

    [ObservableProperty]
    private bool _isSelected;

    public ResultRowViewModel(ObjectType type, string name, ObjectDifference? difference, bool selectable = true)
    {
        Type = type;
        Name = name;
        Difference = difference;
        Kind = difference?.Kind;
        _selectable = selectable && difference is not null;

        TypeName = ObjectTypes.DisplayName(type);
        Category = ObjectTypes.Category(type);
        Symbol = ObjectTypeSymbols.For(type);
        Status = Kind switch
        {
            DifferenceKind.OnlyInSource => "Only in source",
            DifferenceKind.OnlyInTarget => "Only in target",
            DifferenceKind.Different => "Different",
            _ => "Identical",
        };
        // Sort rank: only in source 0, different 1, only in target 2, identical 3.
        StatusOrder = Kind switch { DifferenceKind.OnlyInSource => 0, DifferenceKind.Different => 1, DifferenceKind.OnlyInTarget => 2, _ => 3 };
        // Table data rows never show a Create, Drop or Alter action.
        Action = type == ObjectType.TableData ? "" : Kind switch
        {
            DifferenceKind.OnlyInSource => "Create",
            DifferenceKind.OnlyInTarget => "Drop",
            DifferenceKind.Different => "Alter",
            _ => "",
        };
        // The cast gives both sides of ?? a common type; identical rows get an empty list.
        Details = (IReadOnlyList<DetailDifference>?)difference?.Details ?? Array.Empty<DetailDifference>();
        // Multiline details are left out, and a "Definition" entry is kept only for objects that
        // differ, so an object found on one side only has its single-line Definition dropped.
        SimpleDetails = Details.Where(d => !d.IsMultiline && (Kind == DifferenceKind.Different || d.Path != "Definition")).ToList();
        Summary = BuildSummary(difference);
        // Every actionable difference is checked for the sync script by default.
        _isSelected = _selectable;
    }

    public ObjectType Type { get; }
    public string TypeName { get; }
    public string Category { get; }
    public string Name { get; }
    public ObjectDifference? Difference { get; }
    public DifferenceKind? Kind { get; }

    public string Status { get; }
    public int StatusOrder { get; }
    public string Action { get; }
    public string Summary { get; }
    public Wpf.Ui.Controls.SymbolRegular Symbol { get; }
    public IReadOnlyList<DetailDifference> Details { get; }
    /// <summary>Single-line changes; a "Definition" entry only for objects that differ.</summary>
    public IReadOnlyList<DetailDifference> SimpleDetails { get; }

    /// <summary>Identical rows have no checkbox and no expander.</summary>
    public bool CanSelect => _selectable;
    public bool IsIdentical => Difference is null;

    /// <summary>The name shown in each of the side-by-side source/target columns; blank where the object doesn't exist.</summary>
    public string SourceName => Kind == DifferenceKind.OnlyInTarget ? "" : Name;
    /// <summary>
    /// Blank for an object found only in the source, just as SourceName is blank for one found only
    /// in the target.
    /// </summary>
    public string TargetName => Kind == DifferenceKind.OnlyInSource ? "" : Name;

    /// <summary>
    /// Each metadata pair is rendered as "Key: Value"; identical rows yield no lines.
    /// </summary>
    public IEnumerable<string> MetadataLines =>
        Difference?.Metadata.Select(kv => kv.Key + ": " + kv.Value) ?? Enumerable.Empty<string>();

    public string SelectionKey => SyncScriptGenerator.SelectionKey(Type, Name);

    /// <summary>A short human description of what differs.</summary>
    private static string BuildSummary(ObjectDifference? d)
    {
        if (d is null) return "";
        if (d.Kind != DifferenceKind.Different)
        {
            // A "Source rows" metadata entry takes priority, giving text such as "120 rows".
            if (d.Metadata.TryGetValue("Source rows", out var rowA)) return rowA + " rows";
            var single = d.Details.FirstOrDefault();
            // Otherwise the value of the first detail is taken from the side where the object
            // exists.
            var text = d.Kind == DifferenceKind.OnlyInSource ? single?.SourceValue : single?.TargetValue;
            if (string.IsNullOrEmpty(text)) return "";
            // For a multiline value, the line count is taken after trimming trailing whitespace;
            // e.g. three lines plus a final newline count as 3.
            if (single!.IsMultiline) return $"{ObjectTypes.DisplayName(d.Type)} definition, {text.TrimEnd().Split('\n').Length} line(s)";
            return text;
        }
        // Each path is shortened to the part before its last dot when the first dot comes after
        // the first ']'; e.g. "Columns[Id].Type" becomes "Columns[Id]", while "Columns[Id]" and
        // "Definition" are kept unchanged, and duplicates are then removed.
        var paths = d.Details.Select(x => x.Path.Contains('.') && !x.Path.EndsWith("]") && x.Path.IndexOf('.') > x.Path.IndexOf(']') ? x.Path[..x.Path.LastIndexOf('.')] : x.Path).Distinct().ToList();
        if (paths.Count == 0) return "";
        // At most four paths are listed; six paths give the first four followed by " (+2 more)".
        var summary = string.Join(", ", paths.Take(4));
        return paths.Count > 4 ? summary + $" (+{paths.Count - 4} more)" : summary;
    }
}
