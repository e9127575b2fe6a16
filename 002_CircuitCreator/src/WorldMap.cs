/*
 * Build gathers the scene's terrains, or the Override list, and derives a square world rectangle
 * from them. It then fills a water mask, a shaded relief texture and raw satellite pixels for that
 * rectangle. The pixels come from each terrain's widest splat layer, or, if none is usable, from
 * an orthographic camera render. ApplyAdjustments turns the raw pixels into the satellite texture
 * with contrast stretch, gamma and water tint; it can be re-run after changing brightness or
 * tintWater because satRaw is kept. Terrain positions are shifted by off, so every query and
 * rectangle uses origin-relative coordinates, and lookups take the first terrain, smallest first,
 * that contains the point.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using UnityEngine;
using UnityEngine.UI;
using BepInEx.Configuration;
using HarmonyLib;

namespace CircuitCreator
{
    /// <summary>Carte géographique du parcours : emprise du terrain, orthophoto et relief.</summary>
    public class WorldMap
    {
        /// <summary>
        /// Square map footprint in origin-relative coordinates, with x as world x and y as world z;
        /// every map texture maps pixel (i, j) to the centre of its cell in this rectangle.
        /// </summary>
        public Rect worldRect;
        public float waterY;
        public Texture2D satellite;
        public Texture2D relief;
        public string sceneName;
        /// <summary>
        /// Copied from CourseBuilder.OriginOffset; TPos subtracts it from terrain positions, and
        /// CameraRender adds it back to place the camera in real world space.
        /// </summary>
        public Vector3 off;
        /// <summary>Terrains fournis par le parcours (encore local a sa construction, donc invisibles de FindObjectsOfTypeAll).</summary>
        public static List<Terrain> Override;
        /// <summary>
        /// Unadjusted satellite pixels, satRes by satRes, row-major as j * satRes + i with j
        /// running along increasing z; kept so ApplyAdjustments can be repeated without rebuilding.
        /// </summary>
        private Color32[] satRaw;
        private int satRes;
        /// <summary>
        /// One flag per mask cell, set from IsWater at the cell centre; ApplyAdjustments reads it
        /// by nearest cell.
        /// </summary>
        private bool[] waterMask;
        private int maskRes;
        public string satelliteSource = "";
        /// <summary>
        /// Used as the inverse of the gamma exponent after clamping to 0.4–2.5; 1.15 gives an
        /// exponent of about 0.87, which lifts the midtones.
        /// </summary>
        public float brightness = 1.15f;
        public bool tintWater = true;

        public void RefreshOffset()
        {
            off = CourseBuilder.OriginOffset;
        }
        /// <summary>
        /// Terrain corner in the same origin-relative frame as worldRect and the query coordinates.
        /// </summary>
        private Vector3 TPos(Terrain t) { return t.transform.position - off; }

        /// <summary>Tous les terrains de la scene, du plus petit au plus grand.</summary>
        public static List<Terrain> FindSceneTerrains()
        {
            var found = new List<Terrain>();
            // A non-null Override is taken as given, with only null entries dropped; the scene
            // scan is used only when no override is set.
            if (Override != null)
            {
                foreach (var o in Override) if (o != null) found.Add(o);
            }
            else foreach (var t in Resources.FindObjectsOfTypeAll<Terrain>())
            {
                if (t == null || t.terrainData == null) continue;
                if (t.hideFlags != HideFlags.None) continue; // objets caches ou d'editeur
                if (!t.gameObject.scene.IsValid()) continue;
                found.Add(t);
            }
            // Ascending area order lets every caller that loops front to back hit the smallest,
            // most detailed terrain first.
            found.Sort((a, b) => (a.terrainData.size.x * a.terrainData.size.z)
                .CompareTo(b.terrainData.size.x * b.terrainData.size.z));
            return found;
        }

        /// <summary>
        /// Filled by Build in FindSceneTerrains order; that order decides which terrain answers
        /// where terrains overlap.
        /// </summary>
        readonly List<Terrain> terrains = new List<Terrain>();

        public void Build(string scene, float waterLevel, Vector3 fallbackCenter)
        {
            sceneName = scene;
            waterY = waterLevel;
            // Must run before the bounds loop, since TPos depends on off.
            RefreshOffset();
            terrains.Clear();
            terrains.AddRange(FindSceneTerrains());

            if (terrains.Count > 0)
            {
                float x0 = float.MaxValue, z0 = float.MaxValue, x1 = float.MinValue, z1 = float.MinValue;
                // On écarte de l'emprise les terrains démesurés (plus de quatre fois
                // le plus petit) ; ils restent utilisés pour la hauteur.
                float refSize = terrains[0].terrainData.size.x;
                foreach (var t in terrains)
                {
                    // Example: if the smallest terrain is 500 wide, a 2500-wide terrain is skipped
                    // (more than 2000) but is still queried for heights.
                    if (t.terrainData.size.x > refSize * 4f) continue;
                    Vector3 p = TPos(t), s = t.terrainData.size;
                    x0 = Mathf.Min(x0, p.x); z0 = Mathf.Min(z0, p.z);
                    x1 = Mathf.Max(x1, p.x + s.x); z1 = Mathf.Max(z1, p.z + s.z);
                }

                // The rectangle is made square around the centre of the bounds. Example: x
                // 0..1000, z 0..600 gives size 1000, centre z 300, rectangle (0, -200, 1000,
                // 1000).
                float size = Mathf.Max(x1 - x0, z1 - z0);
                float cx = (x0 + x1) *0.5f, cz = (z0 + z1) *0.5f;
                worldRect = new Rect(cx - size *0.5f, cz - size *0.5f, size, size);
            }
            else
                worldRect = new Rect(fallbackCenter.x - 2000f, fallbackCenter.z - 2000f, 4000f, 4000f);

            // Frees the old textures and leaves satellite null, so ApplyAdjustments creates a
            // fresh texture at the current resolution.
            DestroyTextures();

            // Each stage is caught separately, so a failure logs and leaves that piece unset while
            // the others still build; the mask comes first because ApplyAdjustments uses it for
            // the tint.
            try { BuildWaterMask(384); } catch (Exception e) { Plugin.Log.LogError("Masque eau : " + e); }
            try { relief = BuildRelief(768); } catch (Exception e) { Plugin.Log.LogError("Relief : " + e); }

            // Cleared so an image from a previous Build is not reused when both satellite sources
            // fail.
            satRaw = null;
            try
            {
                // Le satellite vient des photos que le jeu a plaquees sur ses
                // terrains : elles s'alignent exactement sur le monde.
                satRaw = ComposeFromSplats(1536);
                if (satRaw != null)
                {
                    satRes = 1536;
                    satelliteSource = "photos du terrain";
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogError("Satellite (terrain) : " + e);
                satRaw = null;
            }
            // Camera fallback used when no terrain had a full-tile layer (null) or the splat stage
            // threw.
            if (satRaw == null)
                try { satRaw = CameraRender(1536); satRes = 1536; satelliteSource = "vue aérienne"; }
                catch (Exception e) { Plugin.Log.LogError("Satellite (caméra) : " + e); }

            // Runs even when satRaw is still null; in that case it returns at once and satellite
            // stays null.
            ApplyAdjustments();
            Plugin.Log.LogInfo("Carte " + scene + " : " + terrains.Count + " terrains, source satellite = "
                + satelliteSource);
        }

        public void DestroyTextures()
        {
            if (satellite != null) UnityEngine.Object.Destroy(satellite);
            if (relief != null) UnityEngine.Object.Destroy(relief);
            satellite = null;
            relief = null;
        }

        // ---------- terrain ----------

        /// <summary>Hauteur du sol au point donné, NaN si hors de tous les terrains.</summary>
        public float HeightAt(float x, float z)
        {
            // Bounds are inclusive on all four sides. GetInterpolatedHeight takes normalised 0..1
            // coordinates and returns a height relative to the terrain, so the terrain's y is
            // added.
            for (int i = 0; i < terrains.Count; i++)
            {
                var t = terrains[i];
                if (t == null) continue;
                Vector3 p = TPos(t), s = t.terrainData.size;
                if (x < p.x || z < p.z || x > p.x + s.x || z > p.z + s.z) continue;
                return p.y + t.terrainData.GetInterpolatedHeight((x - p.x) / s.x, (z - p.z) / s.z);
            }
            return float.NaN;
        }

        /// <summary>
        /// Same first-containing-terrain lookup as HeightAt; returns straight up outside all
        /// terrains, which gives flat shading there.
        /// </summary>
        Vector3 NormalAt(float x, float z)
        {
            for (int i = 0; i < terrains.Count; i++)
            {
                var t = terrains[i];
                if (t == null) continue;
                Vector3 p = TPos(t), s = t.terrainData.size;
                if (x < p.x || z < p.z || x > p.x + s.x || z > p.z + s.z) continue;
                return t.terrainData.GetInterpolatedNormal((x - p.x) / s.x, (z - p.z) / s.z);
            }
            return Vector3.up;
        }

        /// <summary>Vrai si le point est submergé ou hors de tout terrain.</summary>
        public bool IsWater(float x, float z)
        {
            // A 0.3 margin counts slightly submerged ground as land: with waterY 10, a height of
            // 9.8 is land and 9.6 is water. Points outside every terrain count as water.
            float h = HeightAt(x, z);
            if (float.IsNaN(h)) return true;
            return h < waterY - 0.3f;
        }

        /// <summary>
        /// Samples cell centres. Example: with rect y 0, height 1000 and res 384, row 0 samples z ≈
        /// 1.30 and row 383 samples z ≈ 998.7.
        /// </summary>
        void BuildWaterMask(int res)
        {
            maskRes = res;
            waterMask = new bool[res * res];
            for (int j = 0; j < res; j++)
            {
                float y = worldRect.y + (j + 0.5f) / res * worldRect.height;
                for (int i = 0; i < res; i++)
                {
                    float x = worldRect.x + (i + 0.5f) / res * worldRect.width;
                    waterMask[j * res + i] = IsWater(x, y);
                }
            }
        }

        // ---------- satellite depuis les splatmaps ----------

        Color32[] ComposeFromSplats(int res)
        {
            // Per-terrain lookups filled only for terrains that have a usable layer; a missing
            // entry in cache means the terrain has no photo.
            var cache = new Dictionary<Terrain, Color32[]>();
            var widths = new Dictionary<Terrain, int>();
            var heights = new Dictionary<Terrain, int>();
            var chosen = new Dictionary<Terrain, SplatPrototype>();
            // Plusieurs terrains peuvent partager la même photo :
            // on mémorise chaque photo une seule fois.
            var imgCache = new Dictionary<Texture2D, Color32[]>();
            var imgW = new Dictionary<Texture2D, int>();
            var imgH = new Dictionary<Texture2D, int>();

            foreach (var t in terrains)
            {
                var protos = t.terrainData.splatPrototypes;
                if (protos == null || protos.Length == 0) continue;

                // On cherche, parmi les couches du terrain, une texture de base qui
                // couvre toute la tuile : en général c'est l'orthophoto du sol. Les couches
                // de petite maille (roche, bois, détail) sont ignorées.
                SplatPrototype chosenProto = null;
                Vector3 tsz = t.terrainData.size;
                foreach (var p in protos)
                {
                    if (p == null || p.texture == null) continue;
                    // A layer qualifies only if one tile spans at least 70% of the terrain in both
                    // axes. Among qualifying layers, the one with the largest tile area wins.
                    // Example: on a 1000 by 1000 terrain, a 15-unit rock tile is skipped and a
                    // 1000-unit tile is chosen.
                    if (p.tileSize.x < tsz.x * 0.7f || p.tileSize.y < tsz.z * 0.7f) continue;
                    if (chosenProto == null || p.tileSize.x * p.tileSize.y > chosenProto.tileSize.x * chosenProto.tileSize.y)
                        chosenProto = p;
                }
                if (chosenProto != null)
                {
                    Texture2D src = chosenProto.texture;
                    if (!imgCache.TryGetValue(src, out Color32[] px))
                    {
                        // Read at most 4096 per side; aw and ah are the possibly halved dimensions
                        // the array really has.
                        px = ReadTexture(src, 4096, out int aw, out int ah);
                        imgCache[src] = px;
                        imgW[src] = aw;
                        imgH[src] = ah;
                    }
                    cache[t] = px;
                    widths[t] = imgW[src];
                    heights[t] = imgH[src];
                    chosen[t] = chosenProto;
                }
            }

            // Null tells Build to fall back to the camera render.
            if (cache.Count == 0) return null;

            var buf = new Color32[res * res];
            // Colour for cells that no terrain with a chosen layer covers.
            var none = new Color32(18, 26, 38, 255);
            for (int j = 0; j < res; j++)
            {
                float wy = worldRect.y + (j + 0.5f) / res * worldRect.height;
                for (int i = 0; i < res; i++)
                {
                    float wx = worldRect.x + (i + 0.5f) / res * worldRect.width;
                    Color32 col = none;
                    // Premier terrain = le plus petit = le plus détaillé.
                    for (int t = 0; t < terrains.Count; t++)
                    {
                        var tr = terrains[t];
                        Vector3 p = TPos(tr), s = tr.terrainData.size;
                        if (wx < p.x || wy < p.z || wx > p.x + s.x || wy > p.z + s.z) continue;
                        // A terrain without a chosen layer is passed over, so a larger terrain
                        // underneath can still supply the colour.
                        if (!cache.TryGetValue(tr, out Color32[] px)) continue;

                        var proto = chosen[tr];
                        // The tile offset is added in world units, then the value is divided by
                        // the tile size; the floor subtraction wraps it into [0, 1). Example: 250
                        // units into the terrain with offset 0 and tile 1000 gives u = 0.25, and
                        // with a 4096-wide image fx = 1023.5.
                        float u = (wx - p.x + proto.tileOffset.x) / proto.tileSize.x;
                        float v = (wy - p.z + proto.tileOffset.y) / proto.tileSize.y;
                        u -= Mathf.Floor(u);
                        v -= Mathf.Floor(v);
                        int iw = widths[tr], ih = heights[tr];
                        // The half-texel shift aligns sample positions with texel centres before
                        // bilinear filtering.
                        col = Bilinear(px, iw, ih, u * iw - 0.5f, v * ih - 0.5f);
                        break;
                    }
                    buf[j * res + i] = col;
                }
            }
            return buf;
        }

        /// <summary>
        /// Indices are clamped, so samples beyond an edge repeat the edge texel instead of
        /// wrapping. Example: fx = -0.3 gives x0 = 0 and tx = 0. The result is always opaque.
        /// </summary>
        static Color32 Bilinear(Color32[] px, int w, int h, float fx, float fy)
        {
            int x0 = Mathf.Clamp((int)Mathf.Floor(fx), 0, w - 1), y0 = Mathf.Clamp((int)Mathf.Floor(fy), 0, h - 1);
            int x1 = Mathf.Min(x0 + 1, w - 1), y1 = Mathf.Min(y0 + 1, h - 1);
            float tx = Mathf.Clamp01(fx - x0), ty = Mathf.Clamp01(fy - y0);
            Color32 a = px[y0 * w + x0], b = px[y0 * w + x1], c = px[y1 * w + x0], d = px[y1 * w + x1];
            return new Color32(
                (byte)Mathf.Lerp(Mathf.Lerp(a.r, b.r, tx), Mathf.Lerp(c.r, d.r, tx), ty),
                (byte)Mathf.Lerp(Mathf.Lerp(a.g, b.g, tx), Mathf.Lerp(c.g, d.g, tx), ty),
                (byte)Mathf.Lerp(Mathf.Lerp(a.b, b.b, tx), Mathf.Lerp(c.b, d.b, tx), ty),
                255);
        }

        // ---------- lecture de texture (GPU -> CPU) ----------

        /// <summary>Lit une texture quelle que soit sa compression ou son illisibilité.</summary>
        public static Color32[] ReadTexture(Texture src, int maxSize, out int w, out int h, bool alpha = false)
        {
            w = src.width; h = src.height;
            // Both sides are halved together until both fit, which keeps the aspect ratio: 8192 by
            // 4096 with a limit of 4096 becomes 4096 by 2048.
            while (w > maxSize || h > maxSize) { w /= 2; h /= 2; }

            // Blitting on the GPU into a temporary render target lets compressed or CPU-unreadable
            // textures be read back, resized to w by h in the same step.
            RenderTexture rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // ReadPixels reads from the active render texture, so the previous one is saved here
            // and restored afterwards.
            RenderTexture prev = RenderTexture.active;
            Graphics.Blit(src, rt);
            RenderTexture.active = rt;
            // Without alpha, RGB24 is used and GetPixels32 returns every alpha as 255.
            var tex = new Texture2D(w, h, alpha ? TextureFormat.RGBA32 : TextureFormat.RGB24, false);
            tex.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            tex.Apply(false, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);

            Color32[] px = tex.GetPixels32();
            UnityEngine.Object.Destroy(tex);
            return px;
        }

        // ---------- ajustements : contraste automatique + lisibilité de l'eau ----------

        public void ApplyAdjustments()
        {
            // With no raw image the method does nothing, and any existing satellite texture is
            // left unchanged.
            if (satRaw == null) return;
            int n = satRaw.Length;

            // Histogramme échantillonné sur la luminance.
            int[] hist = new int[256];
            int count = 0;
            // Every fifth pixel is sampled. Luminance uses integer weights 3/6/1 over 10, so the
            // index stays within 0..255 (255 * 10 / 10 = 255).
            for (int k = 0; k < n; k += 5)
            {
                Color32 c = satRaw[k];
                hist[(c.r * 3 + c.g * 6 + c.b) / 10]++;
                count++;
            }
            // On ignore 2% d'ombres et 1% de hautes lumières pour ne pas se
            // laisser tirer par une vague trop blanche ou un mur trop noir.
            int lo = 0, hi = 255, acc = 0;
            // lo becomes the first level at which the cumulative count passes 2% of the samples;
            // hi is found the same way from the top at 1%.
            for (int v = 0; v < 256; v++) { acc += hist[v]; if (acc > count * 0.02f) { lo = v; break; } }
            acc = 0;
            for (int v = 255; v >= 0; v--) { acc += hist[v]; if (acc > count * 0.01f) { hi = v; break; } }
            if (hi - lo < 20) { lo = 0; hi = 255; } // image quasi uniforme : pas d'étirement

            byte[] remap = new byte[256];
            // Example: lo 20, hi 220, brightness 1.15; level 120 maps to x = 0.5, then 0.5^0.87 ≈
            // 0.547, and the byte cast gives 139.
            float scale = 1f / Mathf.Max(1f, hi - lo);
            float gamma = 1f / Mathf.Clamp(brightness, 0.4f, 2.5f);
            for (int v = 0; v < 256; v++)
            {
                float x = Mathf.Clamp01((v - lo) * scale);
                remap[v] = (byte)(Mathf.Pow(x, gamma) * 255f);
            }

            var buf = new Color32[n];
            var tint = new Color32(40, 120, 190, 255);
            for (int j = 0; j < satRes; j++)
            {
                // Nearest mask cell for this row: with satRes 1536 and maskRes 384, four pixels
                // share a cell, so row 1000 reads mask row 250.
                int mj = Mathf.Min(maskRes - 1, j * maskRes / satRes);
                for (int i = 0; i < satRes; i++)
                {
                    int idx = j * satRes + i;
                    Color32 c = satRaw[idx];
                    c.r = remap[c.r]; c.g = remap[c.g]; c.b = remap[c.b];
                    c.a = 255;
                    // Water pixels are blended 45% toward the blue tint after the contrast
                    // stretch, so the tint itself is not stretched.
                    if (tintWater && waterMask != null && waterMask[mj * maskRes + Mathf.Min(maskRes - 1, i * maskRes / satRes)])
                        c = Color32.Lerp(c, tint, 0.45f);
                    buf[idx] = c;
                }
            }

            // The texture is created once and rewritten on later calls; only DestroyTextures
            // forces a new one.
            if (satellite == null)
            {
                satellite = new Texture2D(satRes, satRes, TextureFormat.RGB24, false);
                satellite.wrapMode = TextureWrapMode.Clamp;
                satellite.hideFlags = HideFlags.DontSave;
            }
            satellite.SetPixels32(buf);
            satellite.Apply(false, false);
        }

        // ---------- relief (carte de réserve) ----------

        Texture2D BuildRelief(int res)
        {
            // Colouring works as follows. Cells outside all terrains are deep blue. Underwater
            // cells blend from shallow to deep over 0..25 units of depth. Land blends low to mid
            // over the first 150 units above waterY, then mid to peak up to 250 units. Example: 75
            // units up gives alt 0.3, halfway from low to mid.
            var tex = new Texture2D(res, res, TextureFormat.RGB24, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.DontSave;
            var buf = new Color32[res * res];
            var sun = new Vector3(-0.5f, 0.8f, 0.4f).normalized;
            var deep = new Color(0.10f, 0.32f, 0.58f);
            var shallow = new Color(0.35f, 0.66f, 0.86f);
            var low = new Color(0.62f, 0.74f, 0.45f);
            var mid = new Color(0.72f, 0.55f, 0.38f);
            var peak = new Color(0.96f, 0.95f, 0.92f);

            for (int j = 0; j < res; j++)
            {
                float y = worldRect.y + (j + 0.5f) / res * worldRect.height;
                for (int i = 0; i < res; i++)
                {
                    float x = worldRect.x + (i + 0.5f) / res * worldRect.width;
                    float h = HeightAt(x, y);
                    Color col;
                    if (float.IsNaN(h)) col = deep;
                    else if (h < waterY)
                    {
                        float d = Mathf.Clamp01((waterY - h) / 25f);
                        col = Color.Lerp(shallow, deep, d);
                    }
                    else
                    {
                        float alt = Mathf.Clamp01((h - waterY) / 250f);
                        col = alt < 0.6f ? Color.Lerp(low, mid, alt / 0.6f) : Color.Lerp(mid, peak, (alt - 0.6f) / 0.4f);
                        Vector3 n = NormalAt(x, y);
                        // The sun term scales land colour between 0.6 and 1.15, so slopes facing
                        // away from the sun darken and slopes facing it brighten.
                        col *= Mathf.Clamp01(Vector3.Dot(n, sun)) * 0.55f + 0.6f;
                        // Bande côtière claire : lisibilité des rives.
                        if (h - waterY < 1.5f) col = Color.Lerp(col, new Color(0.95f, 0.9f, 0.7f), 0.5f);
                    }
                    // Color values go into the Color32 buffer by implicit conversion.
                    col.a = 1f;
                    buf[j * res + i] = col;
                }
            }
            tex.SetPixels32(buf);
            tex.Apply(false, false);
            return tex;
        }

        // ---------- repli : vue aérienne rendue par la caméra ----------

        Color32[] CameraRender(int res)
        {
            // The original active state of each terrain GameObject is recorded once, along with
            // each terrain's enabled flag. Then all are forced on so the camera can see them. topY
            // is at least 500 above water and reaches the highest terrain top in real world y.
            var active = new Dictionary<GameObject, bool>();
            var enabled = new Dictionary<Terrain, bool>();
            float topY = waterY + 500f;
            foreach (var t in terrains)
            {
                if (!active.ContainsKey(t.gameObject)) active[t.gameObject] = t.gameObject.activeSelf;
                enabled[t] = t.enabled;
                t.gameObject.SetActive(true);
                t.enabled = true;
                topY = Mathf.Max(topY, t.transform.position.y + t.terrainData.size.y);
            }
            bool fog = RenderSettings.fog;
            // Fog is switched off so distant ground is not tinted by fog.
            RenderSettings.fog = false;

            var go = new GameObject("CircuitCreator_MapCam");
            var rt = new RenderTexture(res, res, 24, RenderTextureFormat.ARGB32);
            try
            {
                var cam = go.AddComponent<Camera>();
                // Disabled so the camera draws only through the explicit Render call.
                cam.enabled = false;
                cam.orthographic = true;
                // With aspect 1, a half-height orthographic size covers exactly the square
                // worldRect.
                cam.orthographicSize = worldRect.height * 0.5f;
                cam.aspect = 1f;
                cam.clearFlags = CameraClearFlags.SolidColor;
                cam.backgroundColor = new Color(0.08f, 0.22f, 0.40f);
                // Couche 5 (interface) exclue.
                cam.cullingMask = ~(1 << 5);
                float camY = topY + 200f;
                // off is added back because worldRect is origin-relative while the camera lives in
                // real world space.
                cam.transform.position = new Vector3(worldRect.center.x + off.x, camY, worldRect.center.y + off.z);
                // Pitched 90° to look straight down with +z at the top of the view. Texture row 0
                // is the bottom row, so rows run in increasing z like satRaw.
                cam.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                cam.nearClipPlane = 1f;
                // The far plane reaches from the camera down to 2000 units below the water level.
                cam.farClipPlane = camY - waterY + 2000f;
                cam.targetTexture = rt;
                cam.Render();
                cam.targetTexture = null;
                // A limit of res means the render target is read at full size, so the returned
                // dimensions are not needed.
                return ReadTexture(rt, res, out _, out _);
            }
            finally
            {
                // Cleanup and restoration sit in finally so fog, terrain flags and object states
                // come back even if rendering throws. Objects are keyed by GameObject, so a shared
                // object gets its first recorded state back.
                UnityEngine.Object.Destroy(go);
                rt.Release();
                UnityEngine.Object.Destroy(rt);
                RenderSettings.fog = fog;
                foreach (var kv in enabled) if (kv.Key != null) kv.Key.enabled = kv.Value;
                foreach (var kv in active) if (kv.Key != null) kv.Key.SetActive(kv.Value);
            }
        }
    }
}
