/*
 * Loads glTF motion files onto the avatar and compares bone transforms against their rest values
 * across frames, stop, removal and the default pose; a successful load is reported with an empty
 * message. WithModel lets one frame pass and clears what the scene printed so far.
 */
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>glTF motions on a mixamorig_ skeleton played on the avatar, stopped and removed.</summary>
public class MotionTests
{
    static Transform Bone(Stage stage, HumanBodyBones bone) =>
        stage.Scene.instance.GetComponent<Animator>().GetBoneTransform(bone);

    static Stage WithModel(Output output)
    {
        var stage = Stage.Build();
        stage.Frames(1);
        output.Clear();
        return stage;
    }

    [Fact]
    public void MotionPlaysStopsAndRemovalRestoresTheDefaultPose()
    {
        using var output = new Output();
        var stage = WithModel(output);
        var arm = Bone(stage, HumanBodyBones.LeftUpperArm);
        var hips = Bone(stage, HumanBodyBones.Hips);
        var neck = Bone(stage, HumanBodyBones.Neck);
        var restHips = hips.localPosition;
        var restNeck = neck.localRotation;
        var motion = TestSupport.Data("motion.glb");

        stage.Run("API_SetMotion " + motion);
        Assert.Equal(new[] { $"unityDidLoadMotion: {motion}, " }, output.Starting("unityDidLoadMotion"));
        var before = arm.localRotation;
        stage.Frames(10);
        Assert.False(arm.localRotation == before);
        Assert.False(hips.localPosition == restHips);
        Assert.True(neck.localRotation == restNeck);

        stage.Run("API_RemoveMotion");
        // The default pose turns the upper arm 75° about the forward axis and puts the hips back
        // at rest; once the motion is removed, later frames leave them there.
        var pose = Quaternion.AngleAxis(75, Vector3.forward);
        Assert.True(arm.localRotation == pose && hips.localPosition == restHips);
        stage.Frames(10);
        Assert.True(arm.localRotation == pose);

        stage.Run("API_SetMotion " + motion, "wait 0.1");
        Assert.False(arm.localRotation == pose);
        stage.Run("API_StopMotion");
        var stopped = arm.localRotation;
        stage.Frames(10);
        // After a stop the arm holds where it was instead of returning to the default pose, which
        // API_SetDefaultPose then restores.
        Assert.True(arm.localRotation == stopped);
        stage.Run("API_SetDefaultPose");
        Assert.True(arm.localRotation == pose && hips.localPosition == restHips);
    }

    [Fact]
    public void MotionSentBeforeAModelPlaysOnceOneLoads()
    {
        using var output = new Output();
        var stage = Stage.Build();
        var motion = TestSupport.Data("motion.glb");
        stage.Run("API_RemoveModel", "API_SetMotion " + motion);
        // Without a model the motion is refused with a message, kept, and played once a model
        // arrives, which reports the load again with an empty message.
        Assert.Contains($"unityDidLoadMotion: {motion}, Model is not loaded", output.Lines);
        output.Clear();
        stage.Run("API_SetModel " + Application.dataPath + "/Models/AvatarSample_A.vrm");
        Assert.Contains($"unityDidLoadMotion: {motion}, ", output.Lines);
        var arm = Bone(stage, HumanBodyBones.LeftUpperArm);
        var before = arm.localRotation;
        stage.Frames(5);
        Assert.False(arm.localRotation == before);
    }

    [Fact]
    public void MotionThatFailsIsReportedAndTriedAgainWithoutStoppingTheModel()
    {
        using var output = new Output();
        var stage = Stage.Build();
        var missing = TestSupport.Data("missing.glb");
        var model = Application.dataPath + "/Models/AvatarSample_A.vrm";
        stage.Run("API_RemoveModel", "API_SetMotion " + missing, "API_SetModel " + model, "wait 0.2");
        Assert.Contains($"unityDidLoadModel: {model}, ", output.Lines);
        stage.Run("API_SetMotion " + missing);
        // Two failure lines come from the two requests, the one made without a model being tried
        // again after the load, while the model load itself succeeds.
        Assert.Equal(2, output.Starting($"unityDidLoadMotion: {missing}, Failed to load motion: ").Count());
    }

    [Fact]
    public void SteppedKeysHoldTheirValueUntilTheNextKey()
    {
        using var output = new Output();
        var stage = WithModel(output);
        stage.Run("API_SetMotion " + TestSupport.Data("step.glb"));
        var arm = Bone(stage, HumanBodyBones.LeftUpperArm);
        var first = arm.localRotation;
        stage.Frames(25);
        // For the first 25 frames the stepped key holds its value without blending toward the
        // next; by 35 frames the next key has taken over.
        Assert.True(arm.localRotation == first);
        stage.Frames(10);
        Assert.False(arm.localRotation == first);
    }

    [Fact]
    public void GetShortestFlipsARotationIntoThePreviousKeysHemisphere()
    {
        var last = new Quaternion(0, 0, 0.38268f, 0.92388f);
        var far = new Quaternion(0, 0, -0.70711f, -0.70711f);
        // last is 45° about z; far is 90° about z with its signs negated, so its dot with last,
        // 0.38268 × -0.70711 + 0.92388 × -0.70711, is negative and GetShortest returns it negated.
        Assert.Equal(new Quaternion(0, 0, 0.70711f, 0.70711f), MotionImporter.GetShortest(last, far));
        // The dot with identity, 0.92388, is positive, so the rotation comes back as it is.
        Assert.Equal(last, MotionImporter.GetShortest(Quaternion.identity, last));
    }
}
