/*
 * Converts glTF animations loaded through UniGLTF into legacy, looping Unity AnimationClips that
 * drive a humanoid rig. ConvertAnimationClip walks each channel, maps the glTF node to a humanoid
 * bone through humanoidBoneMap and the root's Animator, and builds that bone's path relative to
 * the root. It then hands the sampler's times and values to SetAnimationCurve together with a
 * per-channel ReverseFunc callback that converts each sample. SetAnimationCurve decodes keys
 * according to the interpolation mode, passes each converted sample back as "last" for the next
 * call, and binds one curve per property name. Rotation conversion reads per-bone corrections from
 * a VRMAdjustor component on the same root and uses GetShortest to keep quaternion signs
 * continuous.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UniGLTF;
using VRMShaders;
using System.Linq;

public static class MotionImporter
{
    /// <summary>
    /// Keys are glTF node names. GetHumanoidBone returns null for any node absent from this table,
    /// so channels on such nodes are dropped in ConvertAnimationClip before any curve is built.
    /// </summary>
    public static Dictionary<string, HumanBodyBones> humanoidBoneMap = new Dictionary<string, HumanBodyBones>
    {
        {"mixamorig_Hips", HumanBodyBones.Hips},
        {"mixamorig_LeftUpLeg", HumanBodyBones.LeftUpperLeg},
        {"mixamorig_RightUpLeg", HumanBodyBones.RightUpperLeg},
        {"mixamorig_LeftLeg", HumanBodyBones.LeftLowerLeg},
        {"mixamorig_RightLeg", HumanBodyBones.RightLowerLeg},
        {"mixamorig_LeftFoot", HumanBodyBones.LeftFoot},
        {"mixamorig_RightFoot", HumanBodyBones.RightFoot},
        {"mixamorig_Spine", HumanBodyBones.Spine},
        {"mixamorig_Spine1", HumanBodyBones.Chest},
        {"mixamorig_Spine2", HumanBodyBones.UpperChest},
        {"mixamorig_Neck", HumanBodyBones.Neck},
        {"mixamorig_Head", HumanBodyBones.Head},
        {"mixamorig_LeftShoulder", HumanBodyBones.LeftShoulder},
        {"mixamorig_RightShoulder", HumanBodyBones.RightShoulder},
        {"mixamorig_LeftArm", HumanBodyBones.LeftUpperArm},
        {"mixamorig_RightArm", HumanBodyBones.RightUpperArm},
        {"mixamorig_LeftForeArm", HumanBodyBones.LeftLowerArm},
        {"mixamorig_RightForeArm", HumanBodyBones.RightLowerArm},
        {"mixamorig_LeftHand", HumanBodyBones.LeftHand},
        {"mixamorig_RightHand", HumanBodyBones.RightHand},
        {"mixamorig_LeftToeBase", HumanBodyBones.LeftToes},
        {"mixamorig_RightToeBase", HumanBodyBones.RightToes},
        {"mixamorig_LeftHandThumb1", HumanBodyBones.LeftThumbProximal},
        {"mixamorig_LeftHandThumb2", HumanBodyBones.LeftThumbIntermediate},
        {"mixamorig_LeftHandThumb3", HumanBodyBones.LeftThumbDistal},
        {"mixamorig_LeftHandIndex1", HumanBodyBones.LeftIndexProximal},
        {"mixamorig_LeftHandIndex2", HumanBodyBones.LeftIndexIntermediate},
        {"mixamorig_LeftHandIndex3", HumanBodyBones.LeftIndexDistal},
        {"mixamorig_LeftHandMiddle1", HumanBodyBones.LeftMiddleProximal},
        {"mixamorig_LeftHandMiddle2", HumanBodyBones.LeftMiddleIntermediate},
        {"mixamorig_LeftHandMiddle3", HumanBodyBones.LeftMiddleDistal},
        {"mixamorig_LeftHandRing1", HumanBodyBones.LeftRingProximal},
        {"mixamorig_LeftHandRing2", HumanBodyBones.LeftRingIntermediate},
        {"mixamorig_LeftHandRing3", HumanBodyBones.LeftRingDistal},
        {"mixamorig_LeftHandPinky1", HumanBodyBones.LeftLittleProximal},
        {"mixamorig_LeftHandPinky2", HumanBodyBones.LeftLittleIntermediate},
        {"mixamorig_LeftHandPinky3", HumanBodyBones.LeftLittleDistal},
        {"mixamorig_RightHandThumb1", HumanBodyBones.RightThumbProximal},
        {"mixamorig_RightHandThumb2", HumanBodyBones.RightThumbIntermediate},
        {"mixamorig_RightHandThumb3", HumanBodyBones.RightThumbDistal},
        {"mixamorig_RightHandIndex1", HumanBodyBones.RightIndexProximal},
        {"mixamorig_RightHandIndex2", HumanBodyBones.RightIndexIntermediate},
        {"mixamorig_RightHandIndex3", HumanBodyBones.RightIndexDistal},
        {"mixamorig_RightHandMiddle1", HumanBodyBones.RightMiddleProximal},
        {"mixamorig_RightHandMiddle2", HumanBodyBones.RightMiddleIntermediate},
        {"mixamorig_RightHandMiddle3", HumanBodyBones.RightMiddleDistal},
        {"mixamorig_RightHandRing1", HumanBodyBones.RightRingProximal},
        {"mixamorig_RightHandRing2", HumanBodyBones.RightRingIntermediate},
        {"mixamorig_RightHandRing3", HumanBodyBones.RightRingDistal},
        {"mixamorig_RightHandPinky1", HumanBodyBones.RightLittleProximal},
        {"mixamorig_RightHandPinky2", HumanBodyBones.RightLittleIntermediate},
        {"mixamorig_RightHandPinky3", HumanBodyBones.RightLittleDistal},
    };

    // Assumtion A-poze direction: (0,0,-1) or (0,0,1)
    public static Dictionary<string, Quaternion> usdzBoneWorldOrientation = new Dictionary<string, Quaternion>
    {
        {"mixamorig_Hips",              new Quaternion(         8.1460335e-08f, 0.0f, 0.0f, 1.0f)},
        {"mixamorig_Spine",             new Quaternion(          -0.058457512f, 0.0f, 0.0f, 0.99828994f)},
        {"mixamorig_Spine1",            new Quaternion(          -0.058457512f, 0.0f, 0.0f, 0.99828994f)},
        {"mixamorig_Spine2",            new Quaternion(           -0.05845753f, 0.0f, 0.0f, 0.99828994f)},
        {"mixamorig_Neck",              new Quaternion(         7.754586e-08f, 0.0f, 0.0f, 1.0f)},
        {"mixamorig_Head",              new Quaternion(         7.754586e-08f, 0.0f, 0.0f, 1.0f)},
        {"mixamorig_HeadTop_End",       new Quaternion(       7.754586e-08f,  0.0f, 0.0f, 1.0f)},
        {"mixamorig_LeftShoulder",      new Quaternion(         0.70589757f, 0.7058975f, -0.041335687f, 0.04133569f)},
        {"mixamorig_LeftArm",           new Quaternion(         0.70589757f, 0.7058975f, -0.041335687f, 0.04133569f)},
        {"mixamorig_LeftForeArm",       new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHand",          new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandThumb1",    new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandThumb2",    new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandThumb3",    new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandThumb4",    new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandIndex1",    new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandIndex2",    new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandIndex3",    new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandIndex4",    new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandMiddle1",   new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandMiddle2",   new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandMiddle3",   new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandMiddle4",   new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandRing1",     new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandRing2",     new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandRing3",     new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandRing4",     new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandPinky1",    new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandPinky2",    new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandPinky3",    new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_LeftHandPinky4",    new Quaternion(         0.52837366f, 0.46991614f, -0.52837366f, -0.46991622f)},
        {"mixamorig_RightShoulder",     new Quaternion(         0.70589757f, -0.7058975f, 0.041335743f, 0.041335747f)},
        {"mixamorig_RightArm",          new Quaternion(         0.70589757f, -0.7058975f, 0.041335743f, 0.041335747f)},
        {"mixamorig_RightForeArm",      new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHand",         new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandThumb1",   new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandThumb2",   new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandThumb3",   new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandThumb4",   new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandIndex1",   new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandIndex2",   new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandIndex3",   new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandIndex4",   new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandMiddle1",  new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandMiddle2",  new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandMiddle3",  new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandMiddle4",  new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandRing1",    new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandRing2",    new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandRing3",    new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandRing4",    new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandPinky1",   new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandPinky2",   new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandPinky3",   new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},
        {"mixamorig_RightHandPinky4",   new Quaternion(         0.5283737f, -0.46991614f, 0.5283737f, -0.46991622f)},    {"mixamorig_LeftUpLeg",         new Quaternion(       0.00027498582f, -0.012361732f,  0.9996874f, 0.02173074f)},
        {"mixamorig_LeftLeg",           new Quaternion(       8.054753e-05f,  -0.035150573f,  0.9993582f, -0.0068873093f)},
        {"mixamorig_LeftFoot",          new Quaternion(       -0.040345367f,  0.47411007f,    0.87936777f, 0.017441895f)},
        {"mixamorig_LeftToeBase",       new Quaternion(       0.03634645f,    0.65923077f,    0.7496811f, 0.0455178f)},
        {"mixamorig_LeftToe_End",       new Quaternion(       0.03634524f,    0.65923095f,    0.7496811f, 0.045516726f)},
        {"mixamorig_RightUpLeg",        new Quaternion(       -0.0002540851f, -0.012334491f,  0.99968773f, -0.021732375f)},
        {"mixamorig_RightLeg",          new Quaternion(       -6.570453e-05f, -0.036250085f,  0.99931896f, 0.0068878564f)},
        {"mixamorig_RightFoot",         new Quaternion(       0.039895173f,   0.47603068f,    0.8783514f, -0.017380817f)},
        {"mixamorig_RightToeBase",      new Quaternion(       -0.036408205f,  0.6598494f,     0.74913543f, -0.045489956f)},
        {"mixamorig_RightToe_End",      new Quaternion(       -0.03641095f,   0.6598493f,     0.7491353f, -0.045492437f)},
    };

    // Assumtion A-poze direction: (0,0,-1) or (0,0,1)
    public static Dictionary<string, Quaternion> usdzBoneOrientation = new Dictionary<string, Quaternion>
    {
        {"mixamorig_Hips",              new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_Spine",             new Quaternion(          -0.058457594f, 0, 0, 0.9982899f)},
        {"mixamorig_Spine1",            new Quaternion(          3.469447e-18f, 0, 0, 1)},
        {"mixamorig_Spine2",            new Quaternion(           -1.8626451e-08f, 0, 0, 1.0f)},
        {"mixamorig_Neck",              new Quaternion(         0.05845761f, 0, 0, 0.9982899f)},
        {"mixamorig_Head",              new Quaternion(         6.617445e-24f, 0, 0, 1)},
        {"mixamorig_HeadTop_End",       new Quaternion(         6.617445e-24f, 0, 0, 1)},
        {"mixamorig_LeftShoulder",      new Quaternion(         0.70710677f, 0.70710677f, 3.090862e-08f, -3.090862e-08f)},
        {"mixamorig_LeftArm",           new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftForeArm",       new Quaternion(         0.70710677f, 0, 0, 0.70710677f)},
        {"mixamorig_LeftHand",          new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandThumb1",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandThumb2",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandThumb3",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandThumb4",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandIndex1",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandIndex2",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandIndex3",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandIndex4",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandMiddle1",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandMiddle2",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandMiddle3",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandMiddle4",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandRing1",     new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandRing2",     new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandRing3",     new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandRing4",     new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandPinky1",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandPinky2",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandPinky3",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftHandPinky4",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightShoulder",     new Quaternion(         -0.70710677f, 0.70710677f, -3.090862e-08f, -3.090862e-08f)},
        {"mixamorig_RightArm",          new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightForeArm",      new Quaternion(         0.70710677f, 0, 0, 0.70710677f)},
        {"mixamorig_RightHand",         new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandThumb1",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandThumb2",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandThumb3",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandThumb4",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandIndex1",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandIndex2",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandIndex3",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandIndex4",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandMiddle1",  new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandMiddle2",  new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandMiddle3",  new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandMiddle4",  new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandRing1",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandRing2",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandRing3",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandRing4",    new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandPinky1",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandPinky2",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandPinky3",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_RightHandPinky4",   new Quaternion(         0, 0, 0, 1)},
        {"mixamorig_LeftUpLeg",         new Quaternion(       0.00027498408f, -0.012361652f,  0.9996874f, 0.021730741f)},
        {"mixamorig_LeftLeg",           new Quaternion(       -0.022782147f, -0.00065470027f,  0.028610624f, 0.99933076f)},
        {"mixamorig_LeftFoot",          new Quaternion(       0.5049926f,    0.03773806f,    -0.022107206f, 0.86201483f)},
        {"mixamorig_LeftToeBase",       new Quaternion(       0.22674532f,    -0.072290264f,    0.016878108f, 0.9711209f)},
        {"mixamorig_LeftToe_End",       new Quaternion(       8.550704e-08f,    1.620472e-06f,    -1.3856212e-13f, 1f)},
        {"mixamorig_RightUpLeg",        new Quaternion(       -0.00025408337f, -0.01233441f,  0.99968773f, -0.021732377f)},
        {"mixamorig_RightLeg",          new Quaternion(       -0.023909496f, 0.0006845305f,  -0.02861168f, 0.99930435f)},
        {"mixamorig_RightFoot",         new Quaternion(       0.5078205f, -0.037276946f,  0.022004008f, 0.8603747f)},
        {"mixamorig_RightToeBase",      new Quaternion(       0.22541583f, 0.07205197f,    -0.016720649f, 0.9714508f)},
        {"mixamorig_RightToe_End",      new Quaternion(       -8.0035534e-08f, 3.7059945e-06f,    4.1909516e-08f, 1f)},
    };

    /// <summary>
    /// Converts one keyframe's raw sample values. "last" is the array this callback returned for
    /// the previous key, or the initial array from SetAnimationCurve for the first key. The result
    /// is read at indices 0 to propertyNames.Length - 1, so it must have at least that many
    /// entries.
    /// </summary>
    public delegate float[] ReverseFunc(float[] current, float[] last);

    /// <summary>
    /// Selects how SetAnimationCurve reads the output array and fills keyframe tangents.
    /// </summary>
    private enum TangentMode
    {
        /// <summary>
        /// Tangents are set to the slope of each segment by CalculateTangent, so values change
        /// along straight lines between keys.
        /// </summary>
        Linear,
        /// <summary>
        /// Each key's out tangent is positive infinity, so Unity holds the value until the next
        /// key.
        /// </summary>
        Constant,
        /// <summary>
        /// Output holds in-tangent, value and out-tangent per key, and the tangents are copied into
        /// the keyframes without conversion.
        /// </summary>
        Cubicspline,
    }

    /// <summary>
    /// Maps a glTF sampler interpolation string to a TangentMode. Null or empty falls back to
    /// linear. The other cases are matched case-sensitively against the enum member names of
    /// glTFAnimationTarget.Interpolations.
    /// </summary>
    private static TangentMode GetTangentMode(string interpolation)
    {
        if (string.IsNullOrEmpty(interpolation) || interpolation == glTFAnimationTarget.Interpolations.LINEAR.ToString())
        {
            return TangentMode.Linear;
        }
        else if (interpolation == glTFAnimationTarget.Interpolations.STEP.ToString())
        {
            return TangentMode.Constant;
        }
        else if (interpolation == glTFAnimationTarget.Interpolations.CUBICSPLINE.ToString())
        {
            return TangentMode.Cubicspline;
        }
        else
        {
            // An unrecognised string throws here, which aborts the whole ConvertAnimationClip
            // call, not just the current channel.
            throw new UniGLTFNotSupportedException("unknown interpolation: " + interpolation);
        }
    }

    /// <summary>
    /// Gives the segment ending at index "current" a linear slope. The previous key keeps its in
    /// tangent and gets the slope as its out tangent. The current key gets the same slope as its in
    /// tangent and an out tangent of 0, which the next call overwrites when another key follows.
    /// Example: keys (t=0, v=0) and (t=2, v=4) give slope 2, so key 0 out = 2, key 1 in = 2 and key
    /// 1 out = 0.
    /// </summary>
    private static void CalculateTangent(List<Keyframe> keyframes, int current)
    {
        var prev = current - 1;
        // The first key has no predecessor and keeps the tangents it was created with.
        if (prev < 0)
        {
            return;
        }

        // An index past the end of the list is ignored instead of throwing.
        if (current >= keyframes.Count)
        {
            return;
        }

        // incomming.
        var i = (keyframes[current].value - keyframes[prev].value) / (keyframes[current].time - keyframes[prev].time);
        // Keyframe is a struct, and the list indexer returns a copy, so the element is replaced
        // with a new Keyframe rather than edited in place. If the two keys share a time, the float
        // division gives an infinite or NaN slope.
        keyframes[prev] = new Keyframe(keyframes[prev].time
            , keyframes[prev].value
            , keyframes[prev].inTangent
            , i
            );

        // outgoing
        var o = (keyframes[prev].value - keyframes[current].value) / (keyframes[prev].time - keyframes[current].time);
        // The last key of a curve keeps this 0 out tangent, because no later call reaches it.
        keyframes[current] = new Keyframe(keyframes[current].time
            , keyframes[current].value
            , o
            , 0.0f);
    }

    /// <summary>
    /// q and -q describe the same rotation. This returns rot on the same side as last, so
    /// consecutive keys interpolate along the short arc. Example: last = (0,0,0,1) and rot =
    /// (0,0,0,-1) give a dot product of -1, so (0,0,0,1) is returned. A dot product of exactly 0
    /// also takes the negating branch.
    /// </summary>
    public static Quaternion GetShortest(Quaternion last, Quaternion rot)
    {
        if (Quaternion.Dot(last, rot) > 0)
        {
            return rot;
        }
        else
        {
            return new Quaternion(-rot.x, -rot.y, -rot.z, -rot.w);
        }
    }

    /// <summary>
    /// Builds one AnimationCurve per entry in propertyNames from a glTF sampler and binds each
    /// curve to relativePath on curveType. "input" holds one time per key. "output" holds
    /// componentCount floats per key, or 3 × componentCount for cubic spline, in glTF's order of
    /// in-tangent, value, out-tangent. Each key's values pass through "reverse" before they are
    /// stored.
    /// </summary>
    public static void SetAnimationCurve(AnimationClip targetClip,
        string relativePath,
        string[] propertyNames,
        float[] input,
        float[] output,
        string interpolation,
        Type curveType,
        ReverseFunc reverse)
    {
        // Resolved before any work, so an unknown interpolation throws without adding curves to
        // the clip.
        var tangentMode = GetTangentMode(interpolation);

        // The number of property names sets the stride into output. A mismatch with the accessor's
        // real component count shifts every later read.
        var componentCount = propertyNames.Length;

        var curves = new AnimationCurve[componentCount];
        var lists = new List<Keyframe>[componentCount];

        // The first callback receives this array as "last". With four components, w is set to 1 so
        // it is the identity quaternion, which gives GetShortest a valid reference for the first
        // rotation key. Three-component channels start from zeros.
        float[] last = new float[propertyNames.Length];
        if (last.Length == 4)
        {
            last[3] = 1;
        }

        for (int i = 0; i < input.Length; i++)
        {
            // Each iteration of this loop produces one key for every component curve.
            float time = input[i];

            int index = 0;
            if (tangentMode == TangentMode.Cubicspline)
            {
                // Example: componentCount 4 and i = 2 give index 24. In-tangents are at 24–27,
                // values at 28–31 and out-tangents at 32–35.
                index = i * componentCount * 3;
                int value_index = componentCount;
                float[] values = new float[propertyNames.Length];
                for (int p = 0; p < values.Length; ++p)
                {
                    values[p] = output[index + value_index + p];
                }
                // Only the values go through the callback. The tangents in the Keyframe below are
                // taken from output unchanged.
                var reversed = reverse(values, last);
                last = reversed;

                for (int p = 0; p < lists.Length; p++)
                {
                    // Lists are allocated when the first key is added, so they remain null if
                    // input is empty.
                    if (lists[p] == null) lists[p] = new List<Keyframe>();
                    lists[p].Add(new Keyframe(time, reversed[p], output[index + p], output[index + p + componentCount * 2]));
                }
            }
            else
            {
                // Example: three components and i = 5 read output[15] to output[17].
                index = i * componentCount;
                float[] values = new float[propertyNames.Length];
                for (int p = 0; p < values.Length; ++p)
                {
                    values[p] = output[index + p];
                }
                // The converted result, not the raw sample, becomes "last". The rotation callback
                // depends on this to compare against the previous final quaternion.
                var reversed = reverse(values, last);
                last = reversed;

                for (int p = 0; p < lists.Length; p++)
                {
                    if (lists[p] == null) lists[p] = new List<Keyframe>();

                    // Linear keys start with zero tangents and are corrected as each one is
                    // appended. Constant keys get an infinite out tangent, and the next key's
                    // value takes over only at its own time.
                    if (tangentMode == TangentMode.Linear)
                    {
                        lists[p].Add(new Keyframe(time, reversed[p], 0, 0));
                        // After the Add the count is at least 1. For the first key
                        // CalculateTangent returns at its prev < 0 check. Each later key links to
                        // the key before it.
                        if (lists[p].Count > 0)
                        {
                            CalculateTangent(lists[p], lists[p].Count - 1);
                        }
                    }
                    else if (tangentMode == TangentMode.Constant)
                        lists[p].Add(new Keyframe(time, reversed[p], 0, float.PositiveInfinity));
                }
            }
        }

        // Copies each list into a new AnimationCurve and binds it, so propertyNames[i] is paired
        // with the values at component index i.
        for (int i = 0; i < curves.Length; i++)
        {
            curves[i] = new AnimationCurve();
            if (tangentMode == TangentMode.Linear)
            {
                for (int j = 0; j < lists[i].Count; j++)
                {
                    curves[i].AddKey(lists[i][j]);
                }
            }
            else
            {
                for (int j = 0; j < lists[i].Count; j++)
                {
                    curves[i].AddKey(lists[i][j]);
                }
            }
            // A curve bound to the same path, type and property name as an earlier one replaces it
            // in the clip.
            targetClip.SetCurve(relativePath, curveType, propertyNames[i], curves[i]);
        }
    }

    /// <summary>
    /// Resolves a glTF node to the rig's Transform for the humanoid bone mapped to the node's name.
    /// The root must carry an Animator. GetBoneTransform returns null when the avatar has no
    /// transform for that bone.
    /// </summary>
    private static Transform GetHumanoidBone(RuntimeGltfInstance root, glTFNode target)
    {
        if (!humanoidBoneMap.ContainsKey(target.name))
        {
            return null;
        }

        var bone = humanoidBoneMap[target.name];
        var animator = root.GetComponent<Animator>();
        return animator.GetBoneTransform(bone);
    }

    /// <summary>
    /// Builds a slash-separated path from just below root down to target by walking up the parent
    /// chain. Example: root/Armature/Hips/Spine gives "Armature/Hips/Spine". If target is not under
    /// root, the walk continues to the top of the hierarchy. A null target yields null.
    /// </summary>
    static string RelativePathFrom(Transform root, Transform target)
    {
        if (target == null)
        {
            return null;
        }

        var path = target.name;

        var parent = target.parent;
        while (parent != null && root != parent)
        {
            path = parent.name + "/" + path;
            parent = parent.parent;
        }
        return path;
    }

    /// <summary>
    /// Produces one clip from one glTF animation. The root must have both an Animator and a
    /// VRMAdjustor. Each channel is converted independently by its target path into localPosition,
    /// localRotation, localScale or blend-shape curves on the mapped humanoid bone.
    /// </summary>
    public static AnimationClip ConvertAnimationClip(GltfData data, glTFAnimation animation, IAxisInverter inverter, RuntimeGltfInstance root)
    {
        var clip = new AnimationClip();
        clip.ClearCurves();

        // SetCurve on a clip at runtime works only for legacy clips, which is why the flag is set
        // before any curve is added.
        clip.legacy = true;
        clip.name = animation.name;
        clip.wrapMode = WrapMode.Loop;

        // Read only by the rotation case, through its orientationDiff and initialInitial maps
        // keyed by node name.
        VRMAdjustor adjustor = root.GetComponent<VRMAdjustor>();

        var animator = root.GetComponent<Animator>();
        // If the avatar has no neck bone this is null. Channels on unmapped nodes, whose
        // GetHumanoidBone result is also null, are then caught by the check below as well.
        var neck = animator.GetBoneTransform(HumanBodyBones.Neck);
        foreach (var channel in animation.channels)
        {
            // channel.target.node indexes the glTF node list, and the node's name drives both bone
            // mapping and the per-bone rotation corrections.
            var node = data.GLTF.nodes[channel.target.node];
            var targetTransform = GetHumanoidBone(root, node);

            // Channels on the neck bone are dropped, so the neck keeps whatever pose it already
            // has.
            if (targetTransform == neck)
            {
                continue;
            }

            var relativePath = RelativePathFrom(root.transform, targetTransform);

            // Nodes with no humanoid bone on this rig end here and add no curves.
            if (relativePath == null)
            {
                continue;
            }

            switch (channel.target.path)
            {
                case "translation":
                    {
                        var sampler = animation.samplers[channel.sampler];
                        var input = data.GetArrayFromAccessor<float>(sampler.input);
                        var output = data.FlatternFloatArrayFromAccessor(sampler.output);

                        SetAnimationCurve(clip,
                            relativePath,
                            new[] { "localPosition.x", "localPosition.y", "localPosition.z" },
                            input.ToArray(),
                            output.ToArray(),
                            sampler.interpolation,
                            typeof(Transform),
                            (float[] values, float[] last) => {
                                // Negates X and scales by 0.01. Example: (100, 50, -20) becomes
                                // (-1, 0.5, -0.2). The inverter is not applied to translations.
                                return (new Vector3(-values[0], values[1], values[2]) * 0.01f).ToArray();  // UnityExtensions
                            });
                    }
                    break;

                case "rotation":
                    {
                        var sampler = animation.samplers[channel.sampler];
                        var input = data.GetArrayFromAccessor<float>(sampler.input);
                        var output = data.FlatternFloatArrayFromAccessor(sampler.output);
                        // Captured by the callback below. It selects the adjustor entries and the
                        // hard-coded nameFix for this bone.
                        string targetName = node.name;

                        // Without an entry in orientationDiff, the axis is left unchanged.
                        Quaternion diff = Quaternion.identity;
                        if (adjustor.orientationDiff.ContainsKey(targetName))
                        {
                            diff = adjustor.orientationDiff[targetName];
                        }

                        // Without an entry in initialOrientation, no base rotation is composed in.
                        Quaternion baseRot = Quaternion.identity;
                        if (adjustor.initialOrientation.ContainsKey(targetName))
                        {
                            baseRot = adjustor.initialOrientation[targetName];
                        }

                        SetAnimationCurve(clip,
                            relativePath,
                            new[] { "localRotation.x", "localRotation.y", "localRotation.z", "localRotation.w" },
                            input.ToArray(),
                            output.ToArray(),
                            sampler.interpolation,
                            typeof(Transform),
                            (float[] values, float[] last) => {
                                // lastTarget is the previous key's final output, or identity for
                                // the first key.
                                Quaternion target = new Quaternion(values[0], values[1], values[2], values[3]);
                                Quaternion lastTarget = new Quaternion(last[0], last[1], last[2], last[3]);

                                // Global orientation
                                Quaternion nameFix = Quaternion.identity;

                                // A fixed correction per bone name, applied outermost in the
                                // composition below. Bones not listed here keep identity.
                                if (targetName == "mixamorig_LeftShoulder")
                                {
                                    nameFix = Quaternion.AngleAxis(180f, new Vector3(0, 1, 0)) * Quaternion.AngleAxis(-90f, new Vector3(0, 0, 1));
                                }
                                else if (targetName == "mixamorig_RightShoulder")
                                {
                                    nameFix = Quaternion.AngleAxis(180f, new Vector3(0, 1, 0)) * Quaternion.AngleAxis(90f, new Vector3(0, 0, 1));
                                }
                                else if (targetName == "mixamorig_LeftForeArm")
                                {
                                    nameFix = Quaternion.AngleAxis(-90f, new Vector3(1, 0, 0));
                                }
                                else if (targetName == "mixamorig_RightForeArm")
                                {
                                    nameFix = Quaternion.AngleAxis(-90f, new Vector3(1, 0, 0));
                                }
                                else if (targetName == "mixamorig_LeftUpLeg")
                                {
                                    nameFix = Quaternion.AngleAxis(180, new Vector3(0, 0, 1));
                                }
                                else if (targetName == "mixamorig_RightUpLeg")
                                {
                                    nameFix = Quaternion.AngleAxis(180, new Vector3(0, 0, 1));
                                }
                                else if (targetName == "mixamorig_LeftFoot")
                                {
                                    nameFix = Quaternion.AngleAxis(-45f, new Vector3(1, 0, 0));
                                }
                                else if (targetName == "mixamorig_RightFoot")
                                {
                                    nameFix = Quaternion.AngleAxis(-45f, new Vector3(1, 0, 0));
                                }
                                else if (targetName == "mixamorig_LeftToeBase")
                                {
                                    nameFix = Quaternion.AngleAxis(-45f, new Vector3(1, 0, 0));
                                }
                                else if (targetName == "mixamorig_RightToeBase")
                                {
                                    nameFix = Quaternion.AngleAxis(-45f, new Vector3(1, 0, 0));
                                }

                                float angle = 0;
                                Vector3 axis = Vector3.zero;

                                // Unity returns the angle in degrees, which is the unit AngleAxis
                                // expects on the next line.
                                target.ToAngleAxis(out angle, out axis);

                                // Rotating only the axis keeps the angle, which re-expresses the
                                // same turn in the frame given by diff. Example: 30° about X with
                                // diff = 90° about Y becomes 30° about (0,0,-1).
                                var rotatedAxis = diff * axis;

                                var trans = Quaternion.AngleAxis(angle, rotatedAxis);

                                // Quaternion products apply right to left, so the sampled turn is
                                // applied within baseRot, and nameFix wraps the result. Swapping
                                // factors gives a different pose.
                                Quaternion rot = nameFix * baseRot * trans;

                                // The axis inversion comes first. The sign choice against the
                                // previous final key then keeps the x, y, z and w curves from
                                // jumping between q and -q.
                                Quaternion final = MotionImporter.GetShortest(lastTarget, inverter.InvertQuaternion(rot));

                                // The array's order must match the x, y, z, w property names,
                                // because SetAnimationCurve reads the result by index.
                                return final.ToArray();
                            });

                        // Runs on the whole clip after each rotation channel, so it also revisits
                        // rotation curves that earlier channels added.
                        clip.EnsureQuaternionContinuity();
                    }
                    break;

                case "scale":
                    {
                        var sampler = animation.samplers[channel.sampler];
                        var input = data.GetArrayFromAccessor<float>(sampler.input);
                        var output = data.FlatternFloatArrayFromAccessor(sampler.output);

                        SetAnimationCurve(clip,
                            relativePath,
                            new[] { "localScale.x", "localScale.y", "localScale.z" },
                            input.ToArray(),
                            output.ToArray(),
                            sampler.interpolation,
                            typeof(Transform),
                            (float[] values, float[] last) => {
                                // Scale values are used as sampled, with no axis or unit
                                // conversion.
                                return values;
                            });
                    }
                    break;

                case "weights":
                    {
                        // The mesh index of the animated node selects the glTF mesh. Only its
                        // first primitive is read.
                        var mesh = data.GLTF.nodes[channel.target.node].mesh;
                        var glTFMesh = data.GLTF.meshes[mesh];
                        var primitives = glTFMesh.primitives.FirstOrDefault();

                        var targets = primitives.targets;
                        // Blend-shape names come from the mesh extras. Without them the method
                        // throws, which ends the whole clip conversion.
                        if (!gltf_mesh_extras_targetNames.TryGet(glTFMesh, out var targetNames))
                        {
                            throw new UniGLTFNotSupportedException("glTF BlendShape Animation. targetNames invalid.");
                        }

                        // Empty names are filtered out. The number that remain becomes
                        // componentCount in SetAnimationCurve, and so the stride used to read the
                        // weights.
                        var validBlendShapeNames = targetNames.Where(x => !string.IsNullOrEmpty(x))
                            .Select(x => "blendShape." + x)
                            .ToArray();

                        var sampler = animation.samplers[channel.sampler];
                        var input = data.GetArrayFromAccessor<float>(sampler.input);
                        // Weights are read as a plain float accessor rather than flattened
                        // vectors, giving one float per target per key.
                        var output = data.GetArrayFromAccessor<float>(sampler.output);

                        SetAnimationCurve(clip,
                            relativePath,
                            validBlendShapeNames,
                            input.ToArray(),
                            output.ToArray(),
                            sampler.interpolation,
                            typeof(SkinnedMeshRenderer),
                            (float[] values, float[] last) => {
                                // Fixed BlendShape weight issue
                                for (var i = 0; i < values.Length; ++i)
                                {
                                    // Scales glTF weights in 0–1 to Unity's 0–100 blend-shape
                                    // range. Example: 0.25 becomes 25. The values array is changed
                                    // in place and returned.
                                    values[i] = (values[i] * 100);
                                }
                                return values;
                            });
                    }
                    break;

                default:
                    // Unrecognised target paths are logged and skipped, and the remaining channels
                    // are still converted.
                    Debug.LogWarningFormat("unknown path: {0}", channel.target.path);
                    break;
            }
        }

        return clip;
    }

    /// <summary>
    /// Yields one AnimationClip key per glTF animation, named like the clips ConvertAnimationClip
    /// produces. The iterator is lazy, and animations that share a name produce equal keys.
    /// </summary>
    public static IEnumerable<SubAssetKey> EnumerateSubAssetKeys(glTF gltf)
    {
        foreach (var x in gltf.animations)
        {
            yield return new SubAssetKey(typeof(AnimationClip), x.name);
        }
    }
}
