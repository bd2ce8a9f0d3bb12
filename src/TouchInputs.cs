/*
 * Builds the touch gestures in code as three separate action maps, one for each set of gestures
 * that an edit mode turns on. Each two-touch gesture is a single Value action whose composite,
 * named only by string, combines both touch slots into the gesture's value. The camera map adds a
 * held press and the primary touch's position. Every map is created with its wrapper object and
 * stays disabled until Enable is called.
 */
using UnityEngine.InputSystem;

/// <summary>
/// The project's touch action maps, as the Input System generates them from the actions asset, in
/// their plainest form. Each map is enabled and disabled on its own; the composite parts touch0 and
/// touch1 read the screen's first two touches.
/// </summary>
public class TouchInputs
{
    public CameraActions Camera { get; } = new CameraActions();
    public RoomItemActions RoomItem { get; } = new RoomItemActions();
    public BackgroundActions Background { get; } = new BackgroundActions();

    /// <summary>
    /// Both parts are bound by path alone, so the composite sees whatever the first two touch slots
    /// hold, whichever fingers those are.
    /// </summary>
    static InputAction AddTwoTouchAction(InputActionMap map, string name, string composite)
    {
        InputAction action = map.AddAction(name, InputActionType.Value);
        action.AddCompositeBinding(composite)
            .With("touch0", "<Touchscreen>/touch0")
            .With("touch1", "<Touchscreen>/touch1");
        return action;
    }

    public class CameraActions
    {
        /// <summary>
        /// Each wrapper owns its map, and Enable and Disable switch only that map, so turning one
        /// mode's map on leaves the others as they were.
        /// </summary>
        readonly InputActionMap map = new InputActionMap("Camera");
        public InputAction Rotate { get; }
        public InputAction Scale { get; }
        public InputAction Move { get; }
        public InputAction RoomItemEdit { get; }
        public InputAction PointerMove { get; }

        public CameraActions()
        {
            Rotate = AddTwoTouchAction(map, "Rotate", "SingleSwipeComposite");
            Scale = AddTwoTouchAction(map, "Scale", "PinchComposite");
            Move = AddTwoTouchAction(map, "Move", "MultiSwipeComposite");
            // PointerMove follows RoomItemEdit, so the press has started when its position arrives.
            RoomItemEdit = map.AddAction("RoomItemEdit", InputActionType.Button, "<Touchscreen>/primaryTouch/press", "Hold");
            PointerMove = map.AddAction("PointerMove", InputActionType.Value, "<Touchscreen>/primaryTouch/position");
        }

        public void Enable() { map.Enable(); }
        public void Disable() { map.Disable(); }
    }

    public class RoomItemActions
    {
        readonly InputActionMap map = new InputActionMap("RoomItem");
        public InputAction Rotate { get; }
        public InputAction Scale { get; }
        public InputAction Move { get; }

        public RoomItemActions()
        {
            Rotate = AddTwoTouchAction(map, "Rotate", "RotateComposite");
            Scale = AddTwoTouchAction(map, "Scale", "PinchComposite");
            Move = AddTwoTouchAction(map, "Move", "SingleSwipePointComposite");
        }

        public void Enable() { map.Enable(); }
        public void Disable() { map.Disable(); }
    }

    public class BackgroundActions
    {
        readonly InputActionMap map = new InputActionMap("Background");
        public InputAction Scale { get; }
        public InputAction Move { get; }

        public BackgroundActions()
        {
            Scale = AddTwoTouchAction(map, "Scale", "PinchComposite");
            Move = AddTwoTouchAction(map, "Move", "SingleSwipePointComposite");
        }

        public void Enable() { map.Enable(); }
        public void Disable() { map.Disable(); }
    }
}
