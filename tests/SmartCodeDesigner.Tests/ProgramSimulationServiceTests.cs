/*
 * Drives ProgramSimulationService step by step over small programs and checks each step's message,
 * the final state summary and how an error ends a run. Simulator builds the blocks with
 * TestProgram, sets the data string and twelve user values, and resets before returning. RunToEnd
 * then calls Step until a step reports Finished.
 */
using SmartCodeDesigner.Services;
using Xunit;

namespace SmartCodeDesigner.Tests;

public class ProgramSimulationServiceTests
{
    /// <summary>
    /// Unless a test passes its own data, the sensor reading is four zeros.
    /// </summary>
    private static ProgramSimulationService Simulator(string code, string data = "0,0,0,0")
    {
        var (nodes, edges) = TestProgram.Build(code);
        var simulator = new ProgramSimulationService(nodes, edges) { DataString = data };
        // These values are the user parameters; the S8 copy in the subprogram test reads 8 from
        // them.
        simulator.SetUserValues(new double[] { 1, 2, 3, 4, 5, 6, 7, 8, 9, 10, 11, 12 });
        Assert.False(simulator.Reset().Finished);
        return simulator;
    }

    private static List<SimulationStepResult> RunToEnd(ProgramSimulationService simulator)
    {
        var steps = new List<SimulationStepResult>();
        // The do-while keeps the finishing step in the list, and the cap of 100 steps ends a run
        // that never finishes.
        do steps.Add(simulator.Step()); while (!steps[^1].Finished && steps.Count < 100);
        return steps;
    }

    [Fact]
    public void LoopRunsUntilTheCompareActivatesTheEnd()
    {
        // U rises by 1 each pass. The passes with U = 1 and U = 2 take four steps each (store,
        // false compare, skipped end, jump), and the pass with U = 3 takes three (store, true
        // compare, end), giving 11 steps.
        var simulator = Simulator("F15,T1,O1\nF16,OU,T4,S3,I1\nF1,P1\nF2,S1");

        var steps = RunToEnd(simulator);

        Assert.Equal(new[]
        {
            "Line 1 · Temporary storage · U = 1",
            "Line 2 · Compare · 1 ≥ 3 is false",
            "Line 3 · End program · skipped, subprogram P1 is not active",
            "Line 4 · Jump to line · jump to Line 1",
        }, steps.Take(4).Select(s => s.Message));
        Assert.Equal("Line 2 · Compare · 3 ≥ 3 is true, subprogram P1 active", steps[^2].Message);
        Assert.Equal("Line 3 · End program · program ended", steps[^1].Message);
        Assert.Equal(11, steps.Count);
        // Once the run has ended, no block is current.
        Assert.Null(simulator.Current);
        Assert.Equal("Next: finished · Subprogram: P1 · r = 0 · U=3 V=0 W=0 X=0 Y=0 Z=0 · Pulse counters: 0,0,0,0,0,0,0,0 · Time: 0 s", simulator.StateSummary());
    }

    [Fact]
    public void SubprogramIsCalledAndReturns()
    {
        var simulator = Simulator("F12,I2\nF3,TB\nF1\nF19,S8,O2,P2\nF13,T0,P2");

        Assert.Equal(new[]
        {
            "Line 1 · Set subprogram · subprogram P2 active",
            "Line 4 · Copy user parameter · V = J = 8",
            "Line 5 · End subprogram · subprogram ended, return to caller",
            "Line 2 · Delay · wait 2 s",
            "Line 3 · End program · program ended",
        }, RunToEnd(simulator).Select(s => s.Message));
        Assert.EndsWith("Time: 2 s", simulator.StateSummary());
    }

    [Fact]
    public void FormulaUsesTheLatestReading()
    {
        // Positions 2 and 3 of the reading 7,4,1 give a = 4 and b = 1, so r = 5 needs A*4 = 4. F17
        // puts r into pulse counter 2, and because 5 is below 10, F18 waits its 30 s, giving 5 +
        // 30 = 35 s.
        var simulator = Simulator("F8,T5\nF14,a*A+b,2,3,0,0\nF17,T3,O2,Sr\nF18,T30,O2,S10\nF1", "7,4,1");

        var steps = RunToEnd(simulator).Select(s => s.Message).ToList();

        Assert.Equal("Line 1 · Read sensors · read for 5 s: 7,4,1", steps[0]);
        Assert.Equal("Line 2 · Calculate formula · r = 5", steps[1]);
        Assert.Equal("Line 4 · Flow control · pulse counter 2 is 5 below 10, waited 30 s", steps[3]);
        Assert.EndsWith("r = 5 · U=0 V=0 W=0 X=0 Y=0 Z=0 · Pulse counters: 0,5,0,0,0,0,0,0 · Time: 35 s", simulator.StateSummary());
    }

    [Theory]
    [InlineData("F3,Tq\nF1", "Line 1 · Delay · T 'q' is neither a number nor a named value")]
    [InlineData("F8,T1,S1\nF14,a,1,0,0,0\nF1", "Line 2 · Calculate formula · formula failed: Field 1 for a is not a number: ''.")]
    [InlineData("F2,S9\nF1", "Line 1 · Jump to line · no block to jump to")]
    [InlineData("F12,I3\nF1", "Line 1 · Set subprogram · no block carries P3")]
    [InlineData("F15,T1,O7\nF1", "Line 1 · Temporary storage · O must be a whole number from 1 to 6, not 7")]
    public void ErrorEndsTheRunWithItsMessage(string code, string message)
    {
        // Each case must finish on the error step, and its message is the last one.
        var steps = RunToEnd(Simulator(code));

        Assert.Equal(message, steps[^1].Message);
        Assert.True(steps[^1].Finished);
    }
}
