/*
 * Describes one function and answers lookups of its parameters by one-character key and of the
 * detail text for a program node.
 */
using System;
using System.Linq;

namespace SmartCodeDesigner.Models;

public sealed record FunctionDefinition(
    int Code,
    string Name,
    string Category,
    string Description,
    ParameterDefinition[] Parameters,
    Func<ProgramNode, string>? VisualDetail = null,
    string? EditorNote = null)
{
    public string[] UsedParameters => Parameters.Select(p => p.Key.ToString()).ToArray();
    public string[] RequiredParameters => Parameters.Where(p => p.Required).Select(p => p.Key.ToString()).ToArray();

    /// <summary>
    /// Upper-cases the requested key first, so 'x' finds a parameter keyed 'X'; on duplicate keys
    /// the first wins.
    /// </summary>
    public ParameterDefinition? Parameter(char key) => Parameters.FirstOrDefault(p => p.Key == char.ToUpperInvariant(key));
    public bool Supports(char key) => Parameter(key) is not null;
    /// <summary>
    /// Uses the node's Summary when no VisualDetail was given or it returns null.
    /// </summary>
    public string GetVisualDetail(ProgramNode node) => VisualDetail?.Invoke(node) ?? node.Summary;
}
