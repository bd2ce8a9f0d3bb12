/*
 * Base behaviour for an item placed on a canvas, holding the node chain used to drag it, a close
 * button and a loading indicator. A drag runs as OnBeginMove, then any number of OnMove calls,
 * then OnEndMove. The start sets the adjustors so the touch point becomes the reference, each move
 * shifts transformNode by the finger's travel, and the end folds all offsets back into the item's
 * own position. The item's id is kept so a tap on close can be reported to cameraController.
 */
using UnityEngine;

[RequireComponent(typeof(CanvasGroup))]
public class RoomItem : MonoBehaviour {
    public CameraController cameraController;
    public Transform adjustor1;
    public Transform adjustor2;
    public Transform transformNode;
    public Transform closeButton;
    public GameObject loadingIndicator;

    public bool hasCloseButton;

    private CanvasGroup canvasGroup = null;
    private bool isDraggable = false;
    private bool _isLoading = false;
    /// <summary>
    /// Setting the flag also shows or hides loadingIndicator, so that reference must be assigned
    /// before any load starts.
    /// </summary>
    public bool isLoading {
        get {
            return _isLoading;
        }
        set {
            _isLoading = value;
            loadingIndicator.SetActive(_isLoading);
        }
    }

    protected string itemId;
    private Vector3 startPos;

    public RectTransform itemRect;

    public void Awake() {
        canvasGroup = GetComponent<CanvasGroup>();
    }

    // Start is called before the first frame update
    void Start() {
    }

    // Update is called once per frame
    void Update() {
    }

    public virtual void UpdateCloseButton() {
        float density = GlobalSettings.density;
        // Dividing by the item's scale keeps the button the same size on screen; for example,
        // density 2 with item scale 0.5 gives 4. The button is then turned back by the item's z
        // angle.
        float buttonScale = density / transformNode.localScale.x;

        var rotate = transformNode.localEulerAngles.z;
        closeButton.transform.localScale = new Vector3(buttonScale, buttonScale, 1.0f);
        closeButton.transform.localEulerAngles = new Vector3(0.0f, 0.0f, -rotate);

        loadingIndicator.transform.localScale = new Vector3(buttonScale, buttonScale, 1.0f);
    }

    public string GetId() {
        return itemId;
    }

    public void SetId(string newId) {
        itemId = newId;
    }

    public void SetDraggable(bool isDraggable) {
        this.isDraggable = isDraggable;
        // The button shows only while the item is draggable and hasCloseButton is set.
        this.closeButton.gameObject.SetActive(isDraggable && hasCloseButton);
        UpdateCloseButton();
    }

    Vector3 GetLocalPosition(Vector3 position, Transform transform) {
        Vector2 localPoint;
        RectTransformUtility.ScreenPointToLocalPointInRectangle(
            transform.parent.GetComponent<RectTransform>(),
            position, cameraController.mainCamera, out localPoint);
        return new Vector3(localPoint.x, localPoint.y, 0);
    }

    public void OnBeginMove(Vector2 eventPos) {
        var localPos = GetLocalPosition(eventPos, transform);
        var itemPos = transform.localPosition;
        // adjustor1 is moved onto the touch point, then adjustor2 is put back at its old world
        // position so it does not move on screen.
        var diff = itemPos - localPos;

        var worldAdjustPos = adjustor2.position;
        adjustor1.localPosition = -diff;
        adjustor2.position = worldAdjustPos;

        startPos = localPos;
        // The last sibling is drawn last, so the dragged item appears over the others.
        transform.SetSiblingIndex(transform.parent.childCount - 1);
    }

    public void OnMove(Vector2 eventPos) {
        var localPos = GetLocalPosition(eventPos, transform);
        // startPos comes from OnBeginMove, so this must not run before it.
        var diff = localPos - startPos;
        transformNode.localPosition = diff;
    }

    public void OnEndMove() {
        // adjustor2's world position is read before the offsets are zeroed, so the item lands
        // where it was dropped.
        var pos = adjustor2.position;
        adjustor1.localPosition = Vector3.zero;
        adjustor2.localPosition = Vector3.zero;
        transformNode.localPosition = Vector3.zero;
        transform.position = pos;
    }

    public void OnTapClose() {
        cameraController.OnTapRoomItemClose(itemId);
    }

}
