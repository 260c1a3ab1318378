/*
 * Data model for a block-based program diagram that is saved as JSON. Each ProgramNode holds a
 * function number, a canvas position, text fields and a list of single-letter parameters, and
 * builds its display strings from the FunctionCatalog entry for that function. ProgramEdge links
 * two nodes by their Guid Ids and stores the sides and waypoints of the connection.
 * DesignerDocument collects the nodes and edges with document-level settings. Derived properties
 * are marked JsonIgnore, so the files hold only the stored values.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Text.Json.Serialization;
using SmartCodeDesigner.Infrastructure;
using System.Linq;

namespace SmartCodeDesigner.Models;

public sealed class ProgramNode : ObservableObject
{
    /// <summary>
    /// The setter is private, but JsonInclude lets System.Text.Json write a loaded Id back through
    /// it. Loaded nodes therefore keep their saved Ids instead of the fresh Guid, and
    /// ProgramEdge.FromId and ToId still find them.
    /// </summary>
    [JsonInclude]
    public Guid Id { get; private set; } = Guid.NewGuid();

    private int _function;
    /// <summary>
    /// Title and VisualDetail both come from the catalog entry for Function, so they are raised
    /// again when Set reports a change.
    /// </summary>
    public int Function { get => _function; set { if (Set(ref _function, value)) { Raise(nameof(Title)); Raise(nameof(Summary)); Raise(nameof(VisualDetail)); } } }

    private int _lineNumber;
    public int LineNumber { get => _lineNumber; set { if (Set(ref _lineNumber, value)) Raise(nameof(LineLabel)); } }

    private double _x;
    public double X { get => _x; set => Set(ref _x, value); }

    private double _y;
    public double Y { get => _y; set => Set(ref _y, value); }

    private string _comment = "";
    public string Comment { get => _comment; set { if (Set(ref _comment, value)) { Raise(nameof(Summary)); Raise(nameof(VisualDetail)); } } }

    private string _formula = "";
    public string Formula { get => _formula; set { if (Set(ref _formula, value)) { Raise(nameof(VisualDetail)); } } }

    private string _message = "";
    public string Message { get => _message; set { if (Set(ref _message, value)) { Raise(nameof(VisualDetail)); } } }

    private string _formulaA = "1";
    public string FormulaA { get => _formulaA; set => Set(ref _formulaA, value); }

    private string _formulaB = "2";
    public string FormulaB { get => _formulaB; set => Set(ref _formulaB, value); }

    private string _formulaC = "3";
    public string FormulaC { get => _formulaC; set => Set(ref _formulaC, value); }

    private string _formulaD = "4";
    public string FormulaD { get => _formulaD; set => Set(ref _formulaD, value); }
    /// <summary>
    /// Builds a new array on every read, in A, B, C, D order. It is ignored in JSON because the
    /// four underlying properties are saved themselves.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<string> FormulaPositions => new[] { FormulaA, FormulaB, FormulaC, FormulaD };

    private FlowTargetMode _targetMode;
    public FlowTargetMode TargetMode { get => _targetMode; set { if (Set(ref _targetMode, value)) { Raise(nameof(VisualDetail)); } } }

    /// <summary>
    /// The setter is public, so deserialization can replace the whole list. The replacement holds
    /// only the saved entries unless EnsureParameters runs again.
    /// </summary>
    public ObservableCollection<ParameterEntry> Parameters { get; set; } = new();

    public ObservableCollection<char> ParameterOrder { get; set; } = new();

    [JsonIgnore]
    public string Title => FunctionCatalog.Get(Function).Name;

    [JsonIgnore]
    public string LineLabel => LineNumber > 0 ? $"Line {LineNumber}" : "Unnumbered";

    /// <summary>
    /// Values are not trimmed here. Entries T="5", S="" and O="x" give "T5, Ox".
    /// </summary>
    [JsonIgnore]
    public string Summary => string.Join(", ", Parameters.Where(p => !string.IsNullOrWhiteSpace(p.Value.Text)).Select(p => $"{p.Key}{p.Value.Text}"));

    [JsonIgnore]
    public string VisualDetail => FunctionCatalog.Get(Function).GetVisualDetail(this);

    public ProgramNode()
    {
        EnsureParameters();
    }

    /// <summary>
    /// Only adds keys that are missing, so repeated calls create no duplicates. Existing entries
    /// keep their order, and new ones go at the end.
    /// </summary>
    public void EnsureParameters()
    {
        foreach (var key in new[] { 'T', 'S', 'O', 'P', 'I' })
            if (!Parameters.Any(p => p.Key == key))
                Parameters.Add(new(key));
    }

    /// <summary>
    /// The key is upper-cased and the value trimmed, so Get('t') reads the T entry. A key that is
    /// missing gives "".
    /// </summary>
    public string Get(char key) => Parameters.FirstOrDefault(p => p.Key == char.ToUpperInvariant(key))?.Value.Text.Trim() ?? "";

    /// <summary>
    /// Creates an entry for any letter not yet present, not only the five defaults. Editing the
    /// nested ParameterValue does not notify through the node, so RaiseSummary refreshes the bound
    /// summary texts.
    /// </summary>
    public void SetParameter(char key, string value)
    {
        key = char.ToUpperInvariant(key);
        var parameter = Parameters.FirstOrDefault(p => p.Key == key);
        if (parameter is null)
        {
            parameter = new(key);
            Parameters.Add(parameter);
        }
        parameter.Value.Text = value;
        RaiseSummary();
    }

    /// <summary>
    /// Lets the view show what the block dialog changed after it closes.
    /// </summary>
    public void RaiseSummary()
    {
        Raise(nameof(Summary));
        Raise(nameof(VisualDetail));
    }

    /// <summary>
    /// T="2.5" gives " · wait 2.5 s". A blank T or "0" gives "".
    /// </summary>
    private string WaitSuffix() => !string.IsNullOrWhiteSpace(Get('T')) && Get('T') != "0" ? " · " + FormatDuration("wait", Get('T')) : "";

    /// <summary>
    /// The " s" unit is added only when the raw value parses as an invariant-culture number.
    /// ("wait", "A") gives "wait A (user def)" with no unit.
    /// </summary>
    private static string FormatDuration(string prefix, string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return prefix;
        var text = DisplayValue(value);
        var numeric = double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        return (string.IsNullOrWhiteSpace(prefix) ? "" : prefix + " ") + text + (numeric ? " s" : "");
    }

    /// <summary>
    /// Single letters are labeled case-insensitively: "x" becomes "X (temp)" and "r" becomes
    /// "Formula result". Other text is returned trimmed, and empty or null gives "?".
    /// </summary>
    public static string DisplayValue(string value)
    {
        value = value?.Trim() ?? "";
        if (value.Length == 1 && "ABCDEGHJKLMN".Contains(value, StringComparison.OrdinalIgnoreCase)) return value.ToUpperInvariant() + " (user def)";
        if (value.Length == 1 && "UVWXYZ".Contains(value, StringComparison.OrdinalIgnoreCase)) return value.ToUpperInvariant() + " (temp)";
        if (value.Equals("R", StringComparison.OrdinalIgnoreCase)) return "Formula result";
        return string.IsNullOrWhiteSpace(value) ? "?" : value;
    }

    /// <summary>
    /// Codes "1" to "6" name the temporaries U to Z. Any other value falls through to DisplayValue.
    /// </summary>
    private static string StorageName(string value) => value switch
    {
        "1" => "U (temp)",
        "2" => "V (temp)",
        "3" => "W (temp)",
        "4" => "X (temp)",
        "5" => "Y (temp)",
        "6" => "Z (temp)",
        _ => DisplayValue(value),
    };
    /// <summary>
    /// Codes "1" to "12" map to the same user letters DisplayValue recognizes, which skip F and I.
    /// Other values are returned as they are, and null becomes "".
    /// </summary>
    private static string UserParameterName(string value) => value switch
    {
        "1" => "A (user def)",
        "2" => "B (user def)",
        "3" => "C (user def)",
        "4" => "D (user def)",
        "5" => "E (user def)",
        "6" => "G (user def)",
        "7" => "H (user def)",
        "8" => "J (user def)",
        "9" => "K (user def)",
        "10" => "L (user def)",
        "11" => "M (user def)",
        "12" => "N (user def)",
        _ => value ?? "",
    };
    /// <summary>
    /// Any code other than "0" to "3" reads as "Configure".
    /// </summary>
    private static string OperationName(string value) => value switch { "0" => "Reset", "1" => "Increment", "2" => "Decrement", "3" => "Set", _ => "Configure" };

    /// <summary>
    /// Codes "0" to "5" map to comparison symbols. Anything else shows "?".
    /// </summary>
    public static string CompareSymbol(string value) => value switch
    {
        "0" => "=",
        "1" => ">",
        "2" => "<",
        "3" => "≠",
        "4" => "≥",
        "5" => "≤",
        _ => "?",
    };
}

/// <summary>
/// The parameterless constructor lets deserialization create entries.
/// </summary>
public sealed class ParameterEntry
{
    public char Key { get; set; }
    public ParameterValue Value { get; set; } = new();

    public ParameterEntry() { }
    public ParameterEntry(char key) => Key = key;
}


public sealed class EdgeWaypoint : ObservableObject
{
    private double _x;
    public double X { get => _x; set => Set(ref _x, value); }
    private double _y;
    public double Y { get => _y; set => Set(ref _y, value); }
    public EdgeWaypoint() { }
    public EdgeWaypoint(double x, double y) { _x = x; _y = y; }
}

/// <summary>
/// Only Kind and Label raise change notifications. Endpoints, sides and the waypoint list are plain
/// properties, so a view does not see a reassignment of them.
/// </summary>
public sealed class ProgramEdge : ObservableObject
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public Guid FromId { get; set; }
    public Guid ToId { get; set; }
    public ConnectorSide FromSide { get; set; }
    public ConnectorSide ToSide { get; set; }
    public ObservableCollection<EdgeWaypoint> Waypoints { get; set; } = new();
    private EdgeKind _kind;
    public EdgeKind Kind { get => _kind; set => Set(ref _kind, value); }
    private string _label = "";
    public string Label { get => _label; set => Set(ref _label, value); }
}

public sealed class DesignerDocument
{
    /// <summary>
    /// New documents start at 9. A loaded file's value replaces it.
    /// </summary>
    public int Version { get; set; } = 9;
    public string ProgramComment { get; set; } = "";
    public DiagramFlowDirection FlowDirection { get; set; }
    public ObservableCollection<ProgramNode> Nodes { get; set; } = new();
    public ObservableCollection<ProgramEdge> Edges { get; set; } = new();
}
