// Stand-in for the front camera's face tracking (AR Foundation's UnityEngine.XR.ARFoundation and ARKit's
// UnityEngine.XR.ARKit, only what Scene calls): the face manager raises one face update per tracked frame
// while its object is active; the ARKit subsystem hands over all 52 blend-shape coefficients of the face.
// Simpler than the real shapes: the subsystem takes the face itself and answers a plain array.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.XR.ARKit;

namespace UnityEngine.XR.ARFoundation
{
    /// <summary>A tracked face; its transform carries the head's rotation.</summary>
    public class ARFace : MonoBehaviour
    {
    }

    public struct ARFacesChangedEventArgs
    {
        public List<ARFace> updated;
    }

    public class ARFaceManager : MonoBehaviour
    {
        ARFace face;

        public event Action<ARFacesChangedEventArgs> facesChanged;
        public ARKitFaceSubsystem subsystem { get; } = new ARKitFaceSubsystem();

        /// <summary>
        /// Stand-in's own: one frame from the front camera, head angles in degrees (pitch, yaw, roll)
        /// and the coefficients seen (the others are 0). Dropped while the object is inactive.
        /// </summary>
        public void Track(Vector3 angles, IDictionary<ARKitBlendShapeLocation, float> seen)
        {
            if (!isActiveAndEnabled) return;
            if (face == null)
            {
                face = new GameObject("ARFace", typeof(ARFace)).GetComponent<ARFace>();
                face.transform.SetParent(transform, false);
            }
            face.transform.localRotation = Quaternion.Euler(angles);
            subsystem.coefficients = Enum.GetValues<ARKitBlendShapeLocation>()
                .Select(l => new ARKitBlendShapeCoefficient { blendShapeLocation = l, coefficient = seen.TryGetValue(l, out var v) ? v : 0 })
                .ToArray();
            facesChanged?.Invoke(new ARFacesChangedEventArgs { updated = new List<ARFace> { face } });
        }
    }
}

namespace UnityEngine.XR.ARKit
{
    public enum ARKitBlendShapeLocation
    {
        BrowDownLeft, BrowDownRight, BrowInnerUp, BrowOuterUpLeft, BrowOuterUpRight, CheekPuff,
        CheekSquintLeft, CheekSquintRight, EyeBlinkLeft, EyeBlinkRight, EyeLookDownLeft,
        EyeLookDownRight, EyeLookInLeft, EyeLookInRight, EyeLookOutLeft, EyeLookOutRight,
        EyeLookUpLeft, EyeLookUpRight, EyeSquintLeft, EyeSquintRight, EyeWideLeft, EyeWideRight,
        JawForward, JawLeft, JawOpen, JawRight, MouthClose, MouthDimpleLeft, MouthDimpleRight,
        MouthFrownLeft, MouthFrownRight, MouthFunnel, MouthLeft, MouthLowerDownLeft,
        MouthLowerDownRight, MouthPressLeft, MouthPressRight, MouthPucker, MouthRight,
        MouthRollLower, MouthRollUpper, MouthShrugLower, MouthShrugUpper, MouthSmileLeft,
        MouthSmileRight, MouthStretchLeft, MouthStretchRight, MouthUpperUpLeft, MouthUpperUpRight,
        NoseSneerLeft, NoseSneerRight, TongueOut
    }

    public struct ARKitBlendShapeCoefficient
    {
        public ARKitBlendShapeLocation blendShapeLocation;
        public float coefficient;
    }

    public class ARKitFaceSubsystem
    {
        internal ARKitBlendShapeCoefficient[] coefficients;

        public ARKitBlendShapeCoefficient[] GetBlendShapeCoefficients(UnityEngine.XR.ARFoundation.ARFace face) => coefficients;
    }
}
