// The front camera's face tracking: the face manager on deviceCamera, and its input line
// `face <pitch> <yaw> <roll> [Location=value …]` (head angles in degrees, ARKit coefficients 0…1).
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.XR.ARFoundation;
using UnityEngine.XR.ARKit;

/// <summary>The input lines that stand for devices; each device's file adds its part.</summary>
public static partial class Lines
{
    internal static void Devices(Stage stage)
    {
        stage.DeviceCamera.AddComponent<ARFaceManager>();
    }

    internal static void Face(Stage stage, string[] words)
    {
        var angles = new float[3];
        var seen = new Dictionary<ARKitBlendShapeLocation, float>();
        bool ok = words.Length >= 4;
        for (int i = 1; ok && i < words.Length; i++)
        {
            var pair = words[i].Split('=');
            ok = i < 4 ? pair.Length == 1 && Number(pair[0], out angles[i - 1])
                : pair.Length == 2 && Enum.TryParse(pair[0], out ARKitBlendShapeLocation location) &&
                  Number(pair[1], out float value) && seen.TryAdd(location, value);
        }
        if (!ok)
        {
            Debug.Log("Usage: face <pitch> <yaw> <roll> [Location=value …] (ARKit blend-shape locations)");
            return;
        }
        stage.DeviceCamera.GetComponent<ARFaceManager>().Track(new Vector3(angles[0], angles[1], angles[2]), seen);
    }

    static bool Number(string text, out float value) =>
        float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
}
