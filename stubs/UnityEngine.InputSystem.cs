// Stand-in for Unity's Input System (UnityEngine.InputSystem and its Controls, Layouts and LowLevel parts):
// a two-finger touchscreen fed through queued state events, action maps with touch bindings, binding
// composites and the hold interaction, evaluated once a frame before Update. No mouse, as on a phone.
using System;
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

namespace UnityEngine.InputSystem
{
    public enum TouchPhase { None, Began, Moved, Ended, Canceled, Stationary }

    public enum InputActionType { Value, Button }

    public abstract class InputControl
    {
        public abstract object ReadValueAsObject();
        public abstract float EvaluateMagnitude();
    }

    public abstract class InputControl<TValue> : InputControl where TValue : struct
    {
        public abstract TValue ReadValue();
        public override object ReadValueAsObject() => ReadValue();
    }

    /// <summary>The phone's screen with two touches; the state of a frame is taken from the queued events
    /// at the start of that frame.</summary>
    public class Touchscreen
    {
        static Touchscreen device = new Touchscreen();
        public static Touchscreen current => device;

        public readonly TouchControl[] touches = { new TouchControl(), new TouchControl() };
        public readonly TouchControl primaryTouch = new TouchControl();
        readonly Queue<TouchState> events = new Queue<TouchState>();
        readonly bool[] down = new bool[2];
        readonly Vector2[] target = new Vector2[2];
        int primary = -1, frame;

        internal void Queue(TouchState state) => events.Enqueue(state);

        /// <summary>Brings the touches to this frame (once a frame). A frame count that went back means the
        /// frame loop was reset: a new scene starts with a new screen.</summary>
        internal static void Sync()
        {
            if (Time.frameCount < device.frame) device = new Touchscreen();
            if (device.frame != Time.frameCount) device.Advance();
        }

        void Advance()
        {
            frame = Time.frameCount;
            while (events.Count > 0)
            {
                var e = events.Dequeue();
                down[e.touchId] = e.phase != TouchPhase.Ended && e.phase != TouchPhase.Canceled;
                target[e.touchId] = e.position;
            }
            for (int i = 0; i < 2; i++)
            {
                var s = touches[i].state;
                bool was = s.isInProgress;
                s.delta = down[i] && was ? target[i] - s.position : Vector2.zero;
                s.position = target[i];
                s.phase = down[i] ? (!was ? TouchPhase.Began : s.delta != Vector2.zero ? TouchPhase.Moved : TouchPhase.Stationary)
                    : was ? TouchPhase.Ended : TouchPhase.None;
                // The first finger down while no other is in progress is the primary touch until it lifts.
                if (s.phase == TouchPhase.Began && primary < 0 && !touches[1 - i].state.isInProgress) primary = i;
                s.isPrimaryTouch = primary == i;
                touches[i].state = s;
            }
            if (primary < 0)
            {
                var p = primaryTouch.state;
                p.phase = TouchPhase.None;
                p.delta = Vector2.zero;
                primaryTouch.state = p;
                return;
            }
            primaryTouch.state = touches[primary].state;
            if (!primaryTouch.state.isInProgress) primary = -1;
        }

        /// <summary>A control by its binding path: &lt;Touchscreen&gt;/touch0, /touch1, /primaryTouch, and
        /// their /press and /position.</summary>
        internal InputControl Find(string path)
        {
            var parts = path.Split('/');
            TouchControl touch = parts.Length < 2 || parts[0] != "<Touchscreen>" ? null : parts[1] switch
            {
                "primaryTouch" => primaryTouch, "touch0" => touches[0], "touch1" => touches[1], _ => null
            };
            InputControl control = touch == null || parts.Length > 3 ? null : parts.Length == 2 ? touch : parts[2] switch
            {
                "press" => touch.press, "position" => touch.position, _ => null
            };
            return control ?? throw new ArgumentException("Unknown control path " + path);
        }
    }

    public class Mouse
    {
        /// <summary>Always null: the phone has no mouse.</summary>
        public static Mouse current => null;
        public Vector2Control position;
    }

    public static class InputSystem
    {
        static readonly Dictionary<string, Type> composites = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);

        public static void RegisterBindingComposite(Type type, string name) => composites[name] = type;

        internal static InputBindingComposite CreateComposite(string name) =>
            composites.TryGetValue(name, out var type) ? (InputBindingComposite)Activator.CreateInstance(type)
                : throw new ArgumentException("No binding composite registered as " + name);

        /// <summary>Queues a touch for the device; it takes effect at the start of the next frame.</summary>
        public static void QueueStateEvent(Touchscreen device, TouchState state) => device.Queue(state);
    }

    public abstract class InputBindingComposite
    {
        public abstract float EvaluateMagnitude(ref InputBindingCompositeContext context);
        internal abstract object ReadValueAsObject(ref InputBindingCompositeContext context);
    }

    public abstract class InputBindingComposite<TValue> : InputBindingComposite where TValue : struct
    {
        public abstract TValue ReadValue(ref InputBindingCompositeContext context);
        internal override object ReadValueAsObject(ref InputBindingCompositeContext context) => ReadValue(ref context);
    }

    public struct InputBindingCompositeContext
    {
        internal List<(int part, string path)> parts;

        /// <summary>The value of the controls bound to the part; of several, the greatest by the comparer.</summary>
        public TValue ReadValue<TValue, TComparer>(int partNumber)
            where TValue : struct where TComparer : IComparer<TValue>, new()
        {
            var comparer = new TComparer();
            TValue result = default;
            bool any = false;
            foreach (var (part, path) in parts)
            {
                if (part != partNumber) continue;
                var value = ((InputControl<TValue>)Touchscreen.current.Find(path)).ReadValue();
                if (!any || comparer.Compare(value, result) > 0) result = value;
                any = true;
            }
            return result;
        }
    }

    public class InputAction
    {
        public struct CallbackContext
        {
            readonly object value;
            internal CallbackContext(object value) { this.value = value; }
            public TValue ReadValue<TValue>() where TValue : struct => value == null ? default : (TValue)value;
        }

        /// <summary>A composite binding being set up: each part names a field of the composite, which gets
        /// the part's number.</summary>
        public class CompositeSyntax
        {
            readonly InputAction action;
            internal CompositeSyntax(InputAction action) { this.action = action; }

            public CompositeSyntax With(string name, string binding)
            {
                var field = action.composite.GetType().GetField(name) ?? throw new ArgumentException($"No part {name} in the composite of {action.name}");
                int number = action.parts.Count + 1;
                field.SetValue(action.composite, number);
                action.parts.Add((number, binding));
                return this;
            }
        }

        const float HoldTime = 0.4f;

        public readonly string name;
        readonly InputActionType type;
        readonly string binding;
        readonly bool hold;
        InputBindingComposite composite;
        readonly List<(int, string)> parts = new List<(int, string)>();
        bool inProgress, performedHold;
        float pressTime;
        object lastValue;

        public event Action<CallbackContext> started, performed, canceled;

        public InputAction(string name, InputActionType type, string binding = null, string interactions = null)
        {
            this.name = name;
            this.type = type;
            this.binding = binding;
            hold = string.Equals(interactions, "Hold", StringComparison.OrdinalIgnoreCase);
        }

        public CompositeSyntax AddCompositeBinding(string composite)
        {
            this.composite = InputSystem.CreateComposite(composite);
            return new CompositeSyntax(this);
        }

        /// <summary>One frame: a value starts when its magnitude becomes non-zero (started, then performed),
        /// performs while it stays so and changes, and cancels at zero; a hold starts on press, performs
        /// when held for 0.4 s and cancels on release.</summary>
        internal void Evaluate()
        {
            float magnitude;
            object value;
            if (composite != null)
            {
                var context = new InputBindingCompositeContext { parts = parts };
                magnitude = composite.EvaluateMagnitude(ref context);
                value = composite.ReadValueAsObject(ref context);
            }
            else
            {
                var control = Touchscreen.current.Find(binding);
                magnitude = control.EvaluateMagnitude();
                value = control.ReadValueAsObject();
            }
            if (hold && type == InputActionType.Button)
            {
                bool pressed = magnitude >= 0.5f;
                if (!inProgress && pressed)
                {
                    inProgress = true;
                    pressTime = Time.time;
                    started?.Invoke(new CallbackContext(value));
                }
                else if (inProgress && !pressed) Cancel(value);
                else if (inProgress && !performedHold && Time.time - pressTime >= HoldTime - 1e-4f)
                {
                    performedHold = true;
                    performed?.Invoke(new CallbackContext(value));
                }
                return;
            }
            if (magnitude != 0)
            {
                bool changed = !inProgress || !Equals(value, lastValue);
                lastValue = value;
                if (!inProgress)
                {
                    inProgress = true;
                    started?.Invoke(new CallbackContext(value));
                    if (!inProgress) return;
                }
                if (changed) performed?.Invoke(new CallbackContext(value));
            }
            else if (inProgress) Cancel(value);
        }

        internal void Cancel(object value)
        {
            if (!inProgress) return;
            inProgress = false;
            performedHold = false;
            lastValue = null;
            canceled?.Invoke(new CallbackContext(value));
        }
    }

    public class InputActionMap
    {
        public readonly string name;
        readonly List<InputAction> actions = new List<InputAction>();
        bool enabled;

        public InputActionMap(string name)
        {
            this.name = name;
            FrameLoop.EarlyUpdate += Update;
        }

        public InputAction AddAction(string name, InputActionType type, string binding = null, string interactions = null)
        {
            var action = new InputAction(name, type, binding, interactions);
            actions.Add(action);
            return action;
        }

        public void Enable() => enabled = true;

        /// <summary>Stops the map; its actions in progress are canceled.</summary>
        public void Disable()
        {
            enabled = false;
            foreach (var action in actions) action.Cancel(null);
        }

        void Update()
        {
            Touchscreen.Sync();
            // A callback may disable the map, which stops the rest of its actions for this frame.
            foreach (var action in actions)
            {
                if (enabled) action.Evaluate();
            }
        }
    }
}

namespace UnityEngine.InputSystem.Controls
{
    public class ButtonControl : InputControl<float>
    {
        readonly Func<bool> read;
        internal ButtonControl(Func<bool> read) { this.read = read; }
        public bool isPressed => read();
        public override float ReadValue() => isPressed ? 1f : 0f;
        public override float EvaluateMagnitude() => ReadValue();
    }

    public class Vector2Control : InputControl<Vector2>
    {
        readonly Func<Vector2> read;
        internal Vector2Control(Func<Vector2> read) { this.read = read; }
        public override Vector2 ReadValue() => read();
        public override float EvaluateMagnitude() => ReadValue().magnitude;
    }

    public class TouchControl : InputControl<TouchState>
    {
        internal TouchState state;
        public readonly ButtonControl press;
        public readonly Vector2Control position;

        internal TouchControl()
        {
            press = new ButtonControl(() => state.isInProgress);
            position = new Vector2Control(() => state.position);
        }

        public override TouchState ReadValue() => state;
        public override float EvaluateMagnitude() => state.isInProgress ? 1f : 0f;
    }
}

namespace UnityEngine.InputSystem.Layouts
{
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public sealed class InputControlAttribute : Attribute
    {
        public string layout { get; set; }
    }
}

namespace UnityEngine.InputSystem.LowLevel
{
    public struct TouchState
    {
        /// <summary>Which of the screen's touches (0 or 1) a queued event is for.</summary>
        public int touchId;
        public Vector2 position;
        /// <summary>Movement since the last frame; zero while the finger rests.</summary>
        public Vector2 delta;
        public TouchPhase phase;
        public bool isPrimaryTouch;
        public bool isInProgress => phase == TouchPhase.Began || phase == TouchPhase.Moved || phase == TouchPhase.Stationary;
    }
}
