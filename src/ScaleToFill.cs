/*
 * Scales scaler so the picture, at its pixel size, covers the parent rect, with any overflow cut
 * off. Update recomputes only when the parent size changes, and UpdateSize clears the cached size
 * to force a new calculation.
 */
using UnityEngine;
using UnityEngine.UI;

/*
 * 親画面からはみ出す部分を一切表示せず、全てを埋め尽くす
 */

public class ScaleToFill: MonoBehaviour
{
    public Image image;
    public RectTransform scaler;

	private float parentWidth = 0.0f;
	private float parentHeight = 0.0f;
    private float origWidth = 0.0f;
    private float origHeight = 0.0f;

	void Start()
	{
        UpdateSize();
    }

    public void UpdateSize()
    {
        if (image.sprite == null)
        {
            return;
        }
        this.origWidth = image.sprite.texture.width;
        this.origHeight = image.sprite.texture.height;
        RectTransform rt = GetComponent<RectTransform>();
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, origWidth);
        rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, origHeight);
        // Clearing the cached size makes the following Update skip its early return.
        parentWidth = 0.0f;
		parentHeight = 0.0f;
        Update();
    }

	void Update()
	{
		RectTransform parentT = gameObject.transform.parent.transform as RectTransform;
		float width = parentT.rect.width;
		float height = parentT.rect.height;
		if (width == parentWidth && height == parentHeight)
		{
			return;
		}
        // The parent size is not cached in this case, so the check repeats every frame until a
        // picture is set.
        if (origWidth == 0.0f || origHeight == 0.0f)
        {
            scaler.localScale = Vector3.one;
            return;
        }
        parentWidth = width;
		parentHeight = height;
		float xr = parentWidth / origWidth;
		float yr = parentHeight / origHeight;
		// The larger ratio covers the parent. A 1000x1000 picture in a 1080x1920 parent gives
		// max(1.08, 1.92) = 1.92.
		float r = Mathf.Max(xr, yr);
		scaler. localScale = new Vector3(r, r, 1);
	}
}
