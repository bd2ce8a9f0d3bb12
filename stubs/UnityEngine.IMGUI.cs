// Stand-in for Unity's immediate-mode GUI (UnityEngine.GUI, GUIStyle): GUI.Button answers true in the
// OnGUI pass that follows a mouse click inside its Rect (GUI coordinates, origin top left).
using System;

namespace UnityEngine
{
    public class GUIStyle
    {
        public string name;
        public int fontSize;

        public GUIStyle(string styleName) { name = styleName; }
    }

    public static class GUI
    {
        static Vector2? click;

        public static bool Button(Rect position, string text, GUIStyle style) =>
            click.HasValue && position.Contains(click.Value);

        /// <summary>Stand-in's own: a mouse click at a GUI point, seen by the next OnGUI pass only.</summary>
        public static void Click(Vector2 point)
        {
            Action begin = null, end = null;
            begin = () => { click = point; FrameLoop.BeforeGUI -= begin; };
            end = () => { click = null; FrameLoop.AfterGUI -= end; };
            FrameLoop.BeforeGUI += begin;
            FrameLoop.AfterGUI += end;
        }
    }
}
