/*
 * Plays a recorded facial motion clip on a VRM avatar and loops it. Start caches the blend shape
 * proxy and the neck and eye bones. Each Update then finds the two keyframes around the elapsed
 * time and blends them linearly. The blend is applied as blend shape weights, eye bone rotations
 * and a neck rotation. startTime and currentFrameIndex hold the playback position: Update advances
 * them, and SetMotion resets both so a new clip starts at its first frame. The keyframe search
 * only moves forward, so frames must be in ascending time order.
 */
using System.Collections.Generic;
using UnityEngine;
using VRM;

public class VRMFaceAnimator : MonoBehaviour
{
    /// <summary>
    /// Time.time at which the current loop began. Each wrap moves it forward by one clip length, so
    /// the elapsed time stays inside the clip.
    /// </summary>
    private float startTime;
    /// <summary>
    /// Frame where the next keyframe search starts. It only grows until the clip wraps or SetMotion
    /// resets it, so most Updates check only one or two frames.
    /// </summary>
    private int currentFrameIndex;
    private Transform neck;
    private Transform leftEye;
    private Transform rightEye;
    private VRMBlendShapeProxy blendShapeProxy;
    /// <summary>
    /// Update reads data from this clip on every frame. It must hold at least one frame before the
    /// first Update, or reading the last frame throws an index error.
    /// </summary>
    public FacialMotion motion;

    void Start()
    {
        // GetComponent returns null when a component is missing. Without an Animator, the bone
        // lookups below throw. The eye and neck bones can be null on rigs that lack them, and
        // Update checks for that.
        this.blendShapeProxy = this.GetComponent<VRMBlendShapeProxy>();
        this.startTime = Time.time;
        this.currentFrameIndex = 0;
        Animator animator = GetComponent<Animator>();
        this.neck = animator.GetBoneTransform(HumanBodyBones.Neck);
        this.leftEye = animator.GetBoneTransform(HumanBodyBones.LeftEye);
        this.rightEye = animator.GetBoneTransform(HumanBodyBones.RightEye);
    }

    void Update()
    {
        float time = Time.time - this.startTime;

        // The last frame's time is used as the clip length.
        float lastTime = this.motion.data[this.motion.data.Length - 1].time;
        if (time > lastTime)
        {
            this.currentFrameIndex = 0;

            // Example: last frame at 3.0 s and elapsed 3.2 s gives time 0.2, and startTime moves
            // 3.0 s later. The index goes back to 0 because the search below cannot step backward.
            time -= lastTime;
            startTime += lastTime;
        }

        int i = this.currentFrameIndex;
        // Stops at the first frame whose time is later than the current time, or at the last
        // frame. Example: frame times 0.0, 0.1, 0.2 and time 0.15 give i = 2, so the blend is
        // between frames 1 and 2.
        while (i < this.motion.data.Length - 1)
        {
            if (this.motion.data[i].time > time)
            {
                break;
            }

            i++;
        }

        this.currentFrameIndex = i;

        // i is 0 only when time is earlier than the first frame's time. In that case Max makes
        // both frames the first one.
        int frame0 = Mathf.Max(0, i - 1);
        int frame1 = i;

        FacialMotionFrame motionFrame0 = this.motion.data[frame0];
        FacialMotionFrame motionFrame1 = this.motion.data[frame1];

        // Linear blend weight of frame0: 1 when time equals frame0's time, 0 at frame1's time.
        // Example: frame0 at 0.10 s, frame1 at 0.20 s, time 0.15 gives 0.5 each. When i is 0,
        // frame0 and frame1 are the same frame, so it is held whole instead of dividing by zero.
        float frame0Ratio = frame0 == frame1 ? 1.0f : (motionFrame1.time - time) / (motionFrame1.time - motionFrame0.time);
        // The neck rotation below uses this same weight, so the head moves in step with the face.
        float frame1Ratio = 1.0f - frame0Ratio;

        var face0 = motionFrame0.facialExpression;
        var face1 = motionFrame1.facialExpression;

        // A new dictionary is built on every Update. Each weight is the same two-frame blend, and
        // the keys are created from these names on each call.
        Dictionary<BlendShapeKey, float> values = new Dictionary<BlendShapeKey, float>()
        {
            { BlendShapeKey.CreateUnknown("BrowDownLeft"), face0.browDown_L * frame0Ratio + face1.browDown_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("BrowDownRight"), face0.browDown_R * frame0Ratio + face1.browDown_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("BrowInnerUp"), face0.browInnerUp * frame0Ratio + face1.browInnerUp * frame1Ratio },
            { BlendShapeKey.CreateUnknown("BrowOuterUpLeft"), face0.browOuterUp_L * frame0Ratio + face1.browOuterUp_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("BrowOuterUpRight"), face0.browOuterUp_R * frame0Ratio + face1.browOuterUp_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("CheekPuff"), face0.cheekPuff * frame0Ratio + face1.cheekPuff * frame1Ratio },
            { BlendShapeKey.CreateUnknown("CheekSquintLeft"), face0.cheekSquint_L * frame0Ratio + face1.cheekSquint_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("CheekSquintRight"), face0.cheekSquint_R * frame0Ratio + face1.cheekSquint_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeBlinkLeft"), face0.eyeBlink_L * frame0Ratio + face1.eyeBlink_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeBlinkRight"), face0.eyeBlink_R * frame0Ratio + face1.eyeBlink_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeLookDownLeft"), face0.eyeLookDown_L * frame0Ratio + face1.eyeLookDown_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeLookDownRight"), face0.eyeLookDown_R * frame0Ratio + face1.eyeLookDown_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeLookInLeft"), face0.eyeLookIn_L * frame0Ratio + face1.eyeLookIn_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeLookInRight"), face0.eyeLookIn_R * frame0Ratio + face1.eyeLookIn_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeLookOutLeft"), face0.eyeLookOut_L * frame0Ratio + face1.eyeLookOut_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeLookOutRight"), face0.eyeLookOut_R * frame0Ratio + face1.eyeLookOut_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeLookUpLeft"), face0.eyeLookUp_L * frame0Ratio + face1.eyeLookUp_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeLookUpRight"), face0.eyeLookUp_R * frame0Ratio + face1.eyeLookUp_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeSquintLeft"), face0.eyeSquint_L * frame0Ratio + face1.eyeSquint_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeSquintRight"), face0.eyeSquint_R * frame0Ratio + face1.eyeSquint_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeWideLeft"), face0.eyeWide_L * frame0Ratio + face1.eyeWide_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("EyeWideRight"), face0.eyeWide_R * frame0Ratio + face1.eyeWide_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("JawForward"), face0.jawForward * frame0Ratio + face1.jawForward * frame1Ratio },
            { BlendShapeKey.CreateUnknown("JawLeft"), face0.jawLeft * frame0Ratio + face1.jawLeft * frame1Ratio },
            { BlendShapeKey.CreateUnknown("JawOpen"), face0.jawOpen * frame0Ratio + face1.jawOpen * frame1Ratio },
            { BlendShapeKey.CreateUnknown("JawRight"), face0.jawRight * frame0Ratio + face1.jawRight * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthClose"), face0.mouthClose * frame0Ratio + face1.mouthClose * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthDimpleLeft"), face0.mouthDimple_L * frame0Ratio + face1.mouthDimple_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthDimpleRight"), face0.mouthDimple_R * frame0Ratio + face1.mouthDimple_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthFrownLeft"), face0.mouthFrown_L * frame0Ratio + face1.mouthFrown_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthFrownRight"), face0.mouthFrown_R * frame0Ratio + face1.mouthFrown_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthFunnel"), face0.mouthFunnel * frame0Ratio + face1.mouthFunnel * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthLeft"), face0.mouthLeft * frame0Ratio + face1.mouthLeft * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthLowerDownLeft"), face0.mouthLowerDown_L * frame0Ratio + face1.mouthLowerDown_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthLowerDownRight"), face0.mouthLowerDown_R * frame0Ratio + face1.mouthLowerDown_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthPressLeft"), face0.mouthPress_L * frame0Ratio + face1.mouthPress_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthPressRight"), face0.mouthPress_R * frame0Ratio + face1.mouthPress_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthPucker"), face0.mouthPucker * frame0Ratio + face1.mouthPucker * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthRight"), face0.mouthRight * frame0Ratio + face1.mouthRight * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthRollLower"), face0.mouthRollLower * frame0Ratio + face1.mouthRollLower * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthRollUpper"), face0.mouthRollUpper * frame0Ratio + face1.mouthRollUpper * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthShrugLower"), face0.mouthShrugLower * frame0Ratio + face1.mouthShrugLower * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthShrugUpper"), face0.mouthShrugUpper * frame0Ratio + face1.mouthShrugUpper * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthSmileLeft"), face0.mouthSmile_L * frame0Ratio + face1.mouthSmile_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthSmileRight"), face0.mouthSmile_R * frame0Ratio + face1.mouthSmile_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthStretchLeft"), face0.mouthStretch_L * frame0Ratio + face1.mouthStretch_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthStretchRight"), face0.mouthStretch_R * frame0Ratio + face1.mouthStretch_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthUpperUpLeft"), face0.mouthUpperUp_L * frame0Ratio + face1.mouthUpperUp_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("MouthUpperUpRight"), face0.mouthUpperUp_R * frame0Ratio + face1.mouthUpperUp_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("NoseSneerLeft"), face0.noseSneer_L * frame0Ratio + face1.noseSneer_L * frame1Ratio },
            { BlendShapeKey.CreateUnknown("NoseSneerRight"), face0.noseSneer_R * frame0Ratio + face1.noseSneer_R * frame1Ratio },
            { BlendShapeKey.CreateUnknown("TongueOut"), face0.tongueOut * frame0Ratio + face1.tongueOut * frame1Ratio },
        };

        // Sends all of the blended weights to the proxy in one call.
        this.blendShapeProxy.SetValues(values);

        // 视线
        float look0LYAngle = face0.eyeLookDown_L * frame0Ratio + face1.eyeLookDown_L * frame1Ratio;
        // Vertical gaze is up minus down, and horizontal gaze is out minus in, each blended with
        // the same ratios as the face.
        float look1LYAngle = face0.eyeLookUp_L * frame0Ratio + face1.eyeLookUp_L * frame1Ratio;
        float look0LXAngle = face0.eyeLookIn_L * frame0Ratio + face1.eyeLookIn_L * frame1Ratio;
        float look1LXAngle = face0.eyeLookOut_L * frame0Ratio + face1.eyeLookOut_L * frame1Ratio;

        if (this.rightEye != null)
        {
            // 180 * 0.05 = 9 degrees per unit of weight difference. Example: up 0.5 and down 0
            // give -(0.5) * 9 = -4.5 degrees around x.
            float lookYAngle = -(look1LYAngle - look0LYAngle) * 180.0f * 0.05f;
            float lookXAngle = -(look1LXAngle - look0LXAngle) * 180.0f * 0.05f;
            // These _L blends drive the rightEye bone. The whole localEulerAngles value is
            // replaced, with z set to zero.
            this.rightEye.localEulerAngles = new Vector3(lookYAngle, lookXAngle, 0.0f);
        }

        float look0RYAngle = face0.eyeLookDown_R * frame0Ratio + face1.eyeLookDown_R * frame1Ratio;
        float look1RYAngle = face0.eyeLookUp_R * frame0Ratio + face1.eyeLookUp_R * frame1Ratio;
        float look0RXAngle = face0.eyeLookIn_R * frame0Ratio + face1.eyeLookIn_R * frame1Ratio;
        float look1RXAngle = face0.eyeLookOut_R * frame0Ratio + face1.eyeLookOut_R * frame1Ratio;

        if (this.leftEye != null)
        {
            float lookYAngle = -(look1RYAngle - look0RYAngle) * 180.0f * 0.05f;
            // Unlike the rightEye x angle, this one has no minus sign. The same out-minus-in
            // difference therefore turns this bone the opposite way around y.
            float lookXAngle = (look1RXAngle - look0RXAngle) * 180.0f * 0.05f;
            this.leftEye.localEulerAngles = new Vector3(lookYAngle, lookXAngle, 0.0f);
        }

        if (this.neck != null)
        {
            Quaternion quaternion0 = Quaternion.identity;
            Quaternion quaternion1 = Quaternion.identity;
            // headAngles is read as radians, x, y and z in order, and converted to degrees before
            // it becomes a rotation.
            quaternion0.eulerAngles = new Vector3(motionFrame0.headAngles[0] * Mathf.Rad2Deg, motionFrame0.headAngles[1] * Mathf.Rad2Deg, motionFrame0.headAngles[2] * Mathf.Rad2Deg);
            quaternion1.eulerAngles = new Vector3(motionFrame1.headAngles[0] * Mathf.Rad2Deg, motionFrame1.headAngles[1] * Mathf.Rad2Deg, motionFrame1.headAngles[2] * Mathf.Rad2Deg);

            // Quaternion.Lerp clamps its weight to 0..1 and normalizes the result. Example:
            // frame1Ratio 0.25 gives a rotation a quarter of the way from frame0's head pose to
            // frame1's.
            this.neck.localRotation = Quaternion.Lerp(quaternion0, quaternion1, frame1Ratio);
        }
    }

    /// <summary>
    /// 对人物设置新动作
    /// </summary>
    /// <param name="motion">新动作</param>
    public void SetMotion(FacialMotion motion)
    {
        // Restarting from index 0 matters because a stale index from a longer clip could point
        // past the end of the new data array. Resetting startTime makes the new clip play from its
        // beginning.
        this.motion = motion;
        this.startTime = Time.time;
        this.currentFrameIndex = 0;
    }
}
