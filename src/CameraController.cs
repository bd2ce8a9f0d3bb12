/*
 * Drives an orbiting camera rig and the pointer editing of room items and a background image from
 * three input action maps; OnUpdateMode enables only the map that matches the scene's edit mode.
 * Camera gestures turn cameraRotation, zoom by moving cameraDistance along its local z, and pan
 * cameraOffset. SetFocus frames a node's renderer bounds, and Reset applies the stored rotation,
 * distance and offset. Room item and background gestures record a baseline when they start and
 * apply each later pinch or twist relative to it. A long press that stays within a small radius
 * over a room item switches the scene to room item mode, and selection changes are reported to
 * NativeAPI.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.Layouts;
using UnityEngine.EventSystems;


public class CameraController : MonoBehaviour
{
    /// <summary>
    /// Rig parts: Reset writes the rotation to cameraRotation, the negated distance to
    /// cameraDistance's local z and the offset to cameraOffset's local position, while Update moves
    /// cameraRoot.
    /// </summary>
    public GameObject cameraRoot;
    public GameObject cameraRotation;
    public GameObject cameraOffset;
    public GameObject cameraDistance;
    public Camera mainCamera;

    public Scene scene;
    public UnityEngine.UI.GraphicRaycaster foregroundRaycaster;
    public UnityEngine.UI.GraphicRaycaster backgroundRaycaster;

    /// <summary>
    /// Zoom limits used by OnScale as negated z values, so cameraDistance's z stays within [-30,
    /// -1.5].
    /// </summary>
    float maxDistance = 30f;
    float minDistance = 1.5f;

    /// <summary>
    /// Distance that Reset places the camera at. SetFocus replaces it, and it is not clamped to the
    /// zoom limits there.
    /// </summary>
    float initialDistance = 8f;
    float initialScaleZ;
    Vector3 initialPosition = new Vector3(0, 1.4f, 0);
    /// <summary>
    /// When false, OnRotate forces pitch to zero so only yaw changes.
    /// </summary>
    public bool allowsRotateVertically = true;

    /// <summary>
    /// Rotation that Reset restores: a half turn about Y, the same value Awake sets.
    /// </summary>
    Quaternion initialRotation = Quaternion.AngleAxis(180f, new Vector3(0, 1f, 0));
    /// <summary>
    /// Local position for cameraOffset, set by SetFocus, which Update also adds to targetNode's
    /// position while following.
    /// </summary>
    Vector3 offset = Vector3.zero;
    /// <summary>
    /// Turns on the follow in Update; every SetFocus call sets it.
    /// </summary>
    bool followsFace = false;

    /// <summary>
    /// Baselines captured when an item rotate or scale gesture starts. Later events apply the
    /// gesture value to these rather than to the live transform, so changes do not compound from
    /// event to event.
    /// </summary>
    Vector2 initialItemScale = Vector2.one;
    float initialItemRotate = 0f;

    /// <summary>
    /// Background x scale captured when a background pinch starts, used the same way as the item
    /// baselines.
    /// </summary>
    float initialBackgroundScale = 1f;

    TouchInputs control;

    /// <summary>
    /// Gesture flags: OnRotate does nothing while either is set, and OnScale does nothing while
    /// moving.
    /// </summary>
    bool isMoving;
    bool isScaling;

    /// <summary>
    /// Last pointer screen position. Both OnPointerMove and GetFirstRoomItemInCurrentPoint
    /// overwrite it.
    /// </summary>
    Vector2 pointerPos;

    private RoomItem _selectedRoomItem;
    public RoomItem selectedRoomItem
    {
        get { return _selectedRoomItem; }
        // NativeAPI is told only when the value changes, with the item's id or an empty string for
        // null. lastSelectedRoomItem is updated on every non-null assignment, so it still holds
        // the last item after the selection is cleared.
        set
        {
            if(value != _selectedRoomItem)
            {
                _selectedRoomItem = value;
                if(value != null)
                {
                    NativeAPI.unityDidSelectRoomItem(value.GetId());
                }
                else
                {
                    NativeAPI.unityDidSelectRoomItem("");
                }
            }
            if(value != null)
            {
                lastSelectedRoomItem = value;
            }
        }
    }
    public RoomItem lastSelectedRoomItem;

    /// <summary>
    /// Number of pressed touches seen by the last move event. Room item and background moves share
    /// it, so a change in finger count restarts the drag.
    /// </summary>
    int prevTouchCount = 0;

    /// <summary>
    /// Long-press state: isStartPressing is set when the press begins and is consumed by the next
    /// pointer move, which sets isPressing only if a room item is under the pointer.
    /// </summary>
    bool isStartPressing = false;
    bool isPressing = false;
    /// <summary>
    /// Maximum drift in pixels for a long press, multiplied by GlobalSettings.density; at density 3
    /// the limit is 30.
    /// </summary>
    float longPressDistanceThreshold = 10;
    Vector2 pressStartPos = Vector2.zero;

    /// <summary>
    /// Node that cameraRoot follows in Update while followsFace is set. SetFocus also measures the
    /// offset from it.
    /// </summary>
    public GameObject targetNode = null;

    void Awake()
    {
        // The input object must exist before the Register calls attach handlers to its maps.
        control = new TouchInputs();

        cameraRotation.transform.localRotation = Quaternion.AngleAxis(180f, new Vector3(0, 1f, 0));

        isMoving = false;
        
        pointerPos = Vector2.zero;

        RegisterCameraControl();
        RegisterRoomItemControl();
        RegisterBackgroundControl();

        // Action maps are enabled only through OnUpdateMode, which reads this mode.
        scene.SetMode(EditMode.Camera);
    }

    void OnDestroy()
    {
        // The action maps outlive this component, so their callbacks are removed and they stop.
        UnregisterCameraControl();
        UnregisterRoomItemControl();
        UnregisterBackgroundControl();
        control.Camera.Disable();
        control.RoomItem.Disable();
        control.Background.Disable();
    }

    void Update()
    {
        if(!followsFace || targetNode == null){
            return;
        }

        // Eases the root toward targetNode plus offset. A gap under 0.002 snaps, a gap under 0.03
        // (0.002 × 15) moves a fixed 0.002 per frame, and a larger gap closes one fifteenth per
        // frame. Example: a 0.3 gap moves 0.02, a 0.01 gap moves 0.002 and a 0.001 gap snaps.
        int n = 15;
        
        // This local maxDistance is the per-frame step and hides the zoom-limit field of the same
        // name.
        float maxDistance  = 0.002f;
        float maxDistance2 = maxDistance * maxDistance;

        Vector3 pos0 = cameraRoot.transform.position;
        Vector3 pos1 = targetNode.transform.position + offset;
        
        Vector3 d = pos1 - pos0;
        float sqrMagnitude = d.sqrMagnitude;
        
        if(sqrMagnitude < maxDistance2)
        {
            cameraRoot.transform.position = pos1;
        }
        else
        {
            Vector3 direction = d.normalized;
        
            if(d.sqrMagnitude < maxDistance2 * n * n)
            {
                cameraRoot.transform.position = pos0 + direction * maxDistance;
            }
            else
            {
                cameraRoot.transform.position = pos0 + d / n;
            }
        }
    }

    /// <summary>
    /// Each Register method attaches handlers that its matching Unregister method detaches one for
    /// one. An action added to one but not the other leaves a handler on the maps after this
    /// component is destroyed.
    /// </summary>
    void RegisterCameraControl()
    {
        control.Camera.Rotate.performed += OnRotate;
        control.Camera.Scale.started += OnStartScale;
        control.Camera.Scale.performed += OnScale;
        control.Camera.Scale.canceled += OnCancelScale;
        control.Camera.Move.started += OnStartMove;
        control.Camera.Move.performed += OnMove;
        control.Camera.Move.canceled += OnCancelMove;
        control.Camera.RoomItemEdit.started += OnRoomItemStartEdit;
        control.Camera.RoomItemEdit.performed += OnRoomItemEdit;
        control.Camera.RoomItemEdit.canceled += OnRoomItemCancelEdit;
        control.Camera.PointerMove.performed += OnPointerMove;
    }

    void UnregisterCameraControl()
    {
        control.Camera.Rotate.performed -= OnRotate;
        control.Camera.Scale.started -= OnStartScale;
        control.Camera.Scale.performed -= OnScale;
        control.Camera.Scale.canceled -= OnCancelScale;
        control.Camera.Move.started -= OnStartMove;
        control.Camera.Move.performed -= OnMove;
        control.Camera.Move.canceled -= OnCancelMove;
        control.Camera.RoomItemEdit.started -= OnRoomItemStartEdit;
        control.Camera.RoomItemEdit.performed -= OnRoomItemEdit;
        control.Camera.RoomItemEdit.canceled -= OnRoomItemCancelEdit;
        control.Camera.PointerMove.performed -= OnPointerMove;
    }

    void RegisterRoomItemControl()
    {
        control.RoomItem.Rotate.started += OnRoomItemStartRotate;
        control.RoomItem.Rotate.performed += OnRoomItemRotate;
        control.RoomItem.Scale.started += OnRoomItemStartScale;
        control.RoomItem.Scale.performed += OnRoomItemScale;
        control.RoomItem.Move.started += OnRoomItemStartMove;
        control.RoomItem.Move.performed += OnRoomItemMove;
        control.RoomItem.Move.canceled += OnRoomItemEndMove;
    }

    void UnregisterRoomItemControl()
    {
        control.RoomItem.Rotate.started -= OnRoomItemStartRotate;
        control.RoomItem.Rotate.performed -= OnRoomItemRotate;
        control.RoomItem.Scale.started -= OnRoomItemStartScale;
        control.RoomItem.Scale.performed -= OnRoomItemScale;
        control.RoomItem.Move.started -= OnRoomItemStartMove;
        control.RoomItem.Move.performed -= OnRoomItemMove;
        control.RoomItem.Move.canceled -= OnRoomItemEndMove;
    }

    void RegisterBackgroundControl()
    {
        control.Background.Scale.started += OnBackgroundStartScale;
        control.Background.Scale.performed += OnBackgroundScale;
        control.Background.Scale.canceled += OnBackgroundEndScale;
        control.Background.Move.started += OnBackgroundStartMove;
        control.Background.Move.performed += OnBackgroundMove;
        control.Background.Move.canceled += OnBackgroundEndMove;
    }

    void UnregisterBackgroundControl()
    {
        control.Background.Scale.started -= OnBackgroundStartScale;
        control.Background.Scale.performed -= OnBackgroundScale;
        control.Background.Scale.canceled -= OnBackgroundEndScale;
        control.Background.Move.started -= OnBackgroundStartMove;
        control.Background.Move.performed -= OnBackgroundMove;
        control.Background.Move.canceled -= OnBackgroundEndMove;
    }

    public void SetFocus(
        GameObject node,
        float distance = 0f,
        float zoomRatio = 0f, // 0 ~ 1.0
        Vector3? offset = null,
        Vector3 rotation = new Vector3(),
        float animationDuration = 0f,
        bool followsFace = false
    )
    {
        this.followsFace = followsFace;

        float w = Screen.width;
        float h = Screen.height;

        var renderers = node.GetComponentsInChildren<Renderer>();

        // Bounds start at the first renderer's, so the box holds only the renderers; with no
        // renderers it collapses to the origin.
        var first = renderers.Length > 0 ? renderers[0].bounds : new Bounds();
        var minX = first.min.x;
        var minY = first.min.y;
        var minZ = first.min.z;
        var maxX = first.max.x;
        var maxY = first.max.y;
        var maxZ = first.max.z;

        foreach (var r in renderers)
        {
            minX = Mathf.Min(minX, r.bounds.min.x);
            minY = Mathf.Min(minY, r.bounds.min.y);
            minZ = Mathf.Min(minZ, r.bounds.min.z);
            maxX = Mathf.Max(maxX, r.bounds.max.x);
            maxY = Mathf.Max(maxY, r.bounds.max.y);
            maxZ = Mathf.Max(maxZ, r.bounds.max.z);
        }

        // A given offset is used as is. Otherwise the offset is the bounds centre measured from
        // cameraRotation, or from targetNode while following, so Update aims the root at the same
        // point relative to the moving target.
        if(offset != null)
        {
            this.offset = (Vector3)offset;
        }
        else
        {
            initialPosition = new Vector3(
                (minX + maxX) * 0.5f,
                (minY + maxY) * 0.5f,
                (minZ + maxZ) * 0.5f
            );

            this.offset = initialPosition - cameraRotation.transform.position;

            if(followsFace && targetNode != null)
            {
                this.offset = initialPosition - targetNode.transform.position;
            }
        }

        // An explicit positive distance wins; otherwise the distance is computed to fit the bounds
        // in view.
        if(distance > 0)
        {
            initialDistance = distance;
        }
        else
        {
            float _zoomRatio = zoomRatio > 0 ? zoomRatio : 0.9f;
            // viewSize is the visible height per unit of distance. fieldOfView / 360 * PI is half
            // the vertical angle in radians, so twice its tangent, scaled by the zoom ratio
            // (default 0.9), leaves a margin around the bounds.
            float viewSize = 2f * Mathf.Tan(mainCamera.fieldOfView / 360f * Mathf.PI) * _zoomRatio;

            // d1 fits the height, and d2 fits the width by converting it through the screen aspect
            // h / w.
            float d1 = (maxY - minY) / viewSize;
            float d2 = (maxX - minX) * h / (viewSize * w);

            // Example: fov 60 gives a viewSize of 2 × tan 30° × 0.9 ≈ 1.039. A box 1.7 high, 0.5
            // wide and 0.3 deep on a 1080×1920 screen gives d1 ≈ 1.64 and d2 ≈ 0.86, so the
            // distance is 1.64 + 0.15 ≈ 1.79. With no renderers every size is zero and the
            // distance becomes 0.
            initialDistance = Mathf.Max(d2, d1) + (maxZ - minZ) * 0.5f;
        }

        Reset();
    }

    public void Reset()
    {
        // Any rotation, zoom or pan made by gestures since the last call is dropped here.
        cameraRotation.transform.localRotation = initialRotation;
        cameraDistance.transform.localPosition = new Vector3(0, 0, -initialDistance);
        cameraOffset.transform.localPosition = offset;
    }

    public void ResetVerticalAngle()
    {
        // Levels the pitch while keeping yaw and roll.
        var euler = cameraRotation.transform.localEulerAngles;
        euler.x = 0f;
        cameraRotation.transform.localEulerAngles = euler;
    }

    public void OnUpdateMode()
    {
        // Enables exactly the action map that matches the mode and disables the others; a mode
        // matching none of the three leaves all of them disabled.
        EditMode mode = scene.GetMode();

        if(mode == EditMode.Camera)
        {
            control.Camera.Enable();
        }
        else
        {
            control.Camera.Disable();
        }

        if(mode == EditMode.RoomItem)
        {
            control.RoomItem.Enable();
        }
        else
        {
            control.RoomItem.Disable();
        }

        if(mode == EditMode.Background)
        {
            control.Background.Enable();
        }
        else
        {
            control.Background.Disable();
        }
    }


    #region Camera Actions
    
    void OnRotate(InputAction.CallbackContext context)
    {
        if(isMoving || isScaling)
            return;

        Vector2 angles = context.ReadValue<Vector2>();

        var r = cameraRotation.transform.localEulerAngles;

        // localEulerAngles reports pitch in [0, 360), so angles just above 0 and just below 360
        // lie on either side of level. Under 90 the new pitch is capped at 89.9, otherwise it is
        // raised to at least 270, which keeps it within a quarter turn of level; a result that
        // crosses 0 wraps when assigned. Example: pitch 85 with vertical input -10 gives 95,
        // capped to 89.9; pitch 275 with input 10 gives 265, raised to 270.
        if(allowsRotateVertically)
        {
            float v = r.x - angles.y;
            
            if(r.x < 90f)
            {
                v = Mathf.Min(v, 89.9f);
            }
            else
            {
                v = Mathf.Max(v, 270f);
            }

            r.x = v;
        }
        else
        {
            r.x = 0f;
        }
        
        // % keeps yaw under 360 in magnitude, and a negative result is still a valid angle when
        // assigned.
        r.y = (r.y + angles.x) % 360f;

        cameraRotation.transform.localEulerAngles = r;
    }

    void OnStartScale(InputAction.CallbackContext context)
    {
        // Records the pinch baseline as the current negative z in its own field, leaving Reset's
        // positive initialDistance as it is, so OnScale works from where the camera is now.
        initialScaleZ = cameraDistance.transform.localPosition.z;
        isScaling = true;
    }

    void OnCancelScale(InputAction.CallbackContext context)
    {
        isScaling = false;
    }


    void OnScale(InputAction.CallbackContext context)
    {
        if(isMoving)
            return;

        isScaling = true;

        float input = context.ReadValue<float>();

        // A zero or negative factor is dropped, which also avoids a division by zero below.
        if(input <= 0)
        {
            return;
        }

        var d = cameraDistance.transform.localPosition;
        // The pinch factor divides the starting z, so a factor above 1 brings the camera closer.
        // Example: start z -8 with factor 2 gives -4; factor 0.2 gives -40, clamped to -30.
        d.z = Mathf.Clamp(initialScaleZ / input, -maxDistance, -minDistance);
        cameraDistance.transform.localPosition = d;
    }

    void OnStartMove(InputAction.CallbackContext context)
    {
        isMoving = true;
    }

    void OnCancelMove(InputAction.CallbackContext context)
    {
        isMoving = false;
    }

    void OnMove(InputAction.CallbackContext context)
    {
        isMoving = true;

        Vector2 d = context.ReadValue<Vector2>();
        
        float scale = Mathf.Abs(cameraDistance.transform.localPosition.z);

        // A zero distance falls back to 1 so that panning still moves the rig.
        if(scale == 0f) {
            scale = 1f;
        }

        // ratio is world units per screen pixel at the current distance: the visible height
        // 2·z·tan(fov/2) divided by Screen.height. Example: distance 8, fov 60 and a 1920 px
        // screen give about 0.0048, so a 100 px drag pans about 0.48.
        float ratio = scale * Mathf.Tan(mainCamera.fieldOfView / 360f * Mathf.PI) * 2f / Screen.height;

        var pos = cameraOffset.transform.localPosition;
        // The offset moves opposite to the drag delta.
        pos.x -= d.x * ratio;
        pos.y -= d.y * ratio;
        cameraOffset.transform.localPosition = pos;
    }


    void OnPointerMove(InputAction.CallbackContext context)
    {
        pointerPos = context.ReadValue<Vector2>();

        // The long-press hit test runs on the first pointer move after the press starts, at that
        // position, which is also recorded as the start point for the drift check.
        if(isStartPressing)
        {
            isStartPressing = false;
            RoomItem item = GetFirstRoomItemInCurrentPoint(pointerPos);
            if(item != null)
            {
                isPressing = true;
                pressStartPos = pointerPos;
            }
        }
    }

    void OnRoomItemStartEdit(InputAction.CallbackContext context)
    {
        isStartPressing = true;
    }

    void OnRoomItemEdit(InputAction.CallbackContext context)
    {
        if(!isPressing)
            return;

        // Called without a position, this reads the device pointer and overwrites pointerPos, so
        // the drift below is measured to where the pointer is now.
        RoomItem item = GetFirstRoomItemInCurrentPoint();
        if(item == null)
        {
            return;
        }
        float distance = Vector2.Distance(pressStartPos, pointerPos);
        // Only a press that stayed within the density-scaled threshold switches the scene to room
        // item mode.
        if(distance < longPressDistanceThreshold * GlobalSettings.density)
        {
            scene.SetMode(EditMode.RoomItem);
        }
    }

    void OnRoomItemCancelEdit(InputAction.CallbackContext context)
    {
        isPressing = false;
    }

    #endregion


    #region RoomItem Actions

    void OnRoomItemStartRotate(InputAction.CallbackContext context)
    {
        // Each rotate or scale start reselects whatever item is under the pointer, which may be
        // null, and records its baseline.
        selectedRoomItem = GetFirstRoomItemInCurrentPoint();
        if(selectedRoomItem == null)
            return;

        initialItemRotate = selectedRoomItem.transformNode.localEulerAngles.z;
    }

    void OnRoomItemRotate(InputAction.CallbackContext context)
    {
        if(selectedRoomItem == null)
            return;

        float input = context.ReadValue<float>();
        if(input < -10f)
            return;

        Transform n = selectedRoomItem.transformNode;
        Vector3 euler = n.localEulerAngles;
        // input is read as radians and added to the starting z angle; values below -10 are dropped
        // above.
        euler.z = initialItemRotate + input * Mathf.Rad2Deg;
        n.localEulerAngles = euler;

        selectedRoomItem.UpdateCloseButton();
    }

    void OnRoomItemStartScale(InputAction.CallbackContext context)
    {
        selectedRoomItem = GetFirstRoomItemInCurrentPoint();
        if(selectedRoomItem == null)
            return;

        var scale = selectedRoomItem.transformNode.localScale;
        initialItemScale = new Vector2(scale.x, scale.y);
    }

    void OnRoomItemScale(InputAction.CallbackContext context)
    {
        if(selectedRoomItem == null)
            return;

        float input = context.ReadValue<float>();
        if(input <= 0)
        {
            return;
        }

        Transform n = selectedRoomItem.transformNode;
        var scale = n.localScale;

        // Only x and y scale by the factor, and z keeps its value. Example: a baseline of 1.5 with
        // a factor of 2 gives 3.
        scale.x = initialItemScale.x * input;
        scale.y = initialItemScale.y * input;
        n.localScale = scale;

        selectedRoomItem.UpdateCloseButton();
    }

    void OnRoomItemStartMove(InputAction.CallbackContext context)
    {
        // An item that is already selected, for example by a rotate or scale start, is kept, and
        // OnBeginMove is not called for it here.
        if(selectedRoomItem != null) {
            return;
        }

        RoomItem item = GetFirstRoomItemInCurrentPoint();
        if(item == null) {
            return;
        }

        Vector2 pos = context.ReadValue<Vector2>();
        item.OnBeginMove(pos);
        
        selectedRoomItem = item;
    }
    
    void OnRoomItemMove(InputAction.CallbackContext context)
    {   
        if(selectedRoomItem == null)
            return;

        Vector2 pos = context.ReadValue<Vector2>();

        // record from one touch to many touch
        if(Touchscreen.current != null){
            // When the number of pressed touches changes, the drag is ended and begun again at the
            // current reading, so the item is re-anchored there rather than the jump between
            // readings counting as movement.
            int i = getTouchCount();
            if(i != prevTouchCount){
                prevTouchCount = i;
                
                selectedRoomItem.OnEndMove();
                selectedRoomItem.OnBeginMove(pos);
            }
        }

        selectedRoomItem.OnMove(pos);
    }

    void OnRoomItemEndMove(InputAction.CallbackContext context)
    {
        if(selectedRoomItem == null)
            return;

        selectedRoomItem.OnEndMove();
        // Clearing the selection reports an empty id to NativeAPI and lets the next move start
        // pick a new item.
        selectedRoomItem = null;
    }

    public void OnTapRoomItemClose(string id)
    {
        // Removal is handed to the scene by id.
        scene.RemoveRoomItem(id);
    }

    #endregion

    #region Background Image Actions

    void OnBackgroundStartMove(InputAction.CallbackContext context)
    {
        // Every background handler does nothing while the background image's object is inactive.
        if(!scene.backgroundImage.gameObject.activeSelf)
            return;

        Vector2 pos = context.ReadValue<Vector2>();
        scene.backgroundImage.OnBeginMove(pos);
    }

    void OnBackgroundMove(InputAction.CallbackContext context)
    {
        var item = scene.backgroundImage;

        if(!item.gameObject.activeSelf)
            return;

        Vector2 pos = context.ReadValue<Vector2>();
        

        // record from one touch to many touch
        if(Touchscreen.current != null){
            // Same re-anchoring as for room item moves, sharing prevTouchCount with them.
            int i = getTouchCount();
            if(i != prevTouchCount){
                prevTouchCount = i;
                item.OnEndMove();
                item.OnBeginMove(pos);
            }
        }

        item.OnMove(pos);
    }

    void OnBackgroundEndMove(InputAction.CallbackContext context)
    {
        var item = scene.backgroundImage;
        if(!item.gameObject.activeSelf)
            return;

        item.OnEndMove();
    }

    void OnBackgroundStartScale(InputAction.CallbackContext context)
    {
        var item = scene.backgroundImage;

        if(!item.gameObject.activeSelf)
            return;

        var scale = item.transformNode.localScale;
        // Only the x scale is kept as the baseline, because SetScale receives a single factor.
        initialBackgroundScale = scale.x;
    }

    void OnBackgroundScale(InputAction.CallbackContext context)
    {
        var item = scene.backgroundImage;

        if(!item.gameObject.activeSelf)
            return;

        float input = context.ReadValue<float>();
        if(input <= 0)
        {
            return;
        }

        // Example: a baseline of 1.2 with a pinch factor of 1.5 gives 1.8.
        float scale = initialBackgroundScale * input;
        item.SetScale(scale);
    }

    void OnBackgroundEndScale(InputAction.CallbackContext context)
    {
        var item = scene.backgroundImage;

        if(!item.gameObject.activeSelf)
            return;
        
        var scale = item.transformNode.localScale;
        // The final x scale is sent to NativeAPI as a string once the pinch ends.
        NativeAPI.unityDidChangeBackgroundScale(scale.x.ToString());
    }

    #endregion

    #region Utilities

    Vector2 getCurrentPointerPos()
    {
        // The mouse wins when present. Otherwise the result is the average of the pressed touches
        // among the first two, so (100,200) and (300,400) give (200,300); no pressed touch, or no
        // device, gives zero.
        if(Mouse.current != null)
        {
            return Mouse.current.position.ReadValue();
        }

        if(Touchscreen.current != null)
        {
            int touchCount = 0;
            Vector2 touchPositions = Vector2.zero;
            for(int i = 0; i < 2; i++)
            {
                TouchControl t = Touchscreen.current.touches[i];
                if(t.press.isPressed)
                {
                    touchPositions += t.position.ReadValue();
                    touchCount++;
                }
            }
            if(touchCount == 0)
            {
                return Vector2.zero;
            }
            return touchPositions / touchCount;
        }

        return Vector2.zero;
    }

    int getTouchCount()
    {
        if(Touchscreen.current == null)
        {
            return 0;
        }

        int touchCount = 0;
        // Only the first two touches are checked, so the count is 0, 1 or 2.
        for(int i = 0; i < 2; i++)
        {
            TouchControl t = Touchscreen.current.touches[i];
            if(t.press.isPressed)
            {
                touchCount++;
            }
        }

        return touchCount;
    }

    RoomItem GetFirstRoomItemInCurrentPoint(Vector2? pos=null)
    {
        // Hit-tests the UI at pos, or at the current pointer when pos is null, and stores the
        // tested point in pointerPos.
        pointerPos = pos ?? getCurrentPointerPos();

        Vector3 p = new Vector3(pointerPos.x, pointerPos.y, Camera.main.nearClipPlane);

        PointerEventData eventData = new PointerEventData(EventSystem.current);
        eventData.position = p;
        List<RaycastResult> results = new List<RaycastResult>();

        foregroundRaycaster.Raycast(eventData, results);

        // The background raycaster is tried only when the foreground one hits nothing.
        if(results.Count <= 0)
        {
            backgroundRaycaster.Raycast(eventData, results);
        }

        foreach(RaycastResult result in results)
        {
            // Only hits on objects named ImageNode or VideoNode count, and the RoomItem must sit
            // exactly five parents above them; the first such hit in result order wins.
            if(result.gameObject.name == "ImageNode" || result.gameObject.name == "VideoNode")
            {
                var t = result.gameObject.transform.parent.parent.parent.parent.parent;
                RoomItem item = t.GetComponent<RoomItem>();
                if(item != null)
                {
                    return item;
                }
            }
        }

        return null;
    }

    # endregion
}
