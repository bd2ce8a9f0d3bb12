// Stand-in for Unity's runtime services and plain components (UnityEngine: Time, Screen, Application,
// QualitySettings, Debug, Camera, Renderer, Animator, HumanBodyBones, textures, sprites, materials,
// CanvasGroup, Canvas): state only, no rendering.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public static class Time
    {
        public static float time => (float)FrameLoop.time;
        public static float deltaTime => FrameLoop.FrameSeconds;
        public static int frameCount { get; internal set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1080 by 1920 in this stub, unlike Unity, which reports the size of the actual
        /// screen or window.
        /// </summary>
        public static int width => 1080;
        public static int height => 1920;
    }

    public static class Application
    {
        public static int targetFrameRate = -1;

        /// <summary>The repository's Assets/ folder (found above the running program).</summary>
        public static string dataPath
        {
            get
            {
                for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                {
                    if (File.Exists(Path.Combine(dir.FullName, "Stage.slnx"))) return Path.Combine(dir.FullName, "Assets");
                }
                return Path.Combine(Directory.GetCurrentDirectory(), "Assets");
            }
        }
    }

    public static class QualitySettings
    {
        static int level = 5;
        public static string[] names => new[] { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        public static void SetQualityLevel(int index) => level = Mathf.Clamp(index, 0, names.Length - 1);
        public static int GetQualityLevel() => level;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        /// <summary>
        /// Written to the console like Log in this stub, with no error level, unlike Unity, which
        /// records it as an error.
        /// </summary>
        public static void LogError(object message) => Console.WriteLine(message);
        public static void LogWarningFormat(string format, params object[] args) => Log(string.Format(format, args));
        /// <summary>
        /// Only the type name and message are written in this stub, unlike Unity, which also logs
        /// the exception's stack trace.
        /// </summary>
        public static void LogException(Exception e) => Console.WriteLine($"{e.GetType().Name}: {e.Message}");
    }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);

        /// <summary>The first enabled camera tagged MainCamera.</summary>
        public static Camera main =>
            FrameLoop.behaviours.OfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.tag == "MainCamera");
    }

    public partial class Renderer : Component
    {
        [SerializeField] bool m_Enabled = true;
        /// <summary>Stand-in's own: the mesh bounds in the renderer's local space.</summary>
        public Bounds localBounds;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }

        /// <summary>localBounds carried through the transform, in world space.</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 min = localBounds.min, max = localBounds.max;
                var b = new Bounds(transform.TransformPoint(min), Vector3.zero);
                for (int i = 1; i < 8; i++)
                {
                    b.Encapsulate(transform.TransformPoint(new Vector3((i & 1) != 0 ? max.x : min.x, (i & 2) != 0 ? max.y : min.y, (i & 4) != 0 ? max.z : min.z)));
                }
                return b;
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { }

    public partial class Animator : Behaviour
    {
        /// <summary>Stand-in's own: the humanoid bone map that the model loader fills.</summary>
        internal readonly System.Collections.Generic.Dictionary<HumanBodyBones, Transform> bones =
            new System.Collections.Generic.Dictionary<HumanBodyBones, Transform>();

        public Transform GetBoneTransform(HumanBodyBones bone) => bones.TryGetValue(bone, out var t) ? t : null;
    }

    public enum HumanBodyBones
    {
        Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head,
        LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm, LeftLowerArm, RightLowerArm, LeftHand, RightHand,
        LeftToes, RightToes, LeftEye, RightEye, Jaw,
        LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal, LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal,
        LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate, LeftRingDistal,
        LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal,
        RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal, RightIndexIntermediate, RightIndexDistal,
        RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
        RightLittleProximal, RightLittleIntermediate, RightLittleDistal,
        UpperChest, LastBone
    }

    public partial class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height) { this.width = width; this.height = height; }
    }

    public partial class RenderTexture : Texture
    {
        int w, h;
        bool created;
        public RenderTexture(int width, int height, int depth) { w = width; h = height; }

        /// <summary>As in Unity, a texture made on the GPU keeps its size: a new one is refused with an error.</summary>
        public override int width { get => w; set => w = Resize(w, value); }
        public override int height { get => h; set => h = Resize(h, value); }

        int Resize(int size, int value)
        {
            if (!created || size == value) return value;
            Debug.LogError("Setting size of already created render texture is not supported!");
            return size;
        }

        /// <summary>Stand-in's own: marks the texture made on the GPU, as a first draw into it does.</summary>
        internal void Create() => created = true;
        public void Release() => created = false;
    }

    public partial class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) =>
            new Sprite { texture = texture, rect = rect, pivot = pivot };
    }

    public partial class Material : Object
    {
        public Texture mainTexture;
    }

    public partial class CanvasGroup : Behaviour
    {
        public float alpha = 1f;
    }

    public partial class Canvas : Behaviour { }
}
