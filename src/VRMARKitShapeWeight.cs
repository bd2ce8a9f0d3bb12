/*
 * Holds two lookup tables that turn ARKit face-tracking blend-shape locations into VRM blend-shape
 * keys, each key paired with a min/max range and a mouth flag. The first table covers 17 locations
 * and sends them onto the standard VRM presets, so several locations share one preset. The second
 * is built when the type initializes, from a 52-entry name table. It maps every listed location to
 * a name-based key of the same name with a 0 to 1 range. All the fields are static readonly, but
 * the dictionaries and arrays inside them stay mutable, so a caller that edits them changes the
 * mapping for every user.
 */
using System.Collections.Generic;
using VRM;
using UnityEngine.XR.ARKit;

/// <summary>
/// One target of an ARKit location: the VRM key to drive plus the bounds and flag that go with it.
/// Being a struct, a copy read out of an array is independent of the stored element.
/// </summary>
public struct VRMARKitShapeWeight
{
    /// <summary>
    /// A preset key in the first table, or a name-based key from CreateUnknown in the perfect-sync
    /// table.
    /// </summary>
    public BlendShapeKey key;
    /// <summary>
    /// The minimum is -0.05 for every Joy and Fun entry in the preset table and 0 for all other
    /// entries in both tables.
    /// </summary>
    public float minValue;
    /// <summary>
    /// The maximum is 1 only for the blink and JawOpen entries and every perfect-sync entry; the
    /// other mouth shapes stop at 0.5 and the Joy and Fun entries at 0.1.
    /// </summary>
    public float maxValue;
    public bool isMouth;

    public static readonly Dictionary<ARKitBlendShapeLocation, VRMARKitShapeWeight[]>
        vrmARKitShapeMappings = new Dictionary<ARKitBlendShapeLocation, VRMARKitShapeWeight[]> {
        {
            ARKitBlendShapeLocation.CheekSquintLeft, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight {
                    // Cheek squint and mouth smile on both sides all feed the single Joy preset,
                    // so left and right are not kept apart on the VRM side.
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.Joy),
                    minValue = -0.05f,
                    maxValue = 0.1f,
                    isMouth = false,
                },
            }
        },
        {
            ARKitBlendShapeLocation.CheekSquintRight, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight {
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.Joy),
                    minValue = -0.05f,
                    maxValue = 0.1f,
                    isMouth = false,
                },
            }
        },
        {
            ARKitBlendShapeLocation.EyeBlinkLeft, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight {
                    // The blinks are the only entries that keep sides separate, using the per-eye
                    // Blink_L and Blink_R presets over the full 0 to 1 range.
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.Blink_L),
                    minValue = 0,
                    maxValue = 1,
                    isMouth = false,
                },
            }
        },
        {
            ARKitBlendShapeLocation.EyeBlinkRight, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight {
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.Blink_R),
                    minValue = 0,
                    maxValue = 1,
                    isMouth = false,
                },
            }
        },
        {
            ARKitBlendShapeLocation.EyeSquintLeft, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    // Eye squint drives the Fun preset with the same -0.05 to 0.1 range as the Joy
                    // entries.
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.Fun),
                    minValue = -0.05f,
                    maxValue = 0.1f,
                    isMouth = false,
                },
            }
        },
        {
            ARKitBlendShapeLocation.EyeSquintRight, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.Fun),
                    minValue = -0.05f,
                    maxValue = 0.1f,
                    isMouth = false,
                },
            }
        },
        {
            ARKitBlendShapeLocation.JawOpen, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    // JawOpen is the only mouth entry with a maximum of 1, and it targets O rather
                    // than A.
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.O),
                    minValue = 0,
                    maxValue = 1,
                    isMouth = true,
                },
            }
        },
        {
            ARKitBlendShapeLocation.MouthFunnel, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    // Funnel and pucker both target U, so the U key has two source locations.
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.U),
                    minValue = 0,
                    maxValue = 0.5f,
                    isMouth = true,
                },
            }
        },
        {
            ARKitBlendShapeLocation.MouthLowerDownLeft, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.E),
                    minValue = 0,
                    maxValue = 0.5f,
                    isMouth = true,
                },
            }
        },
        {
            ARKitBlendShapeLocation.MouthLowerDownRight, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.E),
                    minValue = 0,
                    maxValue = 0.5f,
                    isMouth = true,
                },

            }
        },
        {
            ARKitBlendShapeLocation.MouthPucker, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.U),
                    minValue = 0,
                    maxValue = 0.5f,
                    isMouth = true,
                },
            }
        },
        {
            ARKitBlendShapeLocation.MouthSmileLeft, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.Joy),
                    minValue = -0.05f,
                    maxValue = 0.1f,
                    isMouth = false,
                },
            }
        },
        {
            ARKitBlendShapeLocation.MouthSmileRight, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.Joy),
                    minValue = -0.05f,
                    maxValue = 0.1f,
                    isMouth = false,
                },
            }
        },
        {
            ARKitBlendShapeLocation.MouthStretchLeft, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.I),
                    minValue = 0,
                    maxValue = 0.5f,
                    isMouth = true,
                },
            }
        },
        {
            ARKitBlendShapeLocation.MouthStretchRight, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.I),
                    minValue = 0,
                    maxValue = 0.5f,
                    isMouth = true,
                },
            }
        },
        {
            ARKitBlendShapeLocation.MouthUpperUpLeft, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    // Raising the upper lip maps to A, with the same 0 to 0.5 range as the other
                    // non-jaw mouth entries.
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.A),
                    minValue = 0,
                    maxValue = 0.5f,
                    isMouth = true,
                },
            }
        },
        {
            ARKitBlendShapeLocation.MouthUpperUpRight, new VRMARKitShapeWeight[]
            {
                new VRMARKitShapeWeight
                {
                    key = BlendShapeKey.CreateFromPreset(BlendShapePreset.A),
                    minValue = 0,
                    maxValue = 0.5f,
                    isMouth = true,
                },
            }
        },
    };
    /// <summary>
    /// Maps 52 ARKit locations to strings identical to their enum member names. It is the only
    /// input of the perfect-sync table, so a location missing here gets no perfect-sync entry.
    /// </summary>
    public static readonly Dictionary<ARKitBlendShapeLocation, string> locationNameMap = new Dictionary<ARKitBlendShapeLocation, string>
    {
        {ARKitBlendShapeLocation.BrowDownLeft, "BrowDownLeft"},
        {ARKitBlendShapeLocation.BrowDownRight, "BrowDownRight"},
        {ARKitBlendShapeLocation.BrowInnerUp, "BrowInnerUp"},
        {ARKitBlendShapeLocation.BrowOuterUpLeft, "BrowOuterUpLeft"},
        {ARKitBlendShapeLocation.BrowOuterUpRight, "BrowOuterUpRight"},
        {ARKitBlendShapeLocation.CheekPuff, "CheekPuff"},
        {ARKitBlendShapeLocation.CheekSquintLeft, "CheekSquintLeft"},
        {ARKitBlendShapeLocation.CheekSquintRight, "CheekSquintRight"},
        {ARKitBlendShapeLocation.EyeBlinkLeft, "EyeBlinkLeft"},
        {ARKitBlendShapeLocation.EyeBlinkRight, "EyeBlinkRight"},
        {ARKitBlendShapeLocation.EyeLookDownLeft, "EyeLookDownLeft"},
        {ARKitBlendShapeLocation.EyeLookDownRight, "EyeLookDownRight"},
        {ARKitBlendShapeLocation.EyeLookInLeft, "EyeLookInLeft"},
        {ARKitBlendShapeLocation.EyeLookInRight, "EyeLookInRight"},
        {ARKitBlendShapeLocation.EyeLookOutLeft, "EyeLookOutLeft"},
        {ARKitBlendShapeLocation.EyeLookOutRight, "EyeLookOutRight"},
        {ARKitBlendShapeLocation.EyeLookUpLeft, "EyeLookUpLeft"},
        {ARKitBlendShapeLocation.EyeLookUpRight, "EyeLookUpRight"},
        {ARKitBlendShapeLocation.EyeSquintLeft, "EyeSquintLeft"},
        {ARKitBlendShapeLocation.EyeSquintRight, "EyeSquintRight"},
        {ARKitBlendShapeLocation.EyeWideLeft, "EyeWideLeft"},
        {ARKitBlendShapeLocation.EyeWideRight, "EyeWideRight"},
        {ARKitBlendShapeLocation.JawForward, "JawForward"},
        {ARKitBlendShapeLocation.JawLeft, "JawLeft"},
        {ARKitBlendShapeLocation.JawOpen, "JawOpen"},
        {ARKitBlendShapeLocation.JawRight, "JawRight"},
        {ARKitBlendShapeLocation.MouthClose, "MouthClose"},
        {ARKitBlendShapeLocation.MouthDimpleLeft, "MouthDimpleLeft"},
        {ARKitBlendShapeLocation.MouthDimpleRight, "MouthDimpleRight"},
        {ARKitBlendShapeLocation.MouthFrownLeft, "MouthFrownLeft"},
        {ARKitBlendShapeLocation.MouthFrownRight, "MouthFrownRight"},
        {ARKitBlendShapeLocation.MouthFunnel, "MouthFunnel"},
        {ARKitBlendShapeLocation.MouthLeft, "MouthLeft"},
        {ARKitBlendShapeLocation.MouthLowerDownLeft, "MouthLowerDownLeft"},
        {ARKitBlendShapeLocation.MouthLowerDownRight, "MouthLowerDownRight"},
        {ARKitBlendShapeLocation.MouthPressLeft, "MouthPressLeft"},
        {ARKitBlendShapeLocation.MouthPressRight, "MouthPressRight"},
        {ARKitBlendShapeLocation.MouthPucker, "MouthPucker"},
        {ARKitBlendShapeLocation.MouthRight, "MouthRight"},
        {ARKitBlendShapeLocation.MouthRollLower, "MouthRollLower"},
        {ARKitBlendShapeLocation.MouthRollUpper, "MouthRollUpper"},
        {ARKitBlendShapeLocation.MouthShrugLower, "MouthShrugLower"},
        {ARKitBlendShapeLocation.MouthShrugUpper, "MouthShrugUpper"},
        {ARKitBlendShapeLocation.MouthSmileLeft, "MouthSmileLeft"},
        {ARKitBlendShapeLocation.MouthSmileRight, "MouthSmileRight"},
        {ARKitBlendShapeLocation.MouthStretchLeft, "MouthStretchLeft"},
        {ARKitBlendShapeLocation.MouthStretchRight, "MouthStretchRight"},
        {ARKitBlendShapeLocation.MouthUpperUpLeft, "MouthUpperUpLeft"},
        {ARKitBlendShapeLocation.MouthUpperUpRight, "MouthUpperUpRight"},
        {ARKitBlendShapeLocation.NoseSneerLeft, "NoseSneerLeft"},
        {ARKitBlendShapeLocation.NoseSneerRight, "NoseSneerRight"},
        {ARKitBlendShapeLocation.TongueOut, "TongueOut"},
    };
    /// <summary>
    /// Builds one entry per locationNameMap pair, keyed by the same location. Each entry holds a
    /// single weight whose key is made by name through CreateUnknown, with range 0 to 1 and isMouth
    /// false. For example, MouthSmileLeft becomes a key named "MouthSmileLeft" rather than Joy.
    /// Each call returns a new dictionary.
    /// </summary>
    private static Dictionary<ARKitBlendShapeLocation, VRMARKitShapeWeight[]> createPerfectSyncWeights()
    {
        var weights = new Dictionary<ARKitBlendShapeLocation, VRMARKitShapeWeight[]>();
        foreach(var kv in locationNameMap)
        {
            // An indexer assignment, so a repeated location would overwrite rather than throw; the
            // source keys are unique, so each location ends with exactly one entry.
            weights[kv.Key] = new VRMARKitShapeWeight[]
            {
                new() { key = BlendShapeKey.CreateUnknown(kv.Value), minValue = 0, maxValue = 1, isMouth = false },
            };
        }
        return weights;
    }
    /// <summary>
    /// Static field initializers run in declaration order, so this field must stay below
    /// locationNameMap. Placed above it, the builder would iterate a null field and the type
    /// initializer would fail.
    /// </summary>
    public static readonly Dictionary<ARKitBlendShapeLocation, VRMARKitShapeWeight[]>
        vrmPerfectSyncARKitShapeMappings = createPerfectSyncWeights();
}
