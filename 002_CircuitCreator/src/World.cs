/*
 * Describes real-world locations and the map math used to place them. WorldPlace is a
 * JSON-serialisable record of coordinates, size and a per-place water offset. Its Id is built from
 * the coordinates and names the scene folder where Save writes "_lieu.place"; LoadById and
 * AllSaved read that file back. Geo converts longitude and latitude to and from global pixel
 * coordinates on the 256-pixel-tile Web Mercator grid. It also gives ground metres per pixel and
 * the zoom nearest a wanted resolution.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CircuitCreator
{
    // --------------------------------------------------- lieu global (Monde)
    // Un lieu réel repéré par ses coordonnées, avec sa taille, enregistré dans
    // son propre dossier de scène.
    [Serializable]
    public class WorldPlace
    {
        public string name = "Mon spot";
        public double lat;
        public double lon;
        public float sizeKm = 4f;
        public float waterOffset;                               // surcharge par lieu

        // ------------------------------------------------------- lieux proposés
        static WorldPlace P(string n, double la, double lo)
        {
            // Presets share the 4 km size and a zero water offset.
            return new WorldPlace { name = n, lat = la, lon = lo, sizeKm = 4f };
        }

        public static readonly WorldPlace[] Presets =
        {
            P("Rade de Cherbourg", 49.655, -1.620),
            P("Saint-Vaast-la-Hougue", 49.585, -1.255),
            P("Golfe du Morbihan", 47.590, -2.800),
            P("Lac d'Annecy", 45.845, 6.170),
            P("Lac du Bourget", 45.730, 5.870),
            P("Lac Léman (Lausanne)", 46.490, 6.600),
            P("Lac de Sainte-Croix", 43.770, 6.160),
            P("Lac de Serre-Ponçon", 44.530, 6.350),
            P("Monaco", 43.735, 7.435),
            P("Lac de Côme (Italie)", 45.990, 9.260),
            P("Lagune de Venise", 45.430, 12.340),
            P("Lake Powell (USA)", 37.060, -111.250),
            P("Lake Havasu (USA)", 34.470, -114.350),
            P("Miami – Biscayne Bay", 25.770, -80.170)
        };

        public string Id
        {
            get
            {
                // Depends only on the coordinates at four decimals, with '.' turned into 'p' and
                // '-' into 'm'; lat 49.655 and lon -1.62 give "Monde_49p6550_m1p6200". Renaming a
                // place keeps its folder, and places that round to the same coordinates share one.
                return "Monde_"
                    + lat.ToString("F4", CultureInfo.InvariantCulture).Replace('.', 'p').Replace('-', 'm')
                    + "_" + lon.ToString("F4", CultureInfo.InvariantCulture).Replace('.', 'p').Replace('-', 'm');
            }
        }

        /// <summary>
        /// Shallow copy; every field is a value type or an immutable string, so the copy can be
        /// edited without touching the original.
        /// </summary>
        public WorldPlace Clone() { return (WorldPlace)MemberwiseClone(); }

        // -------------------------------------------------------------- stockage
        public static string PlaceFile(string id)
        {
            return System.IO.Path.Combine(CircuitStorage.SceneDir(id), "_lieu.place");
        }

        public void Save()
        {
            // Writes indented JSON under the Id of the current coordinates, replacing any existing
            // file.
            System.IO.File.WriteAllText(PlaceFile(Id), JsonUtility.ToJson(this, true));
        }

        public static WorldPlace LoadById(string id)
        {
            // A missing file or any read or parse error yields null.
            try
            {
                string f = PlaceFile(id);
                if (!System.IO.File.Exists(f)) return null;
                return JsonUtility.FromJson<WorldPlace>(System.IO.File.ReadAllText(f));
            }
            catch { return null; }
        }

        public static List<WorldPlace> AllSaved()
        {
            List<WorldPlace> outList = new List<WorldPlace>();
            try
            {
                if (!System.IO.Directory.Exists(CircuitStorage.RootDir)) return outList;
                foreach (string d in System.IO.Directory.GetDirectories(CircuitStorage.RootDir))
                {
                    string id = System.IO.Path.GetFileName(d);
                    // Only folders whose names start with the Id prefix are read as places.
                    if (!id.StartsWith("Monde_")) continue;     // lieux du Monde uniquement
                    WorldPlace pl = LoadById(id);
                    if (pl != null) outList.Add(pl);
                }
            }
            catch (Exception ex) { Plugin.Log.LogWarning(ex.Message); }
            outList.Sort((a, b) => string.Compare(a.name, b.name, StringComparison.OrdinalIgnoreCase));
            return outList;
        }
    }

    // Projection Web Mercator (EPSG:3857). Pixel = tuile×256 + x.
    public static class Geo
    {
        public const double EarthCirc = 40075016.686;

        public static double LonToPx(double lon, int z)
        {
            // The world is 256 × 2^z pixels wide; at z 0, lon 0 gives 128 and lon 180 gives 256.
            return (lon + 180.0) / 360.0 * 256.0 * (1 << z);
        }

        public static double LatToPx(double lat, int z)
        {
            // Clamped to ±85.0511°, where the square Mercator world ends, because the log term
            // grows without bound toward the poles.
            lat = Math.Max(-85.0511, Math.Min(85.0511, lat));
            double r = lat * Math.PI / 180.0;
            // y = (1 − ln(tan φ + sec φ) / π) / 2 × world size, so the northern limit maps to 0
            // and the equator to the middle.
            return (1.0 - Math.Log(Math.Tan(r) + 1.0 / Math.Cos(r)) / Math.PI) / 2.0 * 256.0 * (1 << z);
        }

        public static double PxToLon(double px, int z)
        {
            return px / (256.0 * (1 << z)) * 360.0 - 180.0;
        }

        public static double PxToLat(double py, int z)
        {
            double n = Math.PI - 2.0 * Math.PI * py / (256.0 * (1 << z));
            // Inverse of LatToPx: atan(sinh(n)), with sinh written out as exponentials.
            return 180.0 / Math.PI * Math.Atan(0.5 * (Math.Exp(n) - Math.Exp(-n)));
        }

        public static double MetersPerPixel(double lat, int z)
        {
            // About 156543 m per pixel at z 0 on the equator, halving with each zoom step.
            return EarthCirc * Math.Cos(lat * Math.PI / 180.0) / (256.0 * (1 << z));
        }

        // Le zoom le plus proche d'un mètre/pixel demandé.
        public static int ZoomFor(double lat, double mpp, int min, int max)
        {
            // Solves MetersPerPixel for z as log2(circumference × cos(lat) / (256 × mpp)); at the
            // equator 10 m/px gives 13.93, rounded to 14, then clamped to [min, max].
            double z = Math.Log(EarthCirc * Math.Cos(lat * Math.PI / 180.0) / (256.0 * mpp), 2.0);
            return Math.Max(min, Math.Min(max, (int)Math.Round(z)));
        }

        public static string Fmt(double v)
        {
            // Five decimals in the invariant culture, so the separator is always '.'.
            return v.ToString("F5", CultureInfo.InvariantCulture);
        }
    }
}
