// Stand-in for Unity's UI components (UnityEngine.UI, UnityEngine.Events): graphics, buttons and
// events as state; nothing is drawn.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        [SerializeField] List<UnityAction> m_Calls = new List<UnityAction>();
        public void AddListener(UnityAction call) => m_Calls.Add(call);
        /// <summary>
        /// Only listeners added through AddListener are called, while Unity's UnityEvent also calls
        /// the persistent listeners set up in the Inspector.
        /// </summary>
        public void Invoke()
        {
            foreach (var call in m_Calls.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public partial class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public partial class Image : Graphic
    {
        public Sprite sprite;
    }

    public partial class RawImage : Graphic
    {
        public Texture texture;
        public Material material = new Material();
    }

    public partial class Text : Graphic
    {
        public string text = "";
    }

    public partial class Button : Behaviour
    {
        [Serializable]
        public class ButtonClickedEvent : Events.UnityEvent { }

        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public partial class GraphicRaycaster : Behaviour { }
}

namespace UnityEngine.EventSystems
{
    public partial class EventSystem : Behaviour { }
}
