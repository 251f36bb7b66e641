// Stands in for Unity's immediate-mode GUI (GUI, GUILayout, GUIStyle, GUISkin, Event, Screen): draws are recorded for tests (Stubs.Gui).
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Stubs
{
    /// <summary>
    /// What the IMGUI and uGUI code showed the player. The engine runs each frame's OnGUI passes through
    /// <see cref="Frame"/>; <see cref="Drawn"/> then holds the last completed frame's labels, boxes,
    /// buttons, toggles, text fields, windows and textures. A test clicks a button by its text with
    /// <see cref="Click"/> and types into a text field with <see cref="Type"/>.
    /// </summary>
    public static class Gui
    {
        public sealed class Item
        {
            public string Kind;          // Label, Box, Button, Toggle, TextField, Window, Texture
            public string Text;          // as drawn (rich-text tags included)
            public UnityEngine.Rect Rect; // screen pixels from the top-left
            public UnityEngine.Color Color;
            public UnityEngine.Texture Image;
            public bool On;              // a toggle's state
            public override string ToString() { return Kind + " '" + Text + "' " + Rect; }
        }

        private static List<Item> _current = new List<Item>();
        private static readonly List<string> _clicks = new List<string>();
        private static readonly List<string> _typing = new List<string>();
        internal static bool Recording;

        /// <summary>The last completed frame's drawn items, in drawing order.</summary>
        public static IReadOnlyList<Item> Drawn { get; private set; } = new List<Item>();

        /// <summary>Runs one frame's OnGUI calls as Unity does: a Layout pass, then a Repaint pass that is recorded.</summary>
        public static void Frame(Action onGui)
        {
            _current = new List<Item>();
            // Only Layout and Repaint events are sent. Unity also sends mouse and key events, and
            // there a button returns true during the MouseUp event. Here a queued click makes a
            // button return true in the Repaint pass instead.
            foreach (UnityEngine.EventType t in new[] { UnityEngine.EventType.Layout, UnityEngine.EventType.Repaint })
            {
                UnityEngine.Event.current = new UnityEngine.Event { type = t };
                Recording = t == UnityEngine.EventType.Repaint;
                UnityEngine.GUI.ResetFrame();
                try { onGui(); }
                finally { Recording = false; }
            }
            UnityEngine.Event.current = new UnityEngine.Event { type = UnityEngine.EventType.Ignore };
            Drawn = _current;
        }

        /// <summary>Forgets recorded frames and pending clicks/typing.</summary>
        public static void Reset()
        {
            _current = new List<Item>();
            Drawn = _current;
            _clicks.Clear();
            _typing.Clear();
        }

        internal static Item Add(string kind, UnityEngine.Rect r, string text, UnityEngine.Texture image = null)
        {
            if (!Recording) return null;
            var it = new Item { Kind = kind, Text = text ?? "", Rect = r, Color = UnityEngine.GUI.color, Image = image };
            _current.Add(it);
            return it;
        }

        /// <summary>The text as the player reads it: rich-text tags removed.</summary>
        public static string Plain(string s)
        {
            return s == null ? "" : Regex.Replace(s, "</?(b|i|size|color|material|quad)(=[^>]*)?>", "");
        }

        /// <summary>The plain texts of the last frame's IMGUI items that have text.</summary>
        public static List<string> Texts()
        {
            var l = new List<string>();
            foreach (Item i in Drawn) if (!string.IsNullOrEmpty(i.Text)) l.Add(Plain(i.Text));
            return l;
        }

        /// <summary>Whether the last frame showed a text containing <paramref name="part"/> (IMGUI or uGUI).</summary>
        public static bool Shows(string part)
        {
            foreach (string t in Texts()) if (t.Contains(part)) return true;
            foreach (string t in UiTexts()) if (t.Contains(part)) return true;
            return false;
        }

        /// <summary>The next IMGUI button or toggle drawn whose plain text contains <paramref name="part"/> returns as clicked.</summary>
        public static void Click(string part) { _clicks.Add(part); }

        /// <summary>The next IMGUI text field drawn returns <paramref name="text"/> as what the player typed.</summary>
        public static void Type(string text) { _typing.Add(text); }

        internal static bool TakeClick(string text)
        {
            if (!Recording) return false;
            string plain = Plain(text);
            for (int i = 0; i < _clicks.Count; i++)
                if (plain.Contains(_clicks[i])) { _clicks.RemoveAt(i); return true; }
            return false;
        }

        internal static string TakeTyping(string text)
        {
            if (!Recording || _typing.Count == 0) return text;
            string t = _typing[0];
            _typing.RemoveAt(0);
            return t;
        }

        // ---- uGUI / TMPro ----

        // The texts that are on screen now: active and enabled.
        private static UnityEngine.UI.Graphic[] Graphics()
        {
            return Array.FindAll(UnityEngine.Object.FindObjectsOfType<UnityEngine.UI.Graphic>(), g => g.enabled);
        }

        private static string TextOf(UnityEngine.UI.Graphic g)
        {
            if (g is TMPro.TMP_Text t) return t.text;
            if (g is UnityEngine.UI.Text u) return u.text;
            return null;
        }

        /// <summary>The plain texts of the uGUI/TMPro text components that are active now.</summary>
        public static List<string> UiTexts()
        {
            var l = new List<string>();
            foreach (var g in Graphics())
            {
                string s = TextOf(g);
                if (!string.IsNullOrEmpty(s)) l.Add(Plain(s));
            }
            return l;
        }

        /// <summary>Presses the active uGUI button whose own text (in its children) contains <paramref name="part"/>.</summary>
        public static bool Press(string part)
        {
            foreach (var g in Graphics())
            {
                string s = TextOf(g);
                if (s == null || !Plain(s).Contains(part)) continue;
                var b = g.GetComponentInParent<UnityEngine.UI.Button>();
                if (b != null && b.isActiveAndEnabled && b.interactable) { b.onClick.Invoke(); return true; }
            }
            return false;
        }
    }
}

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Ignore = 11, Used = 12 }

    public static class Screen
    {
        /// <summary>
        /// Fixed at 1920 by 1080, unlike Unity, which reports the size of the current window or
        /// game view.
        /// </summary>
        public static int width { get { return 1920; } }
        public static int height { get { return 1080; } }
    }

    public class Event
    {
        public static Event current = new Event { type = EventType.Ignore };
        public EventType type;
        public Vector2 mousePosition;
        public int button;
        public KeyCode keyCode;
        public char character;
        public void Use() { type = EventType.Used; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
    }

    public class GUIStyleState
    {
        public Color textColor = Color.black;
        public Texture2D background;
        internal GUIStyleState Copy() { return new GUIStyleState { textColor = textColor, background = background }; }
    }

    public class GUIContent
    {
        public static GUIContent none = new GUIContent("");
        public string text;
        public Texture image;
        public string tooltip;
        public GUIContent() { text = ""; }
        public GUIContent(string text) { this.text = text; }
        public GUIContent(string text, Texture image) { this.text = text; this.image = image; }
        public GUIContent(Texture image) { this.image = image; text = ""; }
        public GUIContent(string text, string tooltip) { this.text = text; this.tooltip = tooltip; }
    }

    public class GUIStyle
    {
        public static GUIStyle none { get { return new GUIStyle(); } }
        public string name = "";
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public float fixedWidth, fixedHeight;
        public RectOffset padding = new RectOffset(), margin = new RectOffset(), border = new RectOffset();
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState();
        public GUIStyleState onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            name = other.name; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight;
            padding = new RectOffset(other.padding.left, other.padding.right, other.padding.top, other.padding.bottom);
            margin = new RectOffset(other.margin.left, other.margin.right, other.margin.top, other.margin.bottom);
            border = new RectOffset(other.border.left, other.border.right, other.border.top, other.border.bottom);
            normal = other.normal.Copy(); hover = other.hover.Copy(); active = other.active.Copy(); focused = other.focused.Copy();
            onNormal = other.onNormal.Copy(); onHover = other.onHover.Copy(); onActive = other.onActive.Copy(); onFocused = other.onFocused.Copy();
        }

        // Rough metrics: a glyph is half the font size wide, a line 1.25 font sizes high.
        private float Size { get { return fontSize > 0 ? fontSize : 13f; } }
        private string Shown(GUIContent c) { string t = c != null ? c.text ?? "" : ""; return richText ? Stubs.Gui.Plain(t) : t; }

        public float CalcHeight(GUIContent content, float width)
        {
            float glyph = Size * 0.5f, avail = Mathf.Max(glyph, width - padding.horizontal);
            int lines = 0;
            foreach (string para in Shown(content).Split('\n'))
                lines += wordWrap ? Mathf.Max(1, Mathf.CeilToInt(para.Length * glyph / avail)) : 1;
            return lines * Size * 1.25f + padding.vertical;
        }

        public Vector2 CalcSize(GUIContent content)
        {
            string[] paras = Shown(content).Split('\n');
            int longest = 0;
            foreach (string p in paras) longest = Math.Max(longest, p.Length);
            return new Vector2(longest * Size * 0.5f + padding.horizontal, paras.Length * Size * 1.25f + padding.vertical);
        }
    }

    public class GUISkin
    {
        public GUIStyle label = new GUIStyle { name = "label", wordWrap = true };
        public GUIStyle box = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter, padding = new RectOffset(4, 4, 4, 4) };
        public GUIStyle button = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter, padding = new RectOffset(6, 6, 3, 3) };
        public GUIStyle toggle = new GUIStyle { name = "toggle", padding = new RectOffset(15, 0, 3, 0) };
        public GUIStyle textField = new GUIStyle { name = "textfield", padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle textArea = new GUIStyle { name = "textarea", wordWrap = true, padding = new RectOffset(3, 3, 3, 3) };
        public GUIStyle window = new GUIStyle { name = "window", alignment = TextAnchor.UpperCenter, padding = new RectOffset(8, 8, 18, 8) };
        public GUIStyle scrollView = new GUIStyle { name = "scrollview" };
        public GUIStyle horizontalSlider = new GUIStyle { name = "horizontalslider" };
        public GUIStyle horizontalSliderThumb = new GUIStyle { name = "horizontalsliderthumb" };
        public GUISkin()
        {
            foreach (GUIStyle s in new[] { label, box, button, toggle, textField, textArea, window })
                s.normal.textColor = new Color(0.9f, 0.9f, 0.9f, 1f);
        }
    }

    public static class GUIUtility
    {
        public static int hotControl;
        public static int keyboardControl;
    }

    public static class GUI
    {
        public delegate void WindowFunction(int id);

        private static readonly GUISkin _default = new GUISkin();
        public static GUISkin skin = _default;
        public static Color color = Color.white;
        public static Color backgroundColor = Color.white;
        public static Color contentColor = Color.white;
        public static int depth;
        public static bool enabled = true;
        public static bool changed;

        // Group, window and scroll-view origins: controls inside them are placed relative to these.
        private static readonly Stack<Vector2> _origins = new Stack<Vector2>();
        private static Vector2 Origin { get { return _origins.Count > 0 ? _origins.Peek() : Vector2.zero; } }
        internal static Rect Abs(Rect r) { Vector2 o = Origin; return new Rect(r.x + o.x, r.y + o.y, r.width, r.height); }

        internal static void ResetFrame()
        {
            skin = _default; color = Color.white; backgroundColor = Color.white; contentColor = Color.white;
            depth = 0; enabled = true; changed = false; _origins.Clear(); GUILayout.ResetFrame();
        }

        public static void Label(Rect position, string text) { Label(position, text, skin.label); }
        /// <summary>
        /// The style argument is ignored and only the rect, text and GUI.color are recorded,
        /// whereas Unity draws the label with the style.
        /// </summary>
        public static void Label(Rect position, string text, GUIStyle style) { Stubs.Gui.Add("Label", Abs(position), text); }
        public static void Label(Rect position, GUIContent content) { Label(position, content, skin.label); }
        public static void Label(Rect position, GUIContent content, GUIStyle style) { Stubs.Gui.Add("Label", Abs(position), content.text, content.image); }

        public static void Box(Rect position, string text) { Box(position, text, skin.box); }
        public static void Box(Rect position, string text, GUIStyle style) { Stubs.Gui.Add("Box", Abs(position), text); }
        public static void Box(Rect position, GUIContent content) { Box(position, content, skin.box); }
        public static void Box(Rect position, GUIContent content, GUIStyle style) { Stubs.Gui.Add("Box", Abs(position), content.text, content.image); }

        public static bool Button(Rect position, string text) { return Button(position, new GUIContent(text), skin.button); }
        public static bool Button(Rect position, string text, GUIStyle style) { return Button(position, new GUIContent(text), style); }
        public static bool Button(Rect position, GUIContent content) { return Button(position, content, skin.button); }
        public static bool Button(Rect position, GUIContent content, GUIStyle style)
        {
            Stubs.Gui.Add("Button", Abs(position), content.text, content.image);
            if (!enabled || !Stubs.Gui.TakeClick(content.text)) return false;
            changed = true;
            return true;
        }

        public static bool Toggle(Rect position, bool value, string text) { return Toggle(position, value, text, skin.toggle); }
        public static bool Toggle(Rect position, bool value, string text, GUIStyle style)
        {
            Stubs.Gui.Item it = Stubs.Gui.Add("Toggle", Abs(position), text);
            if (enabled && Stubs.Gui.TakeClick(text)) { value = !value; changed = true; }
            if (it != null) it.On = value;
            return value;
        }

        public static string TextField(Rect position, string text) { return TextField(position, text, -1, skin.textField); }
        public static string TextField(Rect position, string text, int maxLength) { return TextField(position, text, maxLength, skin.textField); }
        public static string TextField(Rect position, string text, GUIStyle style) { return TextField(position, text, -1, style); }
        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            Stubs.Gui.Add("TextField", Abs(position), text);
            string typed = enabled ? Stubs.Gui.TakeTyping(text) : text;
            if (maxLength > 0 && typed != null && typed.Length > maxLength) typed = typed.Substring(0, maxLength);
            if (typed != text) changed = true;
            return typed;
        }
        public static string TextArea(Rect position, string text) { return TextField(position, text, -1, skin.textArea); }
        public static string TextArea(Rect position, string text, GUIStyle style) { return TextField(position, text, -1, style); }

        public static float HorizontalSlider(Rect position, float value, float leftValue, float rightValue)
        {
            // The value comes back unchanged and leftValue and rightValue are ignored, so a test
            // cannot move it. Unity lets the player drag the thumb between the two ends.
            Stubs.Gui.Add("Slider", Abs(position), value.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return value;
        }

        public static void DrawTexture(Rect position, Texture image) { Stubs.Gui.Add("Texture", Abs(position), null, image); }
        /// <summary>
        /// These overloads drop scaleMode, alphaBlend, imageAspect and texCoords, which Unity uses
        /// to fit, blend and crop the image.
        /// </summary>
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { DrawTexture(position, image); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend) { DrawTexture(position, image); }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend, float imageAspect) { DrawTexture(position, image); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords) { DrawTexture(position, image); }
        public static void DrawTextureWithTexCoords(Rect position, Texture image, Rect texCoords, bool alphaBlend) { DrawTexture(position, image); }

        public static void BeginGroup(Rect position) { Rect a = Abs(position); _origins.Push(new Vector2(a.x, a.y)); }
        public static void EndGroup() { if (_origins.Count > 0) _origins.Pop(); }

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect) { return BeginScrollView(position, scrollPosition, viewRect, false, false); }
        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect, bool alwaysShowHorizontal, bool alwaysShowVertical)
        {
            // The scroll position is kept within the content, as Unity does.
            scrollPosition.x = Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width));
            scrollPosition.y = Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height));
            Rect a = Abs(position);
            _origins.Push(new Vector2(a.x - scrollPosition.x, a.y - scrollPosition.y));
            return scrollPosition;
        }
        public static void EndScrollView() { EndGroup(); }
        public static void EndScrollView(bool handleScrollWheel) { EndGroup(); }

        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { return Window(id, clientRect, func, text, skin.window); }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style)
        {
            // The window function runs at once, nested inside the caller, and the rect returned is
            // always clientRect. Unity calls window functions after the OnGUI pass and returns the
            // rect as moved by DragWindow.
            Stubs.Gui.Add("Window", Abs(clientRect), text);
            BeginGroup(clientRect);
            try { func(id); }
            finally { EndGroup(); }
            return clientRect;
        }
        /// <summary>
        /// DragWindow, FocusControl and SetNextControlName do nothing here, while in Unity they
        /// move the window and set keyboard focus by control name.
        /// </summary>
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
        public static void FocusControl(string name) { }
        public static void SetNextControlName(string name) { }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind; internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    /// <summary>Automatic layout without real geometry: controls stack down the current area, one line each.</summary>
    public static class GUILayout
    {
        private static Rect _area;
        private static float _y;
        private static readonly Stack<(Rect, float)> _areas = new Stack<(Rect, float)>();

        internal static void ResetFrame() { _areas.Clear(); _area = new Rect(0f, 0f, Screen.width, Screen.height); _y = 0f; }

        private static Rect Next(GUILayoutOption[] options)
        {
            // Every control gets the full area width and a fixed 22-pixel height with a 2-pixel
            // gap, unless Width or Height is given, whereas Unity measures the content with its
            // style. Example: two option-less Labels in a fresh frame land at y 0 and y 24.
            float w = _area.width, h = 22f;
            if (options != null)
                foreach (GUILayoutOption o in options)
                {
                    if (o.Kind == "w") w = o.Value;
                    else if (o.Kind == "h") h = o.Value;
                }
            var r = new Rect(_area.x, _area.y + _y, w, h);
            _y += h + 2f;
            return r;
        }

        public static GUILayoutOption Width(float width) { return new GUILayoutOption("w", width); }
        public static GUILayoutOption Height(float height) { return new GUILayoutOption("h", height); }
        /// <summary>
        /// Next never reads this option, so ExpandWidth has no effect here.
        /// </summary>
        public static GUILayoutOption ExpandWidth(bool expand) { return new GUILayoutOption("xw", expand ? 1f : 0f); }

        public static void Label(string text, params GUILayoutOption[] options) { GUI.Label(Next(options), text); }
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Label(Next(options), text, style); }
        public static void Label(GUIContent content, params GUILayoutOption[] options) { GUI.Label(Next(options), content); }
        public static void Box(string text, params GUILayoutOption[] options) { GUI.Box(Next(options), text); }
        public static void Box(string text, GUIStyle style, params GUILayoutOption[] options) { GUI.Box(Next(options), text, style); }
        public static bool Button(string text, params GUILayoutOption[] options) { return GUI.Button(Next(options), text); }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Button(Next(options), text, style); }
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) { return GUI.Toggle(Next(options), value, text); }
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.Toggle(Next(options), value, text, style); }
        public static string TextField(string text, params GUILayoutOption[] options) { return GUI.TextField(Next(options), text); }
        public static string TextField(string text, int maxLength, params GUILayoutOption[] options) { return GUI.TextField(Next(options), text, maxLength); }
        public static string TextField(string text, GUIStyle style, params GUILayoutOption[] options) { return GUI.TextField(Next(options), text, style); }

        public static void Space(float pixels) { _y += pixels; }
        public static void FlexibleSpace() { }
        /// <summary>
        /// Horizontal and vertical groups are ignored, so controls meant to sit side by side are
        /// still stacked one under another, unlike Unity.
        /// </summary>
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }

        public static void BeginArea(Rect screenRect)
        {
            _areas.Push((_area, _y));
            _area = GUI.Abs(screenRect); _y = 0f;
        }
        public static void EndArea()
        {
            if (_areas.Count > 0) (_area, _y) = _areas.Pop();
        }

        /// <summary>
        /// No scroll offset is applied and the position comes back unchanged, unlike Unity, which
        /// scrolls the contents and clips them to the view.
        /// </summary>
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) { return scrollPosition; }
        public static void EndScrollView() { }

        /// <summary>
        /// Returns screenRect as given and runs the function at once, while Unity's
        /// GUILayout.Window sizes the rect to fit the laid-out content.
        /// </summary>
        public static Rect Window(int id, Rect screenRect, GUI.WindowFunction func, string text, params GUILayoutOption[] options)
        {
            Stubs.Gui.Add("Window", GUI.Abs(screenRect), text);
            BeginArea(screenRect);
            try { func(id); }
            finally { EndArea(); }
            return screenRect;
        }
    }
}
