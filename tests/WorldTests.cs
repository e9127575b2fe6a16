using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using BepInEx.Logging;
using CircuitCreator;
using Xunit;

namespace WakeTests
{
    /// <summary>« Partout dans le monde » (W5): the place picker, the place search, tiles and the generated place.</summary>
    [Collection("WAKE game")]
    public class WorldTests
    {
        static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
            int p = ((IPEndPoint)l.LocalEndpoint).Port; l.Stop(); return p;
        }

        // Tiles x0..x1, y0..y1 of a layer and zoom; colour(global pixel x) gives each column's pixel.
        static void Tiles(string cache, string layer, int z, int x0, int x1, int y0, int y1, Func<double, Color> colour)
        {
            for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    string p = Path.Combine(cache, layer, z.ToString(), x.ToString(), y + (layer == "dem" ? ".png" : ".jpg"));
                    Directory.CreateDirectory(Path.GetDirectoryName(p));
                    using (var b = new Bitmap(256, 256))
                    {
                        for (int i = 0; i < 256; i++) { Color c = colour(x * 256 + i); for (int j = 0; j < 256; j++) b.SetPixel(i, j, c); }
                        b.Save(p, layer == "dem" ? ImageFormat.Png : ImageFormat.Jpeg);
                    }
                }
        }

        // Tiles around a point: r tiles each side of the one holding it.
        static void Around(string cache, string layer, int z, double lat, double lon, int r, Func<double, Color> colour)
        {
            int x = (int)(Geo.LonToPx(lon, z) / 256), y = (int)(Geo.LatToPx(lat, z) / 256);
            Tiles(cache, layer, z, x - r, x + r, y - r, y + r, colour);
        }

        // A Terrarium pixel (metres = r*256 + g + b/256 - 32768).
        static Color Dem(double m) { int v = (int)Math.Round((m + 32768) * 256); return Color.FromArgb(255, v >> 16, (v >> 8) & 255, v & 255); }

        // Water west of a north–south shore 250 m east of the point, land (at landM) east of it.
        static Func<double, Color> Shore(double lat, double lon, int z, Color water, Color land)
        {
            double shore = Geo.LonToPx(lon, z) + 250 / Geo.MetersPerPixel(lat, z);
            return px => px < shore ? water : land;
        }

        static string CacheIn(string root) { return Path.Combine(root, "BepInEx", "cache", "CircuitCreator", "tuiles"); }

        [Fact]
        public void W5_SearchAPlaceGenerateItArriveThereAndSaveACircuit()
        {
            string ps = AppDomain.CurrentDomain.BaseDirectory;
            int port = FreePort();
            using (var service = Process.Start(new ProcessStartInfo("mono", "PlaceSearch.exe " + port) { WorkingDirectory = ps, UseShellExecute = false, RedirectStandardOutput = true }))
            using (var g = new GameRun())
            try
            {
                service.StandardOutput.ReadLine();   // listening
                g.StraightToGarage("[Monde]\nRechercheLieux = http://127.0.0.1:" + port + "/search\n");
                // Lac d'Annecy at 1 km: its elevation and photo tiles, and the map's tiles the page shows on the way.
                string cache = CacheIn(g.Dir);
                double lat = 45.845, lon = 6.17;
                Around(cache, "dem", 14, lat, lon, 1, Shore(lat, lon, 14, Dem(446), Dem(470)));
                Around(cache, "img", 17, lat, lon, 3, Shore(lat, lon, 17, Color.SteelBlue, Color.OliveDrab));
                Around(cache, "img", 13, lat, lon, 3, Shore(lat, lon, 13, Color.SteelBlue, Color.OliveDrab));
                Around(cache, "img", 5, WorldPlace.Presets[0].lat, WorldPlace.Presets[0].lon, 3, px => Color.SteelBlue);

                string log = g.Play("wait 3\nclick @500,500\nframes 2\nclick Partout dans le monde\nframes 3\n"
                    + "click Nom d'un lac\ntype Atlantide\nclick Chercher\nwait 2\nscreen\n" + string.Concat(Enumerable.Repeat("press Backspace\n", 9))
                    + "type annecy\nclick Chercher\nwait 2\nscreen\nclick Lac d'Annecy, Haute-Savoie\nframes 2\n"
                    + "click @1514,856\nframes 2\nclick GÉNÉRER ET NAVIGUER\nframes 1\nscreen\nwait 5\nscreen\nwait 3\nscreen\nstate\n"
                    + "press F7\nframes 3\nscreen\nclick @400,400\nclick @600,400\nclick @600,600\nclick Enregistrer\nframes 2\npress F7\nframes 2\n"
                    + "press Escape\nframes 2\nclick Menu principal\nwait 4\nclick Mes circuits\nframes 3\nscreen\n", "--fast 0");
                Assert.Contains("Aucun lieu trouvé pour « Atlantide ».", log);
                Assert.Contains("Annecy, Haute-Savoie, Auvergne-Rhône-Alpes, France", log);
                Assert.Contains("Lac d'Annecy   ·   45.84500, 6.17000", log);
                Assert.Contains("Taille : 1 × 1 km", log);
                Assert.Matches("label .*Téléchargement \\d+ / \\d+ tuiles|label .*Préparation des images|label .*Construction du relief", log);
                Assert.Contains("button [1511,991,358,40] Annuler", log);
                Assert.Contains("Monde appliqué : Lac d'Annecy", log);
                Assert.Contains("Bienvenue à Lac d'Annecy !", log);
                // On the water at the centre, facing the longest stretch of it (south-west: the shore is east).
                Assert.Contains("boat=0.00,0.00,0.00 yaw=225.00", log);
                Assert.Contains("Carte Monde_45p8450_6p1700", log);
                Assert.True(File.Exists(g.Path2("BepInEx", "config", "CircuitCreator", "Monde_45p8450_6p1700", "Mon circuit.json")));
                Assert.Contains("Lac d'Annecy  (monde · 1)", log);
            }
            finally { service.Kill(); }
        }

        // The generation run in-process from tiles in the cache, until Ready; returns the terrain's height at
        // a point of the square (u, v in 0..1, west→east, south→north) relative to the water.
        static float Generate(WorldPlace place, float u, float v)
        {
            WorldGen.Start(place);
            var sw = Stopwatch.StartNew();
            while (WorldGen.Busy && sw.Elapsed.TotalSeconds < 60) { TileFetcher.Poll(); WorldGen.Update(); Thread.Sleep(2); }
            Assert.Equal(WorldGen.State.Ready, WorldGen.Status);
            Assert.Null(WorldGen.ApplyToScene());
            var t = WorldGen.Root.GetComponentInChildren<UnityEngine.Terrain>();
            float h = t.terrainData.GetInterpolatedHeight(u, v) + t.transform.localPosition.y;
            UnityEngine.Object.DestroyImmediate(WorldGen.Root);
            WorldGen.OnLeftLakes();
            return h;
        }

        [Fact]
        public void TerrariumHeightsAndTheWaterLevelFromWaterOffset()
        {
            if (Plugin.Log == null) Plugin.Log = new ManualLogSource("WorldTests");
            string cache = CacheIn(AppDomain.CurrentDomain.BaseDirectory);
            string saved = TileFetcher.ImageryUrl;
            var place = new WorldPlace { name = "Essai", lat = 0.31, lon = 20.41, sizeKm = 1 };
            try
            {
                // Sea at 0 m west of the shore, land at 12.5 m (Terrarium's blue byte carries the half metre) east.
                Around(cache, "dem", 14, place.lat, place.lon, 1, Shore(place.lat, place.lon, 14, Dem(0), Dem(12.5)));
                TileFetcher.ImageryUrl = "http://127.0.0.1:" + FreePort() + "/{z}/{x}/{y}";   // no photos: a flat colour
                // The centre is at sea: the water sits at 0 m and the bottom stays under it.
                Assert.InRange(Generate(place, 0.5f, 0.5f), -16f, -1.7f);
                Assert.InRange(Generate(place, 0.95f, 0.5f), 12.3f, 12.7f);
                // waterOffset raises the water: the land is 2 m lower above it.
                place.waterOffset = 2f;
                Assert.InRange(Generate(place, 0.95f, 0.5f), 10.3f, 10.7f);
            }
            finally
            {
                TileFetcher.ImageryUrl = saved;
                Directory.Delete(Path.Combine(cache, "dem", "14"), true);
                try { Directory.Delete(CircuitStorage.SceneDir(place.Id), true); } catch { }
            }
        }

        [Fact]
        public void DownloadedTilesAreCachedAFailedOneComesBackNullAndACancelLetsTheMapAskAgain()
        {
            if (Plugin.Log == null) Plugin.Log = new ManualLogSource("WorldTests");
            string cache = CacheIn(AppDomain.CurrentDomain.BaseDirectory);
            string saved = TileFetcher.ImageryUrl;
            int port = FreePort();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            byte[] jpg;
            using (var b = new Bitmap(256, 256)) using (var ms = new MemoryStream()) { b.Save(ms, ImageFormat.Jpeg); jpg = ms.ToArray(); }
            // Serves every tile of column 7 at zoom 9, and 404 for the others.
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        var c = http.GetContext();
                        if (c.Request.Url.AbsolutePath.StartsWith("/9/7/")) c.Response.OutputStream.Write(jpg, 0, jpg.Length);
                        else c.Response.StatusCode = 404;
                        c.Response.Close();
                    }
                }
                catch { }
            }) { IsBackground = true }.Start();
            try
            {
                TileFetcher.ImageryUrl = "http://127.0.0.1:" + port + "/{z}/{x}/{y}";
                byte[] got = null, lost = new byte[1];
                TileFetcher.Get(TileLayer.Imagery, 9, 7, 3, d => got = d);
                TileFetcher.Get(TileLayer.Imagery, 9, 8, 3, d => lost = d);
                var sw = Stopwatch.StartNew();
                while ((got == null || lost != null) && sw.Elapsed.TotalSeconds < 20) { TileFetcher.Poll(); Thread.Sleep(5); }
                Assert.Equal(jpg, got);
                Assert.True(File.Exists(Path.Combine(cache, "img", "9", "7", "3.jpg")));
                Assert.Null(lost);
                Assert.Contains("404", TileFetcher.LastError);
                Assert.False(File.Exists(Path.Combine(cache, "img", "9", "8", "3.jpg")));

                // A map tile still queued when a generation is cancelled is asked for again, and shows.
                Assert.Null(TileFetcher.GetDisplayTile(9, 7, 4));
                WorldGen.Cancel();
                UnityEngine.Texture2D tile = null;
                sw.Restart();
                while (tile == null && sw.Elapsed.TotalSeconds < 20) { tile = TileFetcher.GetDisplayTile(9, 7, 4); TileFetcher.Poll(); Thread.Sleep(5); }
                Assert.NotNull(tile);
                Assert.Equal(256, tile.width);
            }
            finally
            {
                http.Stop();
                TileFetcher.ImageryUrl = saved;
                Directory.Delete(Path.Combine(cache, "img", "9"), true);
            }
        }
    }
}
