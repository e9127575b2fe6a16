/*
 * Loads, applies and saves boat liveries. The data is one JSON file under CircuitStorage.RootDir,
 * read once and then changed in memory by Current, Fix and ApplyPreset until Save writes it back.
 * Apply sets zone colours and the finish on the Boat's public Material fields, which it finds by
 * reflection, and records each material's colour before its first write so ResetZone can restore
 * it. BuildDecals then destroys the old sticker quads, places unplaced stickers with a horizontal
 * ray (AutoPlace), and snaps each one back onto the hull with a triangle raycast against a cached
 * world-space copy of the hull mesh. Sticker images come from RenderText, which draws a TextMesh
 * with a hidden camera and builds the background per pixel; textures and materials are cached.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UI;

namespace CircuitCreator
{
    // Système de livrée : zones de couleur + finition, autocollants texte posés par raycast sur la
    // coque. Un seul livrees.json pour tous les bateaux.
    public static class Livery
    {
        /// <summary>
        /// Names of public Material fields on the Boat subclass, read by ZoneMaterial; ZoneNames is
        /// parallel to it, so both arrays must keep the same order and length.
        /// </summary>
        public static readonly string[] ZoneFields = { "matBoatBottom", "matBoatBowCover",
            "matBoatTransomOuter", "matBoatInner", "matBoatTransomInner", "matBoatDashboard", "matSeats",
            "matOutboardEngine", "matShirts" };
        public static readonly string[] ZoneNames = { "Coque", "Pont avant", "Tableau arrière", "Intérieur",
            "Intérieur arrière", "Tableau de bord", "Sièges", "Moteur", "Pilote (t-shirt)" };
        public static readonly string[] FinishNames = { "D'origine", "Mat", "Satiné", "Brillant", "Métallisé" };
        /// <summary>
        /// SideNames is indexed by Decal.side and StyleNames by Decal.style: side 0 gives two
        /// mirrored copies in BuildDecals; style 1 (number) and 2 (band) change the layout in
        /// RenderText.
        /// </summary>
        public static readonly string[] SideNames = { "Symétrique (2 flancs)", "Un seul côté" };
        public static readonly string[] StyleNames = { "Texte", "Numéro de course", "Bandeau" };
        /// <summary>
        /// Every sticker quad's name starts with this prefix; IsDecal depends on it to find and
        /// destroy stickers, and FindHull to skip them.
        /// </summary>
        const string DecalPrefix = "WAKE_Decal";
        /// <summary>
        /// Apply calls OriginalColor before it writes m.color, so each material's first entry is
        /// its colour before this code first tinted it.
        /// </summary>
        static readonly Dictionary<Material, Color> originals = new Dictionary<Material, Color>();

        /// <summary>
        /// Null until Load runs, and never null afterwards: a missing or unreadable file is
        /// replaced with an empty LiveryFile.
        /// </summary>
        static LiveryFile file;
        static string FilePath { get { return Path.Combine(CircuitStorage.RootDir, "livrees.json"); } }

        // La livrée du bateau joué (clé = type) ; créée si absente du fichier.
        public static LiveryData Current(Boat b)
        {
            if (b == null) return null;
            Load();
            // Entries are keyed by the runtime class name, so every boat of one class shares a
            // livery; with duplicate entries the first one wins.
            string key = b.GetType().Name;
            for (int i = 0; i < file.items.Count; i++)
                if (file.items[i].boatType == key) { Fix(file.items[i]); return file.items[i]; }
            // The new entry exists only in memory until Save is called.
            LiveryData l = new LiveryData { boatType = key };
            Fix(l);
            file.items.Add(l);
            return l;
        }

        /// <summary>
        /// Replaces null lists and appends a ZoneColor (set false) for any missing zone field, so
        /// Apply and Set always find a matching entry; entries for fields not in ZoneFields are
        /// kept.
        /// </summary>
        static void Fix(LiveryData l)
        {
            if (l.zones == null) l.zones = new List<ZoneColor>();
            if (l.decals == null) l.decals = new List<Decal>();
            foreach (string f in ZoneFields)
                if (!l.zones.Exists(z => z.field == f))
                    l.zones.Add(new ZoneColor { field = f });
        }

        static void Load()
        {
            // Loads only once, so later changes to the file on disk are not read again during the
            // session.
            if (file != null) return;
            try
            {
                // Any read or parse error is logged as a warning and falls through to an empty
                // LiveryFile below.
                if (File.Exists(FilePath)) file = UnityEngine.JsonUtility.FromJson<LiveryFile>(File.ReadAllText(FilePath));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Livrées : " + e.Message); }
            if (file == null || file.items == null) file = new LiveryFile();
        }

        public static void Save()
        {
            try
            {
                // The directory is created first so the first save works; a failure is only
                // logged, and the caller is not told.
                Directory.CreateDirectory(CircuitStorage.RootDir);
                File.WriteAllText(FilePath, UnityEngine.JsonUtility.ToJson(file, true));
            }
            catch (Exception e) { Plugin.Log.LogWarning("Livrées : " + e.Message); }
        }

        // Le matériau d'une zone sur ce bateau (champ public du Boat)
        public static Material ZoneMaterial(Boat b, string field)
        {
            if (b == null) return null;
            // Returns null when the boat's class has no public field with this name or its value
            // is not a Material; Apply skips such zones.
            FieldInfo f = b.GetType().GetField(field, BindingFlags.Instance | BindingFlags.Public);
            return f == null ? null : f.GetValue(b) as Material;
        }

        public static Color OriginalColor(Material m)
        {
            if (m == null) return Color.white;
            Color c;
            if (!originals.TryGetValue(m, out c))
            {
                // A material without a _Color property is recorded as white.
                c = m.HasProperty("_Color") ? m.color : Color.white;
                originals[m] = c;
            }
            return c;
        }

        // Applique couleurs et finition aux matériaux des zones (les couleurs d'origine sont
        // mémorisées au passage), puis remonte les autocollants, posés par raycast sur la coque.
        public static void Apply(Boat b, bool rebuildDecals = true)
        {
            // This guard also protects BuildDecals, which reads gameObjectBoat without checking
            // it.
            if (b == null || b.gameObjectBoat == null) return;
            LiveryData l = Current(b);
            for (int i = 0; i < ZoneFields.Length; i++)
            {
                Material m = ZoneMaterial(b, ZoneFields[i]);
                if (m == null) continue;
                Color orig = OriginalColor(m);
                ZoneColor z = l.zones.Find(q => q.field == ZoneFields[i]);
                // A zone with set false leaves its material as it is; only ResetZone puts the
                // remembered colour back.
                if (z != null && z.set && m.HasProperty("_Color")) m.color = z.color;
                if (l.finish >= 0)
                {
                    // finish 0..3 (Mat, Satiné, Brillant, Métallisé) is the slot itself; D'origine
                    // is -1 (the first chip is finish + 1) and falls through the guard unchanged.
                    float[] smooth = { 0.12f, 0.45f, 0.85f, 0.78f };
                    // Indexed by finish, which must be within -1..3. Example: finish 2 (Brillant)
                    // gives glossiness 0.85 and metallic 0.05; finish 3 gives 0.78 and 0.85.
                    float[] metal = { 0f, 0f, 0.05f, 0.85f };
                    if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", smooth[l.finish]);
                    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", metal[l.finish]);
                }
            }
            // Passing false recolours the zones without destroying and rebuilding the sticker
            // quads.
            if (rebuildDecals) BuildDecals(b, l);
        }

        public static void ResetZone(Boat b, ZoneColor z)
        {
            // The flag is cleared first so the next Apply does not tint the zone again; the colour
            // comes back only if OriginalColor has already recorded this material.
            z.set = false;
            Material m = ZoneMaterial(b, z.field);
            if (m != null && originals.ContainsKey(m)) m.color = originals[m];
        }

        // Coque : le renderer nommé MeshBoatMain ; à défaut, le plus gros renderer qui n'est pas un
        // autocollant.
        //
        // Autocollants : des GameObjects créés sous le bateau — donc transformés avec lui.
        public static bool IsDecal(Transform t) { return t.name.StartsWith(DecalPrefix); }

        static Transform FindHull(Transform root)
        {
            // The first pass includes inactive children and wants an exact name match.
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
                if (mr.name == "MeshBoatMain") return mr.transform;
            Transform best = null;
            float bestSize = 0f;
            foreach (MeshRenderer mr in root.GetComponentsInChildren<MeshRenderer>(true))
            {
                if (IsDecal(mr.transform)) continue;
                Vector3 s = mr.bounds.size;
                // The volume of the world-space bounds; a flat renderer with zero volume never
                // beats the starting 0, so null is returned when every candidate is flat.
                float v = s.x * s.y * s.z;
                if (v > bestSize) { bestSize = v; best = mr.transform; }
            }
            return best;
        }

        public static void ClearDecals(Boat b)
        {
            if (b == null || b.gameObjectBoat == null) return;
            // Matches are gathered first and destroyed afterwards; Destroy takes effect at the end
            // of the frame.
            var dead = new List<GameObject>();
            foreach (Transform t in b.gameObjectBoat.GetComponentsInChildren<Transform>(true))
                if (IsDecal(t)) dead.Add(t.gameObject);
            foreach (GameObject g in dead) UnityEngine.Object.Destroy(g);
        }

        public static Transform Hull(Boat b)
        {
            if (b == null || b.gameObjectBoat == null) return null;
            return FindHull(b.gameObjectBoat.transform);
        }

        // Sommets de la coque en coordonnées monde, mis en cache et relus au plus toutes les 30 images.
        static Transform hullT;
        static Vector3[] hullV;
        static int[] hullTri;
        static Mesh hullMesh;

        static void CacheHull(Transform hull)
        {
            MeshFilter mf = hull != null ? hull.GetComponent<MeshFilter>() : null;
            Mesh m = mf != null ? mf.sharedMesh : null;
            // With no mesh the cache is emptied, so Raycast returns false and HullAxes falls back
            // to a unit box.
            if (m == null) { hullV = null; return; }
            // The cache is reused only for the same mesh, the same transform and the same vertex
            // count, within 30 frames of the last refresh.
            if (m == hullMesh && hull == hullT && hullV != null && hullV.Length == m.vertexCount
                && Time.frameCount - hullFrame < 30) return;
            hullMesh = m; hullT = hull; hullFrame = Time.frameCount;
            Vector3[] lv = m.vertices;
            hullV = new Vector3[lv.Length];
            // Vertices are stored in world space, so Raycast can test world rays without a
            // transform per triangle.
            for (int i = 0; i < lv.Length; i++) hullV[i] = hull.TransformPoint(lv[i]);
            hullTri = m.triangles;
        }
        /// <summary>
        /// The first call never matches the cache, because hullMesh is still null.
        /// </summary>
        static int hullFrame = -1;

        // Möller-Trumbore sur les triangles du mesh de la coque, en monde. Retourne le point et la
        // normale du triangle croisé le plus proche.
        public static bool Raycast(Transform hull, Ray ray, out Vector3 point, out Vector3 normal)
        {
            // The outputs are zeroed so a miss still leaves them assigned.
            normal = point = Vector3.zero;
            CacheHull(hull);
            if (hullV == null) return false;
            float best = float.MaxValue;
            bool hit = false;
            Vector3 o = ray.origin, d = ray.direction;
            // Steps through the index buffer three at a time; the `i + 2` test ignores an
            // incomplete final triple.
            for (int i = 0; i + 2 < hullTri.Length; i += 3)
            {
                Vector3 a = hullV[hullTri[i]];
                Vector3 b = hullV[hullTri[i + 1]];
                Vector3 c = hullV[hullTri[i + 2]];
                Vector3 e1 = b - a, e2 = c - a;
                Vector3 p = Vector3.Cross(d, e2);
                float det = Vector3.Dot(e1, p);
                // A near-zero determinant means the ray runs parallel to the triangle's plane.
                // Negative values are kept, so both faces of a triangle can be hit.
                if (det > -1e-7f && det < 1e-7f) continue;
                float inv = 1f / det;
                Vector3 s = o - a;
                // u and v are barycentric coordinates; the hit lies inside the triangle only if u,
                // v ≥ 0 and u + v ≤ 1.
                float u = Vector3.Dot(s, p) * inv;
                if (u < 0f || u > 1f) continue;
                Vector3 q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(d, q) * inv;
                if (v < 0f || u + v > 1f) continue;
                // A Ray's direction is normalised, so t is a world distance; the 0.001 minimum
                // ignores hits right at the origin.
                float t = Vector3.Dot(e2, q) * inv;
                if (t > 0.001f && t < best)
                {
                    best = t; hit = true;
                    Vector3 n = Vector3.Cross(e1, e2).normalized;
                    // The normal is flipped to face back toward the ray origin, whatever the
                    // triangle's winding.
                    if (Vector3.Dot(n, d) > 0f) n = -n;
                    normal = n;
                }
            }
            // The point is rebuilt once from the nearest t.
            if (hit) point = o + d * best;
            return hit;
        }

        // Boîte de la coque dans le repère du bateau : centre, demi-tailles, et axe de longueur =
        // le plus grand des deux axes horizontaux.
        public static void HullAxes(Transform root, Transform hull,
            out Vector3 lengthAxis, out Vector3 beamAxis, out Vector3 center, out Vector3 half)
        {
            CacheHull(hull);
            Vector3 min = Vector3.one * float.MaxValue, max = Vector3.one * float.MinValue;
            if (hullV != null)
                foreach (Vector3 w in hullV)
                {
                    // Vertices are taken into the root's local space, so the box and axes follow
                    // the boat's own axes, not world axes.
                    Vector3 l = root.InverseTransformPoint(w);
                    min = Vector3.Min(min, l); max = Vector3.Max(max, l);
                }
            else { min = -Vector3.one; max = Vector3.one; }
            center = (min + max) * 0.5f;
            half = (max - min) * 0.5f;
            // Ties go to X. Example: half (2, 0.5, 0.8) gives lengthAxis = right and beamAxis =
            // forward.
            bool alongX = half.x >= half.z;
            lengthAxis = alongX ? Vector3.right : Vector3.forward;
            beamAxis = alongX ? Vector3.forward : Vector3.right;
        }

        // Première pose d'un autocollant : un rayon horizontal tiré de l'extérieur vers le flanc.
        // along et height (0..1) le placent en longueur et en hauteur sur la boîte de la coque.
        public static bool AutoPlace(Boat b, Decal d)
        {
            Transform root = b.gameObjectBoat.transform;
            Transform hull = Hull(b);
            if (hull == null) return false;
            Vector3 lenAxis, beamAxis, c, h;
            HullAxes(root, hull, out lenAxis, out beamAxis, out c, out h);
            // With unit local axes these are the half-length and the half-beam of the box.
            float horiz = Vector3.Dot(h, lenAxis);
            float depth = Vector3.Dot(h, beamAxis);
            // along 0 starts at the +length end and along 1 at the other end; height runs from the
            // bottom to the top of the box. Example: half (2, 0.5, 0.8), along 0.25, height 0.6
            // gives offsets 1 along the length and 0.1 up, and the ray starts 3.8 out along +beam.
            Vector3 start = c + lenAxis * Mathf.Lerp(horiz, -horiz, Mathf.Clamp01(d.along))
                + Vector3.up * Mathf.Lerp(-h.y, h.y, Mathf.Clamp01(d.height))
                + beamAxis * (depth + 3f);
            Vector3 rayOrigin = root.TransformPoint(start);
            // The ray points toward −beam, so a first placement always lands on the +beam flank.
            Vector3 dir = root.TransformDirection(-beamAxis);
            Vector3 point, normal;
            if (!Raycast(hull, new Ray(rayOrigin, dir), out point, out normal)) return false;
            // Point and normal are stored in root space so the sticker follows the boat; placed
            // stops AutoPlace from running again for this sticker.
            d.lp = root.InverseTransformPoint(point);
            d.ln = root.InverseTransformDirection(normal);
            d.placed = true;
            return true;
        }

        public static void BuildDecals(Boat b, LiveryData l)
        {
            // Old quads are removed even when the list is now empty.
            ClearDecals(b);
            if (l.decals.Count == 0) return;
            Transform root = b.gameObjectBoat.transform;
            Transform hull = FindHull(root);
            if (hull == null) return;
            Vector3 lenAxis, beamAxis, c, h;
            HullAxes(root, hull, out lenAxis, out beamAxis, out c, out h);
            int serial = 0;
            foreach (Decal d in l.decals)
            {
                // A sticker that cannot be placed keeps placed false and is tried again on the
                // next build.
                if (!d.placed && !AutoPlace(b, d)) continue;
                Texture2D tex = DecalTexture(d);
                if (tex == null) continue;
                int reps = d.side == 0 ? 2 : 1;   // symétrique : image + reflet
                for (int rep = 0; rep < reps; rep++)
                {
                    Vector3 lp = d.lp, ln = d.ln;
                    if (rep == 1)
                    {
                        // Mirrors across the plane through the box centre across the beam: the
                        // signed depth is subtracted twice. Example: depth 0.7 moves to −0.7, and
                        // the normal is reflected the same way.
                        float depth = Vector3.Dot(lp - c, beamAxis);
                        float ndepth = Vector3.Dot(ln, beamAxis);
                        lp -= beamAxis * (2f * depth);
                        ln -= beamAxis * (2f * ndepth);
                        // A sticker within 0.05 of the centre plane gets no mirrored copy, which
                        // would land almost on top of it.
                        if (Mathf.Abs(depth) < 0.05f) continue;
                    }
                    // recollé sur la coque par un rayon le long de la normale
                    Vector3 wp = root.TransformPoint(lp);
                    Vector3 wn = root.TransformDirection(ln).normalized;
                    Vector3 hp, hn;
                    // The ray starts 0.6 out along the normal and points back at the hull; on a
                    // miss the stored position is used as it is.
                    if (Raycast(hull, new Ray(wp + wn * 0.6f, -wn), out hp, out hn)) { wp = hp; wn = hn; }

                    GameObject quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                    UnityEngine.Object.Destroy(quad.GetComponent<Collider>());
                    // The serial number makes names unique within one build; the prefix keeps them
                    // visible to IsDecal.
                    quad.name = DecalPrefix + "_" + (serial++);
                    quad.layer = root.gameObject.layer;
                    quad.transform.SetParent(root, true);
                    // The quad is lifted slightly off the hull surface along the normal.
                    quad.transform.position = wp + wn * 0.012f;
                    // Text is kept upright by projecting the boat's up onto the sticker's plane;
                    // when the normal is nearly vertical that projection vanishes, and the length
                    // axis is used instead.
                    Vector3 up = Vector3.ProjectOnPlane(root.up, wn);
                    if (up.sqrMagnitude < 1e-4f) up = Vector3.ProjectOnPlane(root.TransformDirection(lenAxis), wn);
                    // The quad's forward points into the hull. The mirrored copy uses the negated
                    // angle so its rotation mirrors the original.
                    quad.transform.rotation = Quaternion.AngleAxis(rep == 1 ? -d.rot : d.rot, wn)
                        * Quaternion.LookRotation(-wn, up.normalized);
                    // The quad is size × aspect wide and size high in world units, divided by the
                    // root's scale because the quad is its child. Example: a 512×256 texture with
                    // size 0.35 gives 0.7 by 0.35.
                    float aspect = (float)tex.width / tex.height;
                    Vector3 s = root.lossyScale;
                    quad.transform.localScale = new Vector3(
                        d.size * aspect / Mathf.Max(0.001f, s.x), d.size / Mathf.Max(0.001f, s.y),
                        1f / Mathf.Max(0.001f, s.z));
                    MeshRenderer mr = quad.GetComponent<MeshRenderer>();
                    mr.sharedMaterial = DecalMaterial(tex);
                    mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    mr.receiveShadows = false;
                }
            }
        }

        static readonly Dictionary<Texture2D, Material> decalMats = new Dictionary<Texture2D, Material>();

        static Material DecalMaterial(Texture2D tex)
        {
            Material m;
            // A cached material that Unity has destroyed compares equal to null and is rebuilt.
            if (decalMats.TryGetValue(tex, out m) && m != null) return m;
            if (decalShader == null)
                decalShader = Shader.Find("Sprites/Default") ?? Shader.Find("UI/Default") ?? Shader.Find("Unlit/Transparent");
            m = new Material(decalShader) { mainTexture = tex };
            // The queue is one step after Unity's default transparent queue of 3000.
            m.renderQueue = 3001;
            decalMats[tex] = m;
            return m;
        }
        static Shader decalShader;

        // Texte → image transparente, en cache par texte, style et couleurs
        static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
        public static Texture2D DecalTexture(Decal d)
        {
            // The key covers only what changes the image; size, rot and side affect the quad
            // alone, so those changes reuse the texture.
            string key = d.text + "|" + d.style + "|" + d.color.ToString() + "|" + d.bg.ToString() + "|" + d.hasBg;
            Texture2D t;
            if (texCache.TryGetValue(key, out t) && t != null) return t;
            // Empty text is drawn as a space; with no background, the background is fully
            // transparent.
            t = RenderText(string.IsNullOrEmpty(d.text) ? " " : d.text, d.color, d.style,
                d.hasBg ? d.bg : new Color(0f, 0f, 0f, 0f));
            if (t != null) texCache[key] = t;
            return t;
        }

        public static Texture2D RenderText(string text, Color fg, int style, Color bg)
        {
            Font font = Theme.TitleFont ?? Resources.GetBuiltinResource<Font>("Arial.ttf");
            if (font == null) return null;
            GameObject go = new GameObject("WAKE_TextRender");
            // Layer 31, far below the scene, is what the text camera's culling mask selects.
            go.layer = 31;
            go.transform.position = new Vector3(0f, -20000f, 0f);
            TextMesh tm = go.AddComponent<TextMesh>();
            tm.font = font;
            tm.fontSize = 120;
            tm.characterSize = 0.05f;
            tm.anchor = TextAnchor.MiddleCenter;
            tm.alignment = TextAlignment.Center;
            tm.fontStyle = FontStyle.Bold;
            // Numbers (style 1) are trimmed; other styles are drawn in upper case.
            tm.text = style == 1 ? text.Trim() : text.ToUpper();
            tm.color = Color.white;
            MeshRenderer mr = go.GetComponent<MeshRenderer>();
            mr.sharedMaterial = font.material;
            Bounds b = mr.bounds;
            // The band (style 2) gets extra width and the number (style 1) extra height around the
            // measured text bounds.
            float margin = style == 2 ? 1.6f : 1.25f;
            float hMargin = style == 1 ? 1.5f : 1.35f;
            float w = Mathf.Max(0.1f, b.size.x) * margin;
            float h = Mathf.Max(0.1f, b.size.y) * hMargin;
            if (style == 1) w = h = Mathf.Max(w, h);       // carré pour le numéro
            // Height is fixed at 256 px and width follows the ratio, clamped to 64..2048. Example:
            // w/h = 3 gives 768 px.
            int texH = 256, texW = Mathf.Clamp(Mathf.RoundToInt(texH * w / h), 64, 2048);
            RenderTexture rt = RenderTexture.GetTemporary(texW, texH, 16, RenderTextureFormat.ARGB32);
            GameObject camGO = new GameObject("WAKE_TextCam");
            Texture2D result = null;
            try
            {
                Camera cam = camGO.AddComponent<Camera>();
                // The camera is disabled so it draws only on the explicit Render call below.
                cam.enabled = false;
                cam.orthographic = true;
                cam.orthographicSize = h / 2f;
                cam.aspect = w / h;
                cam.cullingMask = unchecked((int)0x80000000);   // la couche 31 seule
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0f, 0f, 0f, 0f);
                // The camera sits 5 units in front of the text centre with its default rotation,
                // looking along +Z at the text.
                cam.transform.position = b.center - Vector3.forward * 5f;
                cam.nearClipPlane = 0.1f;
                cam.farClipPlane = 20f;
                cam.targetTexture = rt;
                cam.Render();
                cam.targetTexture = null;
                int rw, rh;
                // rw and rh report the size of the pixel array that is returned.
                Color32[] px = WorldMap.ReadTexture(rt, 4096, out rw, out rh, true);
                Color32[] dst = new Color32[rw * rh];
                float cornerRadius = Mathf.Min(rw, rh) * (style == 1 ? 0.5f : 0.22f);
                for (int y = 0; y < rh; y++)
                    for (int x = 0; x < rw; x++)
                    {
                        Color32 p = px[y * rw + x];
                        float mask = p.a / 255f;
                        // hard is the brightest channel divided by alpha, and ink raises alpha by
                        // 1.4. Example: alpha 128 with RGB 128 gives hard 1 and ink about 0.7.
                        float hard = mask > 0.001f ? Mathf.Clamp01(Mathf.Max(p.r, Mathf.Max(p.g, p.b)) / 255f / mask) : 0f;
                        float ink = Mathf.Clamp01(mask * 1.4f) * hard;
                        Color bgp = new Color(0f, 0f, 0f, 0f);
                        if (bg.a > 0.01f)
                        {
                            // Clamping the pixel centre into the rectangle inset by cornerRadius gives the
                            // nearest point of that inner box; the distance to it rounds the
                            // background corners with radius cornerRadius.
                            float cx = Mathf.Clamp(x + 0.5f, cornerRadius, rw - cornerRadius), cy = Mathf.Clamp(y + 0.5f, cornerRadius, rh - cornerRadius);
                            float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                            // The 0.5 offset gives a one-pixel soft edge: d = cornerRadius yields 0.5 of
                            // bg.a, and d = cornerRadius + 0.5 yields 0.
                            float near = Mathf.Clamp01(cornerRadius - d + 0.5f) * bg.a;
                            if (style == 2 && bg.a > 0.01f)        // bandeau biseauté
                            {
                                // skew reduces to y × 0.35. Example: rh 256 gives a left edge from
                                // x 0 up to about 89 and a right cut from rw − 89.6 up to about
                                // rw, a slanted parallelogram that replaces the rounded corners.
                                float skew = (float)y / rh * rh * 0.35f;
                                near = (x > skew && x < rw - ((rh * 0.35f) - skew)) ? bg.a : 0f;
                            }
                            bgp = new Color(bg.r, bg.g, bg.b, near);
                            if (style == 1 && near > 0f)           // numéro : anneau autour
                            {
                                // Only pixels fully inside the disc (cornerRadius - d ≥ 1) and in its
                                // outer 14 % of radius get the ring, so the ring never touches the
                                // soft anti-aliased rim.
                                float fill = Mathf.Clamp01(cornerRadius - d) < 1f ? 0f : (d > cornerRadius * 0.86f ? 1f : 0f);
                                // The ring is drawn in the text colour at 90 %.
                                bgp = Color.Lerp(bgp, fg, fill * 0.9f);
                            }
                        }
                        // Text is laid over the background, and the alpha is the larger of the
                        // two.
                        Color outp = Color.Lerp(bgp, new Color(fg.r, fg.g, fg.b, 1f), ink);
                        outp.a = Mathf.Max(bgp.a, ink);
                        dst[y * rw + x] = outp;
                    }
                result = new Texture2D(rw, rh, TextureFormat.RGBA32, true);
                result.SetPixels32(dst);
                result.wrapMode = TextureWrapMode.Clamp;
                result.anisoLevel = 4;
                // Mipmaps are generated and the texture stays readable; DontSave keeps it out of
                // saved scenes.
                result.Apply(true, false);
                result.hideFlags = HideFlags.DontSave;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Autocollant : " + e.Message); }
            finally
            {
                // The temporary target, camera and text object are always released, even when
                // reading pixels fails, in which case null is returned. Destroy waits for the end
                // of the frame, so the text is switched off now and the next sticker's camera
                // does not see it.
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.Destroy(camGO);
                go.SetActive(false);
                UnityEngine.Object.Destroy(go);
            }
            return result;
        }

        // Livrées prédéfinies : couleurs des zones, finition et autocollants
        public static readonly string[] PresetNames = { "Prism", "Rouge Corsa", "Bleu Océan", "Noir Carbone",
            "Orange Fluo", "Blanc Pur" };
        /// <summary>
        /// p picks a preset from PresetNames; any index outside 0..4 falls to the last one.
        /// </summary>
        public static void ApplyPreset(LiveryData l, int p)
        {
            Color hull, deck, dash, seats, text;
            switch (p)
            {
                case 0: hull = Color.white; deck = Theme.Hex(0x0B1220); dash = Theme.Hex(0x1A2537); seats = Theme.Violet; text = Color.white; break;   // Prism
                case 1: hull = Theme.Hex(0xC8102E); deck = Theme.Hex(0xF5F5F5); dash = Theme.Hex(0x222222); seats = Theme.Hex(0x111111); text = Color.white; break; // Corsa
                case 2: hull = Theme.Hex(0x0B5394); deck = Theme.Hex(0xEAF4FF); dash = Theme.Hex(0x0A2540); seats = Theme.Hex(0xFFC300); text = Theme.Hex(0x0B1220); break; // Océan
                case 3: hull = Theme.Hex(0x141414); deck = Theme.Hex(0x2B2B2B); dash = Theme.Hex(0x1C1C1C); seats = Theme.Hex(0x35D0FF); text = Theme.Hex(0x0B1220); break; // Carbone
                case 4: hull = Theme.Hex(0xFF6B00); deck = Theme.Hex(0x111111); dash = Theme.Hex(0x222222); seats = Color.white; text = Theme.Hex(0x111111); break; // Fluo
                default: hull = Color.white; deck = Color.white; dash = Theme.Hex(0xDDDDDD); seats = Theme.Hex(0x1A1A1A); text = Color.white; break;        // Blanc
            }
            Set(l, "matBoatBottom", hull);
            Set(l, "matBoatTransomOuter", hull);
            Set(l, "matBoatBowCover", deck);
            Set(l, "matBoatInner", dash);
            Set(l, "matBoatTransomInner", dash);
            Set(l, "matBoatDashboard", dash);
            Set(l, "matSeats", seats);
            // Preset 3 gets finish 3 (Métallisé) and all others 2 (Brillant); the engine and shirt
            // zones keep their current settings.
            l.finish = p == 3 ? 3 : 2;
            // Existing stickers are replaced with three new unplaced ones, which BuildDecals then
            // positions through AutoPlace.
            l.decals.Clear();
            l.decals.Add(new Decal { text = p == 0 ? "STUDIO PRISM" : "WAKE", style = 2, color = text,
                bg = seats, hasBg = true, along = 0.42f, height = 0.6f, size = 0.32f });
            l.decals.Add(new Decal { text = "7", style = 1, color = seats, bg = Color.white, hasBg = true, along = 0.18f, height = 0.62f, size = 0.55f });
            l.decals.Add(new Decal { text = "WAKE RACING", style = 0, color = p == 5 ? Theme.Hex(0x1A1A1A) : Color.white,
                hasBg = false, along = 0.72f, height = 0.66f, size = 0.2f });
        }
        static void Set(LiveryData l, string f, Color c)
        {
            // Fields missing from zones are ignored, so the livery should have passed through Fix,
            // which Current does.
            ZoneColor z = l.zones.Find(q => q.field == f);
            if (z != null) { z.set = true; z.color = c; }
        }
    }
}
