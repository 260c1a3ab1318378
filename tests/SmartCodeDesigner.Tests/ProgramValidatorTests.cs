/*
 * Checks ProgramValidator's block errors and program-wide warnings on programs built by
 * TestProgram. The Validate helper can change the built blocks first, then passes the non-Start
 * blocks in line order as the list to check, together with all blocks and edges.
 */
using SmartCodeDesigner.Models;
using SmartCodeDesigner.Services;
using Xunit;

namespace SmartCodeDesigner.Tests;

public class ProgramValidatorTests
{
    private static List<ValidationIssue> Validate(string code, Action<List<ProgramNode>>? change = null)
    {
        var (nodes, edges) = TestProgram.Build(code);
        change?.Invoke(nodes);
        // Function 0 is the Start block TestProgram adds. It stays out of the checked list but is
        // kept in the full list, where the reachability check starts.
        return ProgramValidator.Validate(nodes.Where(n => n.Function != 0).OrderBy(n => n.LineNumber).ToList(), nodes, edges);
    }

    [Fact]
    public void ValidProgramGivesNoIssue()
    {
        Assert.Empty(Validate("F15,T1,O1\nF16,OU,T4,S3,I1\nF12,I1\nF14,a*2,1,0,0,0\nF3,Tr,P1\nF13,T0,P1\nF2,S1\nF1"));
    }

    [Theory]
    [InlineData("F3", "F3 Delay: Wait for (T) is required.")]
    [InlineData("F3,Tq", "F3 Delay: Wait for (T) must be a number or a named value.")]
    [InlineData("F7,O9,S1", "F7 Switch output: Output number (O) must be at most 4.")]
    [InlineData("F3,T-1", "F3 Delay: Wait for (T) must be at least 0.")]
    [InlineData("F5,S2", "F5 Switch module: State (S) must be one of 1 (On), 0 (Off).")]
    [InlineData("F14,,1,0,0,0", "F14 Calculate formula: a formula is required.")]
    [InlineData("F14,a+,1,0,0,0", "F14 Calculate formula: formula error at position 3: A value is missing at the end of the formula.")]
    [InlineData("F14,a,1,x,0,0", "F14 Calculate formula: the data position for b must be 0 or larger.")]
    [InlineData("F2,S9", "F2 Jump to line: connect a Jump line to the target block.")]
    [InlineData("F13,T2,S9", "F13 End subprogram: connect a Jump line to the target block.")]
    public void EachBlockRuleGivesAnError(string line, string message)
    {
        var issue = Assert.Single(Validate(line + "\nF1"));

        Assert.Equal(new ValidationIssue(1, "Error", message), issue);
    }

    [Fact]
    public void JumpByValueNeedsATargetOnItsLine()
    {
        // nodes[1] is the first parsed block, because nodes[0] is Start.
        static void ByValue(List<ProgramNode> nodes) => nodes[1].TargetMode = FlowTargetMode.Value;

        Assert.Equal("F2 Jump to line: no block stands on line 9.", Assert.Single(Validate("F2,S9\nF1", ByValue)).Message);
        Assert.Equal("F2 Jump to line: Jump target (S) is required.", Assert.Single(Validate("F2\nF1", ByValue)).Message);
        // A letter in S is read as a value target, so no Jump line or target line is needed.
        Assert.Empty(Validate("F2,SU\nF1"));
    }

    [Fact]
    public void ProgramWideProblemsGiveWarnings()
    {
        var issues = Validate("F12,I5\nF99\nF1\nF3,T1");

        Assert.All(issues, i => Assert.Equal("Warning", i.Severity));
        Assert.Equal(new[]
        {
            (1, "F12 Set subprogram: no block carries P5, the subprogram it activates."),
            (2, "F99 Unknown F99: unknown function."),
            (4, "F3 Delay: no Code flow line reaches this block from Start."),
        }, issues.Select(i => (i.Line, i.Message)));
        Assert.Equal(new ValidationIssue(0, "Warning", "The program has no End program (F1)."), Assert.Single(Validate("F3,T1")));
    }
}
