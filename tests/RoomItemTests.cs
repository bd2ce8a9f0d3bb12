/*
 * Adds room pictures, videos and overlays through API lines of an id and arguments joined by '|',
 * then finds each by id on its canvas and checks its fit, close button, playback, reports and
 * removal. The first flag after the path picks the foreground canvas when true; the second shows
 * the close button. Unity's == null on a destroyed object shows that removal freed the item, its
 * texture or its render texture.
 */
using System.IO;
using System.Linq;
using RenderHeads.Media.AVProVideo;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

/// <summary>Room pictures and videos, overlays, and the reset that clears them.</summary>
public class RoomItemTests
{
    static string Data(string name) => TestSupport.Data(name);

    /// <summary>
    /// Takes the second comma-separated field of a report line, the time, rounded to three places.
    /// </summary>
    static double Time(string line) => System.Math.Round(double.Parse(line.Split(", ")[1]), 3);

    /// <summary>
    /// SingleOrDefault gives null when no item has the id and throws if two share it.
    /// </summary>
    static T Item<T>(GameObject canvas, string id) where T : RoomItem =>
        canvas.GetComponentsInChildren<T>().SingleOrDefault(i => i.GetId() == id);

    [Fact]
    public void PictureIsFittedIntoItsCanvasAndItsCloseButtonRemovesIt()
    {
        using var output = new Output();
        var stage = Stage.Build();
        stage.Run("API_SetMode RoomItem", $"API_AddRoomImage a|{Data("room.png")}|true|true",
            $"API_AddRoomImage b|{Data("small.png")}|false|true");
        var a = Item<RoomImage>(stage.ForegroundCanvas, "a");
        // 1080 * 0.9 / 2000; the 400 x 300 picture is never enlarged.
        Assert.Equal(0.486f, a.transformNode.localScale.x, 4);
        // The close button sits at the picture's top-right corner in unscaled units, half of 2000
        // × 500, and its scale of density / 0.486 undoes the picture's shrink so it keeps its size
        // on screen.
        Assert.Equal(new Vector3(1000, 250, 0), a.closeButton.localPosition);
        Assert.Equal(GlobalSettings.density / 0.486f, a.closeButton.localScale.x, 3);
        Assert.True(a.closeButton.gameObject.activeSelf && !a.isLoading);
        var b = Item<RoomImage>(stage.BackgroundCanvas, "b");
        Assert.Equal(1, b.transformNode.localScale.x);

        stage.Run("API_DisableRoomItemControl");
        Assert.False(a.closeButton.gameObject.activeSelf);
        // Adding b again with the same id updates the existing item: the old reference now has its
        // close button hidden.
        stage.Run("API_EnableRoomItemControl", $"API_AddRoomImage b|{Data("small.png")}|false|false");
        Assert.True(a.closeButton.gameObject.activeSelf);
        Assert.False(b.closeButton.gameObject.activeSelf);

        stage.Run("API_MoveRoomItemToBackground a", "API_MoveRoomItemToForeground b");
        Assert.Same(stage.BackgroundCanvas.transform, a.transform.parent);
        Assert.Same(stage.ForegroundCanvas.transform, b.transform.parent);

        output.Clear();
        var picture = a.image.sprite.texture;
        a.closeButton.GetComponent<Button>().onClick.Invoke();
        // Removing b twice reports it only once.
        stage.Run("API_RemoveRoomItem b", "API_RemoveRoomItem b");
        Assert.Equal(new[] { "unityDidRemoveRoomItem: a", "unityDidRemoveRoomItem: b" }, output.Starting("unityDid"));
        // Destroyed objects compare equal to null, so the items and the picture's texture are
        // gone.
        Assert.True(a == null && b == null && picture == null);
        Assert.Equal(0, stage.ForegroundCanvas.transform.childCount + stage.BackgroundCanvas.transform.childCount);
    }

    [Fact]
    public void VideoLoadsPlaysByItselfAndReportsItsTime()
    {
        using var output = new Output();
        var stage = Stage.Build();
        output.Clear();
        stage.Api.API_AddRoomVideo($"v|{Data("clip.mp4")}|true|false");
        var video = Item<RoomVideo>(stage.ForegroundCanvas, "v");
        Assert.True(video.isLoading && video.loadingIndicator.activeSelf);
        stage.Run("wait 1.2");
        Assert.Equal(new[] { "State: MetaDataReady", "State: ReadyToPlay", "State: ResolutionChanged", "State: Started" },
            output.Starting("State"));
        Assert.False(video.isLoading || video.loadingIndicator.activeSelf);
        // Every 0.5 s, against the length read from the file (the first report comes before Started).
        Assert.Equal(new[] { 0, 0.5, 1 }, output.Starting("unityDidChangePlayerTime: v, ").Select(Time));
        Assert.EndsWith(", 2", output.Starting("unityDidChangePlayerTime").Last());
        Assert.InRange(video.GetCurrentTime(), 1.15, 1.2);

        var texture = (RenderTexture)video.videoPlayer.GetComponent<RawImage>().material.mainTexture;
        Assert.Same(texture, video.videoPlayer.GetComponent<ResolveToRenderTexture>().ExternalTexture);
        // The video renders into one 1920 × 1080 texture shared by the RawImage and the resolver;
        // 0.9 × 1080 = 972 px of width gives the scale 972 / 1920.
        Assert.Equal((1920, 1080), (texture.width, texture.height));
        Assert.Equal(972f / 1920, video.transformNode.localScale.x, 4);

        stage.Run("API_PauseRoomVideo v");
        output.Clear();
        var paused = video.GetCurrentTime();
        stage.Run("wait 1");
        Assert.Equal(paused, video.GetCurrentTime());
        Assert.Empty(output.Starting("unityDid"));

        stage.Run("API_SeekRoomVideo v|1.8", "API_PlayRoomVideo v", "wait 0.5");
        // Seeking to 1.8 leaves 0.2 s of the 2 s clip, so playback finishes within the 0.5 s wait
        // and stops at the end.
        Assert.Equal(new[] { "State: Started", "State: FinishedPlaying" }, output.Starting("State"));
        Assert.Equal(2, video.GetCurrentTime());
        stage.Run("API_SetRoomVideoVolume v|0.25");
        Assert.Equal(0.25f, video.GetVolume());

        // Its render texture goes with it.
        stage.Run("API_RemoveRoomItem v");
        Assert.True(texture == null);
    }

    [Fact]
    public void SidewaysVideoSwapsTheLimitsAndKeepsItsTurnForANewUrl()
    {
        var stage = Stage.Build();
        stage.Run($"API_AddRoomVideo v|{Data("clip.mp4")}|false|true", "API_SetRoomVideoRotate v|90");
        var video = Item<RoomVideo>(stage.BackgroundCanvas, "v");
        // Sideways the 1080 px of height meet 0.9 x 1080 of width: 972 / 1080.
        Assert.Equal(0.9f, video.transformNode.localScale.x, 4);
        Assert.Equal(90, video.videoPlayer.transform.localEulerAngles.z, 3);
        Assert.Equal(new Vector3(960, -540, 0), video.closeButton.localPosition);
        stage.Run("API_SetRoomVideoRotate v|45");
        // A turn of 45° is refused and the 90° turn stays.
        Assert.Equal(90, video.GetRotate());

        var texture = video.videoPlayer.GetComponent<ResolveToRenderTexture>().ExternalTexture;
        stage.Run($"API_SetRoomVideoURL v|{Data("short.mp4")}", "wait 0.1");
        // The new clip resizes the same render texture and keeps the turn; the 640 × 360 picture
        // is not enlarged, so the scale is 1 and the button sits at half the new size.
        Assert.Equal((640, 360), (texture.width, texture.height));
        Assert.Equal(1, video.transformNode.localScale.x);
        Assert.Equal(new Vector3(320, -180, 0), video.closeButton.localPosition);
    }

    [Fact]
    public void VideoThatCannotOpenReportsLoadFailed()
    {
        using var output = new Output();
        var stage = Stage.Build();
        output.Clear();
        stage.Run($"API_AddRoomVideo v|{Data("missing.mp4")}|true|false", "wait 0.5");
        // A file that cannot open prints one error line, reaches no player state and leaves the
        // item no longer loading.
        Assert.Equal(new[] { "RoomVideo HandleMediaEvent Error: LoadFailed" }, output.Starting("RoomVideo"));
        Assert.Empty(output.Starting("State"));
        Assert.False(Item<RoomVideo>(stage.ForegroundCanvas, "v").isLoading);
    }

    [Fact]
    public void OverlayIsReadAgainOnUpdateAndFadesAwayInHalfASecond()
    {
        var stage = Stage.Build();
        var file = Path.GetTempFileName();
        File.Copy(Data("wide.png"), file, true);
        stage.Run($"API_AddOverlay o|{file}");
        var overlay = stage.OverlayCanvas.GetComponentInChildren<OverlayImage>();
        // The whole picture fits: min(1080 / 2160, 1920 / 1000).
        Assert.Equal(0.5f, overlay.transform.localScale.x);
        var old = overlay.image.sprite;

        File.Copy(Data("room.png"), file, true);
        stage.Run("API_UpdateOverlay o");
        // The update reads the file again: the 2000 × 500 picture now fits at min(1080 / 2000,
        // 1920 / 500) = 0.54.
        Assert.Equal(new Vector2(2000, 500), overlay.image.rectTransform.sizeDelta);
        Assert.Equal(0.54f, overlay.transform.localScale.x, 4);
        Assert.True(old == null);
        old = overlay.image.sprite;
        stage.Run($"API_AddOverlay o|{file}");
        // Adding an overlay with an existing id also replaces and destroys its sprite.
        Assert.True(old == null);
        File.Delete(file);
        old = overlay.image.sprite;
        stage.Run("API_UpdateOverlay o");
        // With the file gone, the update keeps the current sprite.
        Assert.Same(old, overlay.image.sprite);

        stage.Run("API_FadeOverlay o", "wait 0.45");
        Assert.Equal(0.07f, overlay.image.color.a, 2);
        stage.Run("wait 0.1");
        // 0.1 s after the alpha nears 0, the overlay and its sprite are destroyed.
        Assert.True(overlay == null && old == null);
    }

    [Fact]
    public void ResetClearsItemsAndOverlaysRemovesTheMotionAndResetsTheCamera()
    {
        var stage = Stage.Build();
        stage.Frames(1);
        var hips = stage.Scene.instance.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Hips);
        var rest = hips.localPosition;
        stage.Run("API_SetMotion " + Data("motion.glb"), $"API_AddRoomImage a|{Data("room.png")}|true|true",
            $"API_AddRoomVideo v|{Data("clip.mp4")}|false|true", $"API_AddOverlay o|{Data("small.png")}",
            "API_SetFieldOfView 30", "wait 0.3");
        // The 0.3 s wait lets the motion move the hips off their rest position, so the reset has
        // something to undo.
        Assert.NotEqual(rest, hips.localPosition);

        stage.Run("API_Reset", "wait 0.3");
        Assert.Equal(0, stage.ForegroundCanvas.transform.childCount + stage.BackgroundCanvas.transform.childCount
            + stage.OverlayCanvas.transform.childCount);
        Assert.Equal(rest, hips.localPosition);
        Assert.Equal(12, stage.MainCamera.fieldOfView);
        stage.Run($"API_AddRoomImage a|{Data("room.png")}|true|true");
        // The id a is free again after the reset, so adding it makes one new item.
        Assert.Equal(1, stage.ForegroundCanvas.transform.childCount);
    }
}
