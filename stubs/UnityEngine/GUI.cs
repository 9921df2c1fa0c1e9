// Stand-in for the Unity engine's immediate-mode GUI. Nothing is drawn: each control is recorded in
// the order it is drawn (kind, text or value, a layout rect stacked below the one before), and the
// host's input for the frame answers: a click on a recorded Button, Toggle or Toolbar segment, text
// typed into a TextField or a value into a slider, and a press as the frame's MouseDown Event.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public class GUIControl
    {
        public string kind, text, value;
        public Rect rect;
    }

    internal static class GUIRecord
    {
        internal static List<GUIControl> drawn = new List<GUIControl>();
        internal static readonly HashSet<int> clicks = new HashSet<int>();
        internal static readonly Dictionary<int, string> typed = new Dictionary<int, string>();

        internal static int Add(string kind, string text, string value, GUILayoutOption[] options)
        {
            float w = 260f, h = 20f, y = 0f;
            if (drawn.Count > 0) { Rect last = drawn[drawn.Count - 1].rect; y = last.y + last.height; }
            foreach (GUILayoutOption o in options)
                if (o.width) w = o.value; else h = o.value;
            drawn.Add(new GUIControl { kind = kind, text = text, value = value, rect = new Rect(0f, y, w, h) });
            return drawn.Count - 1;
        }

        internal static bool Clicked(int index) { return clicks.Remove(index); }

        internal static string Typed(int index, string text)
        {
            string t;
            return typed.TryGetValue(index, out t) && typed.Remove(index) ? t : text;
        }
    }

    public class GUILayoutOption
    {
        internal bool width;
        internal float value;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        public static GUISkin skin;
        public static Color color = Color.white;

        /// <summary>
        /// Both are empty here: no texture is drawn and a window can never be dragged, unlike
        /// Unity.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DragWindow() { }
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) { return new GUILayoutOption { width = true, value = width }; }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption { value = height }; }

        /// <summary>
        /// Unity may return a moved or resized rect and calls the window function for several
        /// events each frame; this stub calls it once and returns screenRect unchanged.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            GUIRecord.Add("window", text, null, options);
            func(id);
            return screenRect;
        }

        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        /// <summary>
        /// The scroll position comes back as given, so it never moves, unlike Unity, where dragging
        /// or the wheel changes it.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }
        public static void Space(float pixels) { }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUIRecord.Add("label", text, null, options);
        }

        public static bool Button(string text, params GUILayoutOption[] options)
        {
            return GUIRecord.Clicked(GUIRecord.Add("button", text, null, options));
        }

        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUIRecord.Clicked(GUIRecord.Add("toggle", text, value ? "on" : "off", options)) ? !value : value;
        }

        public static int Toolbar(int selected, string[] texts, params GUILayoutOption[] options)
        {
            int result = selected;
            for (int i = 0; i < texts.Length; i++)
                if (GUIRecord.Clicked(GUIRecord.Add("toolbar", texts[i], i == selected ? "selected" : null, options))) result = i;
            return result;
        }

        public static string TextField(string text, params GUILayoutOption[] options)
        {
            return GUIRecord.Typed(GUIRecord.Add("textfield", text, null, options), text);
        }

        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options)
        {
            string t = GUIRecord.Typed(GUIRecord.Add("slider", null, value.ToString(CultureInfo.InvariantCulture), options), null);
            return t == null ? value : Mathf.Clamp(float.Parse(t, CultureInfo.InvariantCulture), leftValue, rightValue);
        }
    }

    public static class GUILayoutUtility
    {
        /// <summary>
        /// Content and style are ignored: the size comes only from Width and Height options, else
        /// 260 by 20, whereas Unity measures the content.
        /// </summary>
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUIRecord.drawn[GUIRecord.Add("area", null, null, options)].rect;
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            List<GUILayoutOption> all = new List<GUILayoutOption> { GUILayout.Width(width), GUILayout.Height(height) };
            all.AddRange(options);
            return GetRect(GUIContent.none, GUIStyle.none, all.ToArray());
        }
    }

    public class GUIContent
    {
        public static readonly GUIContent none = new GUIContent();
    }

    public enum FontStyle { Normal, Bold }

    public enum TextAnchor { MiddleLeft = 3, MiddleCenter = 4 }

    public class GUIStyleState
    {
        public Color textColor;
    }

    public class GUIStyle
    {
        public static readonly GUIStyle none = new GUIStyle();

        public FontStyle fontStyle;
        public int fontSize;
        public TextAnchor alignment;
        public bool wordWrap, richText;
        public GUIStyleState normal = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontStyle = other.fontStyle; fontSize = other.fontSize; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText;
            normal = new GUIStyleState { textColor = other.normal.textColor };
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle(), toggle = new GUIStyle();
    }

    public enum EventType { MouseDown = 0, MouseDrag = 3, Repaint = 7, Used = 12 }

    public class Event
    {
        public static Event current { get; internal set; }

        public EventType type;
        public Vector2 mousePosition;

        public void Use() { type = EventType.Used; }
    }
}
