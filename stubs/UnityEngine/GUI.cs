// Stand-in for UnityEngine.GUI and GUILayout (immediate-mode UI): controls draw nothing and hand their value back, unless the host queued a click or a value for their label.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUI
    {
        private static readonly object s_click = new object();
        private static readonly Dictionary<string, object> s_queued = new Dictionary<string, object>();

        // The stand-in's own: the next control drawn with this label is clicked (a button returns true, a toggle flips).
        public static void QueueClick(string label) => s_queued[label] = s_click;

        // The stand-in's own: the next control drawn with this label reports this value.
        public static void QueueValue(string label, object value) => s_queued[label] = value;

        internal static T Take<T>(string label, T value, Func<T, T> click)
        {
            if (label == null || !s_queued.Remove(label, out var queued))
                return value;
            return queued == s_click ? click(value) : (T)Convert.ChangeType(queued, typeof(T));
        }
    }

    public static class GUILayout
    {
        private static string s_lastLabel;

        public static void Label(string text) => s_lastLabel = text;

        public static bool Button(string text) => GUI.Take(text, false, v => true);

        public static bool Toggle(bool value, string text) => GUI.Take(text, value, v => !v);

        // A slider has no text of its own: it answers to the label drawn last.
        public static float HorizontalSlider(float value, float leftValue, float rightValue) => GUI.Take(s_lastLabel, value, v => v);

        public static Vector2 BeginScrollView(Vector2 scrollPosition) => scrollPosition;

        public static void EndScrollView() { }
    }
}
