/*
 * Holds a success flag, numeric result, error position and message, and values A to D.
 */
namespace SmartCodeDesigner.Services;

public sealed record FormulaTestResult(
    bool Success,
    double Result,
    int ErrorPosition,
    string ErrorMessage,
    double A,
    double B,
    double C,
    double D);
