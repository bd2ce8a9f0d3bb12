// The touchscreen's input lines: `touch <finger> <x> <y>` puts finger 0 or 1 down or moves it to screen
// pixels (origin bottom left), `release <finger>` lifts it; both take effect in the next frame.
using System.Globalization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

public static partial class Lines
{
    internal static void Touch(Stage stage, string[] words)
    {
        if (!Finger(words, 4, out int finger, out var position)) return;
        var phase = Touchscreen.current.touches[finger].press.isPressed ? TouchPhase.Moved : TouchPhase.Began;
        InputSystem.QueueStateEvent(Touchscreen.current, new TouchState { touchId = finger, phase = phase, position = position });
    }

    internal static void Release(Stage stage, string[] words)
    {
        if (!Finger(words, 2, out int finger, out _)) return;
        var position = Touchscreen.current.touches[finger].position.ReadValue();
        InputSystem.QueueStateEvent(Touchscreen.current, new TouchState { touchId = finger, phase = TouchPhase.Ended, position = position });
    }

    static bool Finger(string[] words, int count, out int finger, out Vector2 position)
    {
        position = Vector2.zero;
        if (words.Length == count && int.TryParse(words[1], out finger) && (finger == 0 || finger == 1) &&
            (count == 2 || float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out position.x) &&
                float.TryParse(words[3], NumberStyles.Float, CultureInfo.InvariantCulture, out position.y))) return true;
        finger = -1;
        Debug.Log("Usage: touch <finger 0|1> <x> <y> / release <finger 0|1>");
        return false;
    }
}
