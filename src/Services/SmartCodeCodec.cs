using System.Globalization;
using System.Text;
using SmartCodeDesigner.Models;

namespace SmartCodeDesigner.Services;

/// <summary>
/// Reads and writes the program text: one instruction a line, the program comment first as "//"
/// lines. A block's LineNumber is its line in the text, comment lines included.
/// </summary>
public static class SmartCodeCodec
{
    private static readonly string[] LineBreaks = ["\r\n", "\n", "\r"];

    /// <summary>
    /// Throws a FormatException naming the line's number and text for a line it cannot read.
    /// </summary>
    public static List<ProgramNode> Parse(string text, out string comment)
    {
        var lines = (text ?? "").Split(LineBreaks, StringSplitOptions.None);
        var nodes = new List<ProgramNode>();
        var commentLines = new List<string>();
        for (int i = 0; i < lines.Length; i++)
        {
            var (code, blockComment) = SplitComment(lines[i]);
            if (string.IsNullOrWhiteSpace(code))
            {
                // Lines before the first instruction are the program comment; later blank or
                // comment-only lines are skipped but still counted.
                if (nodes.Count == 0)
                    commentLines.Add(StripCommentMarker(lines[i].Trim()));
                continue;
            }
            var node = ParseInstruction(code, i + 1, lines[i]);
            node.Comment = blockComment;
            nodes.Add(node);
        }
        comment = string.Join(Environment.NewLine, commentLines);
        return nodes;
    }

    /// <summary>
    /// Start (F0) is never written; the other blocks are written in LineNumber order.
    /// </summary>
    public static string Emit(IEnumerable<ProgramNode> nodes, string comment)
    {
        var lines = new List<string>();
        if (!string.IsNullOrEmpty(comment))
            lines.AddRange(comment.Split(LineBreaks, StringSplitOptions.None).Select(l => l.Length == 0 ? "//" : "// " + l));
        foreach (var node in nodes.Where(n => n.Function != 0).OrderBy(n => n.LineNumber))
        {
            var line = new StringBuilder("F").Append(node.Function.ToString(CultureInfo.InvariantCulture));
            if (node.Function == 14)
                line.Append(',').Append(node.Formula).Append(',').AppendJoin(',', node.FormulaPositions);
            var definition = FunctionCatalog.Get(node.Function);
            foreach (var key in node.ParameterOrder)
            {
                var value = node.Get(key);
                if (definition.Parameter(key) is { } parameter ? parameter.ShouldEmit(value) : !string.IsNullOrWhiteSpace(value))
                    line.Append(',').Append(char.ToUpperInvariant(key)).Append(value);
            }
            if (node.Function == 10 && !string.IsNullOrWhiteSpace(node.Message))
                line.Append(",\"").Append(node.Message).Append('"');
            if (!string.IsNullOrWhiteSpace(node.Comment))
                line.Append(" // ").Append(string.Join(' ', node.Comment.Split(LineBreaks, StringSplitOptions.None)));
            lines.Add(line.ToString());
        }
        return string.Join(Environment.NewLine, lines);
    }

    private static ProgramNode ParseInstruction(string code, int lineNumber, string lineText)
    {
        FormatException Refuse(string reason) => new($"Line {lineNumber}: {reason}: {lineText.Trim()}");

        var fields = SplitFields(code);
        var head = fields[0].Trim();
        if (head.Length < 2 || char.ToUpperInvariant(head[0]) != 'F' ||
            !int.TryParse(head[1..], NumberStyles.None, CultureInfo.InvariantCulture, out var function))
            throw Refuse("expected F and a function number");

        var node = new ProgramNode { Function = function, LineNumber = lineNumber };
        int next = 1;
        if (function == 14)
        {
            if (fields.Count < 6)
                throw Refuse("F14 needs a formula and four data positions");
            node.Formula = fields[1].Trim();
            node.FormulaA = fields[2].Trim();
            node.FormulaB = fields[3].Trim();
            node.FormulaC = fields[4].Trim();
            node.FormulaD = fields[5].Trim();
            next = 6;
        }
        foreach (var raw in fields.Skip(next))
        {
            var field = raw.Trim();
            if (field.StartsWith('"'))
            {
                node.Message = field.Trim('"');
                continue;
            }
            if (field.Length == 0 || !char.IsLetter(field[0]))
                throw Refuse($"field '{field}' has no key letter");
            var key = char.ToUpperInvariant(field[0]);
            node.SetParameter(key, field[1..].Trim());
            node.ParameterOrder.Add(key);
        }
        if (function is 2 or 13 && !string.IsNullOrWhiteSpace(node.Get('S')))
            node.TargetMode = int.TryParse(node.Get('S'), out _) ? FlowTargetMode.Line : FlowTargetMode.Value;
        return node;
    }

    /// <summary>
    /// Splits at commas outside double quotes, so a message may hold commas.
    /// </summary>
    private static List<string> SplitFields(string code)
    {
        var fields = new List<string>();
        var current = new StringBuilder();
        bool quoted = false;
        foreach (var c in code)
        {
            if (c == '"')
                quoted = !quoted;
            if (c == ',' && !quoted)
            {
                fields.Add(current.ToString());
                current.Clear();
            }
            else
                current.Append(c);
        }
        fields.Add(current.ToString());
        return fields;
    }

    /// <summary>
    /// Separates the instruction from a trailing "// comment" found outside double quotes.
    /// </summary>
    private static (string Code, string Comment) SplitComment(string line)
    {
        bool quoted = false;
        for (int i = 0; i < line.Length; i++)
        {
            if (line[i] == '"')
                quoted = !quoted;
            else if (!quoted && line[i] == '/' && i + 1 < line.Length && line[i + 1] == '/')
                return (line[..i], line[(i + 2)..].Trim());
        }
        return (line, "");
    }

    /// <summary>
    /// Gives back a program comment line without its "//" and one following space.
    /// </summary>
    private static string StripCommentMarker(string line)
    {
        if (!line.StartsWith("//"))
            return line;
        line = line[2..];
        return line.StartsWith(' ') ? line[1..] : line;
    }
}
