/*
 * Puts a humanoid avatar into a rest pose. It first restores stored initial rotations to
 * transforms found by name, then sets absolute local rotations on the arm, hand, thumb and finger
 * bones, and finally moves the hips to a stored position. The name map and orientation
 * dictionaries start empty and are public, so the reset step changes nothing until something fills
 * them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VRM;

public class VRMAdjustor : MonoBehaviour
{
    /// <summary>
    /// Rotations about local Z, set as absolute local rotations: ±75 degrees on the upper arms,
    /// identity on the lower arms and ±15 on the hands, with the right side negated to mirror the
    /// left.
    /// </summary>
    [NonSerialized] public Dictionary<HumanBodyBones, Quaternion> defaultOrientation = new Dictionary<HumanBodyBones, Quaternion> {
        { HumanBodyBones.LeftUpperArm, Quaternion.AngleAxis(75, new Vector3(0,0,1)) },
        { HumanBodyBones.LeftLowerArm, Quaternion.AngleAxis(0, new Vector3(0,0,1)) },
        { HumanBodyBones.LeftHand, Quaternion.AngleAxis(15, new Vector3(0,0,1)) },
        { HumanBodyBones.RightUpperArm, Quaternion.AngleAxis(-75, new Vector3(0,0,1)) },
        { HumanBodyBones.RightLowerArm, Quaternion.AngleAxis(0, new Vector3(0,0,1)) },
        { HumanBodyBones.RightHand, Quaternion.AngleAxis(-15, new Vector3(0,0,1)) },
    };

    static HumanBodyBones[] leftThumbBones = {
        HumanBodyBones.LeftThumbProximal,
        HumanBodyBones.LeftThumbIntermediate,
        HumanBodyBones.LeftThumbDistal,
     };
    static HumanBodyBones[] rightThumbBones = {
        HumanBodyBones.RightThumbProximal,
        HumanBodyBones.RightThumbIntermediate,
        HumanBodyBones.RightThumbDistal,
     };
    static HumanBodyBones[] leftFingerBones = {
        HumanBodyBones.LeftIndexProximal,
        HumanBodyBones.LeftIndexIntermediate,
        HumanBodyBones.LeftIndexDistal,
        HumanBodyBones.LeftMiddleProximal,
        HumanBodyBones.LeftMiddleIntermediate,
        HumanBodyBones.LeftMiddleDistal,
        HumanBodyBones.LeftRingProximal,
        HumanBodyBones.LeftRingIntermediate,
        HumanBodyBones.LeftRingDistal,
        HumanBodyBones.LeftLittleProximal,
        HumanBodyBones.LeftLittleIntermediate,
        HumanBodyBones.LeftLittleDistal,
     };
    static HumanBodyBones[] rightFingerBones = {
        HumanBodyBones.RightIndexProximal,
        HumanBodyBones.RightIndexIntermediate,
        HumanBodyBones.RightIndexDistal,
        HumanBodyBones.RightMiddleProximal,
        HumanBodyBones.RightMiddleIntermediate,
        HumanBodyBones.RightMiddleDistal,
        HumanBodyBones.RightRingProximal,
        HumanBodyBones.RightRingIntermediate,
        HumanBodyBones.RightRingDistal,
        HumanBodyBones.RightLittleProximal,
        HumanBodyBones.RightLittleIntermediate,
        HumanBodyBones.RightLittleDistal,
     };
    /// <summary>
    /// The right-side axes are the negations of the left ones, so equal left and right angles give
    /// mirrored bends; 10 degrees about (0,0,-1) equals -10 degrees about (0,0,1).
    /// </summary>
    public Vector3 leftThumbAxis = new Vector3(0, 1, 0);
    public Vector3 leftFingerBendAxis = new Vector3(0, 0, 1);
    public Vector3 rightThumbAxis = new Vector3(0, -1, 0);
    public Vector3 rightFingerBendAxis = new Vector3(0, 0, -1);

    /// <summary>
    /// Degrees, set identically on every joint in the matching bone list.
    /// </summary>
    public float leftFingerAngle = 10;
    public float leftThumbAngle = 10;
    public float rightFingerAngle = 10;
    public float rightThumbAngle = 10;

    public Dictionary<string, Quaternion> orientationDiff = new Dictionary<string, Quaternion>();
    /// <summary>
    /// Keyed by the names that boneNameMap yields, not by transform names.
    /// </summary>
    public Dictionary<string, Quaternion> initialOrientation = new Dictionary<string, Quaternion>();
    public Dictionary<string, Quaternion> usdzInitialOrientation = new Dictionary<string, Quaternion>();
    public Transform rootBone;
    public Vector3 initialRootPosition = Vector3.zero;
    /// <summary>
    /// Maps a transform name to its key in initialOrientation; the reset leaves untouched any
    /// transform whose name is absent.
    /// </summary>
    public Dictionary<string, string> boneNameMap = new Dictionary<string, string>();

    public void SetDefaultPose() {
        var animator = GetComponent<Animator>();
        if (animator == null) {
            return;
        }
        // Runs first so bones outside the lists below return to their stored rotation. The loops
        // then overwrite the listed bones, so reversing the order would undo the rest pose for any
        // listed bone that is also in boneNameMap.
        ResetToInitialOrientation();

        foreach(var kv in defaultOrientation) {
            // GetBoneTransform returns null for a bone the avatar lacks (finger bones are optional in
            // VRM), so missing bones are skipped here and in the loops below.
            var tr = animator.GetBoneTransform(kv.Key);
            if (tr != null) tr.localRotation = kv.Value;
        }

        foreach(var bone in leftThumbBones) {
            var tr = animator.GetBoneTransform(bone);
            if (tr != null) tr.localRotation = Quaternion.AngleAxis(leftThumbAngle, leftThumbAxis);
        }
        foreach(var bone in leftFingerBones) {
            var tr = animator.GetBoneTransform(bone);
            if (tr != null) tr.localRotation = Quaternion.AngleAxis(leftFingerAngle, leftFingerBendAxis);
        }
        foreach(var bone in rightThumbBones) {
            var tr = animator.GetBoneTransform(bone);
            if (tr != null) tr.localRotation = Quaternion.AngleAxis(rightThumbAngle, rightThumbAxis);
        }
        foreach(var bone in rightFingerBones) {
            var tr = animator.GetBoneTransform(bone);
            if (tr != null) tr.localRotation = Quaternion.AngleAxis(rightFingerAngle, rightFingerBendAxis);
        }

        // Move the mid hips bone to its original position, if applicable.
        var root = animator.GetBoneTransform(HumanBodyBones.Hips);
        root.localPosition = initialRootPosition;
    }

    /// <summary>
    /// USDZのボーンの初期姿勢に戻す
    /// </summary>
    public void ResetToInitialOrientation() {
        // Without includeInactive, this returns only this object and its active descendants, so
        // bones under inactive objects keep their rotation.
        var transforms = GetComponentsInChildren<Transform>();
        foreach (var tr in transforms) {
            // Both lookups skip silently, so a transform changes only when its name maps to a key
            // with a stored rotation. Transforms that share a name all get the same rotation.
            if (!boneNameMap.ContainsKey(tr.name)) {
                continue;
            }
            var usdzNode = boneNameMap[tr.name];
            if (!initialOrientation.ContainsKey(usdzNode)) {
                continue;
            }
            tr.localRotation = initialOrientation[usdzNode];
        }
    }
}
