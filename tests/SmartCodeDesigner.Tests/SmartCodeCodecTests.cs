/*
 * Checks that SmartCodeCodec reads program text into blocks and writes it back unchanged: comment
 * lines, line numbers, parameters, quoted messages and target modes. It also checks what Emit
 * leaves out and that an unreadable line is refused with its number and text.
 */
using SmartCodeDesigner.Models;
using SmartCodeDesigner.Services;
using Xunit;

namespace SmartCodeDesigner.Tests;

public class SmartCodeCodecTests
{
    /// <summary>
    /// Lines are joined with Environment.NewLine, so the text matches what Emit writes on this
    /// platform.
    /// </summary>
    private static string Text(params string[] lines) => string.Join(Environment.NewLine, lines);

    [Fact]
    public void ProgramReadsAndWritesBackUnchanged()
    {
        var text = Text(
            "// Tank program",
            "//",
            "F3,T10,P2 // settle first",
            "F14,(a+b)/2,1,2,0,0,P3",
            "F10,S3,\"Tank level, top\"",
            "F2,S3",
            "F1");

        var nodes = SmartCodeCodec.Parse(text, out var comment);

        // Leading // lines form the program comment, and the bare // adds an empty second line.
        Assert.Equal(Text("Tank program", ""), comment);
        Assert.Equal(new[] { 3, 4, 5, 6, 7 }, nodes.Select(n => n.LineNumber));
        Assert.Equal("settle first", nodes[0].Comment);
        Assert.Equal(("(a+b)/2", "1", "2", "3"), (nodes[1].Formula, nodes[1].FormulaA, nodes[1].FormulaB, nodes[1].Get('P')));
        Assert.Equal("Tank level, top", nodes[2].Message);
        Assert.Equal(FlowTargetMode.ConnectedBlock, nodes[3].TargetMode);
        Assert.Equal(text, SmartCodeCodec.Emit(nodes, comment));
    }

    [Fact]
    public void EmitWritesOnlyWhatShouldBeEmitted()
    {
        var start = new ProgramNode { Function = 0 };
        var sw = new ProgramNode { Function = 5, LineNumber = 2, Comment = "two\nlines" };
        var delay = new ProgramNode { Function = 3, LineNumber = 1 };
        foreach (var node in new[] { sw, delay })
            foreach (var key in "TSOPI")
                node.ParameterOrder.Add(key);
        sw.SetParameter('S', "0");
        sw.SetParameter('T', "0");
        delay.SetParameter('T', "a");
        delay.SetParameter('O', "7");

        // Emit leaves out the Start block, writes the blocks in line order (the delay first),
        // keeps only S for F5 although T is set, and puts the two-line comment on one line.
        Assert.Equal(Text("F3,Ta,O7", "F5,S0 // two lines"), SmartCodeCodec.Emit(new[] { start, sw, delay }, ""));
    }

    [Fact]
    public void ReadingFollowsTheTextRules()
    {
        // Lower case, spaces and blank lines are accepted. A // line after the first block is
        // dropped and does not join the program comment.
        var nodes = SmartCodeCodec.Parse(Text("// note", "", "f2, s 6 ", "", "// skipped", "F2,SU", "F13,T2,Sx"), out var comment);

        Assert.Equal(Text("note", ""), comment);
        Assert.Equal(new[] { 3, 6, 7 }, nodes.Select(n => n.LineNumber));
        Assert.Equal("6", nodes[0].Get('S'));
        // A numeric S gives Line, and the letters U and x give Value.
        Assert.Equal(new[] { FlowTargetMode.Line, FlowTargetMode.Value, FlowTargetMode.Value }, nodes.Select(n => n.TargetMode));
    }

    [Theory]
    [InlineData("F3,T1\nWait 10", "Line 2")]
    [InlineData("Fx,T1", "Line 1")]
    [InlineData("F3,10", "Line 1")]
    [InlineData("F3,T1,", "Line 1")]
    [InlineData("F14,a,1,2,3", "Line 1")]
    public void UnreadableLineIsRefusedWithItsNumberAndText(string text, string line)
    {
        // In each case the last text line is the one that fails, and the error names its number
        // and its text.
        var error = Assert.Throws<FormatException>(() => SmartCodeCodec.Parse(text, out _));

        Assert.Contains(line, error.Message);
        Assert.Contains(text.Split('\n')[^1], error.Message);
    }
}
