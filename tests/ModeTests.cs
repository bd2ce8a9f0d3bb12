/*
 * Sets edit modes through the API and uses a 100 px one-finger swipe to see whether the camera
 * still orbits; an accepted change prints a unityDidChangeMode line.
 */
using UnityEngine;
using Xunit;

public class ModeTests
{
    static Quaternion Swipe(Stage stage)
    {
        stage.Run("touch 0 500 500", "touch 0 600 500", "release 0", "wait 0.1");
        return stage.CameraRotation.transform.localRotation;
    }

    [Fact]
    public void SetModeSwitchesTheGestureMapsAndReports()
    {
        var stage = Stage.Build();
        var start = stage.CameraRotation.transform.localRotation;
        using var output = new Output();

        stage.Run("API_SetMode RoomItem");
        Assert.Equal(EditMode.RoomItem, stage.Scene.GetMode());
        Assert.Equal(new[] { "unityDidChangeMode: RoomItem" }, output.Starting("unityDidChangeMode"));
        Assert.Equal(start, Swipe(stage));

        // A name outside EditMode is ignored: the mode and the report count stay as they were.
        stage.Run("API_SetMode Nonsense");
        Assert.Equal(EditMode.RoomItem, stage.Scene.GetMode());
        Assert.Single(output.Starting("unityDidChangeMode"));

        stage.Run("API_SetMode Camera");
        Assert.NotEqual(start, Swipe(stage));
    }
}
