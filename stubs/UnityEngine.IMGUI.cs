// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, Event, Texture2D ...). No pixels are drawn:
// layout, hit tests and the record of drawn text live in UnityEngine.GUIHost.cs.
using System;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }
    public enum FocusType { Keyboard = 1, Passive = 2 }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum TextClipping { Overflow, Clip }
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    // Nothing is ever rendered: pixels and size are dropped.
    public class Texture2D : Texture
    {
        static Texture2D _white;
        public Texture2D(int width, int height) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public static Texture2D whiteTexture => _white ??= new Texture2D(4, 4) { hideFlags = HideFlags.HideAndDontSave };
        public void SetPixel(int x, int y, Color color) { }
        public void SetPixels(Color[] colors) { }
        public void Apply() { }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text ?? ""; }
        /// <summary>
        /// Each access builds a fresh empty content, whereas Unity hands back one shared static
        /// instance, so changing its text here never carries over to later uses.
        /// </summary>
        public static GUIContent none => new GUIContent();
    }

    public class GUIStyleState
    {
        public Texture2D background;
        public Color textColor = Color.black;
        internal GUIStyleState Copy() => new GUIStyleState { background = background, textColor = textColor };
    }

    public class GUIStyle
    {
        public int fontSize;
        public FontStyle fontStyle;
        public bool wordWrap, richText = true, stretchWidth = true;
        public TextAnchor alignment;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), onNormal = new GUIStyleState(), focused = new GUIStyleState(), hover = new GUIStyleState();

        public GUIStyle() { }
        // Deep copy: new states and offsets, so recolouring the copy leaves the source alone.
        public GUIStyle(GUIStyle o)
        {
            fontSize = o.fontSize; fontStyle = o.fontStyle; wordWrap = o.wordWrap; richText = o.richText;
            stretchWidth = o.stretchWidth; alignment = o.alignment; clipping = o.clipping;
            padding = Off(o.padding); margin = Off(o.margin); border = Off(o.border);
            normal = o.normal.Copy(); onNormal = o.onNormal.Copy(); focused = o.focused.Copy(); hover = o.hover.Copy();
        }
        static RectOffset Off(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);

        /// <summary>
        /// Returns a new default style on every access, while Unity caches one shared instance, so
        /// edits made through it last in Unity but are lost here.
        /// </summary>
        public static GUIStyle none => new GUIStyle();
        /// <summary>
        /// Only the text is recorded. The style, the hover, active, on and focus flags, and any
        /// image are ignored, whereas Unity paints the background and text from the matching style
        /// state.
        /// </summary>
        public void Draw(Rect position, GUIContent content, bool isHover, bool isActive, bool on, bool hasKeyboardFocus)
            => GUIHost.DrawText(position, content?.text);
        public Vector2 CalcSize(GUIContent content) => GUIHost.Measure(this, content?.text);
        public float CalcHeight(GUIContent content, float width) => GUIHost.WrappedHeight(this, content?.text, width);
    }

    public class GUISkin
    {
        public GUIStyle box = new GUIStyle { padding = new RectOffset(6, 6, 6, 6) };
        public GUIStyle label = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle textField = new GUIStyle { padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle window = new GUIStyle { padding = new RectOffset(8, 8, 20, 8) };
    }

    public class GUILayoutOption
    {
        internal readonly int kind; internal readonly float value;   // kind: 0 Width, 1 Height, 2 MinWidth, 3 ExpandWidth
        internal GUILayoutOption(int kind, float value) { this.kind = kind; this.value = value; }
    }

    public class Event
    {
        internal Vector2 screen;   // pointer in screen pixels
        internal int target;       // the window a driven click is meant for (0: any)
        public static Event current { get; set; }
        public EventType type { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }
        // Local, unscaled GUI coordinates of the window (or screen) being drawn.
        public Vector2 mousePosition => GUIHost.ToLocal(screen);
        public void Use() { if (type != EventType.Repaint && type != EventType.Layout) type = EventType.Used; }
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);
        static readonly GUISkin _skin = new GUISkin();
        public static bool enabled = true, changed;
        public static Color color = Color.white;
        public static int depth;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin => _skin;

        /// <summary>
        /// The style is ignored: only the rectangle and the text reach GUIHost, which alone decides
        /// whether the button fires.
        /// </summary>
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => GUIHost.Button(position, content?.text);
        public static bool Button(Rect position, string text, GUIStyle style) => GUIHost.Button(position, text);
        public static void Label(Rect position, string text, GUIStyle style) => GUIHost.DrawText(position, text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => GUIHost.DrawText(position, content?.text);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => GUIHost.Field(position, text, maxLength);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
            => GUIHost.Window(id, clientRect, func, text, style);
        /// <summary>
        /// Does nothing, so windows can never be moved. In Unity, dragging inside this rectangle
        /// moves the window.
        /// </summary>
        public static void DragWindow(Rect position) { }
        public static void DrawTexture(Rect position, Texture image) { }
        public static void SetNextControlName(string name) => GUIHost.NextName = name;
        public static string GetNameOfFocusedControl() => GUIHost.Focus ?? "";
        public static void FocusControl(string name) => GUIHost.Focus = name;
    }

    public static class GUIUtility
    {
        public static int hotControl;
        /// <summary>
        /// The focus type is ignored, unlike Unity, where it decides whether the control can take
        /// keyboard focus.
        /// </summary>
        public static int GetControlID(FocusType focus) => GUIHost.ControlID(true);
    }

    public static class GUILayoutUtility
    {
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
            => GUIHost.Next(width, height, false, options);
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options)
        {
            var s = GUIHost.Measure(style, content?.text);
            return GUIHost.Next(s.x, s.y, style == null || style.stretchWidth, options);
        }
        public static Rect GetLastRect() => GUIHost.LastRect;
    }

    public static class GUILayout
    {
        public static GUILayoutOption Width(float width) => new GUILayoutOption(0, width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption(1, height);
        public static GUILayoutOption MinWidth(float minWidth) => new GUILayoutOption(2, minWidth);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption(3, expand ? 1 : 0);

        public static void BeginHorizontal() => GUIHost.BeginGroup(true, null, null);
        public static void EndHorizontal() => GUIHost.EndGroup();
        public static void BeginVertical(params GUILayoutOption[] options) => GUIHost.BeginGroup(false, null, options);
        public static void BeginVertical(GUIStyle style) => GUIHost.BeginGroup(false, style, null);
        public static void EndVertical() => GUIHost.EndGroup();
        public static void BeginArea(Rect screenRect) => GUIHost.BeginArea(screenRect);
        public static void EndArea() => GUIHost.EndGroup();
        // Scroll views neither clip nor scroll: everything inside is laid out in full, so it can all be reached.
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUIHost.BeginGroup(false, null, null);
            return scrollPosition;
        }
        public static void EndScrollView() => GUIHost.EndGroup();

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            var s = GUIHost.Measure(style, text);
            var r = GUIHost.Next(s.x, s.y, style == null || style.stretchWidth, options,
                style != null && style.wordWrap ? w => GUIHost.WrappedHeight(style, text, w) : null);
            GUIHost.DrawText(r, text);
        }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) => TextField(text, -1, style, options);
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            var s = GUIHost.Measure(style, "Ag");
            return GUIHost.Field(GUIHost.Next(Math.Max(100f, s.x), s.y, true, options), text, maxLength);
        }
        public static void Space(float pixels) => GUIHost.Space(pixels);
        public static void FlexibleSpace() => GUIHost.Space(-1);
    }
}
