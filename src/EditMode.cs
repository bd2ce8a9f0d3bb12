/// <summary>
/// Which gestures are live: each mode enables its own action map in CameraController.
/// </summary>
public enum EditMode {
    Disabled,
    Camera,
    RoomItem,
    Background,
}
