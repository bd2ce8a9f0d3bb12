/*
 * Each test builds a Stage and drives the background only through its API commands, on the fixed
 * 1080 by 1920 screen. The image's size follows the picture's pixels, scaler holds the covering
 * ratio, positioner holds the clamped offset and transformNode the user scale, where 0.5 comes
 * back as 1. A colour hides the background object, and a failed picture load changes none of
 * these.
 */
using UnityEngine;
using Xunit;

/// <summary>The background picture fills the screen, is kept covering it, and gives way to a colour.</summary>
public class BackgroundTests
{
    [Fact]
    public void PictureFillsTheScreenAndPositionAndScaleKeepItCovering()
    {
        var stage = Stage.Build();
        var background = stage.Background;
        stage.Run("API_SetBackgroundImage " + TestSupport.Data("wide.png"));
        Assert.Equal(new Vector2(2160, 1000), background.image.rectTransform.sizeDelta);
        Assert.Equal(2160, background.image.sprite.texture.width);
        // 1080 / 2160 = 0.5 and 1920 / 1000 = 1.92: the larger ratio fills the screen.
        Assert.Equal(1.92f, background.scaler.localScale.x, 4);

        stage.Run("API_SetBackgroundPosition 5000|0");
        // (4147.2 - 1080) / 2 / 1.92: the picture's edge stops at the screen's edge.
        Assert.Equal(798.75f, background.positioner.localPosition.x, 2);
        stage.Run("API_SetBackgroundPosition -5000|300");
        Assert.Equal(-798.75f, background.positioner.localPosition.x, 2);
        // 1000 × 1.92 = 1920, exactly the screen's height, so the picture has no room to move
        // vertically.
        Assert.Equal(0, background.positioner.localPosition.y, 3);

        stage.Run("API_SetBackgroundScale 2");
        Assert.Equal(2, background.transformNode.localScale.x);
        stage.Run("API_SetBackgroundPosition 0|5000");
        // At scale 2 the picture is 3840 high, 960 past each edge, and 960 / 1.92 = 500.
        Assert.Equal(500, background.positioner.localPosition.y, 2);
        stage.Run("API_SetBackgroundScale 0.5");
        Assert.Equal(1, background.transformNode.localScale.x);
        Assert.Equal(0, background.positioner.localPosition.y, 3);
    }

    [Fact]
    public void ColourHidesThePictureUntilLoadBackgroundShowsIt()
    {
        var stage = Stage.Build();
        stage.Run("API_SetBackgroundImage " + TestSupport.Data("wide.png"), "API_SetBackgroundColor 1|0.5|0|1");
        Assert.False(stage.Background.gameObject.activeSelf);
        Assert.Equal(new Color(1, 0.5f, 0, 1), stage.MainCamera.backgroundColor);
        stage.Run("API_SetBackgroundColor 1|0");
        // Two values make no colour, so the camera keeps the last one.
        Assert.Equal(new Color(1, 0.5f, 0, 1), stage.MainCamera.backgroundColor);

        var old = stage.Background.image.sprite;
        var oldTexture = old.texture;
        stage.Run("API_LoadBackground " + TestSupport.Data("room.png"));
        Assert.True(stage.Background.gameObject.activeSelf);
        // Loading a new picture removes the previous sprite and its texture.
        Assert.True(old == null && oldTexture == null);
        Assert.Equal(500, stage.Background.image.sprite.texture.height);
    }

    [Theory]
    [InlineData("missing.png")]
    [InlineData("clip.mp4")]
    public void FileThatIsNoPictureKeepsThePreviousOne(string file)
    {
        var stage = Stage.Build();
        stage.Run("API_SetBackgroundImage " + TestSupport.Data("wide.png"), "API_SetBackgroundPosition 100|0");
        var sprite = stage.Background.image.sprite;
        stage.Run("API_SetBackgroundImage " + TestSupport.Data(file));
        Assert.Same(sprite, stage.Background.image.sprite);
        Assert.Equal(100, stage.Background.positioner.localPosition.x);
        Assert.Equal(1.92f, stage.Background.scaler.localScale.x, 4);
    }
}
