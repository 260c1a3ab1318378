using SmartCodeDesigner.Models;
using SmartCodeDesigner.Services;

namespace SmartCodeDesigner.Tests;

/// <summary>
/// Reads a program text and joins its blocks as the view model's import does: a Start block, a
/// Code flow chain in line order (End takes no outgoing line) and a Jump line from each jump whose
/// S names a block's line.
/// </summary>
internal static class TestProgram
{
    public static (List<ProgramNode> Nodes, List<ProgramEdge> Edges) Build(string code)
    {
        var nodes = new List<ProgramNode> { new() { Function = 0 } };
        nodes.AddRange(SmartCodeCodec.Parse(code, out _));
        var edges = new List<ProgramEdge>();
        for (int i = 1; i < nodes.Count; i++)
            if (nodes[i - 1].Function != 1)
                edges.Add(new() { FromId = nodes[i - 1].Id, ToId = nodes[i].Id, Kind = EdgeKind.Next });
        foreach (var node in nodes.Where(n => n.Function == 2 || (n.Function == 13 && n.Get('T') == "2")))
            if (node.TargetMode == FlowTargetMode.Line && nodes.FirstOrDefault(n => n.Function != 0 && n.LineNumber.ToString() == node.Get('S')) is { } target)
                edges.Add(new() { FromId = node.Id, ToId = target.Id, Kind = EdgeKind.Jump });
        return (nodes, edges);
    }
}
