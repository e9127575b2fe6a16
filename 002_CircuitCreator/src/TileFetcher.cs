using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>
    /// Téléchargement des tuiles raster (image satellite et altitude AWS Terrain Tiles),
    /// mis en cache disque persistant.
    /// </summary>
    public static class TileFetcher
    {
        /// <summary>Altitude mondiale gratuite, sans clé. PNG encodé Terrarium.</summary>
        public const string ElevationUrl = "https://s3.amazonaws.com/elevation-tiles-prod/terrarium/{z}/{x}/{y}.png";
        /// <summary>Image satellite (ArcGIS monde).</summary>
        public static string ImageryUrl = "https://server.arcgisonline.com/ArcGIS/rest/services/World_Imagery/MapServer/tile/{z}/{y}/{x}";
        public const string Attribution = "Imagerie © Esri, Maxar, Earthstar Geographics  ·  Altitude © Mapzen / AWS Terrain Tiles";

        /// <summary>Requêtes simultanées : plus haut = plus de tuiles par seconde.</summary>
        private const int MaxActive = 8;
        /// <summary>Dernière erreur reçue (diagnostic).</summary>
        public static string LastError;

        /// <summary>
        /// One request per cache key; several callers asking for the same tile share it and are all
        /// called back once it finishes.
        /// </summary>
        private class Req
        {
            public string key, url, path;
            public WWW www;
            public int tries;
            public List<Action<byte[]>> callbacks = new List<Action<byte[]>>();
        }
        private static readonly Queue<Req> queue = new Queue<Req>();
        private static readonly List<Req> active = new List<Req>();
        /// <summary>
        /// Holds every request that is queued or active, so a duplicate Get joins the existing
        /// request instead of starting a second download.
        /// </summary>
        private static readonly Dictionary<string, Req> byKey = new Dictionary<string, Req>();

        public static int Pending { get { return queue.Count + active.Count; } }

        public static string CacheDir
        {
            get { return Path.Combine(Path.Combine(Paths.CachePath, "CircuitCreator"), "tuiles"); }
        }

        private static string Key(TileLayer l, int z, int x, int y)
        {
            return (l == TileLayer.Imagery ? "img" : "dem") + "/" + z + "/" + x + "/" + y;
        }
        private static string PathOf(TileLayer l, int z, int x, int y)
        {
            // The key's slashes become directory separators, so each layer, zoom and column gets
            // its own folder on disk.
            return Path.Combine(CacheDir, Key(l, z, x, y).Replace('/', Path.DirectorySeparatorChar)
                + (l == TileLayer.Imagery ? ".jpg" : ".png"));
        }
        private static string UrlOf(TileLayer l, int z, int x, int y)
        {
            return (l == TileLayer.Imagery ? ImageryUrl : ElevationUrl)
                .Replace("{z}", z.ToString()).Replace("{x}", x.ToString()).Replace("{y}", y.ToString());
        }

        /// <summary>True si la tuile est déjà sur disque (pas de téléchargement nécessaire).</summary>
        public static bool IsCached(TileLayer l, int z, int x, int y)
        {
            return File.Exists(PathOf(l, z, x, y));
        }

        /// <summary>Demande une tuile. Le callback reçoit les octets de l'image, ou null si l'échec est définitif.</summary>
        public static void Get(TileLayer l, int z, int x, int y, Action<byte[]> cb, bool priority = false)
        {
            int n = 1 << z;
            // Wraps x into 0..n-1, including negative values; for example, at z=2 (n=4), x=-1
            // becomes 3 and x=5 becomes 1.
            x = ((x % n) + n) % n;                  // la grille est cyclique en longitude
            // Latitude does not wrap, so rows outside the grid fail at once, with a synchronous
            // null callback.
            if (y < 0 || y >= n) { cb(null); return; }
            string key = Key(l, z, x, y);
            string p = PathOf(l, z, x, y);
            if (File.Exists(p))
            {
                byte[] d = null;
                // An unreadable or empty cache file is not fatal; the tile is downloaded again and
                // the file is overwritten.
                try { d = File.ReadAllBytes(p); } catch { }
                if (d != null && d.Length > 0) { cb(d); return; }
            }
            Req r;
            if (byKey.TryGetValue(key, out r)) { r.callbacks.Add(cb); return; }
            r = new Req { key = key, url = UrlOf(l, z, x, y), path = p };
            r.callbacks.Add(cb);
            byKey[key] = r;
            queue.Enqueue(r);
        }

        /// <summary>Vide la file d'attente (a appeler quand on change de zone).</summary>
        public static void ClearQueue()
        {
            // Active downloads are kept and still call back; only queued requests are forgotten,
            // along with their callbacks, so a forgotten display tile may be asked for again.
            foreach (var r in queue) { byKey.Remove(r.key); texLoading.Remove(r.key); }
            queue.Clear();
        }

        /// <summary>A appeler depuis Update du plugin : termine les téléchargements, relance les autres.</summary>
        public static void Poll()
        {
            // Walks backwards so RemoveAt(i) does not skip the next element.
            for (int i = active.Count - 1; i >= 0; i--)
            {
                var r = active[i];
                if (!r.www.isDone) continue;
                active.RemoveAt(i);
                byte[] data = null;
                if (string.IsNullOrEmpty(r.www.error) && r.www.bytes != null && r.www.bytes.Length > 0)
                {
                    data = r.www.bytes;
                    try
                    {
                        Directory.CreateDirectory(Path.GetDirectoryName(r.path));
                        File.WriteAllBytes(r.path, data);
                    }
                    catch (Exception e) { Plugin.Log.LogWarning("Cache tuile : " + e.Message); }
                }
                else
                {
                    LastError = r.www.error;
                    // Up to two retries, so three attempts in all; the request goes back to the
                    // end of the queue and keeps its callbacks and its byKey entry.
                    if (r.tries < 2) { r.tries++; r.www.Dispose(); r.www = null; queue.Enqueue(r); continue; }
                    Plugin.Log.LogWarning("Tuile non téléchargée " + r.url + " : " + r.www.error);
                }
                r.www.Dispose();
                // The key is removed before the callbacks run, so a callback that calls Get again
                // for the same tile starts a fresh request.
                byKey.Remove(r.key);
                foreach (var cb in r.callbacks)
                {
                    // Each callback is isolated, so one throwing does not stop the others or the
                    // polling loop.
                    try { cb(data); } catch (Exception e) { Plugin.Log.LogError(e); }
                }
            }
            // Refills free slots in the same call, keeping at most MaxActive downloads in flight.
            while (active.Count < MaxActive && queue.Count > 0)
            {
                var r = queue.Dequeue();
                r.www = MakeWww(r.url);
                active.Add(r);
            }
        }

        /// <summary>
        /// Once a request with headers fails, every later request goes out without headers for the
        /// rest of the session.
        /// </summary>
        private static bool headersRefused;
        /// <summary>Requête avec un User-Agent identifié (courtoisie pour les serveurs de tuiles).</summary>
        public static WWW MakeWww(string url)
        {
            if (!headersRefused)
            {
                // Si les en-têtes sont refusés, on retombe en requête simple.
                try
                {
                    var h = new Dictionary<string, string>();
                    h["User-Agent"] = "DRALEDOR-CircuitCreator/1.1.0 (mod de jeu)";
                    return new WWW(url, null, h);
                }
                catch (Exception e) { headersRefused = true; Plugin.Log.LogWarning("En-têtes HTTP refusés : " + e.Message); }
            }
            return new WWW(url);
        }

        // --- Cache d'affichage : textures déjà décodées, réutilisées sans re-décodage ---
        private static readonly Dictionary<string, Texture2D> texCache = new Dictionary<string, Texture2D>();
        /// <summary>
        /// Insertion order, used to evict the oldest textures once more than MaxTex are decoded.
        /// </summary>
        private static readonly LinkedList<string> texOrder = new LinkedList<string>();
        private static readonly HashSet<string> texLoading = new HashSet<string>();
        private const int MaxTex = 350;

        /// <summary>Retourne la tuile décodée si elle est déjà en mémoire et prête ; sinon la demande en
        /// arrière-plan et retourne null.</summary>
        public static Texture2D GetDisplayTile(int z, int x, int y)
        {
            int n = 1 << z;
            x = ((x % n) + n) % n;
            if (y < 0 || y >= n) return null;
            string key = Key(TileLayer.Imagery, z, x, y);
            Texture2D tx;
            if (texCache.TryGetValue(key, out tx) && tx != null) return tx;
            // texLoading stops repeated calls from the draw loop from piling extra callbacks onto
            // the same request.
            if (texLoading.Contains(key)) return null;
            texLoading.Add(key);
            Get(TileLayer.Imagery, z, x, y, delegate (byte[] bytes)
            {
                texLoading.Remove(key);
                if (bytes == null) return;
                var t = new Texture2D(2, 2, TextureFormat.RGB24, false);
                // Bytes that do not decode leave nothing cached, so a later call requests the tile
                // again.
                if (!t.LoadImage(bytes)) { UnityEngine.Object.Destroy(t); return; }
                t.wrapMode = TextureWrapMode.Clamp;
                t.hideFlags = HideFlags.DontSave;
                texCache[key] = t;
                texOrder.AddLast(key);
                while (texOrder.Count > MaxTex)
                {
                    string old = texOrder.First.Value;
                    texOrder.RemoveFirst();
                    Texture2D o;
                    if (texCache.TryGetValue(old, out o)) { UnityEngine.Object.Destroy(o); texCache.Remove(old); }
                }
            }, false);
            return null;
        }

        /// <summary>Retourne la tuile décodée si elle est déjà en mémoire, sans déclencher de téléchargement.</summary>
        public static Texture2D PeekDisplayTile(int z, int x, int y)
        {
            int n = 1 << z;
            x = ((x % n) + n) % n;
            Texture2D tx;
            if (!texCache.TryGetValue(Key(TileLayer.Imagery, z, x, y), out tx)) return null;
            return tx;
        }

        /// <summary>Retire de la file les tuiles d'affichage en attente qui n'ont pas d'autre demandeur.</summary>
        public static void DropDisplayQueue()
        {
            var keep = new Queue<Req>();
            foreach (var r in queue)
            {
                // Only requests whose single callback is the display loader are dropped; tiles
                // also wanted by world generation stay queued.
                if (r.key.StartsWith("img/") && texLoading.Contains(r.key) && r.callbacks.Count == 1)
                {
                    byKey.Remove(r.key);
                    texLoading.Remove(r.key);
                }
                else keep.Enqueue(r);
            }
            queue.Clear();
            // Rebuilds the queue while keeping the original order of the tiles that remain.
            foreach (var r in keep) queue.Enqueue(r);
        }
    }

    public enum TileLayer { Elevation, Imagery }
}
