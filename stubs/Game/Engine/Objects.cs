// Stand-in for Unity's object model (Object, GameObject, Component, Transform, Behaviour, MonoBehaviour,
// Resources, Time, Application, Debug, PlayerPrefs, HideFlags): a plain in-memory hierarchy whose messages
// the player loop sends by reflection.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    [AttributeUsage(AttributeTargets.Field)] public class SerializeField : Attribute { }

    public class Object
    {
        // Every object, weakly held, for Resources.FindObjectsOfTypeAll; scene objects are held by their scene.
        static readonly List<WeakReference> all = new List<WeakReference>();
        static int nextId;
        static readonly HashSet<string> Core = new HashSet<string> { "Object", "Component", "Behaviour", "MonoBehaviour" };
        internal bool destroyed;
        int id;
        string nm = "";
        public HideFlags hideFlags { get; set; }
        public Object() { Register(); }
        void Register()
        {
            id = ++nextId; destroyed = false;
            if (all.Count > 256 && id % 256 == 0) all.RemoveAll(w => !(w.Target is Object o) || o.destroyed);
            all.Add(new WeakReference(this));
        }
        public virtual string name { get => nm; set => nm = value; }
        public override string ToString() => name + " (" + GetType().FullName + ")";

        // Unity's rule: a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a.destroyed, bn = (object)b == null || b.destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => ReferenceEquals(this, o) || (o == null && destroyed);
        public override int GetHashCode() => id;

        // Destroy waits for the end of the frame (or t seconds of game time).
        internal static readonly List<KeyValuePair<Object, float>> doomed = new List<KeyValuePair<Object, float>>();
        public static void Destroy(Object o) => Destroy(o, 0f);
        public static void Destroy(Object o, float t) { if (o != null) doomed.Add(new KeyValuePair<Object, float>(o, Time.time + t)); }
        public static void DestroyImmediate(Object o) => Kill(o);
        internal static void Reap(bool now)
        {
            var due = doomed.FindAll(p => now || p.Value <= Time.time);
            doomed.RemoveAll(p => now || p.Value <= Time.time);
            foreach (var p in due) Kill(p.Key);
        }
        internal static void Kill(Object o)
        {
            if (o == null) return;
            // A Transform passed to Destroy is skipped without any message here. Unity also
            // refuses to destroy a Transform, but it logs an error telling the caller to destroy
            // the GameObject instead.
            if (o is GameObject g) g.Kill();
            else if (o is Component c) { if (!(c is Transform)) c.Kill(true); }
            else o.destroyed = true;
        }

        /// <summary>
        /// Here, an object anywhere in a hierarchy moves that hierarchy's whole root to the
        /// don't-destroy scene. Unity applies DontDestroyOnLoad only to root GameObjects and their
        /// components, and for anything else it only logs a warning.
        /// </summary>
        public static void DontDestroyOnLoad(Object o)
        {
            GameObject g = o as GameObject ?? (o as Component)?.gameObject;
            if (g != null) g.transform.root.gameObject.scn = SceneManager.ddol;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original);

        // A deep copy: the object, its children and its components' fields; references into the copied tree
        // are pointed at the copies; lists, arrays and [Serializable] classes are copied, other assets shared.
        static Object Clone(Object original)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<object, object>();
            GameObject src = original as GameObject ?? (original as Component)?.gameObject;
            if (src == null)
            {
                var a = (Object)original.MemberwiseClone(); a.Register(); a.name = original.name + "(Clone)";
                CopyFields(a, map); return a;
            }
            GameObject root = CopyTree(src, map);
            root.name = src.name + "(Clone)";
            root.scn = SceneManager.active;
            foreach (var o in map.Values) if (o is Component c && !(c is Transform)) CopyFields(c, map);
            GameObject.Wake(root);
            return (Object)map[original];
        }
        static GameObject CopyTree(GameObject src, Dictionary<object, object> map)
        {
            var g = (GameObject)src.MemberwiseClone(); g.Register(); map[src] = g;
            g.comps = new List<Component>();
            foreach (var c in src.comps)
            {
                // MemberwiseClone keeps every field of the copy, including private and
                // [NonSerialized] ones. Unity's Instantiate copies only serialized fields and
                // leaves the others at whatever the new instance's constructor and field
                // initializers set.
                var k = (Component)c.MemberwiseClone(); k.Register(); k.go = g; k.awoken = k.started = false;
                map[c] = k; g.comps.Add(k); Component.live.Add(k);
                if (k is Transform t) { g.tr = t; t.kids = new List<Transform>(); t.p = null; }
            }
            GameObject.live.Add(g);
            foreach (var ct in src.tr.kids)
            {
                var kid = CopyTree(ct.gameObject, map);
                kid.tr.p = g.tr; g.tr.kids.Add(kid.tr);
            }
            return g;
        }
        static void CopyFields(object o, Dictionary<object, object> map)
        {
            // The core classes' own fields (owner, flags, hierarchy) are set by the copy itself.
            for (Type t = o.GetType(); t.Assembly != typeof(Object).Assembly || t.Namespace != "UnityEngine" || !Core.Contains(t.Name); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.FieldType.IsPrimitive && !f.FieldType.IsEnum && f.FieldType != typeof(string))
                        f.SetValue(o, Remap(f.GetValue(o), map, 0));
        }
        static object Remap(object v, Dictionary<object, object> map, int depth)
        {
            if (v == null || depth > 10) return v;
            if (v is Object o) return map.TryGetValue(o, out var n) ? n : o;
            Type t = v.GetType();
            if (t.IsArray)
            {
                var a = (Array)((Array)v).Clone();
                if (!t.GetElementType().IsValueType) for (int i = 0; i < a.Length; i++) a.SetValue(Remap(a.GetValue(i), map, depth + 1), i);
                return a;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                if (t.GetGenericArguments()[0].IsValueType) return Activator.CreateInstance(t, v);
                var l = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) l.Add(Remap(e, map, depth + 1));
                return l;
            }
            if (t.IsClass && t.IsSerializable && !typeof(Delegate).IsAssignableFrom(t) && t.Assembly == typeof(Object).Assembly)
            {
                if (map.TryGetValue(v, out var done)) return done;
                object c = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(v, null);
                map[v] = c;
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (!f.FieldType.IsPrimitive && f.FieldType != typeof(string)) f.SetValue(c, Remap(f.GetValue(c), map, depth + 1));
                return c;
            }
            return v;
        }

        public static T FindObjectOfType<T>() where T : Object { foreach (var o in FindObjectsOfType(typeof(T))) return (T)o; return null; }
        public static T[] FindObjectsOfType<T>() where T : Object => Array.ConvertAll(FindObjectsOfType(typeof(T)), o => (T)o);
        // Components of active objects in the scenes; other objects (assets) when the type is not a component.
        internal static Object[] FindObjectsOfType(Type type)
        {
            var r = new List<Object>();
            if (typeof(Component).IsAssignableFrom(type) || type == typeof(GameObject))
            {
                if (type == typeof(GameObject)) { foreach (var g in GameObject.live) if (g.activeInHierarchy) r.Add(g); }
                else foreach (var c in Component.live) if (type.IsInstanceOfType(c) && c.go.activeInHierarchy) r.Add(c);
            }
            else r.AddRange(AllOf(type));
            return r.ToArray();
        }
        internal static List<Object> AllOf(Type type)
        {
            var r = new List<Object>();
            foreach (var w in all) if (w.Target is Object o && !o.destroyed && type.IsInstanceOfType(o)) r.Add(o);
            return r;
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> live = new List<GameObject>();
        internal List<Component> comps = new List<Component>();
        internal Transform tr;
        internal SceneData scn;
        bool act = true;
        /// <summary>
        /// Any layer number and any tag string are accepted here. Unity logs an error for a layer
        /// outside 0 to 31 and throws for a tag that is not defined in the project.
        /// </summary>
        public int layer;
        public string tag = "Untagged";
        public GameObject() : this("New Game Object") { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name; scn = SceneManager.active; live.Add(this);
            tr = new Transform(); tr.go = this; comps.Add(tr); Component.live.Add(tr);
            foreach (var t in components) AddComponent(t);
        }
        public Transform transform => tr;
        public GameObject gameObject => this;
        public Scene scene => new Scene(tr.root.gameObject.scn);
        public bool activeSelf => act;
        public bool activeInHierarchy => act && !destroyed && (tr.p == null || tr.p.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            if (act == value) return;
            bool was = activeInHierarchy; act = value;
            if (was != activeInHierarchy) Toggled(this, !was);
        }
        // Sends OnEnable (and Awake the first time) or OnDisable through a subtree whose activity changed.
        internal static void Toggled(GameObject g, bool on)
        {
            foreach (var c in g.comps.ToArray())
                if (on) { if (!c.awoken) { c.awoken = true; PlayerLoop.Send(c, "Awake"); } if (c.IsEnabled) PlayerLoop.Send(c, "OnEnable"); }
                else if (c.IsEnabled && c.awoken) PlayerLoop.Send(c, "OnDisable");
            foreach (var k in g.tr.kids.ToArray()) if (k.gameObject.act) Toggled(k.gameObject, on);
        }
        internal static void Wake(GameObject g) { if (g.activeInHierarchy) Toggled(g, true); }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.go = this; comps.Add(c); Component.live.Add(c);
            if (activeInHierarchy) { c.awoken = true; PlayerLoop.Send(c, "Awake"); if (c.IsEnabled) PlayerLoop.Send(c, "OnEnable"); }
            return c;
        }
        public Component GetComponent(Type t) { foreach (var c in comps) if (t.IsInstanceOfType(c) && !c.destroyed) return c; return null; }
        public T GetComponent<T>() => GetComponent(typeof(T)) is T t ? t : default(T);
        public T[] GetComponents<T>() => comps.FindAll(c => c is T && !c.destroyed).ConvertAll(c => (T)(object)c).ToArray();
        public T GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) { var a = GetComponentsInChildren<T>(includeInactive); return a.Length > 0 ? a[0] : default(T); }
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) { var r = new List<T>(); Collect(this, includeInactive, r); return r.ToArray(); }
        static void Collect<T>(GameObject g, bool inactive, List<T> r)
        {
            if (!inactive && !g.activeInHierarchy) return;
            foreach (var c in g.comps) if (c is T t && !c.destroyed) r.Add(t);
            foreach (var k in g.tr.kids) Collect(k.gameObject, inactive, r);
        }
        public T GetComponentInParent<T>()
        {
            for (Transform t = tr; t != null; t = t.p) if (t.gameObject.activeInHierarchy && t.gameObject.GetComponent(typeof(T)) is T c) return c;
            return default(T);
        }
        // GFX builds the primitives (Graphics.cs).
        public static GameObject CreatePrimitive(PrimitiveType type) => Primitives.Create(type);
        public static GameObject Find(string name)
        {
            foreach (var g in live)
                if (g.activeInHierarchy && (name.Contains("/") ? Path(g) == name.TrimStart('/') || Path(g).EndsWith("/" + name) : g.name == name)) return g;
            return null;
        }
        static string Path(GameObject g) => g.tr.p == null ? g.name : Path(g.tr.p.gameObject) + "/" + g.name;

        internal void Kill()
        {
            if (destroyed) return;
            if (activeInHierarchy) foreach (var c in comps.ToArray()) if (c.IsEnabled && c.awoken) PlayerLoop.Send(c, "OnDisable");
            foreach (var k in tr.kids.ToArray()) k.gameObject.Kill();
            foreach (var c in comps.ToArray()) c.Kill(false);
            if (tr.p != null) tr.p.kids.Remove(tr);
            destroyed = true; live.Remove(this);
        }
    }

    public class Component : Object
    {
        internal static readonly List<Component> live = new List<Component>();
        internal GameObject go;
        internal bool awoken, started;
        public GameObject gameObject => go;
        public Transform transform => go.tr;
        public override string name { get => go.name; set => go.name = value; }
        public string tag { get => go.tag; set => go.tag = value; }
        internal virtual bool IsEnabled => true;
        public Component GetComponent(Type t) => go.GetComponent(t);
        public T GetComponent<T>() => go.GetComponent<T>();
        public T[] GetComponents<T>() => go.GetComponents<T>();
        public T GetComponentInChildren<T>() => go.GetComponentInChildren<T>(false);
        public T GetComponentInChildren<T>(bool includeInactive) => go.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => go.GetComponentsInChildren<T>(false);
        public T[] GetComponentsInChildren<T>(bool includeInactive) => go.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => go.GetComponentInParent<T>();
        internal void Kill(bool alone)
        {
            if (destroyed) return;
            if (alone && IsEnabled && awoken && go.activeInHierarchy) PlayerLoop.Send(this, "OnDisable");
            if (awoken) PlayerLoop.Send(this, "OnDestroy");
            destroyed = true; go.comps.Remove(this); live.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        bool en = true;
        internal override bool IsEnabled => en;
        public bool enabled
        {
            get => en;
            set
            {
                if (en == value) return;
                en = value;
                if (go != null && go.activeInHierarchy && awoken) PlayerLoop.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => en && go != null && go.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal Transform p;
        internal List<Transform> kids = new List<Transform>();
        Vector3 lp, ls = Vector3.one;
        Quaternion lr = Quaternion.identity;
        public Vector3 localPosition { get => lp; set => lp = value; }
        public Quaternion localRotation { get => lr; set => lr = value; }
        public Vector3 localScale { get => ls; set => ls = value; }
        public Vector3 position { get => p == null ? lp : p.TransformPoint(lp); set => lp = p == null ? value : p.InverseTransformPoint(value); }
        public Quaternion rotation { get => p == null ? lr : p.rotation * lr; set => lr = p == null ? value : Quaternion.Inverse(p.rotation) * value; }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale => p == null ? ls : Vector3.Scale(p.lossyScale, ls);
        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 TransformPoint(Vector3 v) { v = lr * Vector3.Scale(v, ls) + lp; return p == null ? v : p.TransformPoint(v); }
        public Vector3 InverseTransformPoint(Vector3 w)
        {
            if (p != null) w = p.InverseTransformPoint(w);
            Vector3 v = Quaternion.Inverse(lr) * (w - lp);
            return new Vector3(ls.x != 0 ? v.x / ls.x : 0, ls.y != 0 ? v.y / ls.y : 0, ls.z != 0 ? v.z / ls.z : 0);
        }
        public Vector3 TransformDirection(Vector3 d) => rotation * d;
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        // World axis-aligned box of a box given in local space (for colliders' and renderers' bounds).
        internal Bounds TransformBounds(Bounds b)
        {
            var r = new Bounds(TransformPoint(b.min), Vector3.zero);
            for (int i = 1; i < 8; i++)
                r.Encapsulate(TransformPoint(new Vector3((i & 1) != 0 ? b.max.x : b.min.x, (i & 2) != 0 ? b.max.y : b.min.y, (i & 4) != 0 ? b.max.z : b.min.z)));
            return r;
        }

        public Transform parent { get => p; set => SetParent(value, true); }
        public Transform root => p == null ? this : p.root;
        public int childCount => kids.Count;
        public Transform GetChild(int i) => kids[i];
        public void SetParent(Transform parent) => SetParent(parent, true);
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == p) return;
            for (var t = parent; t != null; t = t.p) if (t == this) return;
            bool was = go.activeInHierarchy;
            Vector3 wp = position, sc = lossyScale; Quaternion wr = rotation;
            p?.kids.Remove(this);
            p = parent; p?.kids.Add(this);
            if (p == null) go.scn = SceneManager.active;
            if (worldPositionStays)
            {
                position = wp; rotation = wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                ls = new Vector3(ps.x != 0 ? sc.x / ps.x : 0, ps.y != 0 ? sc.y / ps.y : 0, ps.z != 0 ? sc.z / ps.z : 0);
            }
            if (was != go.activeInHierarchy) GameObject.Toggled(go, !was);
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/')) { t = t.kids.Find(k => k.name == part); if (t == null) return null; }
            return t;
        }
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllOf(typeof(T)).ConvertAll(o => (T)o).ToArray();
        // Built-in assets (the default font) are made on demand, once per name.
        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            foreach (var o in Object.AllOf(typeof(T))) if (o.name == path) return (T)o;
            // Any path yields a new, empty object of type T named after that path. Unity's
            // GetBuiltinResource logs an error and returns null for a name that has no built-in
            // resource.
            var r = (T)Activator.CreateInstance(typeof(T), true); r.name = path; r.hideFlags = HideFlags.DontSave; return r;
        }
    }

    public static class Time
    {
        /// <summary>
        /// These are writable fields here. In Unity, time, deltaTime, unscaledDeltaTime,
        /// realtimeSinceStartup and frameCount are read-only properties.
        /// </summary>
        public static float time, deltaTime, unscaledDeltaTime, realtimeSinceStartup;
        public static float fixedDeltaTime = 0.02f, timeScale = 1f;
        public static int frameCount;
        internal const float Frame = 1f / 60f;
        // One fixed frame of 1/60 s; game time follows timeScale.
        internal static void Step()
        {
            // Each step advances by exactly 1/60 s, however long the frame really took.
            // realtimeSinceStartup counts these steps rather than wall-clock time as it does in
            // Unity. For example, with timeScale 0.5 each step adds 1/120 to time, so deltaTime is
            // about 0.00833, while unscaledDeltaTime stays 1/60.
            frameCount++;
            unscaledDeltaTime = Frame; realtimeSinceStartup += Frame;
            deltaTime = Frame * timeScale; time += deltaTime;
        }
    }

    public static class Application
    {
        internal static bool quitting;
        internal static readonly string dir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\');
        public static bool runInBackground;
        public static int targetFrameRate = -1;
        /// <summary>
        /// Path.Combine joins with the platform's separator, which is a backslash on Windows.
        /// Unity's dataPath always uses forward slashes.
        /// </summary>
        public static string dataPath => Path.Combine(dir, "DIDIBoats_Data");
        /// <summary>
        /// This only sets quitting. Unity's Quit ends the player, which this method does not do
        /// itself.
        /// </summary>
        public static void Quit() { quitting = true; }
    }

    // The log goes to stderr so that stdout holds only the answers to typed commands.
    public static class Debug
    {
        public static void Log(object m) => Console.Error.WriteLine(m);
        public static void LogException(Exception e) => Console.Error.WriteLine("Exception: " + e);
    }

    // Kept in PlayerPrefs.txt beside the exe, written at each change.
    public static class PlayerPrefs
    {
        static Dictionary<string, string> d;
        static string File => Path.Combine(Application.dir, "PlayerPrefs.txt");
        static Dictionary<string, string> D
        {
            get
            {
                if (d != null) return d;
                d = new Dictionary<string, string>();
                if (System.IO.File.Exists(File))
                    foreach (var l in System.IO.File.ReadAllLines(File)) { int i = l.IndexOf('='); if (i > 0) d[l.Substring(0, i)] = l.Substring(i + 1); }
                return d;
            }
        }
        static void Set(string k, string v) { D[k] = v; Save(); }
        public static void Save() { var l = new List<string>(); foreach (var p in D) l.Add(p.Key + "=" + p.Value); System.IO.File.WriteAllLines(File, l); }
        public static void SetInt(string k, int v) => Set(k, v.ToString(System.Globalization.CultureInfo.InvariantCulture));
        public static void SetFloat(string k, float v) => Set(k, v.ToString("R", System.Globalization.CultureInfo.InvariantCulture));
        /// <summary>
        /// Values are stored as untyped text, so GetInt can read a whole number saved by SetFloat.
        /// For example, SetFloat(k, 2f) followed by GetInt(k) gives 2 here. Unity keeps the stored
        /// type and would return def.
        /// </summary>
        public static int GetInt(string k, int def = 0) => D.TryGetValue(k, out var v) && int.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out int i) ? i : def;
        public static float GetFloat(string k, float def = 0f) => D.TryGetValue(k, out var v) && float.TryParse(v, System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out float f) ? f : def;
    }
}
