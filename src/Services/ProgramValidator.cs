/*
 * Collects every issue in one pass rather than stopping at the first: a program-level warning when
 * no F1 exists, then for each block in line order checks of catalog and reach, each parameter
 * value, the jump target, the formula and the subprogram it names. Errors and warnings are told
 * apart only by the severity string. Reachability is computed once before the loop and looked up
 * per block.
 */
using System.Globalization;
using SmartCodeDesigner.Models;

namespace SmartCodeDesigner.Services;

/// <summary>
/// Checks a program by the rules of the function catalog and the block dialog. Line 0 stands for
/// the program as a whole.
/// </summary>
public static class ProgramValidator
{
    private const string Error = "Error", Warning = "Warning";

    /// <summary>
    /// The user-defined parameters, the temporary storage and the formula result.
    /// </summary>
    private const string NamedValues = "ABCDEGHJKLMNUVWXYZR";

    /// <summary>
    /// ordered holds the blocks other than Start in line order; allNodes every block.
    /// </summary>
    public static List<ValidationIssue> Validate(IReadOnlyList<ProgramNode> ordered, IReadOnlyList<ProgramNode> allNodes, IReadOnlyList<ProgramEdge> edges)
    {
        var issues = new List<ValidationIssue>();
        if (!ordered.Any(n => n.Function == 1))
            issues.Add(new(0, Warning, "The program has no End program (F1)."));
        // Computed once, since every block is tested against the same set.
        var reached = ReachedByCodeFlow(allNodes, edges);

        foreach (var node in ordered)
        {
            var definition = FunctionCatalog.Get(node.Function);
            var name = $"F{node.Function} {definition.Name}";
            void Add(string severity, string message) => issues.Add(new(node.LineNumber, severity, $"{name}: {message}"));

            if (!FunctionCatalog.All.Any(d => d.Code == node.Function))
                Add(Warning, "unknown function.");
            if (!reached.Contains(node.Id))
                Add(Warning, "no Code flow line reaches this block from Start.");

            // F2 and F13 with T 2 are the two kinds of block that jump.
            bool jump = node.Function == 2 || (node.Function == 13 && node.Get('T') == "2");
            foreach (var parameter in definition.Parameters)
            {
                var value = node.Get(parameter.Key);
                if (string.IsNullOrWhiteSpace(value))
                {
                    // A jump's S is asked for below, by its target mode.
                    if (parameter.Required && !(jump && parameter.Key == 'S'))
                        Add(Error, $"{parameter.Label} ({parameter.Key}) is required.");
                    continue;
                }
                if (CheckValue(parameter, value) is { } problem)
                    Add(Error, $"{parameter.Label} ({parameter.Key}) {problem}");
            }

            // In the connected-block mode only the presence of a Jump line is checked, not where
            // it leads.
            if (jump && node.TargetMode == FlowTargetMode.Line)
            {
                // S is filled from the Jump line on export.
                if (!edges.Any(e => e.FromId == node.Id && e.Kind == EdgeKind.Jump))
                    Add(Error, "connect a Jump line to the target block.");
            }
            else if (jump && string.IsNullOrWhiteSpace(node.Get('S')))
                Add(Error, "Jump target (S) is required.");
            else if (jump && int.TryParse(node.Get('S'), out var target) && !ordered.Any(n => n.LineNumber == target))
                Add(Error, $"no block stands on line {target}.");

            if (node.Function == 14)
            {
                if (string.IsNullOrWhiteSpace(node.Formula))
                    Add(Error, "a formula is required.");
                else if (!TinyExprService.TryValidate(node.Formula, out var position, out var message))
                    Add(Error, $"formula error at position {position}: {message}");
                // Each of the four positions must be a whole number; 0 is allowed because it marks
                // an unused position.
                for (int i = 0; i < 4; i++)
                    if (!int.TryParse(node.FormulaPositions[i], out var p) || p < 0)
                        Add(Error, $"the data position for {"abcd"[i]} must be 0 or larger.");
            }

            if (node.Function is 12 or 16 && !string.IsNullOrWhiteSpace(node.Get('I')) && !allNodes.Any(n => n.Get('P') == node.Get('I')))
                Add(Warning, $"no block carries P{node.Get('I')}, the subprogram it activates.");
        }
        return issues;
    }

    /// <summary>
    /// Returns what is wrong with a non-blank value, or null when it fits the parameter.
    /// </summary>
    private static string? CheckValue(ParameterDefinition parameter, string value)
    {
        // A choice must match an option value exactly, with no case folding.
        if (parameter.Editor == ParameterEditorKind.Choice && parameter.Options is { Length: > 0 } options)
            return options.Any(o => o.Value == value) ? null : "must be one of " + string.Join(", ", options.Select(o => $"{o.Value} ({o.Label})")) + ".";
        // One letter naming a value passes before any range check, as its value is only known at
        // run time.
        if (value.Length == 1 && NamedValues.Contains(char.ToUpperInvariant(value[0])))
            return null;
        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return "must be a number or a named value.";
        // Example: with Minimum 1 and Maximum 8, "9" gives "must be at most 8." and "0.5" "must be
        // at least 1.".
        if (number < parameter.Minimum)
            return $"must be at least {parameter.Minimum}.";
        if (number > parameter.Maximum)
            return $"must be at most {parameter.Maximum}.";
        return null;
    }

    private static HashSet<Guid> ReachedByCodeFlow(IReadOnlyList<ProgramNode> allNodes, IReadOnlyList<ProgramEdge> edges)
    {
        var reached = new HashSet<Guid>();
        // The search starts at every Start block and follows only Next lines, so a block reached
        // only by True, False or Jump lines is warned about. HashSet.Add returns false on a
        // revisit, which ends loops.
        var pending = new Stack<Guid>(allNodes.Where(n => n.Function == 0).Select(n => n.Id));
        while (pending.Count > 0)
        {
            var from = pending.Pop();
            foreach (var edge in edges.Where(e => e.FromId == from && e.Kind == EdgeKind.Next))
                if (reached.Add(edge.ToId))
                    pending.Push(edge.ToId);
        }
        return reached;
    }
}
