/*
 * Feeds touch lines (finger id, then x and y in pixels) and releases into the stage and checks the
 * camera rig's rotation, distance and offset nodes, the room item's transform and the printed
 * callbacks. Build sets a density of 1, so canvas units match screen pixels, and waits 0.1 s
 * before the test's own lines. Which gestures act depends on the edit mode: camera, room item or
 * background.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>Touch gestures for the camera, the room items and the background.</summary>
public class GestureTests
{
    static Stage Build(params string[] lines)
    {
        var stage = Stage.Build();
        stage.Run("API_SetDensity 1", "wait 0.1");
        stage.Run(lines);
        return stage;
    }

    // A 2000 x 500 picture, fitted to 972 x 243 px around the screen's centre (540, 960).
    static string Room => $"API_AddRoomImage a|{TestSupport.Data("room.png")}|true|true";

    [Fact]
    public void OneFingerSwipeOrbitsTheCamera()
    {
        var stage = Build("touch 0 500 900", "touch 0 560 880", "release 0");
        var euler = stage.CameraRotation.transform.localEulerAngles;
        Assert.Equal(20f, euler.x, 3);
        Assert.Equal(240f, euler.y, 3);

        // A destroyed controller leaves the gestures.
        Object.Destroy(stage.CameraController);
        stage.Run("touch 0 500 900", "touch 0 560 880", "release 0");
        Assert.Equal(euler, stage.CameraRotation.transform.localEulerAngles);
    }

    [Fact]
    public void PinchZoomsAndResetFramesTheAvatarAgain()
    {
        var stage = Build();
        var distance = stage.CameraDistance.transform;
        float framed = distance.localPosition.z;
        Assert.True(framed < 0);
        stage.Run("touch 0 440 960", "touch 1 640 960", "touch 1 840 960");
        // The fingers start 200 px apart and end 400 apart, so the spread doubles and the camera's
        // distance halves.
        Assert.Equal(framed / 2, distance.localPosition.z, 4);
        stage.Run("wait 0.1", "touch 1 445 960", "release 1", "release 0");
        // Closing from 400 to 5 px moves the camera out to -30.
        Assert.Equal(-30f, distance.localPosition.z, 4);
        stage.Run("API_ResetCamera");
        Assert.Equal(framed, distance.localPosition.z, 4);
    }

    [Fact]
    public void TwoFingersMovingTogetherPan()
    {
        var stage = Build("touch 0 400 900", "touch 1 600 900");
        var offset = stage.CameraOffset.transform.localPosition;
        var rotation = stage.CameraRotation.transform.localRotation;
        stage.Run("touch 0 450 950", "touch 1 650 950");
        var moved = stage.CameraOffset.transform.localPosition;
        // Both fingers move 50 px right and 50 px up together; the offset moves the other way on
        // both axes while the rotation stays.
        Assert.True(moved.x < offset.x && moved.y < offset.y);
        Assert.Equal(rotation, stage.CameraRotation.transform.localRotation);
    }

    [Theory]
    [InlineData("touch 0 540 960", "wait 0", "RoomItem")]
    [InlineData("touch 0 540 960", "touch 0 552 960", "Camera")] // drifts 12 px from the press
    [InlineData("touch 0 100 300", "wait 0", "Camera")] // pressed beside the item
    [InlineData("touch 0 540 960", "release 0", "Camera")] // lifted before 0.4 s
    public void LongPressOnARoomItemSwitchesToRoomItemMode(string press, string then, string mode)
    {
        // The picture covers x 54 to 1026 and y 838.5 to 1081.5, so (100, 300) lies outside it;
        // each row then waits 0.5 s, past the 0.4 s hold.
        var stage = Build(Room, press, then, "wait 0.5");
        Assert.Equal(mode, stage.Scene.GetMode().ToString());
    }

    [Fact]
    public void DragMovesTheRoomItemAndReportsTheSelection()
    {
        var stage = Build(Room, "API_SetMode RoomItem");
        var item = stage.ForegroundCanvas.transform.GetChild(0);
        using var output = new Output();
        stage.Run("touch 0 500 900", "touch 0 600 950", "release 0");
        // The finger moves 100 px right and 50 up, and at density 1 the item moves by the same
        // amount in canvas units.
        Assert.True(item.localPosition == new Vector3(100, 50, 0));
        // The press selects the item and the release reports an empty id.
        Assert.Equal(new[] { "unityDidSelectRoomItem: a", "unityDidSelectRoomItem: " }, output.Starting("unityDidSelect"));
    }

    [Fact]
    public void PinchScalesAndTwistRotatesTheRoomItem()
    {
        var stage = Build(Room, "API_SetMode RoomItem");
        var node = stage.ForegroundCanvas.GetComponentInChildren<RoomItem>().transformNode;
        float fit = node.localScale.x;
        stage.Run("touch 0 440 960", "touch 1 640 960", "touch 1 840 960", "release 1", "release 0");
        // Spreading from 200 to 400 px doubles the fitted scale.
        Assert.Equal(2 * fit, node.localScale.x, 4);
        stage.Run("touch 0 440 960", "touch 1 640 960", "touch 1 440 1160");
        // Relative to the first finger the second turns from (200, 0) to (0, 200), a 90° turn at
        // the same 200 px, so the scale keeps its doubled value.
        Assert.Equal(90f, node.localEulerAngles.z, 3);
        Assert.Equal(2 * fit, node.localScale.x, 4);
    }

    [Fact]
    public void TapOnTheCloseButtonRemovesTheItem()
    {
        // The 80 px close button is centred on the picture's top-right corner, (1026, 1081.5) on
        // screen; a press that moves is no tap.
        var stage = Build(Room, "API_SetMode RoomItem");
        using var output = new Output();
        // The press lands inside the button, which spans x 986 to 1066, but moves 10 px before it
        // lifts.
        stage.Run("touch 0 1030 1080", "touch 0 1040 1080", "release 0");
        Assert.Empty(output.Starting("unityDidRemoveRoomItem"));
        stage.Run("touch 0 1040 1080", "release 0", "wait 0.1");
        Assert.Equal(new[] { "unityDidRemoveRoomItem: a" }, output.Starting("unityDidRemoveRoomItem"));
        Assert.Equal(0, stage.ForegroundCanvas.transform.childCount);
    }

    [Fact]
    public void BackgroundDragReportsTheClampedPositionAndPinchTheScale()
    {
        // 2160 x 1000 fills the 1080 x 1920 screen at 1.92: it may move sideways only.
        var stage = Build($"API_SetBackgroundImage {TestSupport.Data("wide.png")}", "API_SetMode Background");
        using var output = new Output();
        stage.Run("touch 0 300 1200", "touch 0 800 900", "release 0");
        var position = output.Lines.Last().Split(": ")[1].Split('|');
        // At 1.92 the picture is 4147 px wide and exactly fills the 1920 px height, so the 500 px
        // drag to the right is reported divided by 1.92 and the 300 px downward part is clamped to
        // 0.
        Assert.Equal(500 / 1.92f, float.Parse(position[0]), 3);
        Assert.Equal("0", position[1]);
        stage.Run("touch 0 440 960", "touch 1 640 960", "touch 1 840 960", "release 1");
        // Spreading from 200 to 400 px reports a scale of 2.
        Assert.Contains("unityDidChangeBackgroundScale: 2", output.Lines);
    }
}
