/*
 * A modal WPF dialog that edits one ProgramNode in place, with a form chosen by the node's
 * Function number. The constructor builds the Cancel/Apply bar and a scrolling form panel, then
 * AddHeader and BuildForm append the title, description and editors to that panel. Each editor
 * writes to the node as soon as its control changes, so the dialog result only tells the caller
 * which button closed the window. Formula and position text boxes also register commit delegates,
 * which are replayed before validation and before a trial run. Apply checks the formula settings
 * only for function 14.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using SmartCodeDesigner.Models;
using SmartCodeDesigner.Services;

namespace SmartCodeDesigner.Controls;

public sealed class NodeConfigWindow : Window
{
    /// <summary>
    /// The node being edited; every editor reads its starting value from here and writes changes
    /// straight back.
    /// </summary>
    private readonly ProgramNode _node;
    /// <summary>
    /// Every Add* helper appends to this panel, so controls appear in the order the helpers are
    /// called; it sits in a ScrollViewer so a tall form scrolls within MaxHeight.
    /// </summary>
    private readonly StackPanel _form = new() { Margin = new Thickness(18) };
    /// <summary>
    /// One delegate per formula or position text box, each pushing that box's trimmed text into the
    /// node; CommitFormulaEditors runs them all.
    /// </summary>
    private readonly List<Action> _formulaCommits = [];

    public NodeConfigWindow(ProgramNode node)
    {
        // AddHeader must run before BuildForm below, because both append to _form and the title
        // and description belong above the editors.
        _node = node;
        Title = "Configure " + node.Title;
        Width = 460;
        // The width stays fixed at 460 while the height follows the content, up to the 720 cap.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 720;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;

        var root = new DockPanel();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(18, 8, 18, 18)
        };
        var cancel = new Button { Content = "Cancel", MinWidth = 82, Margin = new Thickness(4) };
        // Setting DialogResult on a dialog window closes it; edits already written to the node
        // stay in place.
        cancel.Click += (_, _) => { DialogResult = false; };
        var apply = new Button { Content = "Apply", MinWidth = 82, Margin = new Thickness(4), IsDefault = true };
        apply.Click += (_, _) =>
        {
            // Only function 14 is validated; on failure the message box is shown and the dialog
            // stays open so the user can correct the formula.
            if (_node.Function == 14 && !ValidateFormulaConfiguration(showMessage: true))
                return;
            DialogResult = true;
            Close();
        };
        buttons.Children.Add(cancel);
        buttons.Children.Add(apply);
        // The bar is added before the ScrollViewer, so the ScrollViewer, as the DockPanel's last
        // child, fills the space above the buttons.
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        root.Children.Add(new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Content = _form });
        Content = root;

        AddHeader();
        BuildForm();
    }

    private void AddHeader()
    {
        _form.Children.Add(new TextBlock
        {
            Text = _node.Title,
            FontSize = 21,
            FontWeight = FontWeights.SemiBold
        });
        _form.Children.Add(new TextBlock
        {
            Text = FunctionCatalog.Get(_node.Function).Description,
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 4, 0, 14)
        });
    }

    /// <summary>
    /// Built once and shared by every value editor in every dialog instance.
    /// </summary>
    private static readonly ValueOption[] ValueOptions = BuildValueOptions();

    /// <summary>
    /// Produces 30 options in display order: 11 numbers, 12 user-defined letters, 6 temp letters,
    /// then R; the label is shown and the value is stored, so "A (user def)" stores "A" and "R
    /// (Formula result)" stores lowercase "r".
    /// </summary>
    private static ValueOption[] BuildValueOptions()
    {
        var options = new List<ValueOption>();
        foreach (var n in new[] { "0", "1", "2", "3", "4", "5", "10", "15", "20", "30", "60" })
            options.Add(new(n, n));
        foreach (var letter in new[] { 'A', 'B', 'C', 'D', 'E', 'G', 'H', 'J', 'K', 'L', 'M', 'N' })
            options.Add(new($"{letter} (user def)", letter.ToString()));
        foreach (var letter in new[] { 'U', 'V', 'W', 'X', 'Y', 'Z' })
            options.Add(new($"{letter} (temp)", letter.ToString()));
        options.Add(new("R (Formula result)", "r"));
        return [.. options];
    }

    private sealed record ValueOption(string Label, string Value);

    /// <summary>
    /// Picks editors by function number; the default case lists every catalog parameter except P.
    /// After the switch come the editor note, the P section editor when supported (never for
    /// function 0), and finally the comment box.
    /// </summary>
    private void BuildForm()
    {
        var definition = FunctionCatalog.Get(_node.Function);
        switch (_node.Function)
        {
            case 0:
                AddText("Start is the entry point of the program. Connect it to the first action.");
                break;
            case 1:
                AddText("End stops the program and generates F1.");
                break;
            case 2:
                AddFlowTargetEditor("Jump target");
                AddText("Choose Connected block and draw a connection, or choose a line number, counter, or user-defined parameter.");
                break;
            case 10:
                // Only S and T are offered for function 10, followed by the free-text telemetry
                // name.
                AddDefinitionParameters(definition, 'S', 'T');
                AddBoundText("Telemetry name", () => _node.Message, v => _node.Message = v);
                break;
            case 13:
                // The T choice stores "0", "1" or "2"; only "2" makes the flow target below
                // matter.
                AddChoice("After subprogram", 'T', ("Return to caller", "0"), ("Continue with next block", "1"), ("Jump", "2"));
                AddFlowTargetEditor("Jump target");
                AddText("The jump target is used only when After subprogram is Jump.");
                break;
            case 14:
                AddFormulaEditor();
                break;
            case 16:
                AddComparisonFormula();
                AddParameterEditor(definition.Parameter('I'));
                break;
            default:
                AddDefinitionParameters(definition);
                break;
        }

        if (!string.IsNullOrWhiteSpace(definition.EditorNote))
            AddText(definition.EditorNote);

        // P is filtered out of AddDefinitionParameters and gets its own fixed list of sections
        // here instead.
        if (_node.Function != 0 && definition.Supports('P'))
            AddSubProgramEditor();

        AddBoundText("Comment", () => _node.Comment, v => _node.Comment = v, multiLine: true);
    }

    /// <summary>
    /// P is always excluded; an empty only list keeps every other parameter, in the order the
    /// definition lists them.
    /// </summary>
    private void AddDefinitionParameters(FunctionDefinition definition, params char[] only)
    {
        var parameters = definition.Parameters.Where(p => p.Key != 'P');
        if (only.Length > 0)
            parameters = parameters.Where(p => only.Contains(p.Key));
        foreach (var parameter in parameters)
            AddParameterEditor(parameter);
    }

    private void AddParameterEditor(ParameterDefinition parameter)
    {
        // A Choice parameter with no options falls back to the free value editor with its hint.
        if (parameter.Editor == ParameterEditorKind.Choice && parameter.Options is { Length: > 0 })
            AddChoice(parameter.Label, parameter.Key, [.. parameter.Options.Select(o => (o.Label, o.Value))]);
        else
            AddValue(parameter.Label, parameter.Key, parameter.Hint);
    }

    /// <summary>
    /// Builds two tabs: Formula edits the expression and the four data positions, Trial evaluates
    /// the current settings against a sample data string.
    /// </summary>
    private void AddFormulaEditor()
    {
        var tabs = new TabControl { Margin = new Thickness(0, 0, 0, 10), MinHeight = 410 };
        var formulaPage = new StackPanel { Margin = new Thickness(10) };
        AddFormulaField(formulaPage, "Formula", _node.Formula, value => _node.Formula = value,
            "Supported variables: a–d, A–E, G–N, U–Z and R. Data position 0 means unused.");

        var positions = new Grid { Margin = new Thickness(0, 8, 0, 8) };
        // Four equal star columns, one each for the a, b, c and d position boxes.
        for (int i = 0; i < 4; i++)
            positions.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        AddPositionEditor(positions, 0, "a position", _node.FormulaA, value => _node.FormulaA = value);
        AddPositionEditor(positions, 1, "b position", _node.FormulaB, value => _node.FormulaB = value);
        AddPositionEditor(positions, 2, "c position", _node.FormulaC, value => _node.FormulaC = value);
        AddPositionEditor(positions, 3, "d position", _node.FormulaD, value => _node.FormulaD = value);
        formulaPage.Children.Add(positions);
        formulaPage.Children.Add(new TextBlock
        {
            Text = "Positions are one-based fields in the last comma-separated sensor data string; use 0 for an unused variable. Example: F14,a*1,6,0,0,0",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Brushes.DimGray,
            Margin = new Thickness(0, 4, 0, 0)
        });
        formulaPage.Children.Add(new Border
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(4),
            Padding = new Thickness(8),
            Margin = new Thickness(0, 10, 0, 0),
            Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
            Child = new TextBlock
            {
                Text = "Operators:  +  -  *  /  %  ^\n\nFunctions:  abs, acos, asin, atan, ceil, cos, cosh, exp, floor, ln, log, log10, sin, sinh, sqrt, tan, tanh\n\nConstants:  pi, e",
                TextWrapping = TextWrapping.Wrap,
                Foreground = Brushes.DimGray,
                FontFamily = new FontFamily("Consolas")
            }
        });
        tabs.Items.Add(new TabItem { Header = "Formula", Content = formulaPage });

        var trialPage = new StackPanel { Margin = new Thickness(10) };
        trialPage.Children.Add(new TextBlock { Text = "Data string", FontWeight = FontWeights.SemiBold });
        var dataString = new TextBox { Text = "0,1,2,3,4,5,6", Margin = new Thickness(0, 3, 0, 8), MinHeight = 29 };
        trialPage.Children.Add(dataString);
        trialPage.Children.Add(new TextBlock { Text = "Optional simulator values (name=value, separated by commas)", FontWeight = FontWeights.SemiBold });
        var variables = new TextBox
        {
            Text = "A=0,B=0,C=0,D=0,E=0,G=0,H=0,J=0,K=0,L=0,M=0,N=0,U=0,V=0,W=0,X=0,Y=0,Z=0,R=0",
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            MinHeight = 58,
            Margin = new Thickness(0, 3, 0, 8)
        };
        trialPage.Children.Add(variables);
        var run = new Button { Content = "Test formula", Width = 120, HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 0, 0, 8) };
        var feedback = new TextBox
        {
            IsReadOnly = true,
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            MinHeight = 165,
            FontFamily = new FontFamily("Consolas")
        };
        // Replaying the commits first makes sure the node holds the trimmed text of every box
        // before the trial reads the formula and positions from it.
        run.Click += (_, _) =>
        {
            CommitFormulaEditors();
            feedback.Text = RunFormulaTrial(dataString.Text, variables.Text);
        };
        trialPage.Children.Add(run);
        trialPage.Children.Add(feedback);
        tabs.Items.Add(new TabItem { Header = "Trial", Content = trialPage });
        _form.Children.Add(tabs);
    }

    /// <summary>
    /// Writes the trimmed text into the node on every keystroke and also registers the same commit
    /// for CommitFormulaEditors.
    /// </summary>
    private void AddFormulaField(Panel parent, string label, string value, Action<string> setter, string hint)
    {
        parent.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold });
        parent.Children.Add(new TextBlock { Text = hint, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 1, 0, 3) });
        var box = new TextBox { Text = value, MinHeight = 29 };
        void Commit() => setter(box.Text.Trim());
        box.TextChanged += (_, _) => Commit();
        _formulaCommits.Add(Commit);
        parent.Children.Add(box);
    }

    private void AddPositionEditor(Grid grid, int column, string label, string value, Action<string> setter)
    {
        // Outer columns get no outer margin and inner sides get 4 px, giving an 8 px gap between
        // neighbouring boxes.
        var panel = new StackPanel { Margin = new Thickness(column == 0 ? 0 : 4, 0, column == 3 ? 0 : 4, 0) };
        panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center });
        var box = new TextBox { Text = value, MinHeight = 29, TextAlignment = TextAlignment.Center };
        void Commit() => setter(box.Text.Trim());
        box.TextChanged += (_, _) => Commit();
        _formulaCommits.Add(Commit);
        panel.Children.Add(box);
        Grid.SetColumn(panel, column);
        grid.Children.Add(panel);
    }

    private void CommitFormulaEditors()
    {
        foreach (var commit in _formulaCommits)
            commit();
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first, so one message box lists them all;
    /// an empty formula skips the parser check. For example, an empty formula plus a "-1" for b
    /// gives two lines.
    /// </summary>
    private bool ValidateFormulaConfiguration(bool showMessage)
    {
        CommitFormulaEditors();
        var errors = new List<string>();
        if (string.IsNullOrWhiteSpace(_node.Formula))
            errors.Add("A formula is required.");
        else if (!TinyExprService.TryValidate(_node.Formula, out var position, out var message))
            errors.Add($"Formula error at position {position}: {message}");

        ValidatePosition(_node.FormulaA, "a", errors);
        ValidatePosition(_node.FormulaB, "b", errors);
        ValidatePosition(_node.FormulaC, "c", errors);
        ValidatePosition(_node.FormulaD, "d", errors);

        if (errors.Count == 0)
            return true;
        if (showMessage)
            MessageBox.Show(string.Join(Environment.NewLine, errors), "Invalid formula configuration", MessageBoxButton.OK, MessageBoxImage.Warning);
        return false;
    }

    /// <summary>
    /// Rejects empty, non-numeric and negative text; "0" passes and means the variable is unused.
    /// </summary>
    private static void ValidatePosition(string value, string variable, List<string> errors)
    {
        if (!int.TryParse(value, out var p) || p < 0)
            errors.Add("The data position for " + variable + " must be 0 or larger.");
    }

    /// <summary>
    /// Checks positions first and reports only the first bad one, then reports every bad simulator
    /// value, and only then evaluates through TinyExprService.Test.
    /// </summary>
    private string RunFormulaTrial(string dataString, string variableText)
    {
        if (!TryGetFormulaPositions(out var positions, out var positionError))
            return positionError;

        var variables = ParseTrialVariables(variableText, out var variableErrors);
        if (variableErrors.Count > 0)
            return string.Join(Environment.NewLine, variableErrors);

        var result = TinyExprService.Test(_node.Formula, dataString, positions, variables);
        // The format keeps up to six decimals and drops trailing zeros, so 2.5 prints as "2.5" and
        // 1/3 as "0.333333".
        var positionValues = $"a: {result.A:0.######}, b: {result.B:0.######}, c: {result.C:0.######}, d: {result.D:0.######}";
        if (!result.Success)
        {
            // The bar is padded by the "Formula: " prefix plus the 1-based error position less one,
            // so it sits under the faulty character of the formula; negative padding is clamped to zero.
            var marker = new string(' ', Math.Max(0, "Formula: ".Length + result.ErrorPosition - 1)) + "|";
            // On failure the data string is left out; the formula, the marker bar and the error
            // message come first, then the position values.
            return $"Formula: {_node.Formula}{Environment.NewLine}{marker}{Environment.NewLine}{result.ErrorMessage}{Environment.NewLine}{Environment.NewLine}{positionValues}";
        }
        return $"Formula: {_node.Formula}{Environment.NewLine}Data: {dataString}{Environment.NewLine}{Environment.NewLine}Result: {result.Result:0.######}{Environment.NewLine}{positionValues}";
    }

    /// <summary>
    /// Stops at the first invalid entry and returns its message; the array order a, b, c, d is the
    /// order passed to TinyExprService.Test.
    /// </summary>
    private bool TryGetFormulaPositions(out int[] positions, out string error)
    {
        positions = new int[4];
        var values = new[] { _node.FormulaA, _node.FormulaB, _node.FormulaC, _node.FormulaD };
        var names = new[] { "a", "b", "c", "d" };
        for (int i = 0; i < values.Length; i++)
        {
            // int.TryParse writes straight into the array slot, so a valid value needs no second
            // step.
            if (!int.TryParse(values[i], out positions[i]) || positions[i] < 0)
            {
                error = "The data position for " + names[i] + " must be 0 or larger.";
                return false;
            }
        }
        error = "";
        return true;
    }

    /// <summary>
    /// Splits on commas with trimming and drops empty entries, so "A=2, U=0.5," gives A=2 and
    /// U=0.5. Each entry splits only at its first '=', so "A=1=2" yields the value "1=2", which
    /// fails the number check. Names are matched case-sensitively, a to d are refused because they
    /// come from data positions, and a repeated name keeps its last value.
    /// </summary>
    private static Dictionary<string, double> ParseTrialVariables(string text, out List<string> errors)
    {
        errors = [];
        var result = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var entry in (text ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var parts = entry.Split('=', 2, StringSplitOptions.TrimEntries);
            if (parts.Length != 2)
            {
                errors.Add("Invalid simulator value '" + entry + "'. Use name=value.");
                continue;
            }
            if (!TinyExprService.SupportedVariables.Contains(parts[0], StringComparer.Ordinal) || parts[0] is "a" or "b" or "c" or "d")
            {
                errors.Add("Unknown or reserved simulator variable '" + parts[0] + "'.");
                continue;
            }
            // Invariant culture means the decimal separator is always a dot, for example "0.5".
            if (!double.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value))
            {
                errors.Add($"'{parts[1]}' is not a valid number for {parts[0]}.");
                continue;
            }
            result[parts[0]] = value;
        }
        return result;
    }

    private void AddSubProgramEditor()
    {
        AddLabel("Program section", "Assign this block to the main program or to a subprogram.");
        // 33 choices: the empty value for the main program, then "1" to "32"; a node with no
        // matching P falls back to the first choice and gets "" written to P.
        var choices = new List<(string Label, string Value)> { ("Main program (no P value)", "") };
        for (int i = 1; i <= 32; i++)
            choices.Add(($"Subprogram P{i}", i.ToString()));
        _form.Children.Add(CreateChoiceEditor('P', [.. choices]));
    }

    /// <summary>
    /// The mode combo decides whether the target comes from a drawn connection or from the S value
    /// editor, which is enabled only in value mode.
    /// </summary>
    private void AddFlowTargetEditor(string label)
    {
        AddLabel(label, "Connect visually, or use a fixed/dynamic firmware target.");
        var group = new StackPanel();
        var mode = new ComboBox { MinHeight = 29, Margin = new Thickness(0, 0, 0, 6) };
        mode.Items.Add(new ComboBoxItem { Content = "Connected block", Tag = FlowTargetMode.ConnectedBlock });
        mode.Items.Add(new ComboBoxItem { Content = "Line number / parameter / counter", Tag = FlowTargetMode.Value });
        // The starting mode is the item whose Tag equals the node's current TargetMode.
        mode.SelectedItem = mode.Items.OfType<ComboBoxItem>().First(i => (FlowTargetMode)i.Tag == _node.TargetMode);
        var value = CreateValueEditor('S');
        value.IsEnabled = _node.TargetMode == FlowTargetMode.Value;
        mode.SelectionChanged += (_, _) =>
        {
            if (mode.SelectedItem is not ComboBoxItem { Tag: FlowTargetMode selected })
                return;
            _node.TargetMode = selected;
            value.IsEnabled = selected == FlowTargetMode.Value;
            // Leaving value mode clears S, so switching back shows an empty target until the user
            // enters one.
            if (selected == FlowTargetMode.ConnectedBlock)
                _node.SetParameter('S', "");
        };
        group.Children.Add(mode);
        group.Children.Add(value);
        _form.Children.Add(group);
    }

    /// <summary>
    /// Lays out O, the T operator and S in three columns, with a fixed 76 px middle column; T
    /// stores "0" to "5" for =, &gt;, &lt;, ≠, ≥ and ≤ in that order.
    /// </summary>
    private void AddComparisonFormula()
    {
        AddLabel("Comparison", "Choose both values and the comparison operator.");
        var grid = new Grid { Margin = new Thickness(0, 3, 0, 8) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        var left = CreateValueEditor('O');
        var op = CreateChoiceEditor('T', ("=", "0"), (">", "1"), ("<", "2"), ("≠", "3"), ("≥", "4"), ("≤", "5"));
        var right = CreateValueEditor('S');
        left.Margin = new Thickness(0, 0, 7, 0);
        op.Margin = new Thickness(0, 0, 7, 0);
        Grid.SetColumn(left, 0);
        Grid.SetColumn(op, 1);
        Grid.SetColumn(right, 2);
        grid.Children.Add(left);
        grid.Children.Add(op);
        grid.Children.Add(right);
        _form.Children.Add(grid);

        var preview = new TextBlock { FontSize = 17, FontWeight = FontWeights.SemiBold, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 2, 0, 8) };
        void Refresh() => preview.Text = $"{ProgramNode.DisplayValue(_node.Get('O'))} {ProgramNode.CompareSymbol(_node.Get('T'))} {ProgramNode.DisplayValue(_node.Get('S'))}  →  activate P{_node.Get('I')} if true";
        // These handlers are subscribed after CreateValueEditor's own commit handlers, so they run
        // after the typed value has been written to the node and the preview reads the new value.
        left.SelectionChanged += (_, _) => Refresh();
        left.LostKeyboardFocus += (_, _) => Refresh();
        op.SelectionChanged += (_, _) => Refresh();
        right.SelectionChanged += (_, _) => Refresh();
        right.LostKeyboardFocus += (_, _) => Refresh();
        // The I editor is built after this preview, so the preview also follows the node's own
        // change notice while the dialog is open.
        System.ComponentModel.PropertyChangedEventHandler nodeChanged = (_, _) => Refresh();
        _node.PropertyChanged += nodeChanged;
        // Unsubscribing on close keeps the node from holding a handler that refers to this closed
        // window.
        Closed += (_, _) => _node.PropertyChanged -= nodeChanged;
        Refresh();
        _form.Children.Add(preview);
    }

    /// <summary>
    /// Stores the numbers "1" to "6" for the temp letters U to Z, not the letters themselves.
    /// </summary>
    private void AddCounterChoice(string label, char key)
    {
        AddChoice(label, key,
            ("U (temp)", "1"), ("V (temp)", "2"), ("W (temp)", "3"),
            ("X (temp)", "4"),
            ("Y (temp)", "5"),
            ("Z (temp)", "6"));
    }

    /// <summary>
    /// Adds a grey wrapped note to the form.
    /// </summary>
    private void AddText(string text)
    {
        _form.Children.Add(new TextBlock
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 5, 0, 10),
            Foreground = Brushes.DimGray
        });
    }

    /// <summary>
    /// The smaller grey hint line is added only when the hint has visible text.
    /// </summary>
    private void AddLabel(string label, string? hint = null)
    {
        _form.Children.Add(new TextBlock { Text = label, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 3) });
        if (!string.IsNullOrWhiteSpace(hint))
            _form.Children.Add(new TextBlock { Text = hint, FontSize = 11, Foreground = Brushes.Gray, Margin = new Thickness(0, 0, 0, 3) });
    }

    private void AddValue(string label, char key, string hint)
    {
        AddLabel(label, hint);
        _form.Children.Add(CreateValueEditor(key));
    }

    /// <summary>
    /// Builds an editable combo over ValueOptions. A stored value that matches an option's value
    /// case-insensitively selects that option, so "R" selects "R (Formula result)"; any other
    /// value, such as "45", is shown as plain text.
    /// </summary>
    private ComboBox CreateValueEditor(char key)
    {
        var box = new ComboBox { IsEditable = true, MinHeight = 29 };
        foreach (var option in ValueOptions)
        {
            box.Items.Add(new ComboBoxItem { Content = option.Label, Tag = option.Value });
        }

        var current = ValueOptions.FirstOrDefault(x => x.Value.Equals(_node.Get(key), StringComparison.OrdinalIgnoreCase));
        if (current is not null)
            box.SelectedItem = box.Items.OfType<ComboBoxItem>().First(i => (string)i.Tag == current.Value);
        else
            box.Text = _node.Get(key);

        // A selected item wins; otherwise the typed text is matched against labels
        // case-insensitively, so "b (user def)" stores "B", and unmatched text such as "45" is
        // stored trimmed as typed.
        void Commit()
        {
            if (box.SelectedItem is ComboBoxItem selected && selected.Tag is string value)
            {
                _node.SetParameter(key, value);
                return;
            }
            var entered = box.Text.Trim();
            var match = ValueOptions.FirstOrDefault(x => x.Label.Equals(entered, StringComparison.OrdinalIgnoreCase));
            _node.SetParameter(key, match?.Value ?? entered);
        }

        // The handlers are attached only after the starting selection, so opening the dialog does
        // not write to the node.
        box.SelectionChanged += (_, _) => Commit();
        box.LostKeyboardFocus += (_, _) => Commit();
        return box;
    }

    private void AddChoice(string label, char key, params (string Label, string Value)[] choices)
    {
        AddLabel(label);
        _form.Children.Add(CreateChoiceEditor(key, choices));
    }

    /// <summary>
    /// Selects the choice whose value matches the node's value by exact ordinal comparison.
    /// </summary>
    private ComboBox CreateChoiceEditor(char key, params (string Label, string Value)[] choices)
    {
        var box = new ComboBox { MinHeight = 29 };
        foreach (var (choiceLabel, value) in choices)
            box.Items.Add(new ComboBoxItem { Content = choiceLabel, Tag = value });
        box.SelectedItem = box.Items.OfType<ComboBoxItem>().FirstOrDefault(i => (string)i.Tag == _node.Get(key));
        // With no match, the first choice is selected and written to the node, so just opening the
        // dialog can set a value; for example, an empty T in the comparison editor becomes "0".
        if (box.SelectedIndex < 0 && box.Items.Count > 0)
        {
            box.SelectedIndex = 0;
            _node.SetParameter(key, (string)((ComboBoxItem)box.SelectedItem).Tag);
        }
        // Attached after the default above, so that default is written only once, by the explicit
        // SetParameter call.
        box.SelectionChanged += (_, _) =>
        {
            if (box.SelectedItem is ComboBoxItem { Tag: string value })
                _node.SetParameter(key, value);
        };
        return box;
    }

    /// <summary>
    /// Writes the untrimmed text on every keystroke; the multi-line form accepts Enter and starts
    /// twice as tall.
    /// </summary>
    private void AddBoundText(string label, Func<string?> getter, Action<string> setter, bool multiLine = false)
    {
        AddLabel(label);
        var box = new TextBox { Text = getter(), MinHeight = multiLine ? 58 : 29, AcceptsReturn = multiLine, TextWrapping = TextWrapping.Wrap };
        box.TextChanged += (_, _) => setter(box.Text);
        _form.Children.Add(box);
    }
}
