// Stand-in for Unity's rendering objects (Material, Shader, Mesh, MeshFilter, Renderer and kin,
// TextMesh, Light, RenderSettings, Graphics.Blit, primitives): data only, no 3D renderer; bounds are
// real and follow the object's transform and mesh.
using System;
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public enum LightType { Spot, Directional, Point, Area }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }
    public enum TextAlignment { Left, Center, Right }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> all = new Dictionary<string, Shader>();
        internal string[] props;

        // Every shader name is known here; the properties follow the usual built-in shaders.
        public static Shader Find(string name)
        {
            // Any name creates and caches a shader here, unlike Unity, whose Shader.Find returns
            // null for a name it doesn't know.
            if (!all.TryGetValue(name, out Shader s))
                all[name] = s = new Shader
                {
                    name = name,
                    props = name == "Standard" ? new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic" }
                        : name.StartsWith("Particles/") ? new[] { "_TintColor", "_MainTex" } : new[] { "_Color", "_MainTex" }
                };
            return s;
        }
    }

    public class Material : Object
    {
        Dictionary<string, Color> colors = new Dictionary<string, Color>();
        Dictionary<string, float> floats = new Dictionary<string, float>();
        public Shader shader { get; set; }
        public Texture mainTexture { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; mainTexture = source.mainTexture; renderQueue = source.renderQueue;
            colors = new Dictionary<string, Color>(source.colors); floats = new Dictionary<string, float>(source.floats);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public bool HasProperty(string name) => shader != null && Array.IndexOf(shader.props, name) >= 0;
        public void SetColor(string name, Color value) => colors[name] = value;
        public Color GetColor(string name) => colors.TryGetValue(name, out Color c) ? c : Color.white;
        public void SetFloat(string name, float value) => floats[name] = value;
        public float GetFloat(string name) => floats.TryGetValue(name, out float f) ? f : 0f;
    }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Bounds bounds { get; set; }

        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = (Vector3[])value.Clone(); RecalculateBounds(); } }
        public int[] triangles { get => (int[])tris.Clone(); set { tris = (int[])value.Clone(); RecalculateBounds(); } }
        public int vertexCount => verts.Length;

        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(); return; }
            var b = new Bounds(verts[0], Vector3.zero);
            foreach (var v in verts) b.Encapsulate(v);
            bounds = b;
        }

        // Each vertex takes the sum of its triangles' face normals.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3)
            {
                Vector3 f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]);
                n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f;
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            normals = n;
        }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// Reading mesh returns the shared mesh itself here, so edits reach every user of that
        /// mesh; Unity's MeshFilter.mesh gives the filter its own copy on first access.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }

    public class Renderer : Component
    {
        Material[] mats = new Material[0];
        bool own;   // .materials has already given this renderer its own copies
        public bool enabled { get; set; } = true;
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])value.Clone(); own = false; } }
        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; own = false; }
        }
        // Reading the instanced forms copies the shared materials once, as Unity does.
        public Material[] materials
        {
            get
            {
                if (!own) { mats = Array.ConvertAll(mats, m => m == null ? null : new Material(m)); own = true; }
                return (Material[])mats.Clone();
            }
            set { mats = (Material[])value.Clone(); own = true; }
        }
        public Material material { get => materials.Length > 0 ? mats[0] : null; set { sharedMaterial = value; own = true; } }

        // World box of the mesh (or text) corners through the transform.
        public Bounds bounds
        {
            get
            {
                Bounds lb;
                var mf = GetComponent<MeshFilter>();
                var tm = GetComponent<TextMesh>();
                if (mf != null && mf.sharedMesh != null) lb = mf.sharedMesh.bounds;
                else if (tm != null) lb = tm.LocalBounds();
                else return new Bounds(transform.position, Vector3.zero);
                return transform.TransformBounds(lb);
            }
        }
    }

    public class MeshRenderer : Renderer { }

    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f;
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float minVertexDistance { get; set; } = 0.1f;
    }

    public class TextMesh : Component
    {
        // Unity's TextMesh requires a MeshRenderer and adds one with itself.
        void Awake() { if (GetComponent<MeshRenderer>() == null) gameObject.AddComponent<MeshRenderer>(); }
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public FontStyle fontStyle { get; set; }
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;

        // No glyphs here: a line is about a tenth of fontSize × characterSize high, a glyph 0.6 of that wide.
        internal Bounds LocalBounds()
        {
            float k = (fontSize > 0 ? fontSize : 13) * characterSize * 0.1f;
            string[] lines = (text ?? "").Split('\n');
            int len = 0;
            foreach (var l in lines) len = Math.Max(len, l.Length);
            return new Bounds(Vector3.zero, new Vector3(len * k * 0.6f, lines.Length * k, 0f));
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
    }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; } = 0f;
        public static float fogEndDistance { get; set; } = 300f;
        public static Color ambientLight { get; set; } = new Color(0.2f, 0.2f, 0.2f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static Light sun { get; set; }
    }

    public static class ColorUtility
    {
        public static string ToHtmlStringRGB(Color c) { Color32 k = c; return k.r.ToString("X2") + k.g.ToString("X2") + k.b.ToString("X2"); }
    }

    public static class Graphics
    {
        // Scaled copy, sampling the source at each target pixel's centre.
        public static void Blit(Texture source, RenderTexture dest)
        {
            // A null destination does nothing here, whereas Unity's Blit then draws to the screen;
            // the copy also runs through no material.
            if (source == null || dest == null || source.px == null) return;
            for (int y = 0; y < dest.h; y++)
                for (int x = 0; x < dest.w; x++)
                    dest.px[y * dest.w + x] = source.At((int)((x + 0.5f) * source.w / dest.w), (int)((y + 0.5f) * source.h / dest.h));
        }
    }

    // Unity's primitive meshes (a unit cube, a 0.5 radius sphere, a cylinder 2 high, a 10 m plane,
    // a unit quad facing −Z) with a MeshFilter, a MeshRenderer and the matching collider.
    internal static class Primitives
    {
        static readonly Dictionary<PrimitiveType, Mesh> meshes = new Dictionary<PrimitiveType, Mesh>();
        static Material standard;

        internal static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = MeshOf(type);
            if (standard == null) standard = new Material(Shader.Find("Standard")) { name = "Default-Material" };
            go.AddComponent<MeshRenderer>().sharedMaterial = standard;
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                case PrimitiveType.Cube: go.AddComponent<BoxCollider>(); break;
                default: go.AddComponent<MeshCollider>().sharedMesh = MeshOf(type); break;
            }
            return go;
        }

        static Mesh MeshOf(PrimitiveType type)
        {
            if (meshes.TryGetValue(type, out Mesh m)) return m;
            var v = new List<Vector3>();
            var t = new List<int>();
            void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d) { int i = v.Count; v.Add(a); v.Add(b); v.Add(c); v.Add(d); t.AddRange(new[] { i, i + 1, i + 2, i, i + 2, i + 3 }); }
            switch (type)
            {
                case PrimitiveType.Cube:
                    foreach (var n in new[] { Vector3.right, Vector3.left, Vector3.up, Vector3.down, Vector3.forward, Vector3.back })
                    {
                        Vector3 u = Mathf.Abs(n.y) > 0.5f ? Vector3.right : Vector3.up, s = Vector3.Cross(n, u);
                        Vector3 c = n * 0.5f; u *= 0.5f; s *= 0.5f;
                        Quad(c - u - s, c + u - s, c + u + s, c - u + s);
                    }
                    break;
                // The plane is one quad of two triangles here, where Unity's plane is a 10 × 10
                // grid of quads over the same 10 m square.
                case PrimitiveType.Plane: Quad(new Vector3(-5, 0, -5), new Vector3(-5, 0, 5), new Vector3(5, 0, 5), new Vector3(5, 0, -5)); break;
                case PrimitiveType.Quad: Quad(new Vector3(-0.5f, -0.5f, 0), new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0), new Vector3(0.5f, -0.5f, 0)); break;
                default:
                    // Sphere: radius 0.5; cylinder and capsule: radius 0.5 from y −1 to 1.
                    const int seg = 16;
                    // A capsule gets the flat-capped cylinder mesh here, while Unity's capsule has
                    // hemispherical ends within the same height of 2.
                    bool sphere = type == PrimitiveType.Sphere;
                    for (int j = 0; j < seg; j++)
                        for (int i = 0; i < seg; i++)
                        {
                            Vector3 P(int a, int b)
                            {
                                float lon = a * Mathf.PI * 2f / seg;
                                if (!sphere) return new Vector3(Mathf.Cos(lon) * 0.5f, b * 2f / seg - 1f, Mathf.Sin(lon) * 0.5f);
                                float lat = b * Mathf.PI / seg - Mathf.PI / 2f;
                                return new Vector3(Mathf.Cos(lat) * Mathf.Cos(lon), Mathf.Sin(lat), Mathf.Cos(lat) * Mathf.Sin(lon)) * 0.5f;
                            }
                            Quad(P(i, j), P(i, j + 1), P(i + 1, j + 1), P(i + 1, j));
                        }
                    if (!sphere)
                        for (int i = 0; i < seg; i++)
                        {
                            float a0 = i * Mathf.PI * 2f / seg, a1 = (i + 1) * Mathf.PI * 2f / seg;
                            Vector3 p0 = new Vector3(Mathf.Cos(a0), 0, Mathf.Sin(a0)) * 0.5f, p1 = new Vector3(Mathf.Cos(a1), 0, Mathf.Sin(a1)) * 0.5f;
                            Quad(Vector3.up, Vector3.up, p1 + Vector3.up, p0 + Vector3.up);
                            Quad(Vector3.down, Vector3.down, p0 + Vector3.down, p1 + Vector3.down);
                        }
                    break;
            }
            // Only positions, triangles and normals are built, so uv stays empty, unlike Unity's
            // primitives, which carry texture coordinates.
            m = new Mesh { name = type.ToString(), vertices = v.ToArray(), triangles = t.ToArray() };
            m.RecalculateNormals();
            return meshes[type] = m;
        }
    }
}
