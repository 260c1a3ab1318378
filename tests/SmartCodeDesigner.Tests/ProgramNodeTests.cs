/*
 * Checks that ProgramNode raises change notices only for real changes, and that changing Function
 * also notifies the properties derived from it.
 */
using SmartCodeDesigner.Models;
using Xunit;

namespace SmartCodeDesigner.Tests;

public class ProgramNodeTests
{
    [Fact]
    public void ChangeRaisesItsNameAndWhatDependsOnIt()
    {
        var node = new ProgramNode { Function = 3, LineNumber = 2 };
        var raised = new List<string?>();
        node.PropertyChanged += (_, e) => raised.Add(e.PropertyName);

        // This sets the same value again, so no notice is expected.
        node.LineNumber = 2;
        node.Function = 14;

        Assert.Equal(new[] { "Function", "Title", "Summary", "VisualDetail" }, raised);
    }
}
