/*
 * Shows a picture loaded from a local file as a room item. The file is decoded into a texture,
 * wrapped in a centre-pivot sprite and put on the Image, which is sized to the picture's pixels.
 * The item is then reset, and its transformNode is scaled so the picture fits within 90% of the
 * parent rect without ever being enlarged. isLoading is set while this runs, so the loading
 * indicator shows meanwhile. If the file is missing or cannot be decoded, the old picture stays.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

public class RoomImage : RoomItem {
    public Image image;

    public void SetImage(string imageUrl) {
        isLoading = true;

        var sprite = LoadSprite(imageUrl);
        if (sprite == null) {
            isLoading = false;
            return;
        }

        // The earlier picture's sprite and texture are not released with it, so they are destroyed here.
        if (image.sprite != null) {
            Destroy(image.sprite.texture);
            Destroy(image.sprite);
        }
        image.sprite = sprite;
        int width = sprite.texture.width;
        int height = sprite.texture.height;
        RectTransform rect = image.GetComponent<RectTransform>();
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, width);
        rect.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, height);

        this.transform.localPosition = Vector3.zero;
        this.transform.localScale = Vector3.one;
        this.transform.localRotation = Quaternion.AngleAxis(0, new Vector3(0, 0, 1));
        RectTransform parentRect = this.transform.parent.GetComponent<RectTransform>();
        var maxW = parentRect.rect.width * 0.9f;
        var maxH = parentRect.rect.height * 0.9f;
        // Example: with a 1000×800 parent and a 2000×500 picture, maxW is 900 and maxH is 720.
        // That gives scaleX 0.45 and scaleY min(1, 1.44) = 1, so fitScale is 0.45.
        float scaleX = Mathf.Min(1, maxW / width);
        float scaleY = Mathf.Min(1, maxH / height);
        float fitScale = Mathf.Min(scaleX, scaleY);
        transformNode.localPosition = Vector3.zero;
        transformNode.localScale = new Vector3(fitScale, fitScale, 1);
        transformNode.localRotation = Quaternion.AngleAxis(0, new Vector3(0, 0, 1));
        this.itemRect = rect;
        // Set in the picture's unscaled pixels at half its width and height, such as (1000, 250)
        // for a 2000×500 picture.
        closeButton.localPosition = new Vector3(width * 0.5f, height * 0.5f, 0);

        isLoading = false;
    }

    void OnDestroy() {
        if (image.sprite != null) {
            Destroy(image.sprite.texture);
            Destroy(image.sprite);
        }
    }

    // 画像を取得
    Sprite LoadSprite(string path) {
        var tex2d = LoadTexture(path);
        if (tex2d == null)
            return null;
        Rect rect = new Rect(0, 0, tex2d.width, tex2d.height);
        Vector2 pivot = new Vector2(0.5f, 0.5f);
        return Sprite.Create(tex2d, rect, pivot);
    }

    Texture2D LoadTexture(string path) {
        if (!File.Exists(path))
            return null;
        var bytes = File.ReadAllBytes(path);
        // The 2×2 size is a placeholder, since LoadImage resizes the texture to the decoded
        // picture. If decoding fails, the texture is destroyed so it is not left behind.
        var tex2d = new Texture2D(2, 2);
        if (tex2d.LoadImage(bytes)) {
            return tex2d;
        }
        Destroy(tex2d);
        return null;
    }
}
