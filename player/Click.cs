// The mouse's input line for IMGUI buttons: `click <x> <y>` in GUI coordinates (origin top left), seen
// by the OnGUI pass of the next frame.
using System.Globalization;
using UnityEngine;

public static partial class Lines
{
    internal static void Click(Stage stage, string[] words)
    {
        if (words.Length == 3 && float.TryParse(words[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float x) &&
            float.TryParse(words[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float y))
        {
            GUI.Click(new Vector2(x, y));
        }
        else Debug.Log("Usage: click <x> <y>");
    }
}
