/*
 * Shows one picture from a file path, scaled to fit inside its parent without distortion, and
 * tagged with an id. SetImage loads the picture, swaps it in and scales it. UpdateImage reloads
 * the last path. Fade starts an alpha decrease in Update, which calls the callback once the
 * picture is fully transparent. OnDestroy releases the sprite and its texture.
 */
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using System;

/*
 * 画像用ビューの実装
 */

public class OverlayImage: MonoBehaviour
{
    public Image image;
    private string itemId;
    private string imageUrl;
    private Action<bool> fadeCallback;
    private bool isFading = false;
    /// <summary>
    /// Alpha lost per second; from 1, the fade lasts 0.5 seconds.
    /// </summary>
    private float fadeSpeed = 2.0f;

    void Update()
    {
        if (isFading)
        {
            Color c = image.color;
            c.a -= fadeSpeed * Time.deltaTime;
            image.color = c;
            if (c.a <= 0.0f)
            {
                // The flag is cleared before the callback, so the callback runs only once per
                // Fade.
                isFading = false;
                fadeCallback(true);
            }
        }
    }

    void OnDestroy()
    {
        DestroySprite(image.sprite);
    }

    public string GetId()
    {
        return itemId;
    }

    public void SetId(string newId)
    {
        itemId = newId;
    }

    public void SetImage(string imageUrl)
    {
        // The path is stored even if loading fails, so UpdateImage retries the new path.
        this.imageUrl = imageUrl;
        Sprite sprite = LoadSprite(imageUrl);
        if (sprite == null)
        {
            return;
        }
        // A picture set again (AddOverlay on the same id, UpdateImage) replaces the earlier one,
        // whose sprite and texture are destroyed here.
        DestroySprite(image.sprite);
        image.sprite = sprite;
        int width = sprite.texture.width;
        int height = sprite.texture.height;
        RectTransform rt = image.GetComponent<RectTransform>();
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);
        RectTransform parentRect = transform.parent.GetComponent<RectTransform>();
        float parentWidth = parentRect.rect.width;
        float parentHeight = parentRect.rect.height;
        // The smaller ratio fits the whole picture inside the parent. A 1600x900 picture in an
        // 800x600 parent gives min(0.5, 0.667) = 0.5, shown at 800x450.
        float scale = Mathf.Min(parentWidth / width, parentHeight / height);
        this.transform.localPosition = Vector3.zero;
        this.transform.localScale = new Vector3(scale, scale, 1);
        this.transform.localRotation = Quaternion.AngleAxis(0, new Vector3(0, 0, 1));
    }

    public void UpdateImage()
    {
        // SetImage destroys the old sprite only when it replaces it; when loading fails it keeps it.
        SetImage(this.imageUrl);
    }

    public void Fade(Action<bool> fadeCallback)
    {
        this.fadeCallback = fadeCallback;
        isFading = true;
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
        byte[] data = File.ReadAllBytes(path);
        Texture2D texture = new Texture2D(2, 2);
        if (texture.LoadImage(data))
        {
            return texture;
        }
        Destroy(texture);
        return null;
    }

    /// <summary>
    /// Does nothing when there is no sprite; otherwise destroys its texture and then the sprite.
    /// </summary>
    private void DestroySprite(Sprite sprite)
    {
        if (sprite == null)
        {
            return;
        }
        Texture2D texture = sprite.texture;
        if (texture != null)
        {
            Destroy(texture);
        }
        Destroy(sprite);
    }
}
