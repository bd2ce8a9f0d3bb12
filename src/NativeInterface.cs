/*
 * Receives commands as string messages and forwards each one to the Scene component on the same
 * GameObject, which Start looks up. The scene field stays null until Start has run, so any call
 * that reaches it before then throws. Commands with several values pack them into one string
 * separated by '|' and parse numbers with the invariant culture, so a dot is always the decimal
 * mark. When there are too few fields the method returns without doing anything, and extra fields
 * are ignored. A malformed number makes the Parse call throw rather than being skipped.
 */
using System;
using System.Globalization;
using UnityEngine;

public class NativeInterface : MonoBehaviour {
    private Scene scene;
    // Start is called before the first frame update
    void Start() {
        scene = GetComponent<Scene>();
    }
    public void API_SetMode(string modeString) {
        EditMode mode;
        // This form of Enum.TryParse is case-sensitive and also accepts a numeric string. A name
        // it cannot match is dropped silently, and the scene keeps its current mode.
        bool res = Enum.TryParse(modeString, out mode);
        if (res) {
            scene.SetMode(mode);
        }
    }

    public void API_SetModel(string path) {
        scene.SetModel(path);
    }

    public void API_RemoveModel() {
        scene.RemoveModel();
    }

    public void API_Reset() {

        scene.Reset();
    }

    public void API_SetMotion(string path) {
        scene.SetMotion(path);
    }

    public void API_StopMotion() {
        scene.StopMotion();
    }

    public void API_SetBackgroundImage(string path) {
        scene.SetBackgroundImage(path);
    }

    public void API_SetBackgroundColor(string color) {
        // Expects "r|g|b|a", so "1|0.5|0|1" gives r 1, g 0.5, b 0, a 1. This method does not check
        // the range of the values.
        var c = color.Split('|');
        if (c.Length < 4) return;
        var r = float.Parse(c[0], CultureInfo.InvariantCulture);
        var g = float.Parse(c[1], CultureInfo.InvariantCulture);
        var b = float.Parse(c[2], CultureInfo.InvariantCulture);
        var a = float.Parse(c[3], CultureInfo.InvariantCulture);
        scene.SetBackgroundColor(r, g, b, a);
    }

    public void API_SetBackgroundPosition(string pos) {
        // Expects "x|y", so "12.5|-40" becomes Vector2(12.5, -40).
        var p = pos.Split('|');
        if (p.Length < 2) return;
        var x = float.Parse(p[0], CultureInfo.InvariantCulture);
        var y = float.Parse(p[1], CultureInfo.InvariantCulture);
        scene.SetBackgroundPosition(new Vector2(x, y));
    }

    public void API_SetBackgroundScale(string scale) {
        // Takes a single number with no separator, such as "1.5"; an empty string makes
        // float.Parse throw.
        var s = float.Parse(scale, CultureInfo.InvariantCulture);
        scene.SetBackgroundScale(s);
    }

    public void API_StartFaceTracking() {
        scene.StartFaceTracking();
    }

    public void API_StopFaceTracking() {
        scene.StopFaceTracking();
    }

    public void API_EnableCameraControl() {
        scene.EnableCameraControl();
    }

    public void API_DisableCameraControl() {
        scene.DisableCameraControl();
    }

    public void API_EnableRotateCameraVertically() {
        scene.EnableRotateCameraVertically();
    }

    public void API_DisableRotateCameraVertically() {
        scene.DisableRotateCameraVertically();
    }

    public void API_SetFieldOfView(string fovString) {
        var fov = float.Parse(fovString, CultureInfo.InvariantCulture);
        scene.SetFieldOfView(fov);
    }

    public void API_SetCameraFocus(string param) {
        // Expects "mode|followsFace", so "face|true" gives Face with following on. "body|true", or
        // any other first field, gives Fullbody.
        var p = param.Split('|');
        if (p.Length < 2) return;
        var modeString = p[0];
        // Only the exact lowercase "true" turns following the face on; anything else means off.
        var followsFace = p[1] == "true";
        FocusMode mode = FocusMode.Fullbody;
        if (modeString == "face")
            mode = FocusMode.Face;
        else
            mode = FocusMode.Fullbody;
        scene.SetCameraFocus(mode, followsFace);
    }

    public void API_ResetCamera() {
        scene.ResetCamera();
    }

    public void API_EnableRoomItemControl() {
        scene.EnableRoomItemControl();
    }

    public void API_DisableRoomItemControl() {
        scene.DisableRoomItemControl();
    }

    public void API_AddRoomImage(string param) {
        // Expects "itemId|path|foreground|hasCloseButton", where the flags are true only for exactly
        // "true". Because '|' is the separator, a path containing it is cut short.
        var p = param.Split('|');
        if (p.Length < 4) return;
        var itemId = p[0];
        var imageUrl = p[1];
        var foreground = p[2].Equals("true");
        var hasCloseButton = p[3].Equals("true");
        scene.AddRoomImage(itemId, imageUrl, foreground, hasCloseButton);
    }

    public void API_AddRoomVideo(string param) {
        // Uses the same "itemId|url|foreground|hasCloseButton" layout as API_AddRoomImage.
        var p = param.Split('|');
        if (p.Length < 4) return;
        var itemId = p[0];
        var videoUrl = p[1];
        var foreground = p[2].Equals("true");
        var hasCloseButton = p[3].Equals("true");
        scene.AddRoomVideo(itemId, videoUrl, foreground, hasCloseButton);
    }
    public void API_SetRoomVideoURL(string param) {
        // Expects "itemId|url"; only the text up to the next '|' is passed as the URL.
        var p = param.Split('|');
        if (p.Length < 2) return;
        var itemId = p[0];
        var videoUrl = p[1];
        scene.SetRoomVideoURL(itemId, videoUrl);
    }

    public void API_SetRoomVideoRotate(string param) {
        var p = param.Split('|');
        if (p.Length < 2) return;
        var itemId = p[0];
        // The angle must be a whole number such as "90", because "90.0" makes int.Parse throw.
        var angle = int.Parse(p[1], CultureInfo.InvariantCulture);
        scene.SetRoomVideoRotate(itemId, angle);
    }


    public void API_PlayRoomVideo(string itemId) {
        scene.PlayRoomVideo(itemId);
    }

    public void API_PauseRoomVideo(string itemId) {
        scene.PauseRoomVideo(itemId);
    }

    public void API_SeekRoomVideo(string param) {
        var p = param.Split('|');
        if (p.Length < 2) return;
        var itemId = p[0];
        // Expects "itemId|time", so "v1|12.5" passes 12.5 on as a double.
        var time = double.Parse(p[1], CultureInfo.InvariantCulture);
        scene.SeekRoomVideo(itemId, time);
    }

    public void API_SetRoomVideoVolume(string param) {
        var p = param.Split('|');
        if (p.Length < 2) return;
        var itemId = p[0];
        // Expects "itemId|volume"; this method passes the value on without checking its range.
        var volume = float.Parse(p[1], CultureInfo.InvariantCulture);
        scene.SetRoomVideoVolume(itemId, volume);
    }

    public void API_RemoveRoomItem(string itemId) {
        scene.RemoveRoomItem(itemId);
    }

    public void API_MoveRoomItemToForeground(string itemId) {
        scene.MoveRoomItemToForeground(itemId);
    }

    public void API_MoveRoomItemToBackground(string itemId) {
        scene.MoveRoomItemToBackground(itemId);
    }

    public void API_AddOverlay(string param) {
        // Expects "itemId|path"; as with the other '|' formats, text after a further '|' is lost.
        var p = param.Split('|');
        if (p.Length < 2) return;
        var itemId = p[0];
        var path = p[1];
        scene.AddOverlay(itemId, path);
    }

    public void API_UpdateOverlay(string itemId) {
        scene.UpdateOverlay(itemId);
    }

    public void API_RemoveOverlay(string itemId) {
        scene.RemoveOverlay(itemId);
    }

    public void API_FadeOverlay(string itemId) {
        scene.FadeOverlay(itemId);
    }

    public void API_SetDefaultPose() {
        scene.SetDefaultPose();
    }

    public void API_LoadVRM(string path) {
        scene.LoadVRM(path);
    }

    public void API_RemoveMotion() {
        scene.RemoveMotion();
    }

    public void API_LoadBackground(string path) {
        scene.LoadBackground(path);
    }

    public void API_SetDensity(string density) {
        // Density and quality are passed on as raw strings, and this method does not parse them.
        scene.SetDensity(density);
    }
    public void API_SetQuality(string quality) {
        scene.SetQuality(quality);
    }
    public void API_SetFrameRate(string frameRate) {
        // Takes whole numbers only, such as "60"; "59.94" makes int.Parse throw.
        var fps = int.Parse(frameRate, CultureInfo.InvariantCulture);
        scene.SetFrameRate(fps);
    }
}
