/*
 * Checks that a design saved to a temporary file and loaded back keeps its program text, comment,
 * block ids, positions and target modes, and the jump line's ends, side and bend point.
 */
using SmartCodeDesigner.Models;
using SmartCodeDesigner.Services;
using Xunit;

namespace SmartCodeDesigner.Tests;

public class DocumentServiceTests
{
    [Fact]
    public void SavedProjectLoadsWithItsBlocksAndLines()
    {
        var (nodes, edges) = TestProgram.Build("F3,T10 // settle\nF14,a*2,6,0,0,0\nF10,S3,\"Level\"\nF2,S1\nF1");
        nodes[4].TargetMode = FlowTargetMode.Value;
        nodes[1].X = 120;
        var jump = edges.Single(e => e.Kind == EdgeKind.Jump);
        jump.FromSide = ConnectorSide.Left;
        jump.Waypoints.Add(new EdgeWaypoint(40, 300));
        // The file is deleted in the finally block, so it goes even when an assert fails.
        var path = Path.GetTempFileName();
        try
        {
            DocumentService.Save(path, new DesignerDocument { ProgramComment = "Tank", Nodes = new(nodes), Edges = new(edges) });
            var loaded = DocumentService.Load(path);

            Assert.Equal("Tank", loaded.ProgramComment);
            // Comparing the emitted text checks every parameter and comment at once, not only the
            // fields compared below.
            Assert.Equal(SmartCodeCodec.Emit(nodes, "Tank"), SmartCodeCodec.Emit(loaded.Nodes, loaded.ProgramComment));
            Assert.Equal(nodes.Select(n => (n.Id, n.X, n.TargetMode)), loaded.Nodes.Select(n => (n.Id, n.X, n.TargetMode)));
            var loadedJump = loaded.Edges.Single(e => e.Kind == EdgeKind.Jump);
            Assert.Equal((jump.FromId, jump.ToId, ConnectorSide.Left), (loadedJump.FromId, loadedJump.ToId, loadedJump.FromSide));
            Assert.Equal((40d, 300d), (loadedJump.Waypoints.Single().X, loadedJump.Waypoints.Single().Y));
            // The jump's target id must still match a loaded block, so ids survive the round trip.
            Assert.Contains(loaded.Nodes, n => n.Id == loadedJump.ToId);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
