// Stand-in for Unity's legacy animation playback (UnityEngine.Animation, AnimationClip, AnimationCurve,
// Keyframe, WrapMode): clips of curves on transform properties, sampled each frame by the Animation
// component and written to the transforms below it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

    public struct Keyframe
    {
        public float time, value, inTangent, outTangent;

        public Keyframe(float time, float value) : this(time, value, 0, 0) { }

        public Keyframe(float time, float value, float inTangent, float outTangent)
        {
            this.time = time;
            this.value = value;
            this.inTangent = inTangent;
            this.outTangent = outTangent;
        }
    }

    public class AnimationCurve
    {
        readonly List<Keyframe> keyList = new List<Keyframe>();

        public Keyframe[] keys => keyList.ToArray();
        public int length => keyList.Count;

        /// <summary>Inserts the key in time order; a key at a time already taken is refused (-1).</summary>
        public int AddKey(Keyframe key)
        {
            int i = keyList.FindIndex(k => k.time >= key.time);
            if (i < 0) i = keyList.Count;
            else if (keyList[i].time == key.time) return -1;
            keyList.Insert(i, key);
            return i;
        }

        internal void SetValue(int index, float value)
        {
            var k = keyList[index];
            k.value = value;
            keyList[index] = k;
        }

        /// <summary>A cubic Hermite between the two keys around time, through the first key's out-tangent
        /// and the second key's in-tangent; an infinite tangent holds the first value. Outside the keys,
        /// the nearest key's value.</summary>
        public float Evaluate(float time)
        {
            if (keyList.Count == 0) return 0;
            if (time <= keyList[0].time) return keyList[0].value;
            int i = keyList.FindIndex(k => k.time > time);
            if (i < 0) return keyList[keyList.Count - 1].value;
            Keyframe a = keyList[i - 1], b = keyList[i];
            if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
            float dt = b.time - a.time, s = (time - a.time) / dt, s2 = s * s, s3 = s2 * s;
            return (2 * s3 - 3 * s2 + 1) * a.value + (s3 - 2 * s2 + s) * dt * a.outTangent
                + (-2 * s3 + 3 * s2) * b.value + (s3 - s2) * dt * b.inTangent;
        }
    }

    public partial class AnimationClip : Object
    {
        internal readonly List<(string path, Type type, string property, AnimationCurve curve)> curves =
            new List<(string, Type, string, AnimationCurve)>();

        public bool legacy;
        public WrapMode wrapMode;

        public float length => curves.Select(c => c.curve.length > 0 ? c.curve.keys[c.curve.length - 1].time : 0).DefaultIfEmpty(0).Max();

        /// <summary>Sets, or replaces, the curve of a property of the component of the given type on the
        /// object at relativePath; a null curve removes it.</summary>
        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves.RemoveAll(c => c.path == relativePath && c.type == type && c.property == propertyName);
            if (curve != null) curves.Add((relativePath, type, propertyName, curve));
        }

        public void ClearCurves() => curves.Clear();

        /// <summary>Flips rotation keys whose quaternion points away from the previous key's, so that
        /// interpolation takes the short way round.</summary>
        public void EnsureQuaternionContinuity()
        {
            foreach (var group in curves.Where(c => c.property.StartsWith("localRotation.")).GroupBy(c => c.path))
            {
                var xyzw = "xyzw".Select(ch => group.FirstOrDefault(c => c.property == "localRotation." + ch).curve).ToArray();
                if (xyzw.Any(c => c == null) || xyzw.Any(c => c.length != xyzw[0].length)) continue;
                var keys = xyzw.Select(c => c.keys).ToArray();
                float px = 0, py = 0, pz = 0, pw = 1;
                for (int k = 0; k < keys[0].Length; k++)
                {
                    float x = keys[0][k].value, y = keys[1][k].value, z = keys[2][k].value, w = keys[3][k].value;
                    if (k > 0 && x * px + y * py + z * pz + w * pw < 0)
                    {
                        x = -x; y = -y; z = -z; w = -w;
                        xyzw[0].SetValue(k, x); xyzw[1].SetValue(k, y); xyzw[2].SetValue(k, z); xyzw[3].SetValue(k, w);
                    }
                    px = x; py = y; pz = z; pw = w;
                }
            }
        }
    }

    /// <summary>Plays legacy clips: each frame while playing, every transform curve of the clip is sampled
    /// at the clip's time and written to the transform at the curve's path below this object.</summary>
    public partial class Animation : Behaviour
    {
        readonly Dictionary<string, AnimationClip> clips = new Dictionary<string, AnimationClip>();
        AnimationClip playing;
        float time;

        public AnimationClip clip;

        public void AddClip(AnimationClip clip, string newName) => clips[newName] = clip;

        public void RemoveClip(AnimationClip clip)
        {
            foreach (var name in clips.Where(kv => kv.Value == clip).Select(kv => kv.Key).ToArray()) clips.Remove(name);
            if (playing == clip) playing = null;
        }

        /// <summary>Plays the default clip from its start, if it has been added.</summary>
        public bool Play()
        {
            playing = clip != null && clips.ContainsValue(clip) ? clip : null;
            time = 0;
            return playing != null;
        }

        public void Stop()
        {
            playing = null;
            time = 0;
        }

        void Update()
        {
            if (playing == null) return;
            time += Time.deltaTime;
            float length = playing.length;
            // A looping clip starts over at its end; any other holds its last frame.
            float t = playing.wrapMode == WrapMode.Loop && length > 0 ? Mathf.Repeat(time, length) : Mathf.Min(time, length);
            foreach (var group in playing.curves.Where(c => c.type == typeof(Transform)).GroupBy(c => c.path))
            {
                var target = FindPath(group.Key);
                if (target == null) continue;
                Vector3 position = target.localPosition, scale = target.localScale;
                Quaternion rotation = target.localRotation;
                bool moved = false, turned = false, scaled = false;
                foreach (var c in group)
                {
                    int dot = c.property.LastIndexOf('.');
                    int axis = "xyzw".IndexOf(c.property[dot + 1]);
                    float v = c.curve.Evaluate(t);
                    switch (c.property.Substring(0, dot))
                    {
                        case "localPosition": position[axis] = v; moved = true; break;
                        case "localScale": scale[axis] = v; scaled = true; break;
                        case "localRotation": rotation = Set(rotation, axis, v); turned = true; break;
                    }
                }
                if (moved) target.localPosition = position;
                if (turned) target.localRotation = rotation;
                if (scaled) target.localScale = scale;
            }
        }

        static Quaternion Set(Quaternion q, int axis, float v)
        {
            if (axis == 0) q.x = v; else if (axis == 1) q.y = v; else if (axis == 2) q.z = v; else q.w = v;
            return q;
        }

        Transform FindPath(string path)
        {
            var t = transform;
            foreach (var part in path.Split('/'))
            {
                if (t == null) return null;
                t = t.Find(part);
            }
            return t;
        }
    }
}
