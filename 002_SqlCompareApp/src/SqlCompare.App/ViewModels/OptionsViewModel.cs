/*
 * Holds the Options tab state for one comparison mode. It keeps a checkbox toggle per object type,
 * plus editable text copies of the filter lists and key overrides taken from ComparisonOptions.
 * Edits stay in these toggles and strings until Apply parses them back into the ComparisonOptions
 * and ScriptOptions instances given to the constructor. Apply therefore has to run before anything
 * reads those objects for the tab's changes to count.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SqlCompare.App.Models;
using SqlCompare.Core.Comparison;
using SqlCompare.Core.Model;
using SqlCompare.Core.Scripting;

namespace SqlCompare.App.ViewModels;

public partial class TypeToggle : ObservableObject
{
    /// <summary>
    /// Sets the backing field directly, so the initial state raises no property change.
    /// </summary>
    public TypeToggle(ObjectType type, bool included)
    {
        Type = type;
        _isIncluded = included;
    }

    public ObjectType Type { get; }
    public string Name => ObjectTypes.PluralDisplayName(Type);
    public string Category => ObjectTypes.Category(Type);

    [ObservableProperty]
    private bool _isIncluded;
}

/// <summary>
/// Everything the Options tab edits: which object types take part, filters, key
/// overrides, and the script formatting flags.
/// </summary>
public partial class OptionsViewModel : ObservableObject
{
    public ObservableCollection<TypeToggle> Types { get; } = new();

    public OptionsViewModel(ComparisonMode mode, ComparisonOptions options, ScriptOptions scriptOptions)
    {
        Mode = mode;
        Options = options;
        ScriptOptions = scriptOptions;

        // Data mode gets no type list, so Types stays empty and HasTypes is false.
        var types = mode switch
        {
            ComparisonMode.Schema => ObjectTypes.SchemaTypes,
            ComparisonMode.Server => ObjectTypes.ServerTypes,
            _ => [],
        };
        foreach (var type in types) Types.Add(new TypeToggle(type, options.IsTypeIncluded(type)));

        // Each list is joined with ", ", a form that Fill splits back into the same entries.
        _includeSchemas = string.Join(", ", options.IncludeSchemas);
        _excludeSchemas = string.Join(", ", options.ExcludeSchemas);
        _includeObjects = string.Join(", ", options.IncludeObjects);
        _excludeObjects = string.Join(", ", options.ExcludeObjects);
        _includeDatabases = string.Join(", ", options.IncludeDatabases);
        _excludeDatabases = string.Join(", ", options.ExcludeDatabases);
        _ignoreColumns = string.Join(", ", options.IgnoreColumns);
        // Writes one override per line as "key = col1, col2", the shape Apply parses.
        _keyOverrides = string.Join(Environment.NewLine,
            options.KeyOverrides.Select(kv => kv.Key + " = " + string.Join(", ", kv.Value)));
    }

    public ComparisonMode Mode { get; }
    public ComparisonOptions Options { get; }
    public ScriptOptions ScriptOptions { get; }

    public bool IsSchema => Mode == ComparisonMode.Schema;
    public bool IsServer => Mode == ComparisonMode.Server;
    public bool IsData => Mode == ComparisonMode.Data;
    public bool HasTypes => Types.Count > 0;

    /// <summary>Folds the tab's state back into the options the engine reads.</summary>
    public void Apply()
    {
        var all = Types.All(t => t.IsIncluded);
        // Becomes null when every toggle is on or there are none. Unchecking everything instead
        // gives an empty set, not null.
        Options.IncludeTypes = all || Types.Count == 0
            ? null
            : Types.Where(t => t.IsIncluded).Select(t => t.Type).ToHashSet();
        // Cleared so that the type selection is carried only by IncludeTypes.
        Options.ExcludeTypes.Clear();

        Fill(Options.IncludeSchemas, IncludeSchemas);
        Fill(Options.ExcludeSchemas, ExcludeSchemas);
        Fill(Options.IncludeObjects, IncludeObjects);
        Fill(Options.ExcludeObjects, ExcludeObjects);
        Fill(Options.IncludeDatabases, IncludeDatabases);
        Fill(Options.ExcludeDatabases, ExcludeDatabases);
        Fill(Options.IgnoreColumns, IgnoreColumns);

        Options.KeyOverrides.Clear();
        // Lines are split on '\n' only, and the trims below remove a trailing '\r' left by
        // Environment.NewLine. For example, "dbo.Orders = Id, LineNo\r" gives the key "dbo.Orders"
        // and the columns Id and LineNo.
        foreach (var line in KeyOverrides.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            var eq = line.IndexOf('=');
            // Skips lines with no '=' and lines that start with it, since neither has a key.
            if (eq <= 0) continue;
            var columns = line[(eq + 1)..].Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            // Keys with no columns are dropped. A repeated key keeps the columns from its last
            // line.
            if (columns.Length != 0) Options.KeyOverrides[line[..eq].Trim()] = columns;
        }

        // The script flags are the inverse of the ignore options, so scripts include file groups,
        // fill factor and compression only when the comparison does not ignore them.
        ScriptOptions.IncludeFileGroups = !Options.IgnoreFileGroups;
        ScriptOptions.IncludeFillFactor = !Options.IgnoreFillFactor;
        ScriptOptions.IncludeDataCompression = !Options.IgnoreDataCompression;
    }

    private static void Fill(List<string> list, string text)
    {
        list.Clear();
        // Accepts commas or semicolons as separators. For example, "dbo; sales, ,hr" becomes dbo,
        // sales and hr, with blanks and surrounding spaces dropped.
        list.AddRange(text.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
    }

    [RelayCommand]
    private void SelectAllTypes()
    {
        foreach (var t in Types) t.IsIncluded = true;
    }

    [RelayCommand]
    private void SelectNoTypes()
    {
        foreach (var t in Types) t.IsIncluded = false;
    }

    /// <summary>
    /// Text-box copies of the option lists. The constructor sets them and Apply reads them back.
    /// </summary>
    [ObservableProperty] private string _includeSchemas;
    [ObservableProperty] private string _excludeSchemas;
    [ObservableProperty] private string _includeObjects;
    [ObservableProperty] private string _excludeObjects;
    [ObservableProperty] private string _includeDatabases;
    [ObservableProperty] private string _excludeDatabases;
    [ObservableProperty] private string _ignoreColumns;
    [ObservableProperty] private string _keyOverrides;
}
