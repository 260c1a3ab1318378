/*
 * Steps through a program's blocks one per Step call, reporting what each would do and keeping a
 * simulated controller state: user values, six storage slots, eight pulse counters, the formula
 * result r, the last reading, the active subprogram and the total seconds waited. Step first skips
 * blocks whose subprogram section is not active, then Run picks a branch by function number. Every
 * branch ends in Go or JumpTo, which set the index of the next block. A bad block value raises
 * StopException, which Step turns into a finished result, so a run never throws to the caller.
 */
using System.Globalization;
using SmartCodeDesigner.Models;

namespace SmartCodeDesigner.Services;

/// <summary>
/// Runs a program line by line as the controller would, reporting what the device would do
/// instead of doing it.
/// </summary>
public sealed class ProgramSimulationService
{
    /// <summary>
    /// The user-defined parameters in the order SetUserValues receives them, and the storage 1–6.
    /// </summary>
    private const string UserNames = "ABCDEGHJKLMN", StorageNames = "UVWXYZ";

    /// <summary>
    /// Holds the blocks to run sorted by line number; _index is a position in this list, not a line
    /// number, and reaching its count means the run is finished.
    /// </summary>
    private readonly List<ProgramNode> _order;
    private readonly List<ProgramEdge> _edges;
    /// <summary>
    /// Storage slots 0–5 are U–Z and pulse slots 0–7 are counters 1–8.
    /// </summary>
    private readonly double[] _storage = new double[6], _pulses = new double[8];
    private double[] _user = new double[12];
    private int _index;
    private string? _activeSubprogram;
    /// <summary>
    /// Only one return position is kept, so a second F12 before an F13 replaces the first caller.
    /// </summary>
    private int? _returnIndex;
    private double _result, _seconds;
    private string? _reading;

    public ProgramSimulationService(List<ProgramNode> nodes, List<ProgramEdge> edges)
    {
        // Start blocks (function 0) are dropped, so the run begins at the lowest-numbered other
        // block and no jump can land on Start.
        _order = nodes.Where(n => n.Function != 0).OrderBy(n => n.LineNumber).ToList();
        _edges = edges;
    }

    /// <summary>
    /// What the sensors deliver when F8 reads them.
    /// </summary>
    public string DataString { get; set; } = "";

    /// <summary>
    /// The block that the next Step runs, null once finished.
    /// </summary>
    public ProgramNode? Current => _index < _order.Count ? _order[_index] : null;

    /// <summary>
    /// A, B, C, D, E, G, H, J, K, L, M, N in that order.
    /// </summary>
    public void SetUserValues(double[] values) => _user = values;

    /// <summary>
    /// Clears the run state but keeps the user values and DataString, so the same inputs can be run
    /// again.
    /// </summary>
    public SimulationStepResult Reset()
    {
        _index = 0;
        _activeSubprogram = null;
        _returnIndex = null;
        _result = _seconds = 0;
        _reading = null;
        Array.Clear(_storage);
        Array.Clear(_pulses);
        return Current is { } first
            ? new(first, $"Simulation reset · next: Line {first.LineNumber} · {first.Title}", false)
            : new(null, "Simulation reset · there is no block to run.", true);
    }

    public SimulationStepResult Step()
    {
        if (Current is not { } node)
            return new(null, "Simulation finished.", true);
        var prefix = $"Line {node.LineNumber} · {node.Title} · ";
        // A block with a P section runs only while that subprogram is active; with P2 active, a P3
        // block is skipped and a block without P runs.
        var section = node.Get('P');
        if (section.Length > 0 && section != _activeSubprogram)
            return Go(_index + 1, node, prefix + $"skipped, subprogram P{section} is not active");
        try
        {
            return Run(node, prefix);
        }
        catch (StopException ex)
        {
            // Moving _index past the last block makes Current null, so later Step calls report
            // finished.
            _index = _order.Count;
            return new(node, prefix + ex.Message, true);
        }
    }

    public string StateSummary() =>
        $"Next: {(Current is { } next ? $"Line {next.LineNumber}" : "finished")} · Subprogram: {(_activeSubprogram is null ? "none" : "P" + _activeSubprogram)} · r = {F(_result)} · " +
        string.Join(" ", StorageNames.Select((name, i) => $"{name}={F(_storage[i])}")) +
        $" · Pulse counters: {string.Join(",", _pulses.Select(F))} · Time: {F(_seconds)} s";

    private SimulationStepResult Run(ProgramNode node, string prefix)
    {
        switch (node.Function)
        {
            case 1:
                _index = _order.Count;
                return new(node, prefix + "program ended", true);
            case 2:
                return JumpTo(node, prefix);
            case 12:
            {
                var subprogram = F(Value(node, 'I'));
                var first = _order.FindIndex(n => n.Get('P') == subprogram);
                if (first < 0)
                    throw new StopException($"no block carries P{subprogram}");
                _activeSubprogram = subprogram;
                _returnIndex = _index + 1;
                return Go(first, node, prefix + $"subprogram P{subprogram} active");
            }
            // Clearing the subprogram means later P blocks are skipped again. T 2 jumps, T 0 goes
            // back to the caller when an F12 recorded one, and any other T goes on to the next
            // block.
            case 13:
                _activeSubprogram = null;
                var back = _returnIndex;
                _returnIndex = null;
                if (node.Get('T') == "2")
                    return JumpTo(node, prefix + "subprogram ended · ");
                if (node.Get('T') == "0" && back is { } line)
                    return Go(line, node, prefix + "subprogram ended, return to caller");
                return Go(_index + 1, node, prefix + "subprogram ended, continue");
            case 16:
            {
                double left = Value(node, 'O'), right = Value(node, 'S');
                var holds = node.Get('T') switch
                {
                    "0" => left == right, "1" => left > right, "2" => left < right,
                    "3" => left != right, "4" => left >= right, "5" => left <= right, _ => false
                };
                if (holds)
                    _activeSubprogram = F(Value(node, 'I'));
                return Go(_index + 1, node, prefix + $"{F(left)} {ProgramNode.CompareSymbol(node.Get('T'))} {F(right)} is " +
                    (holds ? $"true, subprogram P{_activeSubprogram} active" : "false"));
            }
            case 8:
            {
                // Unless S is 1, DataString becomes the reading that later F9 and F14 blocks use.
                var discard = node.Get('S') == "1";
                if (!discard)
                    _reading = DataString;
                return Go(_index + 1, node, prefix + $"read for {Wait(node)} s" + (discard ? ", data discarded" : ": " + DataString));
            }
            case 14:
            {
                // A position that is not a whole number becomes -1, which Test reports as outside
                // the data string.
                var positions = node.FormulaPositions.Select(p => int.TryParse(p, out var v) ? v : -1).ToArray();
                // The keys are A–N, U–Z and R, matching the case-sensitive names the formula
                // parser asks for.
                var variables = UserNames.Select((name, i) => (name, value: _user[i]))
                    .Concat(StorageNames.Select((name, i) => (name, value: _storage[i])))
                    .Append((name: 'R', value: _result))
                    .ToDictionary(v => v.name.ToString(), v => v.value);
                // Before any F8 the data string is empty and splits into one empty field, so any
                // data position other than 0 fails.
                var test = TinyExprService.Test(node.Formula, _reading ?? "", positions, variables);
                if (!test.Success)
                    throw new StopException("formula failed: " + test.ErrorMessage);
                _result = test.Result;
                return Go(_index + 1, node, prefix + $"r = {F(_result)}");
            }
            case 15:
            {
                // O 1–6 selects U–Z; T picks the change through Change.
                var o = Number(node, 'O', 6);
                _storage[o] = Change(node, _storage[o]);
                return Go(_index + 1, node, prefix + $"{StorageNames[o]} = {F(_storage[o])}");
            }
            case 17:
            {
                var o = Number(node, 'O', 8);
                _pulses[o] = Change(node, _pulses[o]);
                return Go(_index + 1, node, prefix + $"pulse counter {o + 1} = {F(_pulses[o])}");
            }
            case 18:
            {
                // The counter is checked once and the run always goes on to the next block; wait
                // time is added only when the counter is below S.
                var o = Number(node, 'O', 8);
                var target = Value(node, 'S');
                if (_pulses[o] >= target)
                    return Go(_index + 1, node, prefix + $"pulse counter {o + 1} reached {F(target)}");
                return Go(_index + 1, node, prefix + $"pulse counter {o + 1} is {F(_pulses[o])} below {F(target)}, waited {Wait(node)} s");
            }
            case 19:
            {
                // Example: S 5 and O 2 copy E into V, since UserNames[4] is E and StorageNames[1]
                // is V.
                int s = Number(node, 'S', 12), o = Number(node, 'O', 6);
                _storage[o] = _user[s];
                return Go(_index + 1, node, prefix + $"{StorageNames[o]} = {UserNames[s]} = {F(_storage[o])}");
            }
            // These blocks only describe a device action; the one state they change is the
            // simulated time through Wait.
            case 3:
                return Go(_index + 1, node, prefix + $"wait {Wait(node)} s");
            case 4:
                return Go(_index + 1, node, prefix + "wait for the next alarm");
            case 5:
                return Go(_index + 1, node, prefix + $"module {OnOff(node)}, wait {Wait(node)} s");
            case 6:
                return Go(_index + 1, node, prefix + $"sensors {OnOff(node)}, wait {Wait(node)} s");
            case 7:
                return Go(_index + 1, node, prefix + $"output {F(Value(node, 'O'))} {OnOff(node)}, wait {Wait(node)} s");
            case 9:
                return Go(_index + 1, node, prefix + $"send {_reading ?? "no reading yet"}, wait {Wait(node)} s");
            case 10:
                return Go(_index + 1, node, prefix + $"send r = {F(_result)} with prefix {F(Value(node, 'S'))} \"{node.Message}\", wait {Wait(node)} s");
            case 11:
                return Go(_index + 1, node, prefix + $"clean, wait {Wait(node)} s");
            // I 1 is on, 2 is invert and any other value, blank included, is off.
            case 50 or 51 or 52:
                return Go(_index + 1, node, prefix + $"module {F(Value(node, 'S'))} position {F(Value(node, 'O'))} " +
                    (node.Get('I') == "1" ? "on" : node.Get('I') == "2" ? "invert" : "off") + $", task {F(Value(node, 'T'))}");
            default:
                return Go(_index + 1, node, prefix + "not simulated");
        }
    }

    /// <summary>
    /// In the connected-block mode the target is the end of the block's Jump line, else the block
    /// whose line is S.
    /// </summary>
    private SimulationStepResult JumpTo(ProgramNode node, string prefix)
    {
        ProgramNode? target;
        // When the block has no Jump line, edge?.ToId is null, no block matches and the run stops
        // with an error.
        if (node.TargetMode == FlowTargetMode.Line)
        {
            var edge = _edges.FirstOrDefault(e => e.FromId == node.Id && e.Kind == EdgeKind.Jump);
            target = _order.FirstOrDefault(n => n.Id == edge?.ToId);
        }
        else
        {
            // S may be a number or a named value; it must equal a line number exactly, so 4.5
            // finds no block.
            var line = Value(node, 'S');
            target = _order.FirstOrDefault(n => n.LineNumber == line);
        }
        if (target == null)
            throw new StopException("no block to jump to");
        return Go(_order.IndexOf(target), node, prefix + $"jump to Line {target.LineNumber}");
    }

    private SimulationStepResult Go(int index, ProgramNode node, string message)
    {
        _index = index;
        // A jump or step past the last block reports finished in the same Step.
        return new(node, message, Current == null);
    }

    /// <summary>
    /// T 0 resets, 1 adds 1, 2 subtracts 1, 3 sets to S.
    /// </summary>
    private double Change(ProgramNode node, double value) => node.Get('T') switch
    {
        "0" => 0,
        "1" => value + 1,
        "2" => value - 1,
        "3" => Value(node, 'S'),
        var t => throw new StopException($"operation T '{t}' is not 0–3")
    };

    /// <summary>
    /// Adds T to the simulated time and gives it back as text.
    /// </summary>
    private string Wait(ProgramNode node)
    {
        // A blank T adds 0 seconds.
        var seconds = Value(node, 'T');
        _seconds += seconds;
        return F(seconds);
    }

    private static string OnOff(ProgramNode node) => node.Get('S') == "1" ? "on" : "off";

    /// <summary>
    /// Reads a 1-based number from 1 to count and gives it back 0-based.
    /// </summary>
    private int Number(ProgramNode node, char key, int count)
    {
        var value = Value(node, key);
        // Example: O "3" gives index 2; "2.5", "0" or "7" with a count of 6 stop the run.
        if (value != Math.Floor(value) || value < 1 || value > count)
            throw new StopException($"{key} must be a whole number from 1 to {count}, not {F(value)}");
        return (int)value - 1;
    }

    /// <summary>
    /// A blank value reads 0; A–N come from the user values, U–Z from the storage and r from the
    /// last formula.
    /// </summary>
    private double Value(ProgramNode node, char key)
    {
        var text = node.Get(key);
        if (text.Length == 0)
            return 0;
        // Invariant culture: "2.5" is a number, while "2,5" is not and, being longer than one
        // letter, ends in the error below.
        if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var number))
            return number;
        // Text longer than one character becomes a space, which matches no name.
        var letter = text.Length == 1 ? char.ToUpperInvariant(text[0]) : ' ';
        if (UserNames.IndexOf(letter) is var user and >= 0)
            return _user[user];
        if (StorageNames.IndexOf(letter) is var storage and >= 0)
            return _storage[storage];
        if (letter == 'R')
            return _result;
        throw new StopException($"{key} '{text}' is neither a number nor a named value");
    }

    /// <summary>
    /// Up to six decimals with trailing zeros dropped: 2.50 shows as 2.5 and 1/3 as 0.333333.
    /// </summary>
    private static string F(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    private sealed class StopException(string message) : Exception(message);
}
