/*
 * Outgoing notifications from the Unity side, gathered as static methods that scene code calls,
 * such as RoomVideo reporting player state and playback time. In the code shown, each method only
 * writes its arguments to the Unity log, and viewWillUpdate does nothing.
 */
using UnityEngine;

public class NativeAPI {
    public static void viewWillUpdate() {
    }
    public static void unityDidChangeMode(string mode) {
        Debug.Log("unityDidChangeMode: " + mode);
    }
    public static void unityDidLoadModel(string path, string error) {
        Debug.Log("unityDidLoadModel: " + path + ", " + error);
    }
    public static void unityDidLoadMotion(string path, string error) {
        Debug.Log("unityDidLoadMotion: " + path + ", " + error);
    }
    public static void unityDidSelectRoomItem(string itemId) {
        Debug.Log("unityDidSelectRoomItem: " + itemId);
    }
    public static void unityDidRemoveRoomItem(string itemId) {
        Debug.Log("unityDidRemoveRoomItem: " + itemId);
    }
    public static void unityDidChangeBackgroundPosition(string pos) {
        Debug.Log("unityDidChangeBackgroundPosition: " + pos);
    }
    public static void unityDidChangeBackgroundScale(string scale) {
        Debug.Log("unityDidChangeBackgroundScale: " + scale);
    }
    /// <summary>
    /// Only the state is written; the item id is taken but is not part of the log line.
    /// </summary>
    public static void unityDidChangePlayerState(string itemId, string state) {
        Debug.Log("State: " + state);
    }
    public static void unityDidChangePlayerTime(string itemId, double time, double duration) {
        Debug.Log("unityDidChangePlayerTime: " + itemId + ", " + time + ", " + duration);
    }
}
