/*
 * Records a parameter keyed by one character, with label, hint, optional bounds, editor kind and
 * named options, and decide per value whether it is emitted.
 */
namespace SmartCodeDesigner.Models;

public sealed record ParameterOption(string Label, string Value);

public sealed record ParameterDefinition(
    char Key,
    string Label,
    string Hint = "Enter a number or choose a named value.",
    bool Required = false,
    bool OmitWhenZero = true,
    int? Minimum = null,
    int? Maximum = null,
    ParameterEditorKind Editor = ParameterEditorKind.Value,
    ParameterOption[]? Options = null)
{
    public bool ShouldEmit(string value)
    {
        // A blank or whitespace-only value is never emitted, even when Required is set.
        if (string.IsNullOrWhiteSpace(value))
        {
            return false;
        }

        // Only a value that trims to "0" can be dropped, and only when neither Required is set nor
        // OmitWhenZero is cleared; " 0 " is dropped by default, but "00" is kept.
        return Required || !OmitWhenZero || value.Trim() != "0";
    }
}
