// Stand-in for the Unity engine's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, GUIUtility,
// Event). Nothing is drawn: each control drawn in the Repaint pass becomes a line of the
// "screen" (StandInScreen.Lines), input controls numbered in draw order. A click or typing queued
// by the launcher for control n is answered by that control in a MouseDown/KeyDown pass run before
// the frame's Repaint; keys and mouse buttons pressed this frame get their own passes too.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace UnityEngine
{
    public enum EventType
    {
        MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6,
        Repaint = 7, Layout = 8, DragUpdated = 9, DragPerform = 10, Ignore = 11, Used = 12, ValidateCommand = 13,
        ExecuteCommand = 14, DragExited = 15, ContextClick = 16
    }

    public class Event
    {
        // Set only while OnGUI runs, as in the engine.
        public static Event current { get; set; }
        public EventType type { get; set; }
        public Vector2 mousePosition { get; set; }
        public int button { get; set; }
        public KeyCode keyCode { get; set; }
        public char character { get; set; }
        public void Use() { type = EventType.Used; }
    }

    public static class GUIUtility
    {
        public static int keyboardControl { get; set; }
    }

    // What the launcher sees and drives: the last Repaint's controls and the queued clicks/typing.
    public static class StandInScreen
    {
        static readonly object s_lock = new object();
        static readonly List<KeyValuePair<int, string>> s_queue = new List<KeyValuePair<int, string>>();
        static List<string> s_lines = new List<string>();

        public static List<string> Lines { get { lock (s_lock) return new List<string>(s_lines); } }
        public static void Click(int n) { lock (s_lock) s_queue.Add(new KeyValuePair<int, string>(n, null)); }
        // Replaces the field's text with `text` (cut to the field's max length).
        public static void Type(int n, string text) { lock (s_lock) s_queue.Add(new KeyValuePair<int, string>(n, text ?? "")); }

        internal static List<KeyValuePair<int, string>> __Take()
        {
            lock (s_lock) { var q = new List<KeyValuePair<int, string>>(s_queue); s_queue.Clear(); return q; }
        }
        internal static void __SetLines(List<string> lines) { lock (s_lock) s_lines = lines; }
    }

    public sealed class GUILayoutOption
    {
        internal readonly bool Height;
        internal readonly float Value;
        internal GUILayoutOption(bool height, float value) { Height = height; Value = value; }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.white;
        public Texture2D background { get; set; }
    }

    public class GUIStyle
    {
        public string name { get; set; } = "";
        public GUIStyleState normal { get; set; } = new GUIStyleState();
        public GUIStyleState hover { get; set; } = new GUIStyleState();
        public GUIStyleState active { get; set; } = new GUIStyleState();
        public GUIStyleState focused { get; set; } = new GUIStyleState();
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; } = true;
        public float fixedWidth { get; set; }
        public float fixedHeight { get; set; }

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle;
            alignment = other.alignment; wordWrap = other.wordWrap; richText = other.richText;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
        }
        static GUIStyleState Copy(GUIStyleState s) { return new GUIStyleState { textColor = s.textColor, background = s.background }; }
    }

    public sealed class GUISkin : Object
    {
        public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
        public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
        public GUIStyle toggle { get; set; } = new GUIStyle { name = "toggle" };
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        static GUISkin s_skin;
        public static GUISkin skin { get { return s_skin != null ? s_skin : (s_skin = new GUISkin { name = "GameSkin" }); } set { s_skin = value; } }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;
        public static bool enabled { get; set; } = true;
        public static bool changed { get; set; }
        public static int depth { get; set; }
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // ---- the recorder ----
        struct Line { public int Depth, Seq; public string Text; }
        sealed class Group { public bool Horizontal; public float Size; public float Fixed = -1f; }

        static EventType s_pass;
        static int s_target;                     // control number the queued input is for (0: none)
        static string s_typed;                   // typed text for the target, null for a click
        static int s_counter, s_indent, s_windowLine = -1;
        static readonly List<Line> s_lines = new List<Line>();
        static readonly Stack<Group> s_groups = new Stack<Group>();
        static KeyCode[] s_keys;

        // Called by the frame driver after the frame: runs drawAll (every OnGUI) once per event pass.
        internal static void __RunFrame(Action drawAll)
        {
            Vector3 mp = Input.mousePosition;
            var mouse = new Vector2(mp.x, Screen.height - mp.y);
            for (int b = 0; b < 3; b++)
                if (Input.GetMouseButtonDown(b)) Pass(drawAll, new Event { type = EventType.MouseDown, button = b, mousePosition = mouse }, 0, null);
            if (s_keys == null)
                s_keys = ((KeyCode[])Enum.GetValues(typeof(KeyCode))).Where(k => k != KeyCode.None && !k.ToString().StartsWith("Mouse") && !k.ToString().StartsWith("Joystick")).Distinct().ToArray();
            foreach (KeyCode k in s_keys)
                if (Input.GetKeyDown(k)) Pass(drawAll, new Event { type = EventType.KeyDown, keyCode = k, mousePosition = mouse }, 0, null);
            foreach (var q in StandInScreen.__Take())
            {
                var e = new Event { type = q.Value == null ? EventType.MouseDown : EventType.KeyDown, mousePosition = mouse };
                if (!string.IsNullOrEmpty(q.Value)) e.character = q.Value[q.Value.Length - 1];
                Pass(drawAll, e, q.Key, q.Value);
                if (s_target != 0) Debug.LogWarning("[screen] there is no control [" + q.Key + "]");
            }
            s_lines.Clear();
            // This stub runs only MouseDown, KeyDown and Repaint passes, with no Layout or MouseUp
            // pass. Unity sends a Layout event ahead of every other event, so OnGUI code that
            // branches on EventType.Layout never sees it here.
            Pass(drawAll, new Event { type = EventType.Repaint, mousePosition = mouse }, 0, null);
            StandInScreen.__SetLines(s_lines.OrderByDescending(l => l.Depth).ThenBy(l => l.Seq).Select(l => l.Text).ToList());
            Event.current = null;
        }

        static void Pass(Action drawAll, Event e, int target, string typed)
        {
            s_pass = e.type; s_target = target; s_typed = typed;
            s_counter = 0; s_indent = 0; s_windowLine = -1;
            s_groups.Clear(); s_groups.Push(new Group());
            color = backgroundColor = contentColor = Color.white;
            enabled = true; changed = false; depth = 0; matrix = Matrix4x4.identity;
            Event.current = e;
            try { drawAll(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        // Numbers an input control; true when this pass carries the queued click/typing for it.
        internal static bool __Input(out int n)
        {
            n = ++s_counter;
            if (s_target != n) return false;
            s_target = 0;
            if (!enabled) { Debug.Log("[screen] control [" + n + "] is disabled"); return false; }
            Event.current.Use();
            return true;
        }
        internal static bool __Clicked(bool hit) { if (hit && s_typed == null) { GUIUtility.keyboardControl = 0; changed = true; return true; } return false; }
        internal static string __Typed { get { return s_typed; } }

        internal static void __Record(string text)
        {
            if (s_pass != EventType.Repaint) return;
            s_lines.Add(new Line { Depth = depth, Seq = s_lines.Count, Text = new string(' ', 2 * s_indent) + text + (enabled ? "" : " (disabled)") });
        }
        internal static string __Q(string s) { return "\"" + (s ?? "") + "\""; }
        static string N(float f) { return f.ToString("0.##", CultureInfo.InvariantCulture); }
        static string At(Rect r)
        {
            Vector3 a = matrix.MultiplyPoint3x4(new Vector3(r.x, r.y, 0f));
            Vector3 b = matrix.MultiplyPoint3x4(new Vector3(r.x + r.width, r.y + r.height, 0f));
            return " at " + N(a.x) + "," + N(a.y) + " " + N(b.x - a.x) + "x" + N(b.y - a.y);
        }
        static string Tex(Texture t)
        {
            if (t == null) return "texture (none)";
            return "texture " + (string.IsNullOrEmpty(t.name) ? "" : __Q(t.name) + " ") + t.width + "x" + t.height;
        }
        static string Tint()
        {
            Color c = color;
            return c.r == 1f && c.g == 1f && c.b == 1f && c.a == 1f ? "" : " color " + N(c.r) + "," + N(c.g) + "," + N(c.b) + "," + N(c.a);
        }

        // Layout: heights add up down a vertical group; a horizontal group is as tall as its tallest.
        internal static void __Grow(float h)
        {
            Group g = s_groups.Peek();
            if (g.Horizontal) g.Size = Math.Max(g.Size, h); else g.Size += h + 4f;
        }
        internal static float __Height(float h, GUILayoutOption[] options)
        {
            if (options != null) foreach (GUILayoutOption o in options) if (o.Height) h = o.Value;
            return h;
        }
        internal static void __Begin(bool horizontal, string line, GUILayoutOption[] options)
        {
            var g = new Group { Horizontal = horizontal };
            if (options != null) foreach (GUILayoutOption o in options) if (o.Height) g.Fixed = o.Value;
            s_groups.Push(g);
            if (line != null) { __Record(line); s_indent++; }
        }
        internal static float __End(bool indented)
        {
            if (indented) s_indent = Math.Max(0, s_indent - 1);
            if (s_groups.Count <= 1) return 0f;
            Group g = s_groups.Pop();
            float h = g.Fixed >= 0f ? g.Fixed : g.Size;
            __Grow(h);
            return h;
        }

        internal static Rect __Window(int id, Rect rect, WindowFunction func, string text)
        {
            __Record("window " + __Q(text) + At(rect));
            int line = s_pass == EventType.Repaint ? s_lines.Count - 1 : -1;
            int prevLine = s_windowLine;
            s_windowLine = line;
            Matrix4x4 m = matrix;
            __Begin(false, null, null);
            s_indent++;
            try { func(id); }
            finally
            {
                float h = __End(true);
                matrix = m;
                s_windowLine = prevLine;
                rect = new Rect(rect.x, rect.y, rect.width, h + 26f);
            }
            return rect;
        }

        public static void DragWindow() { DragWindow(new Rect(0f, 0f, 10000f, 10000f)); }
        public static void DragWindow(Rect position)
        {
            // In this stub the window only gets " (draggable)" added to its recorded line and
            // never moves, whereas Unity lets the user drag the window by this area and changes
            // the rect the window call returns.
            if (s_pass != EventType.Repaint || s_windowLine < 0 || s_windowLine >= s_lines.Count) return;
            Line l = s_lines[s_windowLine];
            if (!l.Text.EndsWith(" (draggable)")) { l.Text += " (draggable)"; s_lines[s_windowLine] = l; }
        }

        public static void Label(Rect position, string text, GUIStyle style) { __Record("label " + __Q(text) + At(position)); }
        public static void DrawTexture(Rect position, Texture image) { __Record(Tex(image) + At(position) + Tint()); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords)
        {
            __Record(Tex(image) + " uv " + N(texCoords.x) + "," + N(texCoords.y) + " " + N(texCoords.width) + "x" + N(texCoords.height) + At(position) + Tint());
        }
    }

    public static class GUILayout
    {
        /// <summary>
        /// Nothing in this stub reads the width. Only Height options change a control's recorded
        /// size, whereas in Unity this option fixes the control's width.
        /// </summary>
        public static GUILayoutOption Width(float width) { return new GUILayoutOption(false, width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption(true, height); }

        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            return GUI.__Window(id, screenRect, func, text);
        }

        public static void Label(string text, params GUILayoutOption[] options) { Label(text, GUI.skin.label, options); }
        /// <summary>
        /// This stub ignores the style, so every style gives the same line and the same default
        /// height of 20. In Unity the style decides how the label looks and how large it is.
        /// </summary>
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.__Record("label " + GUI.__Q(text));
            GUI.__Grow(GUI.__Height(20f, options));
        }

        public static bool Button(string text, params GUILayoutOption[] options) { return Button(text, GUI.skin.button, options); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            int n;
            // In this stub the button returns true in the MouseDown pass that carries a queued
            // click, whereas Unity's button returns true when the mouse is released over it.
            bool hit = GUI.__Clicked(GUI.__Input(out n));
            GUI.__Record("[" + n + "] button " + GUI.__Q(text));
            GUI.__Grow(GUI.__Height(21f, options));
            return hit;
        }

        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return Toggle(value, text, GUI.skin.toggle, options); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options)
        {
            int n;
            if (GUI.__Clicked(GUI.__Input(out n))) value = !value;
            GUI.__Record("[" + n + "] toggle [" + (value ? "x" : " ") + "] " + GUI.__Q(text));
            GUI.__Grow(GUI.__Height(20f, options));
            return value;
        }

        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return TextField(text, maxLength, GUI.skin.textField, options); }
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            text = text ?? "";
            int n;
            if (GUI.__Input(out n))
            {
                // A click puts the field in focus; typing replaces its text and keeps the focus.
                GUIUtility.keyboardControl = n;
                string typed = GUI.__Typed;
                if (typed != null)
                {
                    if (maxLength >= 0 && typed.Length > maxLength) typed = typed.Substring(0, maxLength);
                    if (typed != text) { text = typed; GUI.changed = true; }
                }
            }
            GUI.__Record("[" + n + "] text field " + GUI.__Q(text) + (maxLength >= 0 ? " (max " + maxLength + ")" : "")
                + (GUIUtility.keyboardControl == n ? " (typing)" : ""));
            GUI.__Grow(GUI.__Height(20f, options));
            return text;
        }

        /// <summary>
        /// In this stub Space always counts as height, and in a horizontal group it can only raise
        /// the row's height. Unity adds horizontal space between the controls of a horizontal
        /// group.
        /// </summary>
        public static void Space(float pixels) { GUI.__Grow(pixels - 4f); }
        public static void BeginHorizontal(params GUILayoutOption[] options) { GUI.__Begin(true, null, options); }
        public static void EndHorizontal() { GUI.__End(false); }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options)
        {
            GUI.__Begin(false, "scroll view", options);
            // Nothing scrolls in this stub, so the position always comes back unchanged, whereas
            // Unity returns it moved by the user's scrolling.
            return scrollPosition;
        }
        public static void EndScrollView() { GUI.__End(true); }
    }
}
