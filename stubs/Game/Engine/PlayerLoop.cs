// Stand-in for Unity's player (its entry point and frame loop) and for the player's hands and eyes: typed
// commands read from standard input drive keys, the IMGUI host and Steam, and print what the game shows.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class PlayerLoop
    {
        static readonly Dictionary<string, string> options = new Dictionary<string, string>();
        static readonly ConcurrentQueue<string> lines = new ConcurrentQueue<string>();
        static volatile bool eof;
        static int busy;
        static readonly List<KeyCode> release = new List<KeyCode>();

        public static string Option(string name, string fallback) => options.TryGetValue(name.TrimStart('-'), out var v) ? v : fallback;
        // A command handler asks for that many frames to pass before the next command is read.
        public static void Busy(int frames) { busy = Math.Max(busy, frames); }

        static void Main(string[] args)
        {
            for (int i = 0; i + 1 < args.Length; i++) if (args[i].StartsWith("--")) options[args[i].Substring(2)] = args[++i];
            // UTF-8 both ways whatever the locale, for the French text of controls and commands.
            Console.SetOut(new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true });
            Console.SetError(new StreamWriter(Console.OpenStandardError(), new UTF8Encoding(false)) { AutoFlush = true });
            var stdin = new StreamReader(Console.OpenStandardInput(), Encoding.UTF8);
            new Thread(() => { string l; while ((l = stdin.ReadLine()) != null) lines.Enqueue(l); eof = true; }) { IsBackground = true }.Start();

            // What BepInEx's loader does inside the real game: start the chainloader when it is installed.
            string bep = Path.Combine(Application.dir, "BepInEx", "core", "BepInEx.dll");
            if (File.Exists(bep))
                try { Assembly.LoadFrom(bep).GetType("BepInEx.Bootstrap.Chainloader", true).GetMethod("Start", BindingFlags.Public | BindingFlags.Static).Invoke(null, null); }
                catch (Exception e) { Debug.LogException(e is TargetInvocationException t ? t.InnerException : e); }
            // Loaded at the end of the first frame, once the clock has started, as in the real game.
            SceneManager.LoadScene("ControllerSetup");

            // Frames of 1/60 s, kept to real time so that game processes talking together see the same clock
            // (--fast 1 lifts the wait for test runs).
            bool fast = Option("fast", "0") != "0";
            var clock = Stopwatch.StartNew();
            while (!Application.quitting)
            {
                Frame();
                double ahead = Time.frameCount * (double)Time.Frame - clock.Elapsed.TotalSeconds;
                if (!fast && ahead > 0) Thread.Sleep((int)(ahead * 1000));
            }
            foreach (var b in Behaviours()) Send(b, "OnApplicationQuit");
            Console.Out.Flush();
            Environment.Exit(0);
        }

        static void Frame()
        {
            Commands();
            Time.Step();
            Input.Frame();
            var bs = Behaviours();
            foreach (var b in bs) if (!b.started && Live(b)) { b.started = true; Send(b, "Start"); }
            foreach (var b in bs) if (b.started && Live(b)) Send(b, "Update");
            foreach (var b in Behaviours()) if (b.started) Send(b, "LateUpdate");
            Camera.RenderAll();
            Rigidbody.StepAll();
            try { Steamworks.SteamAPI.RunCallbacks(); } catch (Exception e) { Debug.LogException(e); }
            try { GUIHost.Frame(); } catch (Exception e) { Debug.LogException(e); }
            Object.Reap(false);
            if (SceneManager.pending != null) SceneManager.Swap();
        }

        static bool Live(MonoBehaviour b) => !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;
        // The live, enabled, active MonoBehaviours in creation order.
        public static List<MonoBehaviour> Behaviours()
        {
            var r = new List<MonoBehaviour>();
            foreach (var c in Component.live) if (c is MonoBehaviour b && Live(b)) r.Add(b);
            return r;
        }

        // Unity's messages: a method of that name, public or private, found up the class chain.
        static readonly Dictionary<string, MethodInfo> methods = new Dictionary<string, MethodInfo>();
        static MethodInfo Find(Type type, string name, int args)
        {
            string key = type.FullName + ":" + name + ":" + args;
            if (methods.TryGetValue(key, out var m)) return m;
            for (Type t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (var x in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (x.Name == name && x.GetParameters().Length == args && !x.IsGenericMethodDefinition) { m = x; break; }
            return methods[key] = m;
        }
        public static void Send(Component c, string message) => Call(c, Find(c.GetType(), message, 0), null);
        internal static void Send(Component c, string message, object arg)
        {
            var m = Find(c.GetType(), message, 1);
            if (m != null && m.GetParameters()[0].ParameterType.IsInstanceOfType(arg)) Call(c, m, new[] { arg });
            else Send(c, message);
        }
        static void Call(Component c, MethodInfo m, object[] args)
        {
            if (m == null || c.destroyed) return;
            try { m.Invoke(c, args); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        // Typed commands: one line each, the first word is the verb.
        static void Commands()
        {
            foreach (var k in release) Input.SetKey(k, false);
            release.Clear();
            if (busy > 0 && --busy > 0) return;
            while (busy == 0 && !Application.quitting && lines.TryDequeue(out string line))
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                try { Command(line); } catch (Exception e) { Console.WriteLine("! " + line + ": " + e.Message); Debug.LogException(e); }
            }
            if (eof && busy == 0 && lines.IsEmpty) Application.Quit();
        }

        static void Command(string line)
        {
            int sp = line.IndexOf(' ');
            string verb = sp < 0 ? line : line.Substring(0, sp), rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
            KeyCode key;
            switch (verb)
            {
                case "press" when Enum.TryParse(rest, true, out key):
                    // Down for one frame, up the next; the next command waits until the key is up.
                    Input.SetKey(key, true); release.Add(key); Busy(2);
                    if (key < KeyCode.Mouse0) GUIHost.QueueKey(key, Char(key));
                    return;
                case "hold" when Enum.TryParse(rest, true, out key): Input.SetKey(key, true); return;
                case "release" when Enum.TryParse(rest, true, out key): Input.SetKey(key, false); return;
                case "wait": Busy((int)Math.Round(float.Parse(rest, System.Globalization.CultureInfo.InvariantCulture) * 60f)); return;
                case "frames": Busy(int.Parse(rest)); return;
                case "state": Console.WriteLine("scene=" + SceneManager.GetActiveScene().name); Console.WriteLine(GameHost.State()); return;
                case "echo": Console.WriteLine(rest); return;
                case "quit": Application.Quit(); return;
            }
            if (!GUIHost.Command(verb, rest) && !Steamworks.SteamHost.Command(verb, rest)) Console.WriteLine("? " + line);
        }

        // The character a key types (lower case letters, digits, space, enter, tab), else none.
        static char Char(KeyCode k)
        {
            if (k >= KeyCode.A && k <= KeyCode.Z || k >= KeyCode.Alpha0 && k <= KeyCode.Alpha9 || k == KeyCode.Space) return (char)k;
            if (k >= KeyCode.Keypad0 && k <= KeyCode.Keypad9) return (char)('0' + (k - KeyCode.Keypad0));
            return k == KeyCode.Return || k == KeyCode.KeypadEnter ? '\n' : k == KeyCode.Tab ? '\t' : '\0';
        }
    }
}
