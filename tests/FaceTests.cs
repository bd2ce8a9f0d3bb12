/*
 * Plays recorded facial motion files and live face frames onto the avatar, then reads blend shape
 * values through the VRMBlendShapeProxy and bone rotations through the Animator. WithModel builds
 * the stage, lets one frame pass and may load another model before a test sends its lines.
 */
using System.Linq;
using UnityEngine;
using VRM;
using Xunit;

/// <summary>Recorded facial motions played on the avatar; the front camera's face driving it.</summary>
public class FaceTests
{
    static float Value(Stage stage, string name) =>
        stage.Scene.instance.GetComponent<VRMBlendShapeProxy>().GetValue(BlendShapeKey.CreateUnknown(name));

    static Transform Bone(Stage stage, HumanBodyBones bone) =>
        stage.Scene.instance.GetComponent<Animator>().GetBoneTransform(bone);

    static Stage WithModel(string model = null)
    {
        var stage = Stage.Build();
        stage.Frames(1);
        if (model != null) stage.Run("API_SetModel " + TestSupport.Data(model), "wait 0.1");
        return stage;
    }

    [Fact]
    public void FacialMotionFollowsTheFramesAndLoops()
    {
        var stage = WithModel();
        // Frames at 0, 0.1 and 0.2 s: jawOpen 0, 0.5, 1; eyeLookUp_L 0, 0.2, 0.4; head yaw 0, 0.15, 0.3 rad.
        stage.Run("SetFacialMotion " + TestSupport.Data("face.json"));
        stage.Frames(3);
        // The three frames land at 0.05 s, halfway from jawOpen 0 to 0.5, and the neck's 0.075 rad
        // is half of 0.15.
        Assert.Equal(0.25f, Value(stage, "JawOpen"), 3);
        Assert.True(Bone(stage, HumanBodyBones.RightEye).localRotation == Quaternion.Euler(-0.9f, 0, 0));
        Assert.True(Bone(stage, HumanBodyBones.Neck).localRotation == Quaternion.Euler(0, 0.075f * Mathf.Rad2Deg, 0));
        // Twelve frames in all reach 0.2 s, the last frame, with jawOpen 1.
        stage.Frames(9);
        Assert.Equal(1f, Value(stage, "JawOpen"), 3);
        // Two more frames pass the end and playback restarts from 0: 0.0333 s into the first step
        // gives 0.5 × 0.0333 / 0.1 = 1/6.
        stage.Frames(2);
        Assert.Equal(1f / 6, Value(stage, "JawOpen"), 3);
    }

    [Fact]
    public void RecordingThatStartsLateHoldsItsFirstFrameBeforeIt()
    {
        var stage = WithModel();
        // Frames at 0.2 and 0.3 s: jawOpen 0 and 1, head yaw 0 and 0.3 rad.
        stage.Run("SetFacialMotion " + TestSupport.Data("face-late.json"));
        var neck = Bone(stage, HumanBodyBones.Neck);
        // Before any frame has played, the first frame's values already hold: jaw 0 and the neck
        // at rest.
        Assert.Equal(0f, Value(stage, "JawOpen"));
        Assert.True(neck.localRotation == Quaternion.identity);
        stage.Frames(15);
        // Fifteen frames are 0.25 s, halfway between the keys at 0.2 and 0.3.
        Assert.Equal(0.5f, Value(stage, "JawOpen"), 3);
        stage.Frames(5);
        // Twenty frames pass the last key at 0.3 s; the loop comes back to a time before 0.2 s,
        // where the first frame holds again.
        Assert.Equal(0f, Value(stage, "JawOpen"));
        Assert.True(neck.localRotation == Quaternion.identity);
    }

    [Fact]
    public void TrackedFaceDrivesThePresetsAndTheNeck()
    {
        var stage = WithModel();
        stage.Run("API_StartFaceTracking", "face 0 20 0 MouthUpperUpLeft=0.25 JawOpen=0.5 CheekSquintLeft=0.1 EyeBlinkLeft=1");
        Assert.Equal(0.5f, Value(stage, "A"), 4);
        Assert.Equal(0.5f, Value(stage, "O"), 4);
        // The left cheek's 1 stands over the 1/3 that the right cheek's and the smiles' 0 give Joy.
        Assert.Equal(1f, Value(stage, "Joy"), 4);
        Assert.Equal(1f, Value(stage, "Blink_L"), 4);
        // The second number of the face line, 20, becomes the neck's yaw in degrees.
        Assert.True(Bone(stage, HumanBodyBones.Neck).localRotation == Quaternion.Euler(0, 20, 0));
    }

    [Fact]
    public void FramesChangeNothingAfterStopOrWithoutModel()
    {
        using var output = new Output();
        var stage = WithModel();
        stage.Run("API_StartFaceTracking", "API_StopFaceTracking", "face 10 20 0 JawOpen=1");
        Assert.False(stage.DeviceCamera.activeSelf);
        Assert.Equal(0f, Value(stage, "O"));
        Assert.True(Bone(stage, HumanBodyBones.Neck).localRotation == Quaternion.identity);
        output.Clear();
        stage.Run("API_StartFaceTracking", "API_RemoveModel", "face 10 20 0 JawOpen=1");
        // With the model removed the frame must print nothing, not even an error.
        Assert.Empty(output.Lines);
    }

    [Fact]
    public void PerfectSyncModelTakesTheCoefficientsUnchanged()
    {
        var stage = WithModel("sync.vrm");
        stage.Run("API_StartFaceTracking", "face 0 0 0 JawOpen=0.3 CheekSquintLeft=0.1");
        // A model with its own perfect-sync shapes takes each coefficient by its name, so no
        // preset such as Joy is derived from them.
        Assert.Equal(0.3f, Value(stage, "JawOpen"), 4);
        Assert.Equal(0.1f, Value(stage, "CheekSquintLeft"), 4);
        Assert.Equal(0f, Value(stage, "Joy"));
    }
}
