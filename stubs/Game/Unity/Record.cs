// Stand-in for the player's keyboard, mouse wheel and eyes: the start presses keys through
// StandIn.Keys, reads and clicks what OnGUI drew through StandIn.Gui and the live uGUI objects
// through StandIn.Ui.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace StandIn
{
    public static class Keys
    {
        static readonly HashSet<KeyCode> held = new HashSet<KeyCode>();
        internal static float Wheel { get; private set; }
        internal static bool Held(KeyCode key) => held.Contains(key);
        public static void Press(string combo)
        {
            foreach (var part in combo.Split('+'))
            {
                var name = part.Trim();
                if (name.Length == 1 && char.IsDigit(name[0])) name = "Alpha" + name;
                if (!Enum.TryParse(name, true, out KeyCode key) || key == KeyCode.None || int.TryParse(name, out _)) throw new ArgumentException("unknown key: " + part);
                held.Add(key);
            }
        }
        public static void Scroll(float amount) => Wheel = amount;
        public static void EndFrame() { held.Clear(); Wheel = 0; }
    }

    public static class Gui
    {
        public static readonly List<string> Lines = new List<string>();
        static int depth;
        static List<string> row;
        static string click, typing, focus;
        static bool clickLive, typeLive, focusDrawn;
        internal static string NextName;
        internal static string FocusedName => focusDrawn ? focus : "";
        public static bool Missed => click != null || typing != null;
        public static void Click(string textPrefix) { click = textPrefix; clickLive = false; }
        public static void Type(string text) { typing = text; typeLive = false; }
        public static void BeginFrame()
        {
            Lines.Clear();
            if (clickLive) click = null;
            if (typeLive) typing = null;
            clickLive = click != null; typeLive = typing != null;
        }
        public static void Run(Action onGui)
        {
            GUI.enabled = true; depth = 0; row = null; NextName = null; focusDrawn = false;
            try { onGui(); }
            catch (Exception e) when (e is ExitGUIException || e.InnerException is ExitGUIException) { }
            finally { EndRow(); }
        }

        internal static void Add(string kind, string text, Rect? at = null)
        {
            NextName = null;
            var line = kind + (at is Rect r ? FormattableString.Invariant($" @{r.x:0},{r.y:0} {r.width:0}x{r.height:0}") : "") + (string.IsNullOrEmpty(text) ? "" : ": " + text.Replace("\n", " ⏎ "));
            if (row != null) row.Add(line); else Lines.Add(new string(' ', depth * 2) + line);
        }
        internal static void Open(string kind, Rect? at = null) { if (kind != null) Add(kind, null, at); depth++; }
        internal static void Close() => depth = Math.Max(0, depth - 1);
        internal static void BeginRow() => row = new List<string>();
        internal static void EndRow()
        {
            if (row == null) return;
            var items = row; row = null;
            if (items.Count > 0) Lines.Add(new string(' ', depth * 2) + string.Join("  |  ", items));
        }
        static string State(string kind) => GUI.enabled ? kind : kind + " [disabled]";
        static bool Take(string text)
        {
            if (click == null || !GUI.enabled || !text.StartsWith(click, StringComparison.Ordinal)) return false;
            click = null;
            return true;
        }
        internal static bool Button(string text) { Add(State("Button"), text); return Take(text); }
        internal static bool Toggle(bool value, string text) { Add(State(value ? "Toggle [x]" : "Toggle [ ]"), text); return Take(text) ? !value : value; }
        internal static string TextField(string text)
        {
            var name = NextName ?? "";
            if (typing != null && GUI.enabled && (focus == null || focus == name)) { text += typing; typing = null; focus = name; }
            var focused = focus == name;
            focusDrawn |= focused;
            Add(State(focused ? "TextField [focused]" : "TextField"), text);
            return text;
        }
    }

    public static class Ui
    {
        public static List<string> Dump()
        {
            var lines = new List<string>();
            foreach (var root in GameObject.All.Where(g => g.transform.parent == null && g.activeInHierarchy).ToArray())
                foreach (var g in root.transform.Tree().Where(g => g.activeInHierarchy))
                {
                    var parts = new List<string>();
                    foreach (var c in g.components)
                        if (c is Behaviour b && b.enabled)
                            switch (c)
                            {
                                case TMP_Text t: parts.Add("\"" + t.text + "\"" + t.Layout()); break;
                                case Image i: parts.Add(i.sprite != null ? "Image " + i.sprite.name : "Image"); break;
                                case Button button: parts.Add(button.interactable ? "Button" : "Button [disabled]"); break;
                            }
                    if (parts.Count > 0) lines.Add(Path(g) + ": " + string.Join(" ", parts));
                }
            return lines;
        }
        public static bool ClickButton(string name)
        {
            var button = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(b => b.isActiveAndEnabled && b.interactable && (b.name == name || Path(b.gameObject).EndsWith("/" + name)));
            if (button == null) return false;
            button.onClick.Invoke();
            return true;
        }
        static string Path(GameObject g) => g.transform.parent == null ? g.name : Path(g.transform.parent.gameObject) + "/" + g.name;
    }
}
