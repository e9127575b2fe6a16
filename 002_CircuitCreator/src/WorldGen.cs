/*
 * Builds a playable terrain around the lakes from downloaded elevation and satellite tiles, in
 * phases driven by Status. Start works out the tile rectangles and requests them through
 * TileFetcher. Update, called each frame on the main thread, counts arrivals, decodes the PNGs a
 * few per frame, then starts Compute on a background thread that fills heights, water, minY, maxY
 * and imagery. Once Status is Ready, ApplyToScene turns those shared arrays into a Unity Terrain
 * with walls, hides the base scene's terrains and places the boat. The run counter ties each
 * download callback to the generation that asked for it, so Cancel or a new Start silences stale
 * ones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using BepInEx;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>
    /// Construit l'environnement extérieur autour des lacs à partir de données d'altitude et d'image satellite réelles.
    /// Le téléchargement puis le décodage des images sont répartis sur les frames dans Update, le calcul de la
    /// grille se fait dans un thread, puis ApplyToScene crée le terrain.
    /// </summary>
    public static class WorldGen
    {
        /// <summary>
        /// Busy covers the three in-progress states; Ready and Failed stay until the next Start or
        /// Cancel changes Status.
        /// </summary>
        public enum State { Idle, Downloading, Decoding, Computing, Ready, Failed }
        public static State Status = State.Idle;
        public static string Message = "";
        public static float Progress;
        public static bool Busy { get { return Status == State.Downloading || Status == State.Decoding || Status == State.Computing; } }

        /// <summary>
        /// Start stores a clone, so later edits to the caller's object do not change a generation
        /// already under way.
        /// </summary>
        public static WorldPlace Place;
        /// <summary>Remis à false en cas d'annulation ou d'échec de la génération.</summary>
        public static bool ApplyOnNextLake;
        /// <summary>Lieu dont le monde est actuellement chargé (null : monde de base).</summary>
        public static string ActiveId;
        /// <summary>Maintient le monde chargé même hors des lacs. Remis à false en quittant les lacs.</summary>
        public static bool StayActive;

        // résolution adaptative selon la taille du lieu
        private static int N;
        /// <summary>
        /// M is the side in pixels of the resampled satellite texture, and S the side of the square
        /// in metres. N, set beside them in Start, is the heightmap resolution, 513 or 1025, the
        /// power-of-two-plus-one form that Unity terrains take.
        /// </summary>
        private static int M;
        private static float S;
        /// <summary>
        /// Slippy-map zoom levels of the elevation tiles and of the imagery tiles.
        /// </summary>
        private static int zE, zI;
        /// <summary>
        /// Inclusive tile index bounds per layer at its own zoom: x0,y0 is the north-west tile and
        /// x1,y1 the south-east one.
        /// </summary>
        private static int ex0, ey0, ex1, ey1, ix0, iy0, ix1, iy1;
        /// <summary>
        /// Packs x into the high 32 bits and y, as unsigned, into the low 32 bits, so a negative y
        /// cannot spill into x. Example: (3,5) becomes 3&lt;&lt;32 | 5.
        /// </summary>
        private static long K(int x, int y) { return ((long)x << 32) | (uint)y; }

        // phase 1 : téléchargements (thread principal)
        private static Dictionary<long, byte[]> demBytes, imgBytes;
        /// <summary>
        /// received counts every callback, failures included, and failed counts those that returned
        /// null; expected covers both layers.
        /// </summary>
        private static int expected, received, failed;

        // phase 2 : décodage PNG -> pixels, réparti sur les frames (Texture2D requis pour LoadImage)
        private static Dictionary<long, Color32[]> demPix, imgPix;
        /// <summary>
        /// Keys still to decode; Update takes them from the end of each list.
        /// </summary>
        private static List<long> toDecodeDem, toDecodeImg;

        // phase 3 : calcul en thread
        private static float[] heights;
        private static Color32[] imagery;
        private static float minY, maxY;
        private static bool[] water;
        /// <summary>
        /// Compute writes these on the worker thread and Update reads them on the main thread.
        /// </summary>
        private static volatile bool workerDone;
        private static volatile string workerError;
        /// <summary>
        /// The last computing thread. A cancelled one still runs on the shared fields, so a new
        /// generation waits for it to end before starting its own.
        /// </summary>
        private static Thread worker;
        /// <summary>
        /// Start and Cancel both increment it. Each callback compares its captured value against it
        /// and drops its data once a newer generation exists.
        /// </summary>
        private static int run; // identifiant de génération (annulation)

        // phase 4 : terrain
        public static GameObject Root;

        // ---------- Téléchargement ----------

        public static void Start(WorldPlace place)
        {
            // Any callback still pending from an earlier generation now fails the myRun check.
            run++;
            Place = place.Clone();
            // Size is clamped to 1–10 km and turned into metres. Example: 4 km gives S = 4000, so
            // N = 1025; 2 km gives N = 513.
            S = Mathf.Clamp(place.sizeKm, 1f, 10f) * 1000f;
            N = S <= 3000f ? 513 : 1025;
            M = 2048;
            double lat = place.lat, lon = place.lon;
            // Elevation aims at S/1024 metres per pixel within zooms 8–14, and imagery at S/M
            // metres per pixel within zooms 10–17.
            zE = Geo.ZoomFor(lat, S / 1024.0, 8, 14);
            zI = Geo.ZoomFor(lat, S / (double)M, 10, 17);
            // emprise en tuiles du carré du lieu, avec une marge de 5 %
            double halfLat = S / 2.0 / 111320.0 * 1.05;
            // 111320 m per degree of latitude, scaled by cos(lat) for longitude because meridians
            // converge.
            double halfLon = S / 2.0 / (111320.0 * Math.Cos(lat * Math.PI / 180.0)) * 1.05;
            // Returns [xmin, ymin, xmax, ymax] tile indices at zoom z. The north edge (lat +
            // halfLat) gives the smallest row, as in Web Mercator pixel space.
            Func<int, int[]> xyrect = delegate (int z) {
                return new[] {
                    (int)Math.Floor(Geo.LonToPx(lon - halfLon, z) / 256.0),
                    (int)Math.Floor(Geo.LatToPx(lat + halfLat, z) / 256.0),
                    (int)Math.Floor(Geo.LonToPx(lon + halfLon, z) / 256.0),
                    (int)Math.Floor(Geo.LatToPx(lat - halfLat, z) / 256.0),
                };
            };
            var eb = xyrect(zE);
            var ib = xyrect(zI);
            // Caps imagery at 400 tiles by stepping the zoom down, but never below 10. Example:
            // 25×20 = 500 tiles drops one zoom, which roughly quarters the count.
            while ((ib[2] - ib[0] + 1) * (ib[3] - ib[1] + 1) > 400 && zI > 10)
            {
                zI--;
                ib = xyrect(zI);
            }
            ex0 = eb[0]; ey0 = eb[1]; ex1 = eb[2]; ey1 = eb[3];
            ix0 = ib[0]; iy0 = ib[1]; ix1 = ib[2]; iy1 = ib[3];
            demBytes = new Dictionary<long, byte[]>();
            imgBytes = new Dictionary<long, byte[]>();
            // Example: 3×3 elevation tiles plus 12×12 imagery tiles gives expected = 153.
            expected = (ex1 - ex0 + 1) * (ey1 - ey0 + 1) + (ix1 - ix0 + 1) * (iy1 - iy0 + 1);
            received = 0;
            failed = 0;
            Status = State.Downloading;
            Message = "Téléchargement des données…";
            Progress = 0f;
            int myRun = run;
            for (int y = ey0; y <= ey1; y++)
            {
                for (int x = ex0; x <= ex1; x++)
                {
                    long k = K(x, y);
                    // A tile already on disk calls back at once inside Get, so received can rise
                    // while this loop is still running.
                    TileFetcher.Get(TileLayer.Elevation, zE, x, y, delegate (byte[] b) {
                        if (myRun != run) return;
                        // k is declared inside the loop, so each delegate keeps its own tile key.
                        demBytes[k] = b; received++;
                        if (b == null) failed++;
                    });
                }
            }
            for (int y = iy0; y <= iy1; y++)
            {
                for (int x = ix0; x <= ix1; x++)
                {
                    long k = K(x, y);
                    TileFetcher.Get(TileLayer.Imagery, zI, x, y, delegate (byte[] b) {
                        if (myRun != run) return;
                        imgBytes[k] = b; received++;
                        if (b == null) failed++;
                    });
                }
            }
            // Logs the place, its zooms and the tile count, to help diagnose a slow or failed run.
            Plugin.Log.LogInfo(string.Format("Monde : {0} ({1},{2}) {3} km, altitude z{4}, photos z{5}, {6} tuiles",
                place.name, Geo.Fmt(lat), Geo.Fmt(lon), place.sizeKm, zE, zI, expected));
        }

        public static void Cancel()
        {
            // The bump makes callbacks from downloads still in flight ignore their data.
            // ClearQueue only forgets queued requests, so active downloads finish and still fill
            // the disk cache. A Compute thread that is already running is not stopped.
            run++;
            TileFetcher.ClearQueue();
            Status = State.Idle;
            Message = "";
            ApplyOnNextLake = false;
        }

        // ---------- Suivi (thread principal) ----------

        public static void Update()
        {
            // Each call advances at most one phase.
            switch (Status)
            {
                case State.Downloading:
                    // Downloading fills 0–0.7 of the bar. Example: 76 of 153 tiles gives about
                    // 0.35.
                    Progress = expected > 0 ? 0.7f * received / expected : 0f;
                    Message = "Téléchargement " + received + " / " + expected + " tuiles";
                    // received includes failures, so this fires even when tiles are missing. Only
                    // a complete lack of elevation aborts; missing imagery shows as flat colour
                    // through ImgAt.
                    if (received >= expected)
                    {
                        int ok = 0;
                        foreach (var b in demBytes.Values) if (b != null) ok++;
                        if (ok == 0)
                        {
                            Fail("Impossible de télécharger l'altitude (connexion Internet ?) " + TileFetcher.LastError);
                            break;
                        }
                        demPix = new Dictionary<long, Color32[]>();
                        imgPix = new Dictionary<long, Color32[]>();
                        // The key lists include tiles whose bytes are null; decoding skips them.
                        toDecodeDem = new List<long>(demBytes.Keys);
                        toDecodeImg = new List<long>(imgBytes.Keys);
                        Status = State.Decoding;
                    }
                    break;

                case State.Decoding:
                {
                    // décode quelques PNG par frame pour garder le jeu fluide
                    float t0 = Time.realtimeSinceStartup;
                    // A 30 ms real-time budget per frame, checked after each PNG, so at least one
                    // PNG is decoded per frame while any remain.
                    while (Time.realtimeSinceStartup - t0 < 0.030f && (toDecodeDem.Count > 0 || toDecodeImg.Count > 0))
                    {
                        // All elevation tiles are decoded before any imagery tile.
                        bool dem = toDecodeDem.Count > 0;
                        var list = dem ? toDecodeDem : toDecodeImg;
                        long k = list[list.Count - 1];
                        list.RemoveAt(list.Count - 1);
                        byte[] b = dem ? demBytes[k] : imgBytes[k];
                        if (b != null)
                        {
                            // Decoding happens here on the main thread because Texture2D and
                            // LoadImage are Unity objects. GetPixels32 copies the pixels into a
                            // plain array that the worker thread can read.
                            var t = new Texture2D(2, 2, dem ? TextureFormat.ARGB32 : TextureFormat.RGB24, false, true);
                            // Only 256×256 tiles are kept. A failed decode or any other size
                            // leaves the key out, which DemAt reads as NaN and ImgAt as the
                            // fallback colour.
                            if (t.LoadImage(b) && t.width == 256 && t.height == 256)
                                (dem ? demPix : imgPix)[k] = t.GetPixels32();
                            // Destroyed right after copying, so no decoded textures pile up.
                            UnityEngine.Object.Destroy(t);
                        }
                    }
                    int total = demBytes.Count + imgBytes.Count;
                    int rest = toDecodeDem.Count + toDecodeImg.Count;
                    // Decoding fills 0.7–0.8 of the bar.
                    Progress = 0.7f + 0.1f * (total - rest) / Mathf.Max(1, total);
                    Message = "Préparation des images…";
                    // Waits for any earlier worker, including one from a cancelled run, because it
                    // writes the same static result fields.
                    if (rest == 0 && (worker == null || !worker.IsAlive))
                    {
                        // The compressed bytes are no longer needed once all pixels are decoded.
                        demBytes = null;
                        imgBytes = null;
                        Status = State.Computing;
                        Message = "Construction du relief…";
                        workerDone = false;
                        workerError = null;
                        // A background thread does not keep the process alive on exit.
                        var th = worker = new Thread(Compute);
                        th.IsBackground = true;
                        th.Start();
                    }
                    break;
                }

                case State.Computing:
                    // Compute reports no progress, so the bar creeps up at 5% per second and stops
                    // at 0.98.
                    Progress = Mathf.Min(0.98f, Progress + Time.unscaledDeltaTime * 0.05f);
                    if (workerDone)
                    {
                        // The pixel dictionaries are dropped only after the worker has stopped
                        // reading them.
                        demPix = null;
                        imgPix = null;
                        if (workerError != null) { Fail("Erreur de calcul : " + workerError); break; }
                        Status = State.Ready;
                        Progress = 1f;
                        Message = "Prêt !";
                    }
                    break;
            }
        }

        /// <summary>
        /// Clearing ApplyOnNextLake stops a failed world from being applied later.
        /// </summary>
        private static void Fail(string msg)
        {
            Status = State.Failed;
            Message = msg;
            ApplyOnNextLake = false;
            Plugin.Log.LogError("Monde : " + msg);
        }

        // ---------- Calculs (thread) ----------

        private static float DemAt(double px, double py)
        {
            // px and py are global pixel coordinates at zoom zE. Example: px = 70000 gives tile
            // 273 and local x 112, clamped to 0–255.
            int tx = (int)Math.Floor(px / 256.0), ty = (int)Math.Floor(py / 256.0);
            Color32[] t;
            // NaN marks a tile that is missing or could not be decoded.
            if (!demPix.TryGetValue(K(tx, ty), out t)) return float.NaN;
            int lx = (int)(px - tx * 256), ly = (int)(py - ty * 256);
            lx = Math.Max(0, Math.Min(255, lx));
            ly = Math.Max(0, Math.Min(255, ly));
            // GetPixels32 starts at the bottom row, while tile rows start at the top, so the row
            // index is flipped.
            var c = t[(255 - ly) * 256 + lx]; // Unity : ligne 0 en bas
            // Terrarium decoding in metres. Example: r = 128, g = 100, b = 0 gives 32768 + 100 −
            // 32768 = 100 m.
            return c.r * 256f + c.g + c.b / 256f - 32768f; // pixel Terrarium, réel
        }

        private static float DemBilinear(double px, double py)
        {
            // The half-pixel shift makes samples fall on pixel centres; fx and fy are the blend
            // weights between the four surrounding pixels.
            double vx = px - 0.5, vy = py - 0.5;
            double bx = Math.Floor(vx), by = Math.Floor(vy);
            float fx = (float)(vx - bx), fy = (float)(vy - by);
            float v00 = DemAt(bx, by), v10 = DemAt(bx + 1, by), v01 = DemAt(bx, by + 1), v11 = DemAt(bx + 1, by + 1);
            // Next to a missing tile, the first valid corner is used unblended; with none valid
            // the height is 0.
            if (float.IsNaN(v00) || float.IsNaN(v10) || float.IsNaN(v01) || float.IsNaN(v11))
            {
                float any = !float.IsNaN(v00) ? v00 : !float.IsNaN(v10) ? v10 : !float.IsNaN(v01) ? v01 : v11;
                return float.IsNaN(any) ? 0f : any;
            }
            return Mathf.Lerp(Mathf.Lerp(v00, v10, fx), Mathf.Lerp(v01, v11, fx), fy);
        }

        /// <summary>
        /// Nearest-pixel lookup; a missing tile returns a fixed grey-green.
        /// </summary>
        private static Color32 ImgAt(double px, double py)
        {
            int tx = (int)Math.Floor(px / 256.0), ty = (int)Math.Floor(py / 256.0);
            Color32[] t;
            if (!imgPix.TryGetValue(K(tx, ty), out t)) return new Color32(70, 80, 70, 255);
            int lx = Math.Max(0, Math.Min(255, (int)(px - tx * 256)));
            int ly = Math.Max(0, Math.Min(255, (int)(py - ty * 256)));
            return t[(255 - ly) * 256 + lx];
        }

        /// <summary>
        /// Runs on the worker thread. Any exception becomes workerError, and workerDone is set
        /// afterwards in every case, so Update can always leave Computing.
        /// </summary>
        private static void Compute()
        {
            try
            {
            double lat = Place.lat, lon = Place.lon;
            // mètres vers degrés (approximation locale)
            double mLat = 111320.0;
            double mLon = 111320.0 * Math.Cos(lat * Math.PI / 180.0);
            // Metres between grid points. Example: 4000 / 1024 ≈ 3.9 m.
            float cell = S / (N - 1);

            // 1. hauteurs réelles sur la grille
            float[] raw = new float[N * N];
            for (int j = 0; j < N; j++)
            {
                // Row j spans from the south edge (j = 0) to the north edge of the square. This
                // matches Unity terrain rows, which run along +z.
                double py = Geo.LatToPx(lat + (j / (double)(N - 1) - 0.5) * S / mLat, zE);
                for (int i = 0; i < N; i++)
                {
                    double lonp = lon + (i / (double)(N - 1) - 0.5) * S / mLon;
                    raw[j * N + i] = DemBilinear(Geo.LonToPx(lonp, zE), py);
                }
            }
            // niveau du lac = altitude réelle au centre
            float lakeRaw = raw[(N / 2) * N + N / 2];
            // Centre heights under 1 m, including sea level and missing data read as 0, are
            // treated as 0. waterOffset then raises or lowers the level.
            float level = lakeRaw < 1f ? 0f : lakeRaw;
            level += Place.waterOffset;
            // carte d'eau : ce qui est sous le niveau
            water = new bool[N * N];
            // Cells up to 1 m above the level also count as water.
            for (int k = 0; k < raw.Length; k++) water[k] = raw[k] <= level + 1.0f;
            // distance à la terre (2 passes), en cellules, pour répartir la pente douce des rives
            float[] dist = new float[N * N];
            // Land is 0 and water starts as infinite; the two raster passes below turn this into
            // an approximate distance to the nearest land, in cells.
            for (int k = 0; k < dist.Length; k++) dist[k] = water[k] ? 1e9f : 0f;
            // Forward pass: takes the left, previous-row and both previous-row diagonal
            // neighbours, adding 1 for a straight step and 1.414 for a diagonal one.
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                {
                    int k = j * N + i;
                    if (dist[k] == 0) continue;
                    float v = dist[k];
                    if (i > 0) v = Math.Min(v, dist[k - 1] + 1f);
                    if (j > 0) v = Math.Min(v, dist[k - N] + 1f);
                    if (i > 0 && j > 0) v = Math.Min(v, dist[k - N - 1] + 1.414f);
                    if (i < N - 1 && j > 0) v = Math.Min(v, dist[k - N + 1] + 1.414f);
                    dist[k] = v;
                }
            // Backward pass with the mirrored neighbours, so distances spread from every
            // direction.
            for (int j = N - 1; j >= 0; j--)
                for (int i = N - 1; i >= 0; i--)
                {
                    int k = j * N + i;
                    if (dist[k] == 0) continue;
                    float v = dist[k];
                    if (i < N - 1) v = Math.Min(v, dist[k + 1] + 1f);
                    if (j < N - 1) v = Math.Min(v, dist[k + N] + 1f);
                    if (i < N - 1 && j < N - 1) v = Math.Min(v, dist[k + N + 1] + 1.414f);
                    if (i > 0 && j < N - 1) v = Math.Min(v, dist[k + N - 1] + 1.414f);
                    dist[k] = v;
                }
            // 2. hauteurs relatives au niveau de l'eau, fond toujours immergé
            heights = new float[N * N];
            minY = float.MaxValue;
            maxY = float.MinValue;
            for (int k = 0; k < raw.Length; k++)
            {
                float h = raw[k] - level;
                if (water[k])
                {
                    // Depth starts at 1.8 m on the shore and grows by 0.12 m per metre from land,
                    // up to 15 m. Example: 50 m out gives 1.8 + 6 = 7.8 m.
                    float depth = Mathf.Clamp(1.8f + dist[k] * cell * 0.12f, 1.8f, 15f);
                    // Min keeps the real bed where it is already deeper than the shaped slope.
                    h = Math.Min(h, -depth); // toujours immergé (le fond suit la pente dans l'eau)
                }
                heights[k] = h;
                if (h < minY) minY = h;
                if (h > maxY) maxY = h;
            }
            // Keeps at least a 2 m range, so the terrain height and the 1/(maxY − minY) in
            // ApplyToScene stay finite.
            if (maxY - minY < 2f) maxY = minY + 2f;
            // 3. image satellite rééchantillonnée sur le carré du terrain
            imagery = new Color32[M * M];
            for (int r = 0; r < M; r++)
            {
                // Samples pixel centres; row 0 lies at the south edge, matching the bottom-up row
                // order of SetPixels32.
                double py = Geo.LatToPx(lat + ((r + 0.5) / M - 0.5) * S / mLat, zI);
                for (int c = 0; c < M; c++)
                {
                    double lonp = lon + ((c + 0.5) / M - 0.5) * S / mLon;
                    imagery[r * M + c] = ImgAt(Geo.LonToPx(lonp, zI), py);
                }
            }
            } catch (Exception e) { workerError = e.Message; }
            // Set after the catch, so it runs both on success and on error.
            workerDone = true;
        }

        // ---------- Application ----------

        /// <summary>Crée le terrain, les bordures et l'eau aux dimensions du lieu. Nécessite l'état Ready.</summary>
        public static string ApplyToScene()
        {
            // Returns an error message, or null on success.
            if (Status != State.Ready || heights == null) return "Données du lieu non prêtes.";
            Vector3 off = CourseBuilder.OriginOffset;
            // 0. désactiver les gestionnaires de terrain et les terrains de la scène de base
            foreach (var occ in UnityEngine.Object.FindObjectsOfType<TerrainOccluderManager>()) occ.enabled = false;
            foreach (var mb in UnityEngine.Object.FindObjectsOfType<MultiTerrainBoost>()) mb.enabled = false;
            // Cleared before the search, then set to the new terrain in step 5.
            WorldMap.Override = null;
            // A terrain whose parent is a top-level object without a CourseManager has that whole
            // parent hidden; otherwise only the terrain itself is hidden.
            foreach (var t in WorldMap.FindSceneTerrains())
            {
                var root = t.transform.parent;
                if (root != null && root.parent == null && root.GetComponent<CourseManager>() == null)
                    root.gameObject.SetActive(false);
                else
                    t.gameObject.SetActive(false);
            }
            // 1. données terrain
            var td = new TerrainData();
            td.heightmapResolution = N;
            td.size = new Vector3(S, maxY - minY, S);
            float[,] hs = new float[N, N];
            // Heights are normalised to 0–1 over minY..maxY. Example: minY −15 and maxY 185 map a
            // 0 m cell to 0.075. Unity indexes SetHeights as [row along z, column along x].
            float inv = 1f / (maxY - minY);
            for (int j = 0; j < N; j++)
                for (int i = 0; i < N; i++)
                    hs[j, i] = (heights[j * N + i] - minY) * inv;
            td.SetHeights(0, 0, hs);
            var tex = new Texture2D(M, M, TextureFormat.RGB24, true);
            tex.SetPixels32(imagery);
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.anisoLevel = 4;
            // Mipmaps are built and the texture kept readable, which Compress needs.
            tex.Apply(true, false);
            tex.Compress(true);
            tex.name = "Satellite_" + Place.Id;
            // A tile size of S×S stretches one copy of the image over the whole terrain.
            var proto = new SplatPrototype { texture = tex, tileSize = new Vector2(S, S), tileOffset = Vector2.zero };
            td.splatPrototypes = new[] { proto };
            // alphamap à une seule couche
            td.alphamapResolution = 16;
            float[,,] am = new float[16, 16, 1];
            for (int j = 0; j < 16; j++)
                for (int i = 0; i < 16; i++) am[j, i, 0] = 1f;
            td.SetAlphamaps(0, 0, am);
            td.baseMapResolution = 1024;
            // 2. racine et terrain
            Root = new GameObject("CircuitCreator_Monde");
            var tgo = Terrain.CreateTerrainGameObject(td);
            tgo.name = "Terrain_" + Place.name;
            tgo.transform.SetParent(Root.transform, false);
            var terrain = tgo.GetComponent<Terrain>();
            terrain.heightmapPixelError = 3f;
            terrain.basemapDistance = 2000f;
            // Root sits at the horizontal origin offset. The terrain is shifted by −S/2 so its
            // centre is Root's origin, and raised to minY so a height of 0 is the water level.
            Root.transform.position = new Vector3(off.x, 0f, off.z);
            tgo.transform.localPosition = new Vector3(-S / 2f, minY, -S / 2f);
            // 3. bordures (murs invisibles de 20 m d'épaisseur, 4 côtés)
            float wallH = 400f, th = 20f;
            // Each wall is centred th/2 outside an edge. The north and south walls are S + 2·th
            // long so they close the corners, and each spans 200 m above and below Root.
            AddWall(new Vector3(0f, 0f, S / 2f + th / 2f), new Vector3(S + 2 * th, wallH, th));
            AddWall(new Vector3(0f, 0f, -S / 2f - th / 2f), new Vector3(S + 2 * th, wallH, th));
            AddWall(new Vector3(S / 2f + th / 2f, 0f, 0f), new Vector3(th, wallH, S + 2 * th));
            AddWall(new Vector3(-S / 2f - th / 2f, 0f, 0f), new Vector3(th, wallH, S + 2 * th));
            CourseBuilder.FollowOrigin(Root, true);
            // 4. eau : couverture élargie pour ne jamais laisser un vide quelle que soit la taille
            var wet = GameObject.Find("WaterProDaytime");
            // Scales the water plane to 1.2 S so it covers the whole square.
            if (wet != null) wet.transform.localScale = new Vector3(S * 1.2f, wet.transform.localScale.y, S * 1.2f);
            // 5. terrain de référence pour la carte
            var over = new List<Terrain>();
            over.Add(terrain);
            WorldMap.Override = over;
            // 6. valider, mémoriser le lieu actif
            ActiveId = Place.Id;
            StayActive = true;
            // A failed Save is only logged; the world stays applied.
            try { Place.Save(); } catch (Exception e) { Plugin.Log.LogWarning(e.Message); }
            PlaceBoat(off);
            Plugin.Log.LogInfo("Monde appliqué : " + Place.name);
            return null;
        }

        /// <summary>
        /// Walls are parented with worldPositionStays false, so localPos is relative to Root.
        /// </summary>
        private static void AddWall(Vector3 localPos, Vector3 size)
        {
            var go = new GameObject("Bordure");
            go.transform.SetParent(Root.transform, false);
            go.transform.localPosition = localPos;
            // sans rendu : un collider pur
            var b = go.AddComponent<BoxCollider>();
            b.size = size;
        }

        /// <summary>
        /// Maps local metres to the nearest grid cell: −S/2 gives 0 and +S/2 gives N − 1. Example:
        /// S = 4000, N = 1025, x = 0 gives 512. Points outside the square count as dry.
        /// </summary>
        private static bool WaterAtLocal(float x, float z)
        {
            // x,z locaux (origine = centre du terrain actif)
            int i = Mathf.RoundToInt((x / S + 0.5f) * (N - 1));
            int j = Mathf.RoundToInt((z / S + 0.5f) * (N - 1));
            if (i < 0 || j < 0 || i >= N || j >= N) return false;
            return water[j * N + i];
        }

        /// <summary>Place le bateau du joueur à l'eau, au plus près du centre du lieu, face à la plus longue étendue d'eau.</summary>
        public static void PlaceBoat(Vector3 off)
        {
            // water stays null until a Compute has run.
            Boat b = CourseBuilder.PlayerBoat;
            if (b == null || water == null) return;
            Vector2 p = Vector2.zero;
            // If the centre is dry, rings every 20 m are tested at 24 angles (15° apart), and the
            // first wet point wins; if none is found, the boat stays at the centre.
            if (!WaterAtLocal(0f, 0f))
            {
                bool found = false;
                for (float r = 20f; r < S / 2f && !found; r += 20f)
                    for (int k = 0; k < 24 && !found; k++)
                    {
                        float a = k * Mathf.PI * 2f / 24f;
                        float xx = Mathf.Cos(a) * r, zz = Mathf.Sin(a) * r;
                        if (WaterAtLocal(xx, zz)) { p = new Vector2(xx, zz); found = true; }
                    }
            }
            // direction de la plus longue eau libre (16 rayons)
            float bestLen = -1f;
            Vector2 bestDir = Vector2.up;
            // Casts 16 rays 22.5° apart, starting towards +z, in 10 m steps until land or S. On a
            // tie the earlier ray is kept.
            for (int k = 0; k < 16; k++)
            {
                float a = k * Mathf.PI * 2f / 16f;
                Vector2 d = new Vector2(Mathf.Sin(a), Mathf.Cos(a));
                float len = 0f;
                while (len < S && WaterAtLocal(p.x + d.x * len, p.y + d.y * len)) len += 10f;
                if (len > bestLen) { bestLen = len; bestDir = d; }
            }
            float y = CourseBuilder.StartHeight(CourseBuilder.Manager);
            // 0.6 is used when StartHeight gives NaN.
            if (float.IsNaN(y)) y = 0.6f;
            GameObject go = b.gameObjectBoat;
            go.transform.position = new Vector3(p.x + off.x, y, p.y + off.z);
            go.transform.rotation = Quaternion.LookRotation(new Vector3(bestDir.x, 0f, bestDir.y), Vector3.up);
            // Zeroing the velocities stops the teleported boat from keeping its old motion.
            if (b.rigidBodyBoat != null)
            {
                b.rigidBodyBoat.velocity = Vector3.zero;
                b.rigidBodyBoat.angularVelocity = Vector3.zero;
            }
        }

        public static void OnLeftLakes()
        {
            // Forgets the active world; Root is only dereferenced here, not destroyed.
            ActiveId = null;
            StayActive = false;
            WorldMap.Override = null;
            Root = null;
        }
    }
}
