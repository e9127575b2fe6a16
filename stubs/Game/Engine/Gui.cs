// Stand-in for Unity's IMGUI (GUI, GUIStyle, GUISkin, Event, GUIUtility…): a plain two-pass model driven by
// the game's typed commands. Controls react to the queued events and record what they draw at Repaint.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, MiddleLeft = 3, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum FocusType { Passive = 2, Keyboard = 1 }
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

    public class Font : Object
    {
        public Material material;
        /// <summary>
        /// Only the first name is kept and the size is ignored; Unity builds the font from the
        /// first of the listed names that is installed on the system, at that size.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] names, int size) { return new Font { name = names[0] }; }
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal { get { return left + right; } }
        public int vertical { get { return top + bottom; } }
        internal RectOffset Copy() { return new RectOffset(left, right, top, bottom); }
    }

    public class GUIStyleState
    {
        public Color textColor = new Color(0, 0, 0, 1);
        public Texture2D background;
        internal GUIStyleState Copy() { return new GUIStyleState { textColor = textColor, background = background }; }
    }

    public class GUIStyle
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText, stretchWidth = true;
        public float fixedWidth, fixedHeight;
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(),
            focused = new GUIStyleState(), onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState();
        public RectOffset border = new RectOffset(), padding = new RectOffset(), margin = new RectOffset(), overflow = new RectOffset();
        public GUIStyle() { }
        public GUIStyle(GUIStyle o)
        {
            font = o.font; fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; wordWrap = o.wordWrap;
            richText = o.richText; stretchWidth = o.stretchWidth;
            fixedWidth = o.fixedWidth; fixedHeight = o.fixedHeight;
            normal = o.normal.Copy(); hover = o.hover.Copy(); active = o.active.Copy(); focused = o.focused.Copy();
            onNormal = o.onNormal.Copy(); onHover = o.onHover.Copy(); onActive = o.onActive.Copy();
            border = o.border.Copy(); padding = o.padding.Copy(); margin = o.margin.Copy(); overflow = o.overflow.Copy();
        }
        public static GUIStyle none { get { return noneStyle; } }
        static readonly GUIStyle noneStyle = new GUIStyle();

        // Text size without a font renderer: about 0.55 em per character and 1.3 em per line.
        float Size { get { return fontSize > 0 ? fontSize : 13; } }
        internal string Plain(string t) { return richText ? Regex.Replace(t ?? "", "</?(b|i|size|color)[^>]*>", "") : t ?? ""; }
        internal float TextW(string t)
        {
            float w = 0; foreach (var l in Plain(t).Split('\n')) w = Math.Max(w, l.Length * 0.55f * Size);
            return w + padding.horizontal;
        }
        internal float TextH(string t, float width)
        {
            int n = 0; float cw = Math.Max(1, width - padding.horizontal);
            foreach (var l in Plain(t).Split('\n')) n += wordWrap ? Math.Max(1, (int)Math.Ceiling(l.Length * 0.55f * Size / cw)) : 1;
            return n * 1.3f * Size + padding.vertical;
        }
    }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    public class GUISettings { public Color cursorColor, selectionColor; }

    public class GUISkin
    {
        public GUIStyle box = St(4, 4, 0), button = St(6, 3, 4), label = St(3, 3, 4), textField = St(3, 3, 4),
            verticalScrollbar = St(0, 0, 0), verticalScrollbarThumb = St(0, 0, 0);
        public GUISettings settings = new GUISettings();
        public GUISkin() { verticalScrollbar.fixedWidth = 15; }
        static GUIStyle St(int ph, int pv, int m)
        {
            return new GUIStyle { padding = new RectOffset(ph, ph, pv, pv), margin = new RectOffset(m, m, m, m) };
        }
    }

    public class Event
    {
        public EventType type;
        public int button;
        public bool shift;
        public KeyCode keyCode;
        public char character;
        internal Vector2 pos, rawDelta;      // screen space; the public values follow GUI.matrix and groups
        public static Event current { get; internal set; }
        public Vector2 mousePosition { get { return GUI.ToLocal(pos); } }
        public Vector2 delta { get { return GUI.ToLocalVector(rawDelta); } }
        public void Use() { type = EventType.Used; }
        internal Event Clone() { return (Event)MemberwiseClone(); }
    }

    public static class GUIUtility
    {
        internal static int hotControl, keyboardControl, ids;
        /// <summary>
        /// An in-process string stands in for the clipboard here; Unity's systemCopyBuffer reads
        /// and writes the operating system's clipboard.
        /// </summary>
        public static string systemCopyBuffer { get { return clip ?? ""; } set { clip = value; } }
        static string clip;
        public static int GetControlID(FocusType focus, Rect position) { return ++ids; }
        // Rotates what follows around a point of the current group, as a GUI.matrix change.
        public static void RotateAroundPivot(float angle, Vector2 pivot)
        {
            float a = angle * Mathf.Deg2Rad, c = (float)Math.Cos(a), s = (float)Math.Sin(a);
            Vector2 p = pivot + GUI.ofs;
            GUI.matrix = GUI.Mul(GUI.matrix, GUI.Aff(c, -s, s, c, p.x - c * p.x + s * p.y, p.y - s * p.x - c * p.y));
        }
    }

    public static class GUI
    {
        public static Color color = new Color(1, 1, 1, 1);
        public static bool enabled = true;
        public static int depth;
        public static GUISkin skin { get { return theSkin; } }
        static readonly GUISkin theSkin = new GUISkin();
        static Matrix4x4 mat = Aff(1, 0, 0, 1, 0, 0);
        public static Matrix4x4 matrix { get { return mat; } set { mat = value; } }

        // Group state: offset of the current group and its clip, both before GUI.matrix.
        internal static Vector2 ofs;
        internal static Rect clip;
        static readonly Stack<KeyValuePair<Vector2, Rect>> groups = new Stack<KeyValuePair<Vector2, Rect>>();

        internal static void Reset()
        {
            color = new Color(1, 1, 1, 1); enabled = true; mat = Aff(1, 0, 0, 1, 0, 0);
            ofs = Vector2.zero; clip = new Rect(0, 0, Screen.width, Screen.height); groups.Clear(); GUIUtility.ids = 0;
        }

        // 2D affine part of a Matrix4x4 (GUI matrices only scale, rotate and move in the screen plane).
        internal static Matrix4x4 Aff(float a, float b, float c, float d, float tx, float ty)
        {
            return new Matrix4x4 { m00 = a, m01 = b, m03 = tx, m10 = c, m11 = d, m13 = ty, m22 = 1, m33 = 1 };
        }
        internal static Matrix4x4 Mul(Matrix4x4 x, Matrix4x4 y)
        {
            return Aff(x.m00 * y.m00 + x.m01 * y.m10, x.m00 * y.m01 + x.m01 * y.m11, x.m10 * y.m00 + x.m11 * y.m10,
                x.m10 * y.m01 + x.m11 * y.m11, x.m00 * y.m03 + x.m01 * y.m13 + x.m03, x.m10 * y.m03 + x.m11 * y.m13 + x.m13);
        }
        static Vector2 Apply(Vector2 p) { return new Vector2(mat.m00 * p.x + mat.m01 * p.y + mat.m03, mat.m10 * p.x + mat.m11 * p.y + mat.m13); }
        internal static Vector2 ToLocalVector(Vector2 v)
        {
            float det = mat.m00 * mat.m11 - mat.m01 * mat.m10; if (det == 0) det = 1;
            return new Vector2((mat.m11 * v.x - mat.m01 * v.y) / det, (-mat.m10 * v.x + mat.m00 * v.y) / det);
        }
        static Vector2 Unapply(Vector2 q) { return ToLocalVector(new Vector2(q.x - mat.m03, q.y - mat.m13)); }
        internal static Vector2 ToLocal(Vector2 screen) { return Unapply(screen) - ofs; }

        static Rect Abs(Rect r) { return new Rect(r.x + ofs.x, r.y + ofs.y, r.width, r.height); }
        static Rect Cut(Rect a, Rect b)
        {
            float x = Math.Max(a.x, b.x), y = Math.Max(a.y, b.y);
            return new Rect(x, y, Math.Min(a.xMax, b.xMax) - x, Math.Min(a.yMax, b.yMax) - y);
        }
        // True when the current event's mouse lies in r and in the visible part of the group.
        internal static bool Hit(Rect r)
        {
            Vector2 p = Unapply(Event.current.pos);
            return Abs(r).Contains(p) && clip.Contains(p);
        }
        internal static bool Is(EventType t) { return Event.current != null && Event.current.type == t; }

        // Repaint: the visible part of r, through the matrix, goes to the host's list.
        internal static void Record(string kind, Rect r, string text)
        {
            if (!Is(EventType.Repaint)) return;
            Rect v = Cut(Abs(r), clip);
            if (v.width <= 0 || v.height <= 0) return;
            Vector2 a = Apply(new Vector2(v.x, v.y)), b = Apply(new Vector2(v.xMax, v.y)), c = Apply(new Vector2(v.x, v.yMax)), d = Apply(new Vector2(v.xMax, v.yMax));
            float x0 = Math.Min(Math.Min(a.x, b.x), Math.Min(c.x, d.x)), y0 = Math.Min(Math.Min(a.y, b.y), Math.Min(c.y, d.y));
            float x1 = Math.Max(Math.Max(a.x, b.x), Math.Max(c.x, d.x)), y1 = Math.Max(Math.Max(a.y, b.y), Math.Max(c.y, d.y));
            GUIHost.drawn.Add(new GUIHost.Rec { kind = kind, r = new Rect(x0, y0, x1 - x0, y1 - y0), text = text ?? "", off = !enabled });
        }

        public static void BeginGroup(Rect r)
        {
            groups.Push(new KeyValuePair<Vector2, Rect>(ofs, clip));
            clip = Cut(clip, Abs(r)); ofs += new Vector2(r.x, r.y);
        }
        internal static void BeginGroup(Rect r, Vector2 scroll)
        {
            BeginGroup(r); ofs -= scroll;
        }
        /// <summary>
        /// An EndGroup with no open group is ignored here, while Unity reports an error for
        /// unbalanced groups.
        /// </summary>
        public static void EndGroup() { if (groups.Count > 0) { var g = groups.Pop(); ofs = g.Key; clip = g.Value; } }

        public static void Label(Rect r, string text, GUIStyle style) { Record("label", r, style.Plain(text)); }
        public static void Box(Rect r, string text, GUIStyle style) { Record("box", r, style.Plain(text)); }
        public static void DrawTexture(Rect r, Texture t) { Record("texture", r, t != null ? t.name : ""); }
        /// <summary>
        /// The uv rectangle is ignored here; Unity draws only that part of the texture.
        /// </summary>
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) { DrawTexture(r, t); }

        // Pressed inside (hot control), released inside: true.
        public static bool Button(Rect r, string text, GUIStyle style)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, r);
            var e = Event.current;
            if (e.type == EventType.MouseDown && enabled && Hit(r)) { GUIUtility.hotControl = id; e.Use(); }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id)
            {
                GUIUtility.hotControl = 0; e.Use();
                return Hit(r);
            }
            Record("button", r, style.Plain(text));
            return false;
        }

        // The thumb centre follows the mouse while the slider is held.
        public static float HorizontalSlider(Rect r, float v, float min, float max, GUIStyle slider, GUIStyle thumb)
        {
            int id = GUIUtility.GetControlID(FocusType.Passive, r);
            var e = Event.current;
            bool down = e.type == EventType.MouseDown && enabled && Hit(r);
            if (down || (e.type == EventType.MouseDrag && GUIUtility.hotControl == id))
            {
                if (down) GUIUtility.hotControl = id;
                float tw = thumb.fixedWidth > 0 ? thumb.fixedWidth : 10;
                float t = Mathf.Clamp01((e.mousePosition.x - r.x - tw / 2) / Math.Max(1, r.width - tw));
                v = min + (max - min) * t; e.Use();
            }
            else if (e.type == EventType.MouseUp && GUIUtility.hotControl == id) { GUIUtility.hotControl = 0; e.Use(); }
            Record("slider", r, v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture));
            return v;
        }

        // A click gives keyboard focus; typed characters append, Backspace removes the last one.
        internal static string TextField(Rect r, string text, int maxLength, GUIStyle style)
        {
            // There is no caret, selection, arrow-key movement or clipboard here, so edits happen
            // only at the end of the text, unlike Unity's TextField, which edits at the cursor.
            int id = GUIUtility.GetControlID(FocusType.Keyboard, r);
            var e = Event.current;
            text = text ?? "";
            if (e.type == EventType.MouseDown && enabled && Hit(r)) { GUIUtility.keyboardControl = id; e.Use(); }
            else if (e.type == EventType.KeyDown && GUIUtility.keyboardControl == id && enabled)
            {
                if (e.keyCode == KeyCode.Backspace) { if (text.Length > 0) text = text.Substring(0, text.Length - 1); e.Use(); }
                else if (e.character >= ' ') { if (maxLength <= 0 || text.Length < maxLength) text += e.character; e.Use(); }
            }
            Record(GUIUtility.keyboardControl == id ? "field*" : "field", r, text);
            return text;
        }
    }
}
