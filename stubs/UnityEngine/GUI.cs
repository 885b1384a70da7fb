// Stand-in for the Unity engine, written for this project (not Unity's code): immediate-mode GUI
// and input. Placeholder until the GUI recording lands.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public class GUIStyleState { public Color textColor = Color.black; }
    public class GUIStyle
    {
        public TextAnchor alignment;
        public Font font;
        public int fontSize;
        public GUIStyleState normal = new GUIStyleState();
        public RectOffset padding = new RectOffset(0, 0, 0, 0);
        public bool wordWrap;
        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            alignment = other.alignment; font = other.font; fontSize = other.fontSize; wordWrap = other.wordWrap;
            normal = new GUIStyleState { textColor = other.normal.textColor };
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
        }
        public static GUIStyle none { get; } = new GUIStyle();
    }
    public class GUIContent { public static GUIContent none { get; } = new GUIContent(); }
    public class GUISkin : ScriptableObject
    {
        public GUIStyle label = new GUIStyle(), textField = new GUIStyle();
    }
    public class Event
    {
        public static Event current = new Event();
        public Vector2 mousePosition;
    }
    public class GUI
    {
        public static Color color = Color.white;
        public static Matrix4x4 matrix = Matrix4x4.identity;
        public static GUISkin skin { get; } = new GUISkin();
        internal static void BeginPass() { }
        internal static void EndPass() { }
        public static bool Button(Rect position, GUIContent content, GUIStyle style) => false;
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style) => text;
        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue) => value;
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) => scrollPosition;
        public static void EndScrollView() { }
    }
    public enum KeyCode
    {
        None = 0, Escape = 27, Space = 32, A = 97, C = 99, D = 100, E = 101, F = 102, Q = 113, S = 115, T = 116, W = 119,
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
