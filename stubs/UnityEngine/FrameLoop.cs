// Stand-in for the Unity player loop (the stand-in's own class, no Unity counterpart): runs frames of
// 1/60 s — input, Start, Update, coroutines, awaited continuations, OnGUI, then end-of-frame Destroys —
// and sends Awake/OnEnable/OnDisable/OnDestroy as objects are activated, enabled and destroyed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine
{
    public static class FrameLoop
    {
        public const float FrameSeconds = 1f / 60f;

        /// <summary>Each frame before Start and Update: where input is evaluated.</summary>
        public static event Action EarlyUpdate;
        public static event Action BeforeGUI;
        public static event Action AfterGUI;

        internal static readonly List<Behaviour> behaviours = new List<Behaviour>();
        static readonly List<Behaviour> startQueue = new List<Behaviour>();
        static readonly List<Object> destroyQueue = new List<Object>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static List<TaskCompletionSource<bool>> frameWaiters = new List<TaskCompletionSource<bool>>();
        static readonly LoopContext context = new LoopContext();
        static readonly Dictionary<(Type, string, int), MethodInfo> methods = new Dictionary<(Type, string, int), MethodInfo>();
        static bool initialized;

        internal static double time;

        /// <summary>Clears every object and the clock, installs the loop's SynchronizationContext on this
        /// thread and runs the [RuntimeInitializeOnLoadMethod] methods once.</summary>
        public static void Reset()
        {
            foreach (var b in behaviours) b.m_Destroyed = true;
            behaviours.Clear();
            startQueue.Clear();
            destroyQueue.Clear();
            coroutines.Clear();
            frameWaiters = new List<TaskCompletionSource<bool>>();
            context.Clear();
            time = 0;
            Time.frameCount = 0;
            EarlyUpdate = null;
            BeforeGUI = null;
            AfterGUI = null;
            SynchronizationContext.SetSynchronizationContext(context);
            if (initialized) return;
            initialized = true;
            var stubs = typeof(FrameLoop).Assembly;
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (asm != stubs && !asm.GetReferencedAssemblies().Any(n => n.Name == stubs.GetName().Name)) continue;
                foreach (var t in asm.GetTypes())
                foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (m.IsDefined(typeof(RuntimeInitializeOnLoadMethodAttribute), false)) m.Invoke(null, null);
                }
            }
        }

        /// <summary>A task completed at the start of the next frame.</summary>
        public static Task NextFrame()
        {
            var tcs = new TaskCompletionSource<bool>();
            frameWaiters.Add(tcs);
            return tcs.Task;
        }

        /// <summary>
        /// Of the per-frame messages, only Update and OnGUI are sent, and OnGUI just once a frame;
        /// LateUpdate and FixedUpdate are never called, while Unity calls both and calls OnGUI once
        /// per GUI event, often several times a frame.
        /// </summary>
        public static void RunFrame()
        {
            // The loop's clock moves by exactly 1/60 s each frame however long the frame took,
            // whereas Unity's Time.time follows the real time elapsed.
            time += FrameSeconds;
            Time.frameCount++;
            var waiters = frameWaiters;
            frameWaiters = new List<TaskCompletionSource<bool>>();
            foreach (var w in waiters) w.SetResult(true);
            Guard(() => EarlyUpdate?.Invoke());
            RunStarts();
            foreach (var b in behaviours.ToArray())
            {
                if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            }
            foreach (var co in coroutines.ToArray())
            {
                if (!co.done && time >= co.resumeAt - 1e-9) Step(co);
            }
            coroutines.RemoveAll(co => co.done);
            context.Drain();
            Guard(() => BeforeGUI?.Invoke());
            foreach (var b in behaviours.ToArray())
            {
                if (b.started && b.isActiveAndEnabled) Send(b, "OnGUI");
            }
            Guard(() => AfterGUI?.Invoke());
            ProcessDestroys();
        }

        static void RunStarts()
        {
            while (startQueue.Count > 0)
            {
                var batch = startQueue.ToArray();
                startQueue.Clear();
                foreach (var b in batch)
                {
                    if (b.started || !b.isActiveAndEnabled) continue;
                    b.started = true;
                    Send(b, "Start");
                }
            }
        }

        internal static void Step(Coroutine co)
        {
            if (co.owner == null || !co.owner.gameObject.activeInHierarchy) { co.done = true; return; }
            while (co.stack.Count > 0)
            {
                var top = co.stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception e) { Debug.LogException(e); co.done = true; return; }
                if (!more) { co.stack.Pop(); continue; }
                switch (top.Current)
                {
                    case WaitForSeconds w:
                        co.resumeAt = time + w.seconds;
                        return;
                    case IEnumerator nested:
                        co.stack.Push(nested);
                        continue;
                    // Values that are neither WaitForSeconds nor an IEnumerator, null included,
                    // resume after one frame, whereas Unity makes a yielded Coroutine wait for
                    // that coroutine to finish and WaitForEndOfFrame wait for the end of the
                    // frame.
                    default:
                        co.resumeAt = time + FrameSeconds;
                        return;
                }
            }
            co.done = true;
        }

        // ---- messages ----

        internal static MethodInfo FindMethod(Type type, string name, int argCount)
        {
            var key = (type, name, argCount);
            if (methods.TryGetValue(key, out var found)) return found;
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (var t = type; t != null && found == null; t = t.BaseType)
            {
                found = t.GetMethods(flags).FirstOrDefault(m => m.Name == name && !m.IsGenericMethod &&
                    (argCount < 0 ? m.GetParameters().Length == 0 : m.GetParameters().Length <= argCount));
            }
            return methods[key] = found;
        }

        internal static void Send(Behaviour b, string message)
        {
            var m = FindMethod(b.GetType(), message, -1);
            if (m != null) Invoke(b, m, null);
        }

        internal static void Invoke(object target, MethodInfo m, object[] args)
        {
            try { m.Invoke(target, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
            catch (ArgumentException e) { Debug.LogException(e); }
        }

        static void Guard(Action a)
        {
            try { a(); } catch (Exception e) { Debug.LogException(e); }
        }

        // ---- activation ----

        internal static void Wake(Behaviour b)
        {
            if (!b.awoken)
            {
                b.awoken = true;
                behaviours.Add(b);
                Send(b, "Awake");
            }
            if (b.enabled && b.gameObject.activeInHierarchy && !b.m_Destroyed) EnabledChanged(b);
        }

        internal static void EnabledChanged(Behaviour b)
        {
            bool on = b.enabled && b.gameObject.activeInHierarchy;
            if (on == b.enabledCalled) return;
            b.enabledCalled = on;
            Send(b, on ? "OnEnable" : "OnDisable");
            if (on && !b.started) startQueue.Add(b);
        }

        /// <summary>Sends Awake/OnEnable or OnDisable through the subtree whose activeInHierarchy changed.</summary>
        internal static void ActivationChanged(GameObject go, bool before)
        {
            if (go.activeInHierarchy == before) return;
            Propagate(go.transform, before, true);
        }

        static void Propagate(Transform t, bool before, bool isRoot)
        {
            var go = t.gameObject;
            if (go.m_Destroyed || (!isRoot && !go.activeSelf)) return;
            foreach (var b in go.components.OfType<Behaviour>().ToArray())
            {
                if (b.m_Destroyed) continue;
                if (!before) Wake(b);
                else if (b.awoken) EnabledChanged(b);
            }
            if (before) coroutines.ForEach(co => { if (co.owner != null && co.owner.gameObject == go) co.done = true; });
            foreach (var child in t.children.ToArray()) Propagate(child, before, false);
        }

        // ---- destruction ----

        internal static void QueueDestroy(Object o)
        {
            if (!destroyQueue.Contains(o)) destroyQueue.Add(o);
        }

        static void ProcessDestroys()
        {
            while (destroyQueue.Count > 0)
            {
                var o = destroyQueue[0];
                destroyQueue.RemoveAt(0);
                DestroyNow(o);
            }
        }

        internal static void DestroyNow(Object o)
        {
            if (o.m_Destroyed) return;
            switch (o)
            {
                case GameObject go:
                    go.transform.AttachTo(null);
                    DestroyTree(go);
                    break;
                case Component c:
                    DestroyComponent(c);
                    c.gameObject.components.Remove(c);
                    break;
                default:
                    o.m_Destroyed = true;
                    break;
            }
        }

        static void DestroyTree(GameObject go)
        {
            foreach (var c in go.components.ToArray()) DestroyComponent(c);
            foreach (var child in go.transform.children.ToArray()) DestroyTree(child.gameObject);
            go.m_Destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.m_Destroyed) return;
            if (c is Behaviour b && b.awoken)
            {
                if (b.enabledCalled) { b.enabledCalled = false; Send(b, "OnDisable"); }
                Send(b, "OnDestroy");
                behaviours.Remove(b);
            }
            c.m_Destroyed = true;
        }

        /// <summary>Runs awaited continuations on the frame loop, never on a pool thread.</summary>
        sealed class LoopContext : SynchronizationContext
        {
            readonly Queue<(SendOrPostCallback, object)> queue = new Queue<(SendOrPostCallback, object)>();

            public override void Post(SendOrPostCallback d, object state) { lock (queue) queue.Enqueue((d, state)); }
            /// <summary>
            /// The callback runs at once on the calling thread, even off the loop's thread, whereas
            /// Unity's context queues a call from another thread for the main thread and waits for
            /// it there.
            /// </summary>
            public override void Send(SendOrPostCallback d, object state) => d(state);

            internal void Clear() { lock (queue) queue.Clear(); }

            internal void Drain()
            {
                while (true)
                {
                    (SendOrPostCallback d, object state) item;
                    lock (queue)
                    {
                        if (queue.Count == 0) return;
                        item = queue.Dequeue();
                    }
                    try { item.d(item.state); } catch (Exception e) { Debug.LogException(e); }
                }
            }
        }
    }
}
