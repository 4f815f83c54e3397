// Stand-in for UnityEngine, the game engine: a plain replacement with only what the plugin and
// the game program call. Nothing is rendered; GUI keeps what each label and button showed, in
// screen pixels, so the game program can print it and click on it.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum KeyCode { None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }
    public enum CursorLockMode { None, Locked, Confined }
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Object
    {
        public HideFlags hideFlags;
        public static void Destroy(Object obj) { }
    }

    public class MonoBehaviour : Object { }

    public sealed class Sprite : Object { }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode;
        public FilterMode filterMode;
    }

    public sealed class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }
        public void SetPixel(int x, int y, Color color) { }
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMax => x + width;
        public float yMax => y + height;
        public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
    }

    public static class Mathf
    {
        public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
        public static float Clamp01(float v) => Clamp(v, 0f, 1f);
        public static float Min(float a, float b) => a < b ? a : b;
        public static float Max(float a, float b) => a > b ? a : b;
        public static int Max(int a, int b) => a > b ? a : b;
        public static float Abs(float v) => Math.Abs(v);
        // Unity rounds halves to even, as Math.Round does by default.
        public static float Round(float v) => (float)Math.Round(v);
        public static int RoundToInt(float v) => (int)Math.Round(v);
    }

    /// <summary>The game program sets the clock and the frame count before each frame.</summary>
    public static class Time
    {
        public static float unscaledTime;
        public static int frameCount;
    }

    public static class Screen
    {
        public static int width = 1920;
        public static int height = 1080;
    }

    public static class Cursor
    {
        public static bool visible;
        public static CursorLockMode lockState;
    }

    public static class Application
    {
        public static void OpenURL(string url) => System.Console.WriteLine("open: " + url);
    }

    /// <summary>Keys that went down this frame; the game program fills and clears the set.</summary>
    public static class Input
    {
        public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        public static bool GetKeyDown(KeyCode key) => Down.Contains(key);
    }

    public sealed class Event
    {
        public static Event current = new Event { type = EventType.Layout };
        public EventType type;
        public int button;
        public Vector2 mousePosition;
        public Vector2 delta;
        public void Use() { type = EventType.Used; }
    }

    public sealed class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public sealed class GUIStyleState
    {
        public Color textColor;
    }

    public sealed class GUIStyle
    {
        public int fontSize = 13;
        public GUIStyleState normal = new GUIStyleState();
        public bool wordWrap;
        public bool richText;
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; alignment = other.alignment; clipping = other.clipping; }

        /// <summary>About half the font size a character, one line high.</summary>
        public Vector2 CalcSize(GUIContent content) => new Vector2((content.text ?? "").Length * fontSize * 0.55f, fontSize * 1.3f);
    }

    public sealed class GUISkin
    {
        public GUIStyle label = new GUIStyle();
    }

    /// <summary>One label or button as the last Repaint pass drew it, in screen pixels.</summary>
    public struct Drawn
    {
        public Rect rect;
        public string text;
    }

    public static class GUI
    {
        public static GUISkin skin = new GUISkin();

        /// <summary>What the current Repaint pass drew, and the last whole pass.</summary>
        public static List<Drawn> drawing = new List<Drawn>();

        // The open scroll views: the view in screen pixels and its content's offset on screen.
        private struct Clip { public Rect view; public Vector2 offset; public Vector2 mouse; }
        private static readonly Stack<Clip> Clips = new Stack<Clip>();

        /// <summary>The screen mouse position, where the pending event happened.</summary>
        public static Vector2 screenMouse;

        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }

        public static void Label(Rect position, string text, GUIStyle style) => Record(position, text);

        private static void Record(Rect r, string text)
        {
            if (Event.current.type != EventType.Repaint) return;
            float x = r.x, y = r.y, xMax = r.xMax, yMax = r.yMax;
            if (Clips.Count > 0)
            {
                Clip c = Clips.Peek();
                x += c.offset.x; xMax += c.offset.x; y += c.offset.y; yMax += c.offset.y;
                // Clipped to the view: what lies wholly outside it is not seen.
                x = Math.Max(x, c.view.x); y = Math.Max(y, c.view.y);
                xMax = Math.Min(xMax, c.view.xMax); yMax = Math.Min(yMax, c.view.yMax);
                if (xMax <= x || yMax <= y) return;
            }
            drawing.Add(new Drawn { rect = new Rect(x, y, xMax - x, yMax - y), text = text });
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            Vector2 parent = Clips.Count > 0 ? Clips.Peek().offset : Vector2.zero;
            Rect view = new Rect(position.x + parent.x, position.y + parent.y, position.width, position.height);
            Event e = Event.current;
            bool over = view.Contains(screenMouse);
            if (e.type == EventType.ScrollWheel && over)
            {
                scrollPosition.y += e.delta.y * 20f;
                e.Use();
            }
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Math.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Math.Max(0f, viewRect.height - position.height));
            var clip = new Clip { view = view, offset = new Vector2(view.x - scrollPosition.x, view.y - scrollPosition.y), mouse = e.mousePosition };
            Clips.Push(clip);
            // The mouse moves into content space; outside the view it reaches none of the content.
            e.mousePosition = over ? screenMouse - clip.offset : new Vector2(-100000f, -100000f);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (Clips.Count > 0) Event.current.mousePosition = Clips.Pop().mouse;
        }

        /// <summary>Called by the game program before each pass.</summary>
        public static void BeginPass()
        {
            Clips.Clear();
            GUILayout.BeginPass();
            if (Event.current.type == EventType.Repaint) drawing = new List<Drawn>();
        }
    }

    public sealed class GUILayoutOption { }

    /// <summary>
    ///     Controls in the order they are drawn, one row each. A pending click names a control by its
    ///     label: that Button returns true, that Toggle flips.
    /// </summary>
    public static class GUILayout
    {
        public static string pendingClick;
        private static float _y;

        internal static void BeginPass() { _y = 0f; }

        private static bool Row(string text, bool clickable)
        {
            GUI.Label(new Rect(0f, _y, 400f, 20f), text, null);
            _y += 22f;
            if (!clickable || pendingClick == null || !string.Equals(pendingClick, (text ?? "").Trim(), StringComparison.Ordinal)) return false;
            pendingClick = null;
            return true;
        }

        public static void Label(string text, params GUILayoutOption[] options) => Row(text, false);
        public static bool Button(string text, params GUILayoutOption[] options) => Row(text, true);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Row(text, true) ? !value : value;
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        // Sizes play no part: each control takes one row.
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption();
    }
}
