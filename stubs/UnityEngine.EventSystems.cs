// Stand-in for Unity's UI event system (UnityEngine.EventSystems: EventSystem, PointerEventData,
// RaycastResult; UnityEngine.UI.GraphicRaycaster): hit tests of UI graphics against a screen point, and
// taps of the touchscreen's primary touch delivered to Buttons.
using System.Collections.Generic;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public class PointerEventData
    {
        public Vector2 position { get; set; }
        public PointerEventData(EventSystem eventSystem) { }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }

    public partial class EventSystem
    {
        public static EventSystem current { get; set; }

        Button pressed;

        void OnEnable() => current = this;

        void OnDisable()
        {
            if (current == this) current = null;
        }

        /// <summary>A tap — the primary touch pressed and lifted without moving — on a graphic under a
        /// Button invokes its onClick.</summary>
        void Update()
        {
            Touchscreen.Sync();
            var touch = Touchscreen.current.primaryTouch.ReadValue();
            if (touch.phase == TouchPhase.Began) pressed = ButtonAt(touch.position);
            else if (touch.phase == TouchPhase.Moved) pressed = null;
            else if (touch.phase == TouchPhase.Ended && pressed != null)
            {
                var button = pressed;
                pressed = null;
                if (button.isActiveAndEnabled) button.onClick.Invoke();
            }
        }

        /// <summary>The Button on or above the topmost graphic at the point; the canvas enabled last is on
        /// top.</summary>
        static Button ButtonAt(Vector2 position)
        {
            var raycasters = GraphicRaycaster.enabledRaycasters;
            raycasters.RemoveAll(r => r == null);
            var data = new PointerEventData(current) { position = position };
            var results = new List<RaycastResult>();
            for (int i = raycasters.Count - 1; i >= 0 && results.Count == 0; i--) raycasters[i].Raycast(data, results);
            if (results.Count == 0) return null;
            for (var t = results[0].gameObject.transform; t != null; t = t.parent)
            {
                var button = t.GetComponent<Button>();
                if (button != null) return button;
            }
            return null;
        }
    }
}

namespace UnityEngine.UI
{
    public partial class GraphicRaycaster
    {
        internal static readonly List<GraphicRaycaster> enabledRaycasters = new List<GraphicRaycaster>();

        void OnEnable() => enabledRaycasters.Add(this);
        void OnDisable() => enabledRaycasters.Remove(this);

        /// <summary>Adds the active raycast-target graphics under this canvas whose rect holds the point,
        /// topmost (drawn last, i.e. later in hierarchy order) first.</summary>
        public void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var graphics = GetComponentsInChildren<Graphic>();
            for (int i = graphics.Length - 1; i >= 0; i--)
            {
                var graphic = graphics[i];
                if (!graphic.enabled || !graphic.raycastTarget) continue;
                RectTransformUtility.ScreenPointToLocalPointInRectangle(graphic.rectTransform, eventData.position, null, out var local);
                if (graphic.rectTransform.rect.Contains(local)) resultAppendList.Add(new RaycastResult { gameObject = graphic.gameObject });
            }
        }
    }
}
