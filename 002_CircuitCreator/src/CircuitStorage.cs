/*
 * Saves, lists, loads and deletes circuits as indented JSON files, one folder per lake under
 * RootDir. Every path goes through Sanitize for both the lake and the circuit name, and SceneDir
 * creates the lake's folder on each call, so even List or Delete on a new lake leaves an empty
 * folder. Save brings the gate kinds into line with the gates before writing. Load fills in
 * missing lists and the scene and does the same before returning.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>
    /// Saving and reading circuits. Each lake gets a folder of its own. Files are plain JSON
    /// under the BepInEx config folder.
    /// </summary>
    public static class CircuitStorage
    {
        public static string RootDir { get { return Path.Combine(BepInEx.Paths.ConfigPath, "CircuitCreator"); } }

        public static string SceneDir(string scene)
        {
            string d = Path.Combine(RootDir, Sanitize(scene));
            if (!Directory.Exists(d)) Directory.CreateDirectory(d);
            return d;
        }

        public static string Sanitize(string s)
        {
            if (string.IsNullOrEmpty(s)) s = "sans_nom";
            // Each character that is invalid in a file name becomes '_', so "A/B" and "A:B" both
            // end up in "A_B.json".
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            // Trimming comes after the replacement, so names that differ only by leading or
            // trailing spaces share one file.
            return s.Trim();
        }

        public static string PathFor(CircuitData c)
        {
            // The file follows the circuit's name, so saving a renamed circuit writes a new file
            // and leaves the old one in place.
            return Path.Combine(SceneDir(c.scene), Sanitize(c.name) + ".json");
        }

        public static void Save(CircuitData c)
        {
            c.FixKinds();
            // FixKinds first so the saved kinds list always has one entry per gate.
            File.WriteAllText(PathFor(c), JsonUtility.ToJson(c, true));
        }

        /// <summary>Circuit names for a lake, alphabetical.</summary>
        public static List<string> List(string scene)
        {
            var names = new List<string>();
            // The names returned are file names, which are already sanitized; Sanitize leaves them
            // unchanged, so Load and Delete find the same files again.
            foreach (string f in Directory.GetFiles(SceneDir(scene), "*.json"))
                names.Add(Path.GetFileNameWithoutExtension(f));
            names.Sort(StringComparer.OrdinalIgnoreCase);
            return names;
        }

        public static CircuitData Load(string scene, string name)
        {
            string p = Path.Combine(SceneDir(scene), Sanitize(name) + ".json");
            // Null both for a missing file and for JSON that parses to nothing.
            if (!File.Exists(p)) return null;
            CircuitData d = JsonUtility.FromJson<CircuitData>(File.ReadAllText(p));
            if (d == null) return null;
            if (d.gates == null) d.gates = new List<Vector2>();
            if (d.obstacles == null) d.obstacles = new List<ObstacleData>();
            // A file without a scene takes the lake whose folder it was read from.
            if (string.IsNullOrEmpty(d.scene)) d.scene = scene;
            d.FixKinds();
            return d;
        }

        public static void Delete(string scene, string name)
        {
            string p = Path.Combine(SceneDir(scene), Sanitize(name) + ".json");
            if (File.Exists(p)) File.Delete(p);
        }
    }
}
