// Stand-in for the Unity engine: IMGUI (GUI, GUILayout, styles) that draws nothing and records the texts drawn into UnityStandIn.ScreenRecord.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyle
    {
        public int fontSize;
        public TextAnchor alignment;
        public FontStyle fontStyle;
        public bool richText;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { if (other != null) { fontSize = other.fontSize; alignment = other.alignment; fontStyle = other.fontStyle; richText = other.richText; } }
    }

    public class GUISkin
    {
        public GUIStyle label = new() { richText = true }, window = new() { alignment = TextAnchor.UpperCenter }, button = new() { alignment = TextAnchor.MiddleCenter };
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { text = ""; }
        public static GUIContent none => new();
    }

    public sealed class GUILayoutOption
    {
        internal readonly float width;
        internal GUILayoutOption(float width) { this.width = width; }
    }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new();
        internal static void Reset() { color = Color.white; enabled = true; }
        public static void Label(Rect position, string text) => UnityStandIn.ScreenRecord.Label(text);
        public static void Label(Rect position, string text, GUIStyle style) => UnityStandIn.ScreenRecord.Label(text);
        public static void DrawTexture(Rect position, Texture image) => UnityStandIn.ScreenRecord.Texture(position.width);
        public static void Box(Rect position, GUIContent content) => UnityStandIn.ScreenRecord.Other(content?.text);
        /// <summary>
        /// This returns true only for a click queued through ScreenRecord.Click with matching text.
        /// In Unity it returns true for a real pointer click.
        /// </summary>
        public static bool Button(Rect position, string text) => UnityStandIn.ScreenRecord.Button(text);
    }

    public static class GUILayout
    {
        public static void BeginArea(Rect screenRect, GUIStyle style) { }
        public static void EndArea() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// This returns the scroll position unchanged, so nothing ever scrolls. Unity returns the
        /// position as the user moved it.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new(width);
        public static void Label(string text, params GUILayoutOption[] options) => UnityStandIn.ScreenRecord.Label(text);
        public static bool Button(string text, params GUILayoutOption[] options) => UnityStandIn.ScreenRecord.Button(text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => UnityStandIn.ScreenRecord.Button(text) ? !value : value;
        /// <summary>
        /// The text comes from ScreenRecord.Type, matched to the label drawn just before this
        /// field, and is cut to maxLength only when maxLength is above zero. Unity edits the field
        /// through keyboard focus instead.
        /// </summary>
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) => UnityStandIn.ScreenRecord.Field(text, maxLength, null);
        public static string PasswordField(string password, char maskChar, int maxLength, params GUILayoutOption[] options) => UnityStandIn.ScreenRecord.Field(password, maxLength, maskChar);
        /// <summary>
        /// This returns the value as passed, so the slider never moves. Unity returns the value the
        /// user drags to.
        /// </summary>
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => value;
    }
}

namespace UnityStandIn
{
    using UnityEngine;

    // The "screen": what OnGUI drew in the last frame, and the clicks and typing waiting for the next frames.
    public static class ScreenRecord
    {
        const int PendingFrames = 10; // a click or typing that finds no control within this many frames is dropped
        static readonly object gate = new();
        static List<string> current = new(), last = new();
        static readonly List<(string text, int age)> clicks = new();
        static readonly List<(string label, string text, int age)> typed = new();
        static string lastLabel;

        public static IReadOnlyList<string> Lines { get { lock (gate) return last.AsReadOnly(); } }

        public static void Click(string text) { lock (gate) clicks.Add((text, 0)); }
        public static void Type(string label, string text) { lock (gate) typed.Add((label, text, 0)); }

        /// For tests: forgets the screen and everything pending.
        public static void Reset() { lock (gate) { current = new(); last = new(); clicks.Clear(); typed.Clear(); lastLabel = null; GUI.Reset(); } }

        public static void BeginFrame() { lock (gate) { current = new List<string>(); lastLabel = null; GUI.Reset(); } }

        public static void EndFrame()
        {
            lock (gate)
            {
                last = current; lastLabel = null;
                for (int i = clicks.Count - 1; i >= 0; i--)
                    if (clicks[i].age + 1 >= PendingFrames) { System.Console.Error.WriteLine($"[screen] no button \"{clicks[i].text}\" to click"); clicks.RemoveAt(i); }
                    else clicks[i] = (clicks[i].text, clicks[i].age + 1);
                for (int i = typed.Count - 1; i >= 0; i--)
                    if (typed[i].age + 1 >= PendingFrames) { System.Console.Error.WriteLine($"[screen] no field after \"{typed[i].label}\" to type into"); typed.RemoveAt(i); }
                    else typed[i] = (typed[i].label, typed[i].text, typed[i].age + 1);
            }
        }

        static void Add(string text) { if (!string.IsNullOrEmpty(text)) current.Add(text); }

        internal static void Label(string text) { lock (gate) { Add(text); lastLabel = text ?? ""; } }

        internal static void Other(string text) { lock (gate) { Add(text); lastLabel = null; } }

        // A drawn texture (a bar, a frame) shows as its width, so a bar's length can be read off the screen.
        internal static void Texture(float width) { lock (gate) Add($"[texture {width:0} px]"); }

        // A disabled control takes the click (as a real click on it would) but does not fire.
        internal static bool Button(string text)
        {
            lock (gate)
            {
                Add(text); lastLabel = null;
                int i = clicks.FindIndex(c => c.text == text);
                if (i < 0) return false;
                clicks.RemoveAt(i);
                return GUI.enabled;
            }
        }

        internal static string Field(string value, int maxLength, char? mask)
        {
            lock (gate)
            {
                string label = lastLabel; lastLabel = null;
                int i = label == null ? -1 : typed.FindIndex(t => t.label == label);
                if (i >= 0)
                {
                    string text = typed[i].text ?? ""; typed.RemoveAt(i);
                    if (GUI.enabled) value = maxLength > 0 && text.Length > maxLength ? text.Substring(0, maxLength) : text;
                }
                value ??= "";
                Add(mask is char m ? new string(m, value.Length) : value);
                return value;
            }
        }
    }
}
