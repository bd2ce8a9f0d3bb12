// Replacement for UniVRM's VRM 0.x runtime loader (namespace VRM), own code: builds a model from a VRM
// file — nodes, humanoid bones for the Animator, expression groups for the blend-shape proxy, mesh
// renderers with their bounds — and keeps the expression values that the scripts set.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using UniGLTF;
using UnityEngine;
using VRMShaders;

namespace VRM
{
    public static class VrmUtility
    {
        /// <summary>Reads the file, waits a frame through the await caller, then builds the model under a
        /// root named after the file. VRM 0.x faces -Z, so positions and rotations are mirrored in Z.</summary>
        public static async Task<RuntimeGltfInstance> LoadAsync(string path, IAwaitCaller awaitCaller = null)
        {
            var data = new AutoGltfFileParser(path).Parse();
            if (!data.GLTF.extensions.TryGetValue("VRM", out var vrm))
            {
                throw new UniGLTFNotSupportedException($"{Path.GetFileName(path)} has no VRM extension");
            }
            await (awaitCaller ?? new RuntimeOnlyAwaitCaller()).NextFrame();

            var gltf = data.GLTF;
            var root = new GameObject(Path.GetFileNameWithoutExtension(path));
            var nodes = new Transform[gltf.nodes.Count];
            for (int i = 0; i < nodes.Length; i++)
            {
                var node = gltf.nodes[i];
                var t = nodes[i] = new GameObject(node.name ?? $"node_{i}").transform;
                float[] p = node.translation, r = node.rotation, s = node.scale;
                if (p != null) t.localPosition = new Vector3(p[0], p[1], -p[2]);
                if (r != null) t.localRotation = new Quaternion(-r[0], -r[1], r[2], r[3]);
                if (s != null) t.localScale = new Vector3(s[0], s[1], s[2]);
                if (node.mesh >= 0) AddRenderer(gltf, node, t.gameObject);
            }
            for (int i = 0; i < nodes.Length; i++)
            {
                foreach (var child in gltf.nodes[i].children ?? Array.Empty<int>()) nodes[child].SetParent(nodes[i], false);
            }
            foreach (var t in nodes)
            {
                if (t.parent == null) t.SetParent(root.transform, false);
            }

            var instance = root.AddComponent<RuntimeGltfInstance>();
            if (vrm.TryGetProperty("humanoid", out var humanoid))
            {
                var animator = root.AddComponent<Animator>();
                foreach (var bone in humanoid.GetProperty("humanBones").EnumerateArray())
                {
                    if (Enum.TryParse(bone.GetProperty("bone").GetString(), true, out HumanBodyBones b))
                    {
                        animator.bones[b] = nodes[bone.GetProperty("node").GetInt32()];
                    }
                }
            }
            var proxy = root.AddComponent<VRMBlendShapeProxy>();
            proxy.BlendShapeAvatar = new BlendShapeAvatar();
            if (vrm.TryGetProperty("blendShapeMaster", out var master))
            {
                foreach (var group in master.GetProperty("blendShapeGroups").EnumerateArray())
                {
                    proxy.BlendShapeAvatar.Clips.Add(new BlendShapeClip { name = group.GetProperty("name").GetString() });
                }
            }
            return instance;
        }

        /// <summary>A hidden renderer whose local bounds enclose the mesh's POSITION min and max.</summary>
        static void AddRenderer(glTF gltf, glTFNode node, GameObject go)
        {
            var renderer = (Renderer)go.AddComponent(node.skin >= 0 ? typeof(SkinnedMeshRenderer) : typeof(MeshRenderer));
            renderer.enabled = false;
            Vector3 min = Vector3.one * float.MaxValue, max = -min;
            foreach (var primitive in gltf.meshes[node.mesh].primitives)
            {
                if (!primitive.attributes.TryGetValue("POSITION", out var index)) continue;
                var a = gltf.accessors[index];
                min = Vector3.Min(min, new Vector3(a.min[0], a.min[1], -a.max[2]));
                max = Vector3.Max(max, new Vector3(a.max[0], a.max[1], -a.min[2]));
            }
            if (min.x <= max.x) renderer.localBounds.SetMinMax(min, max);
        }
    }

    public enum BlendShapePreset
    {
        Unknown, Neutral, A, I, U, E, O, Blink, Joy, Angry, Sorrow, Fun, LookUp, LookDown, LookLeft, LookRight, Blink_L, Blink_R,
    }

    /// <summary>Names an expression; keys with the same name, in any letter case, are equal.</summary>
    public readonly struct BlendShapeKey : IEquatable<BlendShapeKey>
    {
        public readonly string Name;

        BlendShapeKey(string name) { Name = name ?? ""; }

        public static BlendShapeKey CreateUnknown(string name) => new BlendShapeKey(name);
        public static BlendShapeKey CreateFromPreset(BlendShapePreset preset) => new BlendShapeKey(preset.ToString());

        public bool Equals(BlendShapeKey other) => string.Equals(Name, other.Name, StringComparison.OrdinalIgnoreCase);
        public override bool Equals(object obj) => obj is BlendShapeKey k && Equals(k);
        public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Name ?? "");
        public override string ToString() => Name;
    }

    /// <summary>One expression group of the model, named as the group.</summary>
    public class BlendShapeClip : UnityEngine.Object { }

    public class BlendShapeAvatar : UnityEngine.Object
    {
        public List<BlendShapeClip> Clips = new List<BlendShapeClip>();
    }

    /// <summary>Holds the model's expressions and the value last set for each key.</summary>
    public class VRMBlendShapeProxy : MonoBehaviour
    {
        public BlendShapeAvatar BlendShapeAvatar;
        readonly Dictionary<BlendShapeKey, float> values = new Dictionary<BlendShapeKey, float>();

        public void SetValues(IEnumerable<KeyValuePair<BlendShapeKey, float>> values)
        {
            foreach (var kv in values) this.values[kv.Key] = kv.Value;
        }

        public float GetValue(BlendShapeKey key) => values.TryGetValue(key, out var v) ? v : 0f;
    }
}
