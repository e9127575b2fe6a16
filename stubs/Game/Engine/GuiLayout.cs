// Stand-in for Unity's GUILayout and GUILayoutUtility: the Layout pass records each call's item (size from its
// options or from its style's text size), sizes are computed after OnGUI, and the later passes replay them in
// call order.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class GUILayoutOption
    {
        /// <summary>
        /// Only width, height and expand-width options exist in this stub. Unity's GUILayout also
        /// offers MinWidth, MaxWidth, MinHeight, MaxHeight and ExpandHeight, and none of those can
        /// be expressed here.
        /// </summary>
        internal int kind; internal float value;     // 0 width, 1 height, 2 expand width
    }

    // One layout item: a control, a space, or a group (horizontal, vertical, scroll view, area).
    internal class LItem
    {
        internal const int Leaf = 0, Horiz = 1, Vert = 2, Scroll = 3, Area = 4;
        internal int kind, cur;
        internal GUIStyle st = GUIStyle.none;
        internal string text;                        // null: fixed base size w0 x h0
        internal float w0, h0, fw = -1, fh = -1, minW, prefW, minH, prefH, contentH, bar;
        internal bool sw, sh;
        internal Rect r;
        internal List<LItem> kids;
        internal bool Group { get { return kind != Leaf; } }
        RectOffset M { get { return st.margin; } }

        internal void Options(GUILayoutOption[] o)
        {
            if (st.fixedWidth > 0) { fw = st.fixedWidth; sw = false; }
            if (st.fixedHeight > 0) { fh = st.fixedHeight; sh = false; }
            if (o != null) foreach (var x in o)
                    if (x.kind == 0) { fw = x.value; sw = false; }
                    else if (x.kind == 1) { fh = x.value; sh = false; }
                    else sw = x.value != 0;
        }

        // Widths bottom-up, then top-down; heights the same (word-wrapped text needs its width first).
        internal void CalcW()
        {
            if (!Group) { prefW = text == null ? w0 : st.TextW(text); minW = st.wordWrap ? Math.Min(prefW, 40 + st.padding.horizontal) : prefW; }
            else
            {
                float p = 0, m = 0; LItem prev = null;
                foreach (var k in kids)
                {
                    k.CalcW();
                    if (kind == Horiz) { float g = Gap(prev, k, true); p += k.prefW + g; m += k.minW + g; }
                    else { p = Math.Max(p, k.prefW + k.M.horizontal); m = Math.Max(m, k.minW + k.M.horizontal); }
                    prev = k;
                }
                if (prev != null && kind == Horiz) { p += prev.M.right; m += prev.M.right; }
                prefW = p + st.padding.horizontal + bar; minW = kind == Scroll ? bar : m + st.padding.horizontal;
            }
            if (fw >= 0) prefW = minW = fw;
        }
        static float Gap(LItem a, LItem b, bool horiz)
        {
            return horiz ? Math.Max(a == null ? 0 : a.M.right, b.M.left) : Math.Max(a == null ? 0 : a.M.bottom, b.M.top);
        }

        internal void SetW(float x, float w)
        {
            r.x = x; r.width = w;
            if (!Group) return;
            float x0 = (kind == Area || kind == Scroll ? 0 : x) + st.padding.left, iw = w - st.padding.horizontal - bar;
            if (kind == Horiz)
            {
                var sizes = Share(iw, true);
                LItem prev = null; float cx = x0;
                for (int i = 0; i < kids.Count; i++) { cx += Gap(prev, kids[i], true); kids[i].SetW(cx, sizes[i]); cx += sizes[i]; prev = kids[i]; }
            }
            else foreach (var k in kids)
                    k.SetW(x0 + k.M.left, k.sw ? iw - k.M.horizontal : Math.Max(k.minW, Math.Min(k.prefW, iw - k.M.horizontal)));
        }

        // Along the group's direction: preferred sizes, the room left shared by the stretching items,
        // or shrunk towards the minimum sizes when short of room.
        float[] Share(float room, bool horiz)
        {
            var s = new float[kids.Count]; float pref = 0, min = 0; int n = 0; LItem prev = null;
            foreach (var k in kids)
            {
                room -= Gap(prev, k, horiz); prev = k;
                pref += horiz ? k.prefW : k.prefH; min += horiz ? k.minW : k.minH; if (horiz ? k.sw : k.sh) n++;
            }
            if (prev != null) room -= horiz ? prev.M.right : prev.M.bottom;
            float t = pref > room && pref > min ? Math.Min(1, (pref - room) / (pref - min)) : 0;
            for (int i = 0; i < kids.Count; i++)
            {
                var k = kids[i]; float p = horiz ? k.prefW : k.prefH, m = horiz ? k.minW : k.minH;
                s[i] = p - (p - m) * t + (room > pref && (horiz ? k.sw : k.sh) ? (room - pref) / n : 0);
            }
            return s;
        }

        internal void CalcH()
        {
            if (!Group) { prefH = minH = fh >= 0 ? fh : text == null ? h0 : st.TextH(text, r.width); return; }
            float p = 0, m = 0; LItem prev = null;
            foreach (var k in kids)
            {
                k.CalcH();
                if (kind == Horiz) { p = Math.Max(p, k.prefH + k.M.vertical); m = Math.Max(m, k.minH + k.M.vertical); }
                else { float g = Gap(prev, k, false); p += k.prefH + g; m += k.minH + g; }
                if (k.sh) sh = true;                 // a group holding a flexible item stretches too
                prev = k;
            }
            if (prev != null && kind != Horiz) { p += prev.M.bottom; m += prev.M.bottom; }
            prefH = p + st.padding.vertical; minH = m + st.padding.vertical;
            if (kind == Scroll) { contentH = prefH; minH = 0; }
            if (fh >= 0) { prefH = minH = fh; sh = false; }
        }

        internal void SetH(float y, float h)
        {
            r.y = y; r.height = h;
            if (!Group) return;
            float y0 = (kind == Area || kind == Scroll ? 0 : y) + st.padding.top, ih = (kind == Scroll ? Math.Max(h, contentH) : h) - st.padding.vertical;
            if (kind == Horiz) foreach (var k in kids)
                    k.SetH(y0 + k.M.top, k.sh ? ih - k.M.vertical : Math.Min(k.prefH, Math.Max(k.minH, ih - k.M.vertical)));
            else
            {
                var sizes = Share(ih, false);
                LItem prev = null; float cy = y0;
                for (int i = 0; i < kids.Count; i++) { cy += Gap(prev, kids[i], false); kids[i].SetH(cy, sizes[i]); cy += sizes[i]; prev = kids[i]; }
            }
        }

        // A scroll view nested in this content under p can scroll, so the wheel is left to it.
        internal bool InnerScroll(Vector2 p)
        {
            foreach (var k in kids)
                if (k.kind == Scroll ? k.r.Contains(p) && k.contentH > k.r.height : (k.kind == Horiz || k.kind == Vert) && k.InnerScroll(p)) return true;
            return false;
        }
    }

    public static class GUILayoutUtility
    {
        static readonly List<LItem> areas = new List<LItem>();
        static readonly Stack<LItem> stack = new Stack<LItem>();
        static int areaCur;
        static Rect last;
        internal static LItem Top { get { return stack.Peek(); } }
        static bool Layout { get { return GUI.Is(EventType.Layout); } }

        // Before each OnGUI call: the Layout pass starts a new tree (the screen is the first area), the others
        // replay it.
        internal static void Begin()
        {
            stack.Clear(); areaCur = 0; last = new Rect(0, 0, 1, 1);
            if (Layout) { areas.Clear(); areas.Add(new LItem { kind = LItem.Area, kids = new List<LItem>(), r = new Rect(0, 0, Screen.width, Screen.height) }); }
            foreach (var a in areas) Rewind(a);
            stack.Push(areas[areaCur++]);
        }
        static void Rewind(LItem i) { i.cur = 0; if (i.kids != null) foreach (var k in i.kids) Rewind(k); }

        // After the Layout pass: every area gets its rects.
        internal static void End()
        {
            if (!Layout) return;
            foreach (var a in areas)
            {
                Rect ar = a.r;
                a.CalcW(); a.SetW(0, ar.width); a.CalcH(); a.SetH(0, ar.height);
                a.r = ar;
            }
        }

        // The item of this call: made in the Layout pass, the next of its group later (a blank one when the
        // calls differ from the Layout pass).
        internal static LItem Next(int kind, GUIStyle st, GUILayoutOption[] o)
        {
            var g = stack.Peek();
            if (Layout)
            {
                var it = new LItem { kind = kind, st = st ?? GUIStyle.none, sw = kind == LItem.Leaf ? (st ?? GUIStyle.none).stretchWidth : true, sh = kind == LItem.Scroll };
                if (it.Group) it.kids = new List<LItem>();
                it.Options(o);
                g.kids.Add(it);
                return it;
            }
            var n = g.kids != null && g.cur < g.kids.Count ? g.kids[g.cur] : null;
            // A later pass that makes a call the Layout pass did not record, or makes it in
            // another order, gets a blank item with a zero rect in this stub. Unity instead throws
            // an ArgumentException for such a mismatch.
            if (n == null || n.kind != kind) return new LItem { kind = kind, st = st ?? GUIStyle.none, kids = new List<LItem>() };
            g.cur++;
            return n;
        }
        internal static Rect Leaf(string text, float w, float h, GUIStyle st, GUILayoutOption[] o)
        {
            var it = Next(LItem.Leaf, st, o);
            if (Layout) { it.text = text; it.w0 = w; it.h0 = h; return new Rect(0, 0, 1, 1); }
            return last = it.r;
        }
        internal static LItem Push(int kind, GUIStyle st, GUILayoutOption[] o) { var it = Next(kind, st, o); stack.Push(it); return it; }
        internal static LItem Pop() { var it = stack.Count > 1 ? stack.Pop() : stack.Peek(); if (!Layout) last = it.r; return it; }

        internal static void BeginArea(Rect r, GUIStyle st)
        {
            LItem a;
            if (Layout) { a = new LItem { kind = LItem.Area, st = st ?? GUIStyle.none, kids = new List<LItem>(), r = r }; areas.Add(a); }
            else a = areaCur < areas.Count ? areas[areaCur++] : new LItem { kind = LItem.Area, kids = new List<LItem>() };
            stack.Push(a);
            GUI.BeginGroup(r);
        }

        public static Rect GetRect(float width, float height, params GUILayoutOption[] options) { return Leaf(null, width, height, GUIStyle.none, options); }
        public static Rect GetRect(GUIContent content, GUIStyle style, params GUILayoutOption[] options) { return Leaf(content.text ?? "", 0, 0, style, options); }
        public static Rect GetLastRect() { return last; }
    }

    public static class GUILayout
    {
        static GUILayoutOption Opt(int kind, float v) { return new GUILayoutOption { kind = kind, value = v }; }
        public static GUILayoutOption Width(float w) { return Opt(0, w); }
        public static GUILayoutOption Height(float h) { return Opt(1, h); }
        public static GUILayoutOption ExpandWidth(bool expand) { return Opt(2, expand ? 1 : 0); }

        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            GUI.Label(GUILayoutUtility.Leaf(text ?? "", 0, 0, style, options), text, style);
        }
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.Button(GUILayoutUtility.Leaf(text ?? "", 0, 0, style, options), text, style);
        }
        public static string TextField(string text, int maxLength, GUIStyle style, params GUILayoutOption[] options)
        {
            return GUI.TextField(GUILayoutUtility.Leaf(string.IsNullOrEmpty(text) ? " " : text, 0, 0, style, options), text, maxLength, style);
        }
        public static float HorizontalSlider(float value, float min, float max, GUIStyle slider, GUIStyle thumb, params GUILayoutOption[] options)
        {
            return GUI.HorizontalSlider(GUILayoutUtility.Leaf(null, 0, thumb.fixedHeight, slider, options), value, min, max, slider, thumb);
        }

        // A space is fixed along its group and empty across it; a flexible space only stretches along it.
        public static void Space(float pixels) { Spacer(pixels, false); }
        public static void FlexibleSpace() { Spacer(0, true); }
        static void Spacer(float px, bool flex)
        {
            bool h = GUILayoutUtility.Top.kind == LItem.Horiz;
            var it = GUILayoutUtility.Next(LItem.Leaf, null, null);
            it.sw = flex && h; it.sh = flex && !h;
            if (!flex) { it.fw = h ? px : 0; it.fh = h ? 0 : px; }
        }

        public static void BeginHorizontal(params GUILayoutOption[] options) { BeginHorizontal(GUIStyle.none, options); }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { Group(LItem.Horiz, style, options); }
        public static void EndHorizontal() { GUILayoutUtility.Pop(); }
        public static void BeginVertical(params GUILayoutOption[] options) { BeginVertical(GUIStyle.none, options); }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { Group(LItem.Vert, style, options); }
        public static void EndVertical() { GUILayoutUtility.Pop(); }
        static void Group(int kind, GUIStyle style, GUILayoutOption[] options)
        {
            GUILayoutUtility.Push(kind, style, options);
        }

        public static void BeginArea(Rect screenRect) { GUILayoutUtility.BeginArea(screenRect, null); }
        public static void BeginArea(Rect screenRect, GUIStyle style) { GUILayoutUtility.BeginArea(screenRect, style); }
        public static void EndArea() { GUI.EndGroup(); GUILayoutUtility.Pop(); }

        public static Vector2 BeginScrollView(Vector2 pos, params GUILayoutOption[] options) { return BeginScrollView(pos, GUIStyle.none, GUI.skin.verticalScrollbar, options); }
        // The wheel over the view (and not over a scrollable view inside it) moves it 20 px a notch.
        public static Vector2 BeginScrollView(Vector2 pos, GUIStyle horizontal, GUIStyle vertical, params GUILayoutOption[] options)
        {
            var it = GUILayoutUtility.Push(LItem.Scroll, null, options);
            it.bar = vertical.fixedWidth + vertical.margin.horizontal;
            float max = Math.Max(0, it.contentH - it.r.height);
            var e = Event.current;
            if (e.type == EventType.Layout) { GUI.BeginGroup(it.r, pos); return pos; }   // sizes are not known yet
            // The view moves only on wheel events in this stub. Its width is reserved for a
            // vertical scrollbar, but no scrollbar control is drawn, so clicks or drags there do
            // nothing. In Unity the scrollbar can be dragged.
            if (e.type == EventType.ScrollWheel && GUI.Hit(it.r) && max > 0
                && !it.InnerScroll(e.mousePosition - new Vector2(it.r.x, it.r.y) + pos)) { pos.y += e.delta.y * 20; e.Use(); }
            // The horizontal offset is always reset to 0, and the horizontal style is ignored.
            // Unity's scroll view also scrolls sideways when its content is wider than the view.
            pos = new Vector2(0, Mathf.Clamp(pos.y, 0, max));
            GUI.Record("scroll", it.r, Mathf.RoundToInt(pos.y) + "/" + Mathf.RoundToInt(max));
            GUI.BeginGroup(it.r, pos);
            return pos;
        }
        public static void EndScrollView() { GUI.EndGroup(); GUILayoutUtility.Pop(); }
    }
}
