// Stand-in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUIContent, GUIUtility): each
// call is written to the start's record (StandIn.Gui), and buttons, toggles and text fields answer
// the clicks and typing the start arms there. Text height is measured from the font size and word wrap.
using System;
using StandIn;

namespace UnityEngine
{
    public class ExitGUIException : Exception { }

    public static class GUIUtility
    {
        public static void ExitGUI() => throw new ExitGUIException();
    }

    public class GUIContent
    {
        public static GUIContent none { get; } = new GUIContent("");
        public string text { get; }
        public GUIContent(string text) { this.text = text ?? ""; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public class GUIStyleState
    {
        public Color textColor { get; set; }
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public GUIStyle(string name) { this.name = name; }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; fontStyle = other.fontStyle;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            normal = new GUIStyleState { textColor = other.normal.textColor, background = other.normal.background };
        }
        /// <summary>
        /// A string gives a new style with default values here, where Unity looks the name up in
        /// the current skin.
        /// </summary>
        public static implicit operator GUIStyle(string name) => new GUIStyle(name);
        public string name { get; set; }
        public int fontSize { get; set; } = 13;
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public FontStyle fontStyle { get; set; }
        public RectOffset padding { get; set; } = new RectOffset(4, 4, 3, 3);
        public GUIStyleState normal { get; set; } = new GUIStyleState { textColor = Color.white };

        public float CalcHeight(GUIContent content, float width)
        {
            // Each character is taken as half the font size wide, so the width is only estimated;
            // Unity measures the font's real glyphs.
            float charWidth = fontSize * .5f, room = width - padding.horizontal;
            int lines = 0;
            foreach (var paragraph in content.text.Split('\n'))
            {
                lines++;
                if (!wordWrap) continue;
                float x = 0;
                foreach (var word in paragraph.Split(' '))
                {
                    var w = (word.Length + 1) * charWidth;
                    if (x > 0 && x + w > room) { lines++; x = 0; }
                    x += w;
                }
            }
            return lines * (float)Math.Ceiling(fontSize * 1.2f) + padding.vertical;
        }
    }

    public class GUISkin
    {
        public GUIStyle label { get; } = new GUIStyle("label") { wordWrap = true };
        public GUIStyle button { get; } = new GUIStyle("button");
        public GUIStyle box { get; } = new GUIStyle("box") { wordWrap = true };
    }

    public class GUILayoutOption
    {
        internal GUILayoutOption() { }
    }

    public static class GUI
    {
        public static bool enabled { get; set; } = true;
        public static GUISkin skin { get; } = new GUISkin();
        public static void Box(Rect position, GUIContent content) => Box(position, content, skin.box);
        /// <summary>
        /// The style argument is ignored; only the kind, the text and the rect are recorded.
        /// </summary>
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Gui.Add("Box", content.text, position);
        public static void Label(Rect position, string text) => Label(position, text, skin.label);
        public static void Label(Rect position, string text, GUIStyle style) => Gui.Add("Label", text, position);
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) =>
            Gui.Add("Texture", FormattableString.Invariant($"{image?.name} ({texCoords.x:0.##}, {texCoords.y:0.##}, {texCoords.width:0.##}, {texCoords.height:0.##})"), position);
        /// <summary>
        /// The view rect is ignored and the scroll position comes back unchanged, where Unity
        /// returns the position after the user scrolls.
        /// </summary>
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { Gui.Open("Scroll", position); return scrollPosition; }
        public static void EndScrollView() => Gui.Close();
        public static void SetNextControlName(string name) => Gui.NextName = name;
        public static string GetNameOfFocusedControl() => Gui.FocusedName;
    }

    public static class GUILayout
    {
        /// <summary>
        /// Layout options carry no value here, so widths and heights passed to controls have no
        /// effect, unlike Unity.
        /// </summary>
        public static GUILayoutOption Width(float width) => new GUILayoutOption();
        public static GUILayoutOption Height(float height) => new GUILayoutOption();
        public static void Label(string text, params GUILayoutOption[] options) => Gui.Add("Label", text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Add("Label", text);
        public static bool Button(string text, params GUILayoutOption[] options) => Gui.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Gui.Button(text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Gui.Toggle(value, text);
        public static string TextField(string text, params GUILayoutOption[] options) => Gui.TextField(text);
        /// <summary>
        /// No space is inserted, unlike Unity.
        /// </summary>
        public static void Space(float pixels) { }
        public static void BeginArea(Rect screenRect, GUIStyle style) => Gui.Open("Area", screenRect);
        public static void EndArea() => Gui.Close();
        public static void BeginHorizontal(params GUILayoutOption[] options) => Gui.BeginRow();
        public static void EndHorizontal() => Gui.EndRow();
        public static void BeginVertical(params GUILayoutOption[] options) => Gui.Open(null);
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) => Gui.Open(style.name);
        public static void EndVertical() => Gui.Close();
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { Gui.Open("Scroll"); return scrollPosition; }
        public static void EndScrollView() => Gui.Close();
    }
}
