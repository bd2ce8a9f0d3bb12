/*
 * Drives the editor scene through input lines: a click on a button opens a file panel, the next
 * line answers it, and the tests read the printed callbacks and the avatar to see what was loaded
 * or which mode was reported.
 */
using System.Linq;
using Xunit;

/// <summary>The editor player's IMGUI buttons, its file panels and its mode switch.</summary>
public class EditorTests
{
    [Fact]
    public void SetModelButtonLoadsTheChosenModel()
    {
        using var output = new Output();
        var stage = Stage.Build();
        stage.Frames(1);
        var path = TestSupport.Data("sync.vrm");
        // The path right after the click answers the model panel, and the wait lets the load
        // finish.
        stage.Run("click 100 50", path, "wait 0.1");
        Assert.Single(output.Starting("Select model (vrm)"));
        Assert.Contains($"unityDidLoadModel: {path}, ", output.Lines);
        Assert.Equal("sync", stage.Scene.instance.name);
    }

    [Fact]
    public void EmptyAnswerOrAClickBesideTheButtonsLoadsNothing()
    {
        using var output = new Output();
        var stage = Stage.Build();
        stage.Frames(1);
        output.Clear();
        stage.Run("click 100 50", "", "click 500 50", "switchCameraControl");
        // Skip(1) passes the line the first click prints; the empty answer and the click at x 500
        // add nothing, so only the mode change follows.
        Assert.Equal(new[] { "unityDidChangeMode: Background" }, output.Lines.Skip(1));
        stage.Run("switchCameraControl");
        Assert.Equal("unityDidChangeMode: Camera", output.Lines.Last());
    }

    [Fact]
    public void SetFacialMotionButtonPlaysTheChosenFile()
    {
        var stage = Stage.Build();
        stage.Frames(1);
        stage.Run("click 100 100", TestSupport.Data("face.json"));
        Assert.NotNull(stage.Scene.instance.GetComponent<VRMFaceAnimator>());
    }
}
