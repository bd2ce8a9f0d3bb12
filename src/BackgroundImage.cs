/*
 * Shows a background picture loaded from a file path, lets the user zoom and drag it, and keeps it
 * covering the screen. The work is split over a chain of transforms: scaler carries the fill
 * factor that ScaleToFill computes, transformNode carries the zoom from SetScale and the live drag
 * offset, and positioner holds the resting offset that AdjustPosition clamps. A drag must run
 * OnBeginMove, OnMove, then OnEndMove. The end step folds the drag back into positioner, resets
 * the helper transforms, clamps the result and reports it through NativeAPI.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;

/// <summary>
/// 壁紙の画像指定、移動、スケーリングを行う
/// スケーリングでは、原点位置が変る。その都度移動の調整を行っている
/// </summary>

public class BackgroundImage: MonoBehaviour
{
    public CameraController cameraController;
    /// <summary>
    /// Its x scale is read by AdjustPosition as the fill factor.
    /// </summary>
    public Transform scaler; // 壁紙全域の倍率適用
    public Transform positioner; // 壁紙全体の移動
    public Transform adjustor1; // 移動のための調整参照１
    public Transform adjustor2; // 移動のための調整参照２
    public Transform transformNode; // 壁紙の倍率、移動を適用する
    public Image image;
    /// <summary>
    /// Touch point where the current drag began, in positioner's parent space; OnMove measures from
    /// it.
    /// </summary>
    private Vector3 startPos;

    void Start()
    {
    }

    void Update()
    {
    }

    /// <summary>
    /// Converts a screen point into the local space of the given transform's parent rect through
    /// the main camera and drops z to 0.
    /// </summary>
    private Vector3 GetLocalPosition(Vector3 position, Transform transform)
    {
        RectTransform parent = transform.parent.GetComponent<RectTransform>();
        Vector2 localPos;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            parent,
            position,
            cameraController.mainCamera,
            out localPos);
        return new Vector3(localPos.x, localPos.y, 0);
    }

    public void SetPosition(Vector2 pos)
    {
        positioner.localPosition = new Vector3(pos.x, pos.y, 0);
        AdjustPosition();
    }

    public void SetScale(float scale)
    {
        // Values below 1 are raised to 1, so zooming never shows less than the filled size.
        float s = Mathf.Max(scale, 1);
        transformNode.localScale = new Vector3(s, s, 1);
        AdjustPosition();
    }

    /// <summary>
    /// Clamps positioner so the picture's edges stay outside the screen. With a 1080-wide screen, a
    /// 1000-wide texture, fill 1.2 and zoom 1, the picture is 1200 wide, x = (1080 - 1200) * 0.5 /
    /// 1.2 = -50, and p.x is kept within -50 to 50.
    /// </summary>
    private void AdjustPosition()
    {
        // With no picture loaded there is nothing to clamp against, so the position stays as set.
        if (image.sprite == null || image.sprite.texture == null)
        {
            return;
        }
        Vector2 p = positioner.localPosition;
        float fillScale = scaler.localScale.x;
        // zoomScale holds the zoom set by SetScale, always at least 1; fillScale is the fill factor
        // from ScaleToFill.
        float zoomScale = transformNode.localScale.x;
        float screenWidth = Screen.width;
        float screenHeight = Screen.height;
        float textureWidth = image.sprite.texture.width * zoomScale * fillScale;
        float textureHeight = image.sprite.texture.height * zoomScale * fillScale;
        float x = (screenWidth - textureWidth) * 0.5f / fillScale;
        float y = (screenHeight - textureHeight) * 0.5f / fillScale;
        // When the picture is narrower than the screen, x is positive and this always yields x.
        float fx = Mathf.Max(x, Mathf.Min(-x, p.x));
        float fy = Mathf.Max(y, Mathf.Min(-y, p.y));
        positioner.localPosition = new Vector3(fx, fy, 0);
    }

    /// <summary>
    /// Moves adjustor1 by the offset between positioner and the touch point, then puts adjustor2
    /// back at its saved world position, so the picture does not jump when the drag starts.
    /// </summary>
    public void OnBeginMove(Vector2 eventPos)
    {
        Vector3 localPos = GetLocalPosition(eventPos, positioner);
        Vector3 positionerPos = positioner.localPosition;
        Vector3 delta = positionerPos - localPos;
        Vector3 worldAdjustPos = adjustor2.position;
        adjustor1.localPosition = -delta;
        adjustor2.position = worldAdjustPos;
        startPos = localPos;
    }

    public void OnMove(Vector2 eventPos)
    {
        Vector3 pos = GetLocalPosition(eventPos, positioner);
        Vector3 delta = pos - startPos;
        // The drag is applied to transformNode only; positioner is left alone until OnEndMove.
        transformNode.localPosition = delta;
    }

    public void OnEndMove()
    {
        // The combined world position of the drag is read before the helpers are reset, because
        // resetting them moves adjustor2.
        Vector3 pos = adjustor2.position;
        adjustor1.localPosition = Vector3.zero;
        adjustor2.localPosition = Vector3.zero;
        transformNode.localPosition = Vector3.zero;
        positioner.position = pos;
        AdjustPosition();
        Vector3 clampedPos = positioner.localPosition;
        // Reports the clamped offset as the text "x|y".
        NativeAPI.unityDidChangeBackgroundPosition(clampedPos.x.ToString() + "|" + clampedPos.y.ToString());
    }

    public void SetImage(string imageUrl)
    {
        Sprite sprite = LoadSprite(imageUrl);
        // If loading fails, the earlier picture stays in place.
        if (sprite == null)
        {
            return;
        }
        // The earlier picture's sprite and texture are not released with it, so they are destroyed here.
        if (image.sprite != null)
        {
            Destroy(image.sprite.texture);
            Destroy(image.sprite);
        }
        image.sprite = sprite;
        int width = sprite.texture.width;
        int height = sprite.texture.height;
        RectTransform rt = image.GetComponent<RectTransform>();
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        this.transform.localPosition = Vector3.zero;
        this.transform.localScale = Vector3.one;
        this.transform.localRotation = Quaternion.AngleAxis(0, new Vector3(0, 0, 1));
        // Resizes the rect to the new texture and recomputes the fill factor before SetScale(1)
        // resets the zoom and clamps the position.
        GetComponent<ScaleToFill>().UpdateSize();
        transformNode.localPosition = Vector3.zero;
        transformNode.localRotation = Quaternion.AngleAxis(0, new Vector3(0, 0, 1));
        SetScale(1);
    }

    private Sprite LoadSprite(string path)
    {
        Texture2D texture = LoadTexture(path);
        if (texture == null)
        {
            return null;
        }
        Rect rect = new Rect(0, 0, texture.width, texture.height);
        Vector2 pivot = new Vector2(0.5f, 0.5f);
        return Sprite.Create(texture, rect, pivot);
    }

    private Texture2D LoadTexture(string path)
    {
        if (!File.Exists(path))
        {
            return null;
        }
        byte[] data = File.ReadAllBytes (path);
        // The 2x2 size is only a placeholder; LoadImage resizes the texture to the decoded
        // picture.
        Texture2D texture = new Texture2D(2, 2);
        if (texture.LoadImage(data))
        {
            return texture;
        }
        // A texture that could not be decoded is destroyed here, so a failed load does not leave
        // an unused texture behind.
        Destroy(texture);
        return null;
    }
}
