// Stand-in for the Unity engine: immediate-mode GUI. Controls hit-test the pointer under GUI.matrix
// and scroll views; Repaint draws nothing and is recorded for the host (EngineHost.LastRepaint).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, Used = 12
    }

    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal = 0, Bold = 1, Italic = 2, BoldAndItalic = 3 }
    public enum TextClipping { Overflow = 0, Clip = 1 }
    public enum ScaleMode { StretchToFill = 0, ScaleAndCrop = 1, ScaleToFit = 2 }

    public class Event
    {
        public static Event current { get; internal set; } = new Event { type = EventType.Layout };

        internal Vector2 screenMouse;
        public EventType type { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public int button { get; set; }
        public Vector2 delta { get; set; }

        /// <summary>The pointer in the current GUI space: through the inverse GUI.matrix and scroll offsets.</summary>
        public Vector2 mousePosition
        {
            get
            {
                var p = GUI.matrix.inverse.MultiplyPoint3x4(new Vector3(screenMouse.x, screenMouse.y, 0f));
                return new Vector2(p.x - GUI.offset.x, p.y - GUI.offset.y);
            }
        }

        public void Use() { type = EventType.Used; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
        internal GUIStyleState Copy() => new GUIStyleState { textColor = textColor, background = background };
    }

    public class GUIContent
    {
        public string text;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text ?? ""; }
        public static GUIContent none => new GUIContent("");
    }

    public class GUIStyle
    {
        public int fontSize;
        public Font font;
        public TextAnchor alignment;
        public TextClipping clipping;
        public RectOffset padding = new RectOffset();
        public FontStyle fontStyle;
        public bool wordWrap;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), focused = new GUIStyleState(), active = new GUIStyleState();

        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            fontSize = other.fontSize; font = other.font; alignment = other.alignment; clipping = other.clipping;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            fontStyle = other.fontStyle; wordWrap = other.wordWrap;
            normal = other.normal.Copy(); hover = other.hover.Copy(); focused = other.focused.Copy(); active = other.active.Copy();
        }

        public static GUIStyle none => new GUIStyle();

        // A deterministic estimate: there are no font metrics headless.
        public Vector2 CalcSize(GUIContent content)
        {
            float fs = fontSize > 0 ? fontSize : 13f;
            string t = content?.text ?? "";
            int lines = 1, longest = 0, run = 0;
            foreach (char c in t)
            {
                if (c == '\n') { lines++; run = 0; continue; }
                if (++run > longest) longest = run;
            }
            return new Vector2(0.55f * fs * longest + padding.horizontal, 1.2f * fs * lines + padding.vertical);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) }, wordWrap = true };
        public GUIStyle button = new GUIStyle { alignment = TextAnchor.MiddleCenter, normal = { textColor = new Color(0.9f, 0.9f, 0.9f, 1f) } };
    }

    /// <summary>One recorded Repaint draw call, in screen pixels (top-left origin).</summary>
    public sealed class GuiDraw
    {
        public int Index;
        public string Kind;          // label, button, hit, field, texture, fill
        public string Text;
        public Rect Rect;
        public bool Disabled, Focused, Clipped;
        public string FieldName;
        public float Alpha;
        public int FontSize;
        public string Texture;
        public int TextureWidth, TextureHeight;
        public MonoBehaviour Owner;
        public int Depth;
    }

    public static class GUIUtility
    {
        // The clipboard: kept in memory, nothing outside the process sees it.
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class GUI
    {
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; set; } = new GUISkin();

        public static int depth
        {
            get => owner != null ? owner.guiDepth : 0;
            set { if (owner != null) owner.guiDepth = value; }
        }

        // Per-pass state, reset by the frame loop before each OnGUI call.
        internal static MonoBehaviour owner;
        internal static int nextId;
        internal static string nextName;
        internal static Vector2 offset;
        internal static Rect clip;
        static readonly Stack<(Rect clip, Vector2 offset, Rect pos, Rect view)> scrolls = new Stack<(Rect, Vector2, Rect, Rect)>();
        internal static List<GuiDraw> record;

        // Pointer capture and keyboard focus live across passes.
        internal static MonoBehaviour hotOwner;
        internal static int hotId;
        static MonoBehaviour focusOwner;
        static int focusId = -1;
        static string focusName;
        internal static bool focusIsField, fieldTookMouse;

        internal static void BeginPass(MonoBehaviour mb)
        {
            owner = mb;
            nextId = 0;
            nextName = null;
            matrix = Matrix4x4.identity;
            color = backgroundColor = contentColor = Color.white;
            enabled = true;
            offset = Vector2.zero;
            clip = new Rect(0f, 0f, Screen.width, Screen.height);
            scrolls.Clear();
        }

        internal static void Reset()
        {
            hotOwner = null; focusOwner = null; focusId = -1; focusName = null; focusIsField = false;
            skin = new GUISkin();
        }

        internal static void ClearFocus() { focusOwner = null; focusId = -1; focusName = null; focusIsField = false; }

        static int Control(out string name)
        {
            name = nextName ?? "";
            nextName = null;
            int id = ++nextId;
            // A focus asked for by name lands on the control carrying that name.
            if (focusOwner == null && !string.IsNullOrEmpty(focusName) && focusName == name) { focusOwner = owner; focusId = id; }
            return id;
        }

        static bool HasFocus(int id, string name) =>
            focusOwner == owner && (name.Length > 0 ? focusName == name : focusId == id);

        static void TakeFocus(int id, string name, bool field)
        {
            focusOwner = owner; focusId = id; focusName = name; focusIsField = field;
        }

        internal static Rect ToScreen(Rect r)
        {
            var m = matrix;
            float x0 = r.x + offset.x, y0 = r.y + offset.y, x1 = x0 + r.width, y1 = y0 + r.height;
            var a = m.MultiplyPoint3x4(new Vector3(x0, y0, 0f));
            var b = m.MultiplyPoint3x4(new Vector3(x1, y0, 0f));
            var c = m.MultiplyPoint3x4(new Vector3(x0, y1, 0f));
            var d = m.MultiplyPoint3x4(new Vector3(x1, y1, 0f));
            float minX = MathF.Min(MathF.Min(a.x, b.x), MathF.Min(c.x, d.x)), maxX = MathF.Max(MathF.Max(a.x, b.x), MathF.Max(c.x, d.x));
            float minY = MathF.Min(MathF.Min(a.y, b.y), MathF.Min(c.y, d.y)), maxY = MathF.Max(MathF.Max(a.y, b.y), MathF.Max(c.y, d.y));
            return new Rect(minX, minY, maxX - minX, maxY - minY);
        }

        static Rect Intersect(Rect a, Rect b)
        {
            float x0 = MathF.Max(a.xMin, b.xMin), y0 = MathF.Max(a.yMin, b.yMin);
            float x1 = MathF.Min(a.xMax, b.xMax), y1 = MathF.Min(a.yMax, b.yMax);
            return new Rect(x0, y0, MathF.Max(0f, x1 - x0), MathF.Max(0f, y1 - y0));
        }

        static bool Hit(Rect screen)
        {
            var p = Event.current.screenMouse;
            return clip.Contains(p) && screen.Contains(p);
        }

        static void Record(string kind, string text, Rect screen, float alpha, GUIStyle style, Texture tex = null, bool focused = false, string field = null)
        {
            if (record == null) return;
            var vis = Intersect(screen, clip);
            if (vis.width <= 0f || vis.height <= 0f) return;
            record.Add(new GuiDraw
            {
                Kind = kind, Text = text, Rect = screen, Alpha = alpha, Disabled = !enabled,
                Clipped = vis.width < screen.width - 0.01f || vis.height < screen.height - 0.01f,
                FontSize = style?.fontSize ?? 0, Focused = focused, FieldName = field,
                Texture = tex?.name, TextureWidth = tex?.width ?? 0, TextureHeight = tex?.height ?? 0,
                Owner = owner, Depth = depth
            });
        }

        static float TextAlpha(GUIStyle style) => color.a * contentColor.a * (style?.normal.textColor.a ?? 1f);

        public static void Label(Rect position, string text, GUIStyle style)
        {
            Control(out _);
            if (Event.current.type == EventType.Repaint) Record("label", text ?? "", ToScreen(position), TextAlpha(style), style);
        }

        public static bool Button(Rect position, string text, GUIStyle style) => DoButton(position, text ?? "", style);

        public static bool Button(Rect position, GUIContent content, GUIStyle style) => DoButton(position, content?.text ?? "", style);

        static bool DoButton(Rect position, string text, GUIStyle style)
        {
            int id = Control(out string name);
            var e = Event.current;
            var screen = ToScreen(position);
            switch (e.type)
            {
                case EventType.MouseDown:
                    // The first button drawn under the pointer takes the press.
                    if (enabled && Hit(screen)) { hotOwner = owner; hotId = id; e.Use(); }
                    break;
                case EventType.MouseUp:
                    if (hotOwner == owner && hotId == id)
                    {
                        hotOwner = null;
                        e.Use();
                        return Hit(screen);
                    }
                    break;
                case EventType.Repaint:
                    Record(text.Length == 0 ? "hit" : "button", text, screen, TextAlpha(style), style, focused: HasFocus(id, name));
                    break;
            }
            return false;
        }

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int id = Control(out string name);
            text = text ?? "";
            var e = Event.current;
            var screen = ToScreen(position);
            bool focused = HasFocus(id, name);
            if (focused) focusIsField = true;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (enabled && Hit(screen)) { TakeFocus(id, name, true); fieldTookMouse = true; e.Use(); }
                    break;
                case EventType.KeyDown:
                    // Return is left for the caller (Enter in a field is read after it).
                    if (!focused || !enabled) break;
                    if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                    else if (e.character >= ' ' && e.character != '\u007f') { text += e.character; e.Use(); }
                    break;
                case EventType.Repaint:
                    Record("field", text, screen, TextAlpha(style), style, focused: focused, field: name);
                    break;
            }
            if (maxLength >= 0 && text.Length > maxLength) text = text.Substring(0, maxLength);
            return text;
        }

        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);

        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (Event.current.type != EventType.Repaint || image == null) return;
            bool fill = ReferenceEquals(image, Texture2D.whiteTexture);
            Record(fill ? "fill" : "texture", "", ToScreen(position), color.a, null, fill ? null : image);
        }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) =>
            BeginScrollView(position, scrollPosition, viewRect, false, false);

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            Control(out _);
            var screen = ToScreen(position);
            var e = Event.current;
            if (e.type == EventType.ScrollWheel && Hit(screen))
            {
                scrollPosition.x = Mathf.Clamp(scrollPosition.x + e.delta.x, 0f, MathF.Max(0f, viewRect.width - position.width));
                scrollPosition.y = Mathf.Clamp(scrollPosition.y + e.delta.y, 0f, MathF.Max(0f, viewRect.height - position.height));
                e.Use();
            }
            scrolls.Push((clip, offset, position, viewRect));
            clip = Intersect(clip, screen);
            offset = new Vector2(offset.x + position.x - scrollPosition.x, offset.y + position.y - scrollPosition.y);
            return scrollPosition;
        }

        public static void EndScrollView()
        {
            if (scrolls.Count == 0) return;
            var s = scrolls.Pop();
            clip = s.clip;
            offset = s.offset;
        }

        public static void SetNextControlName(string name) { nextName = name; }

        public static string GetNameOfFocusedControl() => focusName ?? "";

        public static void FocusControl(string name)
        {
            ClearFocus();
            if (!string.IsNullOrEmpty(name)) focusName = name;
        }
    }
}
