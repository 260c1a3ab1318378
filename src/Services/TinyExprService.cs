/*
 * Reads the formula by recursive descent and evaluates while reading, so checking a formula means
 * evaluating it. TryValidate runs it with every variable at 0 and reports only reading errors,
 * because double arithmetic such as 1/0 yields infinity rather than throwing. Test first turns
 * data string fields into a–d, returns the first data problem if any, and only then evaluates with
 * the named values. Every error carries a 1-based position in the formula.
 */
using System.Globalization;

namespace SmartCodeDesigner.Services;

/// <summary>
/// Reads and evaluates the controller's formula language. As in tinyexpr, log is base 10, ^ binds
/// tighter than * / % and is read left to right, and unary minus binds tighter than ^.
/// </summary>
public static class TinyExprService
{
    /// <summary>
    /// Case-sensitive: a to d are the data positions, the rest the named values.
    /// </summary>
    public static IReadOnlyList<string> SupportedVariables { get; } =
    [
        "a", "b", "c", "d",
        "A", "B", "C", "D", "E", "G", "H", "J", "K", "L", "M", "N",
        "U", "V", "W", "X", "Y", "Z", "R"
    ];

    /// <summary>
    /// Each function takes one argument; ln is the natural logarithm, log and log10 are base 10.
    /// </summary>
    private static readonly Dictionary<string, Func<double, double>> Functions = new(StringComparer.Ordinal)
    {
        ["abs"] = Math.Abs, ["acos"] = Math.Acos, ["asin"] = Math.Asin, ["atan"] = Math.Atan,
        ["ceil"] = Math.Ceiling, ["cos"] = Math.Cos, ["cosh"] = Math.Cosh, ["exp"] = Math.Exp,
        ["floor"] = Math.Floor, ["ln"] = Math.Log, ["log"] = Math.Log10, ["log10"] = Math.Log10,
        ["sin"] = Math.Sin, ["sinh"] = Math.Sinh, ["sqrt"] = Math.Sqrt, ["tan"] = Math.Tan, ["tanh"] = Math.Tanh
    };

    /// <summary>
    /// Lookup is case-sensitive, so "e" is this constant while "E" is a named value.
    /// </summary>
    private static readonly Dictionary<string, double> Constants = new(StringComparer.Ordinal) { ["pi"] = Math.PI, ["e"] = Math.E };

    /// <summary>
    /// Position is 1-based in the formula, where reading failed.
    /// </summary>
    public static bool TryValidate(string formula, out int position, out string message)
    {
        try
        {
            // Every variable reads 0, so only the text itself can fail.
            new Parser(formula, _ => 0).Evaluate();
            position = 0;
            message = "";
            return true;
        }
        catch (FormulaException ex)
        {
            position = ex.Position;
            message = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// a to d are the fields of the comma-separated data string at the one-based positions (0 is
    /// unused and reads 0); the named values come from variables, a missing one reading 0.
    /// </summary>
    public static FormulaTestResult Test(string formula, string dataString, IReadOnlyList<int> positions, IReadOnlyDictionary<string, double> variables)
    {
        // An empty data string splits into one empty field.
        var fields = (dataString ?? "").Split(',');
        var data = new double[4];
        string? dataError = null;
        // Example: data "12.5,7" with positions 1, 2, 0, 3 gives a 12.5, b 7, c 0, and d fails as
        // position 3 is outside the 2 fields.
        for (int i = 0; i < 4; i++)
        {
            var p = positions[i];
            var name = "abcd"[i];
            if (p == 0)
                continue;
            // The ??= keeps only the first data problem found.
            if (p < 0 || p > fields.Length)
                dataError ??= $"Data position {p} for {name} is outside the data string ({fields.Length} field(s)).";
            else if (!double.TryParse(fields[p - 1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out data[i]))
                dataError ??= $"Field {p} for {name} is not a number: '{fields[p - 1].Trim()}'.";
        }
        // The formula is not evaluated; the data values read so far are still returned.
        if (dataError != null)
            return new(false, 0, 0, dataError, data[0], data[1], data[2], data[3]);

        try
        {
            // Lowercase a–d come from the data, every other name from variables, a missing one
            // reading 0.
            var result = new Parser(formula, name => name.Length == 1 && name[0] is >= 'a' and <= 'd'
                ? data[name[0] - 'a']
                : variables.GetValueOrDefault(name)).Evaluate();
            return new(true, result, 0, "", data[0], data[1], data[2], data[3]);
        }
        catch (FormulaException ex)
        {
            return new(false, 0, ex.Position, ex.Message, data[0], data[1], data[2], data[3]);
        }
    }

    private sealed class FormulaException(int position, string message) : Exception(message)
    {
        public int Position { get; } = position;
    }

    /// <summary>
    /// Recursive descent, evaluating as it reads: expr = term {(+|-) term}; term = factor {(*|/|%)
    /// factor}; factor = power {^ power}; power = {-|+} base; base = number | constant | variable |
    /// function power | ( expr ).
    /// </summary>
    private sealed class Parser(string text, Func<string, double> variable)
    {
        private int _pos;

        public double Evaluate()
        {
            var value = Expression();
            SkipSpaces();
            // Text left after a complete expression is an error: "2 3" reports "Unexpected '3'.".
            if (_pos < text.Length)
                throw Error(text[_pos] == ')' ? "Unexpected ')'." : $"Unexpected '{text[_pos]}'.");
            return value;
        }

        private double Expression()
        {
            var value = Term();
            while (Accept('+') || Accept('-'))
                value = text[_pos - 1] == '+' ? value + Term() : value - Term();
            return value;
        }

        private double Term()
        {
            var value = Factor();
            while (Accept('*') || Accept('/') || Accept('%'))
            {
                var op = text[_pos - 1];
                var right = Factor();
                // % is the C# remainder, taking the sign of the left side: -7 % 3 is -1.
                value = op == '*' ? value * right : op == '/' ? value / right : value % right;
            }
            return value;
        }

        private double Factor()
        {
            var value = Power();
            // The loop makes 2^3^2 give (2^3)^2 = 64.
            while (Accept('^'))
                value = Math.Pow(value, Power());
            return value;
        }

        private double Power()
        {
            // Because unary signs sit below ^, -2^2 is (-2)^2 = 4, and --3 is 3.
            if (Accept('-'))
                return -Power();
            if (Accept('+'))
                return Power();
            return Base();
        }

        private double Base()
        {
            SkipSpaces();
            if (_pos >= text.Length)
                throw Error("A value is missing at the end of the formula.");
            var start = _pos;
            var c = text[_pos];
            if (Accept('('))
            {
                var value = Expression();
                if (!Accept(')'))
                    throw Error("Missing ')'.");
                return value;
            }
            if (char.IsDigit(c) || c == '.')
            {
                // Digits and dots are read together, so "1.2.3" fails to parse and the error
                // points at its first character.
                while (_pos < text.Length && (char.IsDigit(text[_pos]) || text[_pos] == '.'))
                    _pos++;
                // An exponent is read only when digits follow it, so "2e" leaves the constant e.
                if (_pos + 1 < text.Length && text[_pos] is 'e' or 'E')
                {
                    // Example: in "1e-3" the sign is skipped and the digit after it taken, giving
                    // 0.001.
                    var digits = _pos + (text[_pos + 1] is '+' or '-' ? 2 : 1);
                    if (digits < text.Length && char.IsDigit(text[digits]))
                    {
                        _pos = digits;
                        while (_pos < text.Length && char.IsDigit(text[_pos]))
                            _pos++;
                    }
                }
                if (!double.TryParse(text[start.._pos], NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
                    throw Error($"'{text[start.._pos]}' is not a number.", start);
                return number;
            }
            if (char.IsLetter(c))
            {
                while (_pos < text.Length && (char.IsLetterOrDigit(text[_pos]) || text[_pos] == '_'))
                    _pos++;
                var name = text[start.._pos];
                // A function applies to the next power only, so "sqrt 16" works and sqrt(4)^2 is
                // (sqrt 4)^2 = 4.
                if (Functions.TryGetValue(name, out var function))
                    return function(Power());
                if (Constants.TryGetValue(name, out var constant))
                    return constant;
                // Names are tried as function, then constant, then variable.
                if (SupportedVariables.Contains(name))
                    return variable(name);
                throw Error($"Unknown name '{name}'.", start);
            }
            throw Error(c == ')' ? "A value is missing before ')'." : $"Unexpected '{c}'.");
        }

        private bool Accept(char c)
        {
            SkipSpaces();
            if (_pos >= text.Length || text[_pos] != c)
                return false;
            _pos++;
            return true;
        }

        private void SkipSpaces()
        {
            while (_pos < text.Length && char.IsWhiteSpace(text[_pos]))
                _pos++;
        }

        /// <summary>
        /// Example: in "2+*3" the '*' sits at index 2, so "Unexpected '*'." is reported at position
        /// 3.
        /// </summary>
        private FormulaException Error(string message, int? at = null) => new((at ?? _pos) + 1, message);
    }
}
