// Stand-in for the IMGUI side of Unity's player loop: each frame calls OnGUI once per event (a Layout pass
// before each, then the event: the frame's queued input, then Repaint), and turns the typed commands (click,
// drag, scroll, type, screen, clip…) into those events.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Unlike Unity, where IMGUI events come from the operating system, every event here is built
    /// from a typed command and queued for a frame tick: a click queues MouseDown now and MouseUp
    /// one tick later, and a drag spreads five MouseDrag steps over later ticks. Controls are found
    /// by their text in the last complete Repaint, so a command that names a control before any
    /// Repaint has run is held and replayed once the first frame has drawn.
    /// </summary>
    internal static class GUIHost
    {
        internal class Rec { internal string kind, text; internal Rect r; internal bool off; }
        internal static List<Rec> drawn = new List<Rec>();
        static List<Rec> shown = new List<Rec>();   // the last complete Repaint
        static readonly List<KeyValuePair<int, Event>> queue = new List<KeyValuePair<int, Event>>();
        static readonly Dictionary<Type, MethodInfo> onGui = new Dictionary<Type, MethodInfo>();
        static readonly Dictionary<MonoBehaviour, int> depths = new Dictionary<MonoBehaviour, int>();
        static Vector2 mouse;
        static int tick;
        static string[] early;    // a command read before the first Repaint waits for it

        internal static void Frame()
        {
            var list = new List<KeyValuePair<MonoBehaviour, MethodInfo>>();
            foreach (var b in PlayerLoop.Behaviours())
            {
                MethodInfo m;
                var t = b.GetType();
                if (!onGui.TryGetValue(t, out m))
                    onGui[t] = m = t.GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (m != null) list.Add(new KeyValuePair<MonoBehaviour, MethodInfo>(b, m));
            }
            // Lower depth is on top: it gets the input first and is painted last (depth as set last frame).
            list = list.OrderBy(p => { int d; depths.TryGetValue(p.Key, out d); return d; }).ToList();
            var due = queue.Where(p => p.Key <= tick).Select(p => p.Value).ToList();
            queue.RemoveAll(p => p.Key <= tick);
            foreach (var e in due)
            {
                mouse = e.pos;
                if (e.type != EventType.KeyDown) Input.SetMousePosition(e.pos);
                var type = e.type;
                foreach (var p in list) Run(p.Key, p.Value, e);
                if (type == EventType.MouseUp) { GUIUtility.hotControl = 0; Input.SetMouseButton(e.button, false); }
                if (type == EventType.MouseDown && e.type != EventType.Used) GUIUtility.keyboardControl = 0;
            }
            drawn = new List<Rec>();
            for (int i = list.Count - 1; i >= 0; i--) Run(list[i].Key, list[i].Value, new Event { type = EventType.Repaint, pos = mouse });
            shown = drawn;
            tick++;
            if (early != null) { var c = early; early = null; Command(c[0], c[1]); PlayerLoop.Busy(3); }
        }

        static void Run(MonoBehaviour b, MethodInfo m, Event e)
        {
            Call(b, m, new Event { type = EventType.Layout, pos = mouse });
            Call(b, m, e);
        }
        static void Call(MonoBehaviour b, MethodInfo m, Event e)
        {
            int d; depths.TryGetValue(b, out d);
            GUI.Reset(); GUI.depth = d; Event.current = e;
            GUILayoutUtility.Begin();
            try { m.Invoke(b, null); GUILayoutUtility.End(); }
            catch (TargetInvocationException x) { Console.WriteLine("OnGUI " + b.GetType().Name + ": " + x.InnerException); }
            depths[b] = GUI.depth;
        }

        static void Queue(int later, EventType t, Vector2 p, int button = 0, bool shift = false, Vector2 delta = default(Vector2))
        {
            queue.Add(new KeyValuePair<int, Event>(tick + later, new Event { type = t, pos = p, button = button, shift = shift, rawDelta = delta }));
        }
        internal static void QueueKey(KeyCode key, char character)
        {
            queue.Add(new KeyValuePair<int, Event>(tick, new Event { type = EventType.KeyDown, pos = mouse, keyCode = key, character = character }));
        }

        static bool Point(string s, out Vector2 p)
        {
            p = Vector2.zero;
            var xy = s.TrimStart('@').Split(',');
            float x, y;
            if (xy.Length != 2 || !float.TryParse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture, out x)
                || !float.TryParse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture, out y)) return false;
            p = new Vector2(x, y); return true;
        }

        // The text's control: equal text, else containing it; the last drawn (topmost) one wins.
        static bool Target(string arg, out Vector2 p)
        {
            if (arg.StartsWith("@")) { if (Point(arg, out p)) return true; }
            var r = shown.LastOrDefault(c => c.text == arg && c.kind != "texture") ?? shown.LastOrDefault(c => c.text.Contains(arg) && c.kind != "texture");
            p = r != null ? r.r.center : Vector2.zero;
            if (r == null) Console.WriteLine("? no control \"" + arg + "\"");
            return r != null;
        }

        static void Click(string arg, int button, bool shift)
        {
            Vector2 p;
            if (!Target(arg, out p)) return;
            Input.SetMousePosition(p); Input.SetMouseButton(button, true);
            Queue(0, EventType.MouseDown, p, button, shift);
            Queue(1, EventType.MouseUp, p, button, shift);
            PlayerLoop.Busy(2);
        }

        internal static bool Command(string verb, string rest)
        {
            rest = (rest ?? "").Trim();
            // On tick 0 nothing has been painted yet, so a control named by its text could not be
            // found; the command waits in early until Frame has done its first Repaint.
            if (tick == 0 && Array.IndexOf(new[] { "click", "rclick", "shiftclick", "drag", "scroll", "type", "screen" }, verb) >= 0)
            { early = new[] { verb, rest }; PlayerLoop.Busy(1); return true; }
            if (rest.Length > 1 && rest.StartsWith("\"") && rest.EndsWith("\"")) rest = rest.Substring(1, rest.Length - 2);
            Vector2 a, b;
            var w = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (verb)
            {
                case "click": Click(rest, 0, false); return true;
                case "rclick": Click(rest, 1, false); return true;
                case "shiftclick": Click(rest, 0, true); return true;
                case "drag":
                    if (w.Length < 2 || !Point(w[0], out a) || !Point(w[1], out b)) { Console.WriteLine("? drag X1,Y1 X2,Y2"); return true; }
                    Input.SetMousePosition(a); Input.SetMouseButton(0, true);
                    Queue(0, EventType.MouseDown, a);
                    const int steps = 5;
                    for (int i = 1; i <= steps; i++) Queue(i, EventType.MouseDrag, Vector2.Lerp(a, b, i / (float)steps), 0, false, (b - a) / steps);
                    Queue(steps + 1, EventType.MouseUp, b);
                    PlayerLoop.Busy(steps + 2);
                    return true;
                case "scroll":
                    float dy;
                    if (w.Length < 2 || !Point(w[0], out a) || !float.TryParse(w[1], NumberStyles.Float, CultureInfo.InvariantCulture, out dy)) { Console.WriteLine("? scroll X,Y DY"); return true; }
                    Input.SetMousePosition(a); Input.AddScroll(-dy);   // Input counts up as positive, IMGUI down
                    Queue(0, EventType.ScrollWheel, a, 0, false, new Vector2(0, dy));
                    PlayerLoop.Busy(1);
                    return true;
                case "type":
                    foreach (char c in rest) QueueKey(KeyCode.None, c);
                    PlayerLoop.Busy(1);
                    return true;
                case "screen":
                    Console.WriteLine("--- screen");
                    foreach (var c in shown)
                        if (c.kind != "texture" || rest == "all")
                            Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "{0} [{1:0},{2:0},{3:0},{4:0}] {5}{6}", c.kind, c.r.x, c.r.y, c.r.width, c.r.height,
                                c.text.Replace("\n", "\\n"), c.off ? "  (off)" : ""));
                    Console.WriteLine("--- end");
                    return true;
                case "clip": Console.WriteLine("clip " + GUIUtility.systemCopyBuffer.Replace("\n", "\\n")); return true;
                case "setclip": GUIUtility.systemCopyBuffer = rest; return true;
            }
            return false;
        }
    }
}
