/*
 * Each test builds a Stage, feeds it commands or API calls, and judges the model's life mostly by
 * the unityDidLoadModel lines that Output catches. The placeholder loads on its own at start, and
 * asking for it again answers at once with the same instance. Removal empties the scene, and a
 * removal or a newer load cancels a load still running, which is reported as Canceled. A failed
 * load is reported each time it is asked for. Reflection on Scene's private blendShapeWeights
 * field tells which expression mapping a model got.
 */
using System.Collections;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>VRM models loaded through the real GLB/VRM reader, removed and loaded again.</summary>
public class AvatarTests
{
    static string Placeholder => Application.dataPath + "/Models/AvatarSample_A.vrm";

    [Fact]
    public void PlaceholderLoadsAtStartAnswersAgainAtOnceAndLoadsAfterRemoval()
    {
        using var output = new Output();
        var stage = Stage.Build();
        // One frame is enough, as the VRM loader waits for a single frame before it builds the
        // model.
        stage.Frames(1);
        // Nothing after the path and comma means success; failures put Failed to load model or
        // Canceled there.
        Assert.Contains($"unityDidLoadModel: {Placeholder}, ", output.Lines);
        var instance = stage.Scene.instance;
        var eye = instance.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.LeftEye);
        Assert.Equal("LeftEye", eye.name);
        Assert.Same(instance.transform, eye.root);
        // The file's eye sits at z = -0.08: VRM 0.x faces -Z, Unity +Z.
        Assert.True(eye.position.z > 0.07f);
        var body = instance.GetComponentInChildren<Renderer>();
        // The loader adds renderers disabled, so this shows that the stage turns them on once the
        // model is placed.
        Assert.True(body.enabled);
        Assert.Equal(1.6f, body.bounds.max.y - body.bounds.min.y, 3);

        output.Clear();
        stage.Run("API_LoadVRM " + Placeholder);
        // Loading the file already shown answers once and builds no new instance.
        Assert.Equal(new[] { $"unityDidLoadModel: {Placeholder}, " }, output.Starting("unityDidLoadModel"));
        Assert.Same(instance, stage.Scene.instance);

        stage.Run("API_RemoveModel");
        // The kept reference compares equal to null too, as a removed object does.
        Assert.True(stage.Scene.instance == null && instance == null);
        stage.Run("API_LoadVRM " + Placeholder);
        Assert.False(stage.Scene.instance == null);
        Assert.NotSame(instance, stage.Scene.instance);
    }

    [Fact]
    public void LoadFailureReportsItsReason()
    {
        const string file = "missing.vrm", reason = "Could not find file";
        using var output = new Output();
        var stage = Stage.Build();
        // Asked again, it is tried again.
        stage.Run("API_LoadVRM " + TestSupport.Data(file), "API_LoadVRM " + TestSupport.Data(file));
        var lines = output.Starting($"unityDidLoadModel: {TestSupport.Data(file)}, ").ToArray();
        Assert.Equal(2, lines.Length);
        Assert.All(lines, line => Assert.StartsWith($"unityDidLoadModel: {TestSupport.Data(file)}, Failed to load model: ", line));
        Assert.Contains(reason, lines[0]);
        Assert.True(stage.Scene.instance == null);
    }

    [Fact]
    public void RemovalDuringALoadCancelsItAndHidesTheIndicator()
    {
        using var output = new Output();
        var stage = Stage.Build();
        Assert.True(stage.LoadingIndicator.activeSelf);
        // The wait leaves time in which the load would have finished had the removal not stopped
        // it.
        stage.Run("API_RemoveModel", "wait 0.2");
        Assert.Contains($"unityDidLoadModel: {Placeholder}, Canceled", output.Lines);
        Assert.False(stage.LoadingIndicator.activeSelf);
        Assert.True(stage.Scene.instance == null);
    }

    [Fact]
    public void ArKitNamedGroupsGetPerfectSyncAndALaterLoadCancelsTheRunningOne()
    {
        using var output = new Output();
        var stage = Stage.Build();
        var sync = TestSupport.Data("sync.vrm");
        stage.Run("API_SetModel " + sync);
        // No frame has run since Build, so the placeholder's load is still running and this new
        // model cancels it.
        Assert.Contains($"unityDidLoadModel: {Placeholder}, Canceled", output.Lines);
        Assert.Contains($"unityDidLoadModel: {sync}, ", output.Lines);
        // The mapping is one of two shared static tables, so reference equality shows which one
        // was picked.
        Assert.Same(VRMARKitShapeWeight.vrmPerfectSyncARKitShapeMappings, Mapping(stage));
        stage.Run("API_SetModel " + Placeholder);
        Assert.Same(VRMARKitShapeWeight.vrmARKitShapeMappings, Mapping(stage));
    }

    [Fact]
    public void ModelWithoutFingersLoadsInTheDefaultPose()
    {
        using var output = new Output();
        var stage = Stage.Build();
        var path = TestSupport.Data("nofingers.vrm");
        // Waiting first lets the placeholder finish, so this load cancels nothing.
        stage.Run("wait 0.1", "API_SetModel " + path);
        Assert.Contains($"unityDidLoadModel: {path}, ", output.Lines);
        var animator = stage.Scene.instance.GetComponent<Animator>();
        Assert.Null(animator.GetBoneTransform(HumanBodyBones.LeftIndexProximal));
        Assert.True(animator.GetBoneTransform(HumanBodyBones.LeftUpperArm).localRotation == Quaternion.AngleAxis(75, Vector3.forward));
    }

    static IDictionary Mapping(Stage stage) =>
        (IDictionary)typeof(Scene).GetField("blendShapeWeights", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(stage.Scene);
}
