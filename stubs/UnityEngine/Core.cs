// Stand-in for the Unity engine's value types and globals: Color (with HSV conversions), Mathf,
// Rect, Vector2/3, Input, Screen (with the frame buffer the host fills), Time and Debug.
using System;

namespace UnityEngine
{
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b) : this(r, g, b, 1f) { }
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }

        public static Color white { get { return new Color(1f, 1f, 1f); } }
        public static Color gray { get { return new Color(0.5f, 0.5f, 0.5f); } }
        public static Color black { get { return new Color(0f, 0f, 0f); } }

        public static Color HSVToRGB(float H, float S, float V)
        {
            if (S == 0f) return new Color(V, V, V);
            float h = (H - (float)Math.Floor(H)) * 6f;
            int i = (int)h;
            float f = h - i, p = V * (1f - S), q = V * (1f - S * f), t = V * (1f - S * (1f - f));
            switch (i)
            {
                case 0: return new Color(V, t, p);
                case 1: return new Color(q, V, p);
                case 2: return new Color(p, V, t);
                case 3: return new Color(p, q, V);
                case 4: return new Color(t, p, V);
                default: return new Color(V, p, q);
            }
        }

        public static void RGBToHSV(Color rgb, out float H, out float S, out float V)
        {
            float max = Math.Max(rgb.r, Math.Max(rgb.g, rgb.b)), min = Math.Min(rgb.r, Math.Min(rgb.g, rgb.b));
            float d = max - min;
            V = max;
            S = max > 0f ? d / max : 0f;
            if (d == 0f) H = 0f;
            else if (max == rgb.r) H = ((rgb.g - rgb.b) / d + (rgb.g < rgb.b ? 6f : 0f)) / 6f;
            else if (max == rgb.g) H = ((rgb.b - rgb.r) / d + 2f) / 6f;
            else H = ((rgb.r - rgb.g) / d + 4f) / 6f;
        }
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) { return value < min ? min : value > max ? max : value; }
        public static int Clamp(int value, int min, int max) { return value < min ? min : value > max ? max : value; }
        public static float Clamp01(float value) { return Clamp(value, 0f, 1f); }
        public static int RoundToInt(float f) { return (int)Math.Round(f); }
    }

    public struct Rect
    {
        public float x, y, width, height;

        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

        public bool Contains(Vector2 point)
        {
            return point.x >= x && point.x < x + width && point.y >= y && point.y < y + height;
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    }

    public enum KeyCode { None = 0, P = 112 }

    /// <summary>This frame's input, set by the host before the frame and cleared after it.</summary>
    public static class Input
    {
        public static Vector3 mousePosition { get; internal set; }
        internal static bool mouseDown;
        internal static KeyCode key;

        /// <summary>
        /// Only button 0 can report a press in this stub; Unity also answers for the right and
        /// middle buttons, 1 and 2.
        /// </summary>
        public static bool GetMouseButtonDown(int button) { return button == 0 && mouseDown; }
        public static bool GetKeyDown(KeyCode k) { return k != KeyCode.None && k == key; }
    }

    public static class Screen
    {
        /// <summary>
        /// Width and height are fixed at 640 by 480 here, the size of the frame buffer below,
        /// whereas Unity reports the real window size.
        /// </summary>
        public static int width { get { return 640; } }
        public static int height { get { return 480; } }
        internal static readonly Color[] frame = new Color[640 * 480];
    }

    public static class Time
    {
        /// <summary>The host's fixed frame step.</summary>
        public static float deltaTime { get { return 0.1f; } }
    }

    public static class Debug
    {
        /// <summary>
        /// Errors go to the process's standard error here, not to the Unity console and player log.
        /// </summary>
        public static void LogError(object message) { Console.Error.WriteLine(message); }
    }
}
