/// <summary>
/// How Scene.SetCameraFocus frames the avatar.
/// </summary>
public enum FocusMode {
    Face,
    Fullbody,
}
