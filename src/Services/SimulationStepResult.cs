/*
 * Two immutable records carry results: one simulation step's outcome and one validation finding,
 * both compared by value.
 */
using SmartCodeDesigner.Models;

namespace SmartCodeDesigner.Services;

public sealed record SimulationStepResult(
    ProgramNode? ActiveNode,
    string Message,
    bool Finished);

public sealed record ValidationIssue(int Line, string Severity, string Message);
