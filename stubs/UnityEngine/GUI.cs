// Stand-in for the Unity engine, written for this project (not Unity's code): immediate-mode GUI
// and input. Each OnGUI pass is recorded (what was drawn, where, with which text); the host hands
// in clicks, typing and held keys, and the next pass delivers them to the controls.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextAnchor { MiddleCenter = 4 }
    public class GUIStyleState
    {
        public Color textColor = Color.black;
        internal GUIStyleState() { }
    }
    public class GUIStyle
    {
        public TextAnchor alignment;
        public Font font;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public bool wordWrap;
        internal GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; font = other.font; fontSize = other.fontSize; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        public static GUIStyle none { get; } = new GUIStyle();
    }
    public class GUIContent
    {
        internal GUIContent() { }
        public static GUIContent none { get; } = new GUIContent();
    }
    public class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle(), textField = new GUIStyle();
        internal GUISkin() { }
    }
    public class Event
    {
        public static Event current = new Event();
        public Vector2 mousePosition;
        internal Event() { }
    }

    /// <summary>One thing a pass drew: kind (label, button, field, slider, texture), its rect in screen pixels, its text.</summary>
    internal sealed class Drawn
    {
        internal string kind, text = "";
        internal Rect screen;
        internal bool focused;
        internal Texture texture;
    }
    static class Rects
    {
        internal static Rect MinMax(float x0, float y0, float x1, float y1) => new Rect(x0, y0, x1 - x0, y1 - y0);
        /// <summary>The rect that holds r's corners moved by m.</summary>
        internal static Rect Map(Matrix4x4 m, Rect r)
        {
            var a = m.MultiplyPoint3x4(new Vector3(r.x, r.y, 0));
            var b = m.MultiplyPoint3x4(new Vector3(r.xMax, r.yMax, 0));
            return MinMax(Math.Min(a.x, b.x), Math.Min(a.y, b.y), Math.Max(a.x, b.x), Math.Max(a.y, b.y));
        }
    }

    public class GUI
    {
        internal GUI() { }
        public static Color color = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        static Matrix4x4 current = Matrix4x4.identity, inverse = Matrix4x4.identity;
        /// <summary>Setting it moves Event.current.mousePosition into the new units.</summary>
        public static Matrix4x4 matrix { get => current; set { current = value; inverse = value.inverse; Sync(); } }

        /// <summary>The mouse in screen pixels, as the host last put it.</summary>
        internal static Vector2 mouse;
        static bool click;
        static readonly List<string> edits = new List<string>();
        static List<Drawn> pass = new List<Drawn>();
        /// <summary>What the last finished pass drew, in draw order.</summary>
        internal static List<Drawn> last = new List<Drawn>();
        /// <summary>GUI.matrix as the last pass left it: canvas units to screen pixels.</summary>
        internal static Matrix4x4 canvas = Matrix4x4.identity;
        static int fieldIndex, focus = -1;
        static Rect focusRect;
        static Vector2 offset;
        static Rect? clip;
        static readonly Stack<(Vector2 offset, Rect? clip)> scrolls = new Stack<(Vector2, Rect?)>();

        static Vector2 Local
        {
            get { var p = inverse.MultiplyPoint3x4(new Vector3(mouse.x, mouse.y, 0)); return new Vector2(p.x - offset.x, p.y - offset.y); }
        }
        static void Sync() => Event.current.mousePosition = Local;
        static Rect ToScreen(Rect r) => Rects.Map(current, new Rect(r.x + offset.x, r.y + offset.y, r.width, r.height));
        /// <summary>True once for the control that holds the waiting click; the click is used up.</summary>
        static bool Hit(Rect r)
        {
            if (!click || (clip is Rect c && !c.Contains(mouse)) || !r.Contains(Local)) return false;
            click = false;
            return true;
        }
        static Drawn Record(string kind, Rect r, string text)
        {
            var d = new Drawn { kind = kind, screen = ToScreen(r), text = text ?? "" };
            pass.Add(d);
            return d;
        }

        internal static void BeginPass()
        {
            pass = new List<Drawn>();
            fieldIndex = 0; offset = Vector2.zero; clip = null; scrolls.Clear();
            matrix = Matrix4x4.identity;
        }
        internal static void EndPass()
        {
            // A click that hit no control drops the keyboard focus, as does a field gone from the screen.
            if (click || fieldIndex <= focus) focus = -1;
            click = false; edits.Clear();
            last = pass; canvas = current;
        }
        internal static void Reset()
        {
            click = false; edits.Clear(); focus = -1; mouse = Vector2.zero;
            last = new List<Drawn>(); canvas = Matrix4x4.identity; color = Color.white;
        }

        /// <summary>A click for the next pass at a point in canvas units.</summary>
        internal static void Click(Vector2 point)
        {
            var p = canvas.MultiplyPoint3x4(new Vector3(point.x, point.y, 0));
            mouse = new Vector2(p.x, p.y); click = true;
        }
        /// <summary>A click for the next pass at the centre of the last drawn element whose text holds the given text.</summary>
        internal static bool Click(string text)
        {
            var texts = last.Where(d => d.kind != "slider").ToList();
            var target = texts.LastOrDefault(d => d.text.Contains(text, StringComparison.Ordinal))
                ?? texts.LastOrDefault(d => d.text.Contains(text, StringComparison.OrdinalIgnoreCase));
            if (target == null) return false;
            mouse = target.screen.center; click = true;
            return true;
        }
        internal static void Type(string text) => edits.Add(text);
        internal static void Erase(int count) { for (int i = 0; i < count; i++) edits.Add("\b"); }
        /// <summary>A rect in screen pixels given in canvas units.</summary>
        internal static Rect ToCanvas(Rect screen) => Rects.Map(canvas.inverse, screen);

        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Record("button", position, "");
            return Hit(position);
        }
        public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) => DrawTexture(position, image, scaleMode, true);
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend)
        {
            if (image) Record("texture", position, "").texture = image;
        }
        public static void Label(Rect position, string text, GUIStyle style) => Record("label", position, text);
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            int index = fieldIndex++;
            if (Hit(position)) { focus = index; focusRect = position; }
            bool focused = focus == index && focusRect == position;
            if (focused)
                foreach (var edit in edits)
                    if (edit == "\b") { if (text.Length > 0) text = text.Substring(0, text.Length - 1); }
                    else text += edit.Substring(0, Math.Max(0, Math.Min(edit.Length, maxLength - text.Length)));
            if (focused) edits.Clear();
            Record("field", position, text).focused = focused;
            return text;
        }
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            if (Hit(position)) value = Mathf.Lerp(leftValue, rightValue, Mathf.Clamp01((Local.x - position.x) / position.width));
            Record("slider", position, FormattableString.Invariant($"{value:0.###} in {leftValue:0.###}..{rightValue:0.###}"));
            return value;
        }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            var view = ToScreen(position);
            if (clip is Rect outer) view = Rects.MinMax(Math.Max(view.x, outer.x), Math.Max(view.y, outer.y), Math.Min(view.xMax, outer.xMax), Math.Min(view.yMax, outer.yMax));
            scrolls.Push((offset, clip));
            offset = new Vector2(offset.x + position.x - scrollPosition.x, offset.y + position.y - scrollPosition.y);
            clip = view;
            Sync();
            return scrollPosition;
        }
        public static void EndScrollView()
        {
            if (scrolls.Count > 0) (offset, clip) = scrolls.Pop();
            Sync();
        }
    }
    public enum KeyCode
    {
        Escape = 27, Space = 32, A = 97, C = 99, D = 100, E = 101, F = 102, Q = 113, S = 115, T = 116, W = 119,
        RightShift = 303, LeftShift = 304, LeftControl = 306
    }
    public static class Input
    {
        internal static readonly HashSet<KeyCode> held = new HashSet<KeyCode>(), pressed = new HashSet<KeyCode>();
        internal static readonly bool[] mouse = new bool[3];
        internal static float mouseX, mouseY;
        public static bool GetKey(KeyCode key) => held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        public static bool GetMouseButton(int button) => button >= 0 && button < mouse.Length && mouse[button];
        public static float GetAxisRaw(string axisName) => axisName == "Mouse X" ? mouseX : axisName == "Mouse Y" ? mouseY : 0;
        internal static void EndFrame() { pressed.Clear(); mouseX = mouseY = 0; }
    }
}
