// Replacement for UniGLTF (the glTF reader under UniVRM), own code: reads glTF binary (GLB) files — the
// JSON chunk into the glTF classes below, accessors out of the BIN chunk — for the model loader and the
// motion importer, and holds the model root component RuntimeGltfInstance.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using UnityEngine;

namespace UniGLTF
{
    public class glTF
    {
        public List<glTFNode> nodes = new List<glTFNode>();
        public List<glTFMesh> meshes = new List<glTFMesh>();
        public List<glTFAccessor> accessors = new List<glTFAccessor>();
        public List<glTFBufferView> bufferViews = new List<glTFBufferView>();
        public List<glTFAnimation> animations = new List<glTFAnimation>();
        /// <summary>Extension objects by name, left as JSON for the extension's reader (VRM).</summary>
        public Dictionary<string, JsonElement> extensions = new Dictionary<string, JsonElement>();
    }

    public class glTFNode
    {
        public string name;
        public int[] children;
        /// <summary>
        /// There is no matrix field, so a node placed by a matrix in the JSON gets no transform
        /// from it here; UniGLTF's glTFNode also reads matrix.
        /// </summary>
        public float[] translation;
        public float[] rotation;
        public float[] scale;
        public int mesh = -1;
        public int skin = -1;
    }

    public class glTFMesh
    {
        public List<glTFPrimitives> primitives = new List<glTFPrimitives>();
        public glTFMeshExtras extras;
    }

    public class glTFMeshExtras
    {
        public List<string> targetNames;
    }

    public class glTFPrimitives
    {
        public Dictionary<string, int> attributes = new Dictionary<string, int>();
        public List<Dictionary<string, int>> targets = new List<Dictionary<string, int>>();
    }

    public class glTFAccessor
    {
        public int bufferView;
        public int byteOffset;
        public int componentType;
        public int count;
        public string type;
        public float[] min;
        public float[] max;
    }

    public class glTFBufferView
    {
        public int buffer;
        public int byteOffset;
        public int byteLength;
        public int byteStride;
    }

    public class glTFAnimation
    {
        public string name;
        public List<glTFAnimationChannel> channels = new List<glTFAnimationChannel>();
        public List<glTFAnimationSampler> samplers = new List<glTFAnimationSampler>();
    }

    public class glTFAnimationChannel
    {
        public int sampler;
        public glTFAnimationTarget target;
    }

    public class glTFAnimationTarget
    {
        public enum Interpolations { LINEAR, STEP, CUBICSPLINE }

        public int node;
        public string path;
    }

    public class glTFAnimationSampler
    {
        public int input;
        public int output;
        public string interpolation;
    }

    public static class gltf_mesh_extras_targetNames
    {
        public static bool TryGet(glTFMesh mesh, out List<string> targetNames)
        {
            targetNames = mesh.extras?.targetNames;
            return targetNames != null;
        }
    }

    public class UniGLTFNotSupportedException : NotSupportedException
    {
        public UniGLTFNotSupportedException(string message) : base(message) { }
    }

    /// <summary>A parsed GLB: the JSON as glTF and the BIN chunk that the accessors point into.</summary>
    public class GltfData
    {
        public glTF GLTF;
        readonly byte[] bytes;
        readonly int binStart;

        internal GltfData(glTF gltf, byte[] bytes, int binStart)
        {
            GLTF = gltf;
            this.bytes = bytes;
            this.binStart = binStart;
        }

        /// <summary>The accessor's elements as T, each T as wide as one element (a float per SCALAR,
        /// a Vector3 per VEC3); an interleaved buffer view is read by its byteStride.</summary>
        public T[] GetArrayFromAccessor<T>(int accessorIndex) where T : struct
        {
            var accessor = GLTF.accessors[accessorIndex];
            int width = ComponentCount(accessor.type) * ComponentSize(accessor.componentType);
            if (width != Marshal.SizeOf<T>())
            {
                throw new UniGLTFNotSupportedException($"accessor {accessorIndex} is {accessor.type}, not {typeof(T).Name}");
            }
            return MemoryMarshal.Cast<byte, T>(Packed(accessor, width)).ToArray();
        }

        /// <summary>A float accessor of any type as one float array, element after element.</summary>
        public float[] FlatternFloatArrayFromAccessor(int accessorIndex)
        {
            var accessor = GLTF.accessors[accessorIndex];
            if (accessor.componentType != 5126)
            {
                throw new UniGLTFNotSupportedException($"accessor {accessorIndex} does not hold floats");
            }
            return MemoryMarshal.Cast<byte, float>(Packed(accessor, ComponentCount(accessor.type) * 4)).ToArray();
        }

        byte[] Packed(glTFAccessor accessor, int width)
        {
            var view = GLTF.bufferViews[accessor.bufferView];
            int stride = view.byteStride > 0 ? view.byteStride : width;
            int start = binStart + view.byteOffset + accessor.byteOffset;
            if (binStart < 0 || start + stride * (accessor.count - 1) + width > binStart + view.byteOffset + view.byteLength)
            {
                throw new UniGLTFNotSupportedException("accessor reaches past its buffer view");
            }
            var packed = new byte[accessor.count * width];
            for (int i = 0; i < accessor.count; i++)
            {
                Buffer.BlockCopy(bytes, start + i * stride, packed, i * width, width);
            }
            return packed;
        }

        static int ComponentCount(string type) => type switch
        {
            "SCALAR" => 1, "VEC2" => 2, "VEC3" => 3, "VEC4" => 4, "MAT4" => 16,
            _ => throw new UniGLTFNotSupportedException("accessor type " + type),
        };

        static int ComponentSize(int componentType) => componentType switch
        {
            5120 or 5121 => 1, 5122 or 5123 => 2, 5125 or 5126 => 4,
            _ => throw new UniGLTFNotSupportedException("component type " + componentType),
        };
    }

    /// <summary>Reads a glTF binary file: a 12-byte header, then a JSON chunk and a BIN chunk.</summary>
    public class AutoGltfFileParser
    {
        const uint Magic = 0x46546C67, JsonChunk = 0x4E4F534A, BinChunk = 0x004E4942;
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };
        readonly string path;

        public AutoGltfFileParser(string path) { this.path = path; }

        /// <summary>
        /// Only the GLB layout is read here, whatever the file's extension; UniGLTF's
        /// AutoGltfFileParser also takes a .gltf text file or a zip, choosing the reader by
        /// extension.
        /// </summary>
        public GltfData Parse()
        {
            var bytes = File.ReadAllBytes(path);
            if (bytes.Length < 20 || BitConverter.ToUInt32(bytes, 0) != Magic || BitConverter.ToUInt32(bytes, 16) != JsonChunk)
            {
                throw new UniGLTFNotSupportedException($"{Path.GetFileName(path)} is not a glTF binary");
            }
            if (BitConverter.ToUInt32(bytes, 4) != 2)
            {
                throw new UniGLTFNotSupportedException("glTF binary version " + BitConverter.ToUInt32(bytes, 4));
            }
            int jsonLength = BitConverter.ToInt32(bytes, 12);
            var gltf = JsonSerializer.Deserialize<glTF>(new ReadOnlySpan<byte>(bytes, 20, jsonLength), Json);
            int bin = 20 + jsonLength;
            bool hasBin = bin + 8 <= bytes.Length && BitConverter.ToUInt32(bytes, bin + 4) == BinChunk;
            return new GltfData(gltf, bytes, hasBin ? bin + 8 : -1);
        }
    }

    public enum Axes { Z }

    public interface IAxisInverter
    {
        Quaternion InvertQuaternion(Quaternion q);
    }

    public static class AxisesExtensions
    {
        /// <summary>
        /// The axis argument is not looked at, so every call gets ReverseZ; UniGLTF's Axes also has
        /// X, for which it gives a different inverter.
        /// </summary>
        public static IAxisInverter Create(this Axes axis) => new ReverseZ();

        /// <summary>Mirrors Z: a rotation keeps its z and w and turns its x and y round.</summary>
        sealed class ReverseZ : IAxisInverter
        {
            public Quaternion InvertQuaternion(Quaternion q) => new Quaternion(-q.x, -q.y, q.z, q.w);
        }
    }

    public static class UnityExtensions
    {
        public static float[] ToArray(this Vector3 v) => new[] { v.x, v.y, v.z };
        public static float[] ToArray(this Quaternion q) => new[] { q.x, q.y, q.z, q.w };
    }

    public readonly record struct SubAssetKey(Type Type, string Name);

    /// <summary>The root of a loaded model. Its renderers stay hidden until ShowMeshes.</summary>
    public class RuntimeGltfInstance : MonoBehaviour
    {
        public GameObject Root => gameObject;

        public void ShowMeshes()
        {
            foreach (var r in GetComponentsInChildren<Renderer>(true)) r.enabled = true;
        }
    }
}
