/*
 * Plain serializable data for facial motion. A FacialMotion holds an array of frames, and each
 * frame carries a time, an array of head angles and one set of named blendshape weights with
 * separate left and right entries where a face region has two sides. Unity's serializer maps these
 * public fields by name.
 */
using UnityEngine;


[System.Serializable]
public class FaceBlendshapes
{
    public float browDown_L ;
    public float browDown_R ;
    public float browInnerUp ;
    public float browOuterUp_L ;
    public float browOuterUp_R ;
    public float cheekPuff ;
    public float cheekSquint_L ;
    public float cheekSquint_R ;
    public float eyeBlink_L ;
    public float eyeBlink_R ;
    public float eyeLookDown_L ;
    public float eyeLookDown_R ;
    public float eyeLookIn_L ;
    public float eyeLookIn_R ;
    public float eyeLookOut_L ;
    public float eyeLookOut_R ;
    public float eyeLookUp_L ;
    public float eyeLookUp_R ;
    public float eyeSquint_L ;
    public float eyeSquint_R ;
    public float eyeWide_L ;
    public float eyeWide_R ;
    public float jawForward ;
    public float jawLeft ;
    public float jawOpen ;
    public float jawRight ;
    public float mouthClose ;
    public float mouthDimple_L ;
    public float mouthDimple_R ;
    public float mouthFrown_L ;
    public float mouthFrown_R ;
    public float mouthFunnel ;
    public float mouthLeft ;
    public float mouthLowerDown_L ;
    public float mouthLowerDown_R ;
    public float mouthPress_L ;
    public float mouthPress_R ;
    public float mouthPucker ;
    public float mouthRight ;
    public float mouthRollLower ;
    public float mouthRollUpper ;
    public float mouthShrugLower ;
    public float mouthShrugUpper ;
    public float mouthSmile_L ;
    public float mouthSmile_R ;
    public float mouthStretch_L ;
    public float mouthStretch_R ;
    public float mouthUpperUp_L ;
    public float mouthUpperUp_R ;
    public float noseSneer_L ;
    public float noseSneer_R ;
    public float tongueOut ;
}


[System.Serializable]
public class FacialMotionFrame
{
    /// <summary>
    /// Time stamp of the frame; nothing in these types orders frames or fixes the unit.
    /// </summary>
    public float time;
    /// <summary>
    /// The type does not fix the array length, so readers must check it before indexing.
    /// </summary>
    public float[] headAngles;
    public FaceBlendshapes facialExpression;
}


[System.Serializable]
public class FacialMotion
{
    /// <summary>
    /// Frames in the order they are stored; this may be null or empty.
    /// </summary>
    public FacialMotionFrame[] data;
}
