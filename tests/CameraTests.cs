/*
 * Each test starts from Loaded, which runs 0.2 seconds and checks that the placeholder model is in
 * the scene. The camera rig is read through the stage's CameraRoot, CameraRotation, CameraOffset
 * and CameraDistance objects. Distance is CameraDistance's local z, which is negative and nearer
 * zero the closer the camera is.
 */
using UnityEngine;
using Xunit;

public class CameraTests
{
    static Stage Loaded()
    {
        var stage = Stage.Build();
        stage.Run("wait 0.2");
        Assert.NotNull(stage.Scene.instance);
        return stage;
    }

    static float Distance(Stage stage) => stage.CameraDistance.transform.localPosition.z;

    [Fact]
    public void FaceFramesCloserThanFullBodyAndResetRestoresTheView()
    {
        var stage = Loaded();
        stage.Run("API_SetCameraFocus fullbody|false");
        float full = Distance(stage);
        // A model standing away from the origin is framed the same, around itself.
        float offsetY = stage.CameraOffset.transform.localPosition.y;
        stage.Scene.instance.transform.position = new Vector3(0, 5, 0);
        stage.Run("API_SetCameraFocus fullbody|false");
        // Moved up 5, the model keeps the same distance and the offset rises by 5.
        Assert.Equal(full, Distance(stage), 3);
        Assert.Equal(offsetY + 5, stage.CameraOffset.transform.localPosition.y, 3);
        stage.Scene.instance.transform.position = Vector3.zero;
        stage.Run("API_SetCameraFocus face|false");
        float face = Distance(stage);
        Assert.True(full < face && face < 0, $"{full} {face}");

        stage.Run("API_SetFieldOfView 30", "API_SetCameraFocus fullbody|false");
        Assert.Equal(30f, stage.MainCamera.fieldOfView);
        Assert.True(Distance(stage) > full, "a wider view frames from closer");
        stage.Run("API_ResetCamera");
        Assert.Equal(12f, stage.MainCamera.fieldOfView);
    }

    [Fact]
    public void FollowingEasesTheRootAfterTheNeckWhileControlIsEnabled()
    {
        var stage = Loaded();
        var neck = stage.Scene.instance.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Neck);
        // The motion keeps the neck moving, and the true in face|true turns following on.
        stage.Run("API_SetMotion " + TestSupport.Data("motion.glb"), "API_SetCameraFocus face|true", "wait 0.5");
        var first = stage.CameraRoot.transform.position;
        Assert.True(Vector3.Distance(first, neck.position) < 0.1f);
        stage.Run("wait 0.25");
        Assert.NotEqual(first, stage.CameraRoot.transform.position);
        // The root has moved yet is still within 0.1 of the neck, so it keeps up with the neck as
        // it goes.
        Assert.True(Vector3.Distance(stage.CameraRoot.transform.position, neck.position) < 0.1f);

        stage.Run("API_DisableCameraControl");
        var held = stage.CameraRoot.transform.position;
        stage.Run("wait 0.25");
        Assert.Equal(held, stage.CameraRoot.transform.position);
    }

    [Fact]
    public void VerticalLockResetsTheTiltAndKeepsIt()
    {
        var stage = Loaded();
        // A 40 pixel vertical drag tilts the camera about its x axis.
        stage.Run("touch 0 500 500", "touch 0 500 540", "release 0", "wait 0.1");
        Assert.NotEqual(0f, stage.CameraRotation.transform.localEulerAngles.x, 2);

        stage.Run("API_DisableRotateCameraVertically");
        Assert.Equal(0f, stage.CameraRotation.transform.localEulerAngles.x, 2);
        // With the lock on, even a drag with a vertical part leaves the tilt at 0.
        stage.Run("touch 0 500 500", "touch 0 560 540", "release 0", "wait 0.1");
        Assert.Equal(0f, stage.CameraRotation.transform.localEulerAngles.x, 2);

        stage.Run("API_EnableRotateCameraVertically", "touch 0 500 500", "touch 0 500 540", "release 0", "wait 0.1");
        Assert.NotEqual(0f, stage.CameraRotation.transform.localEulerAngles.x, 2);
    }

    [Fact]
    public void SettingsIgnoreWhatTheyCannotUse()
    {
        var stage = Loaded();
        stage.Run("API_SetQuality Low", "API_SetQuality Nonsense");
        // Low is index 1 in the quality names; an unknown name leaves it there.
        Assert.Equal(1, QualitySettings.GetQualityLevel());
        stage.Run("API_SetFrameRate 30", "API_SetFrameRate 0");
        // A frame rate of 0 is not used, so 30 stays.
        Assert.Equal(30, Application.targetFrameRate);

        stage.Run("API_SetDensity 2.5");
        // The density is not applied at once; the next load shows the indicator at 2.5 in x and y,
        // with z kept at 1.
        Assert.Equal(Vector3.one, stage.LoadingIndicator.transform.localScale);
        stage.Api.API_LoadVRM(TestSupport.Data("sync.vrm"));
        Assert.Equal(new Vector3(2.5f, 2.5f, 1), stage.LoadingIndicator.transform.localScale);
    }

    [Fact]
    public void LoadingIndicatorSpinsWhileAModelLoads()
    {
        var stage = Loaded();
        // Output starts after Loaded, so only this load's line is counted.
        using var output = new Output();
        stage.Api.API_LoadVRM(TestSupport.Data("sync.vrm"));
        Assert.True(stage.LoadingIndicator.activeSelf);
        stage.Frames(1);
        // After one frame the indicator reads 354, which is minus 6 wrapped into 0 to 360.
        Assert.Equal(354f, stage.LoadingIndicator.transform.localEulerAngles.z, 1);
        Assert.Single(output.Starting("unityDidLoadModel"));
        Assert.False(stage.LoadingIndicator.activeSelf);
    }
}
