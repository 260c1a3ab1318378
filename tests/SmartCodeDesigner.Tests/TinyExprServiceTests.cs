/*
 * Checks TinyExprService: Test reads a to d from data positions and evaluates a formula with named
 * values, and TryValidate reports where reading stopped.
 */
using SmartCodeDesigner.Services;
using Xunit;

namespace SmartCodeDesigner.Tests;

public class TinyExprServiceTests
{
    [Fact]
    public void TrialReadsDataPositionsAndEvaluates()
    {
        var result = TinyExprService.Test("(a+b)*2", "0,1,2,3,4,5,6", new[] { 2, 3, 0, 0 }, new Dictionary<string, double> { ["A"] = 9 });

        Assert.True(result.Success, result.ErrorMessage);
        // Positions 2 and 3 of 0,1,2,3,… give a = 1 and b = 2, so positions count from 1; (1+2)*2
        // = 6, and A = 9 is not used.
        Assert.Equal(6, result.Result);
        Assert.Equal((1d, 2d, 0d, 0d), (result.A, result.B, result.C, result.D));
    }

    [Theory]
    [InlineData("2+3*4-1", 13)]
    [InlineData("2^3^2", 64)]
    [InlineData("-2^2", 4)]
    [InlineData("2*3^2", 18)]
    [InlineData("(1+1)^-1", 0.5)]
    [InlineData("7%4 + -7%4", 0)]
    [InlineData("log(100) + log10(1000) + ln(e)", 6)]
    [InlineData("sqrt 16 + abs(-1) + floor(2.7) + ceil(0.2)", 8)]
    [InlineData("cos(pi) + 1.5e1", 14)]
    [InlineData("A*R - U", 5)]
    public void FollowsTheGrammar(string formula, double expected)
    {
        var variables = new Dictionary<string, double> { ["A"] = 2, ["R"] = 3, ["U"] = 1 };

        var result = TinyExprService.Test(formula, "", new[] { 0, 0, 0, 0 }, variables);

        Assert.True(result.Success, result.ErrorMessage);
        Assert.Equal(expected, result.Result, 9);
    }

    [Theory]
    [InlineData("a+", 3)]
    [InlineData("(a+b", 5)]
    [InlineData("2 $ 3", 3)]
    [InlineData("sin(F)", 5)]
    [InlineData("r*2", 1)]
    [InlineData("a b", 3)]
    public void ValidationGivesThePositionWhereReadingFailed(string formula, int position)
    {
        // This formula passes, so a to d, Z and a function without a space are accepted names.
        Assert.True(TinyExprService.TryValidate("abs(a) + b*c - d/Z", out _, out _));

        // Positions count from 1; "a+" fails at 3, one past its end.
        Assert.False(TinyExprService.TryValidate(formula, out var at, out var message));
        Assert.Equal(position, at);
        Assert.NotEmpty(message);
    }

    [Theory]
    [InlineData(3, "1,2")]
    [InlineData(1, "x,2")]
    public void TrialRefusesAPositionThatReadsNoNumber(int position, string data)
    {
        // Position 3 is past the two values of "1,2", and "x" at position 1 is not a number.
        var result = TinyExprService.Test("a", data, new[] { position, 0, 0, 0 }, new Dictionary<string, double>());

        Assert.False(result.Success);
        Assert.Contains(position.ToString(), result.ErrorMessage);
    }
}
