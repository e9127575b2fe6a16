/*
 * Checks boat liveries. A scripted garage session paints a zone, changes finish and camera views,
 * applies a ready-made livery, adds, duplicates and deletes stickers, then drives to the lake,
 * reading each state line in order. Another run starts from a damaged livery file. The last facts
 * call Livery directly for presets and for the hull raycast.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CircuitCreator;
using UnityEngine;
using Xunit;

namespace WakeTests
{
    [Collection("WAKE game")]
    public class LiveryTests
    {
        /// <summary>
        /// A keyboard start that passes the controller screen with Continuer au clavier and opens
        /// Mon bateau; each script here begins from that screen.
        /// </summary>
        const string Garage = "frames 2\nclick Continuer au clavier\nwait 3\nclick Mon bateau\nwait 1.5\n";

        // The state lines of a run, in order.
        static string[] States(string log) { return log.Split('\n').Where(l => l.StartsWith("boat=")).ToArray(); }
        /// <summary>
        /// Splitting the tail from " cam=" on spaces gives "", then the cam token, so [1] keeps its
        /// cam= prefix, e.g. "cam=1,2 x" gives "cam=1,2"; a line without cam throws.
        /// </summary>
        static string Cam(string state) { return state.Substring(state.IndexOf(" cam=")).Split(' ')[1]; }

        [Fact]
        public void W6_PaintStickersAndViewsAreSavedAndFollowTheBoatToTheLake()
        {
            using (var g = new GameRun())
            {
                Directory.CreateDirectory(g.Path2("Boats"));
                // An empty MonRacer.boat is enough for the saved-boats list to show it.
                File.WriteAllText(g.Path2("Boats", "MonRacer.boat"), "");
                string log = g.Play(Garage
                    + "state\nclick @485,610\nstate\nclick Métallisé\nstate\n"                    // zone colour (red swatch), finish
                    + "click Profil\nframes 2\nstate\nscroll 1400,500 -1\nframes 2\nstate\ndrag 1400,500 1500,520\nframes 2\nstate\n"
                    + "click Bleu Océan\nwait 1.5\nstate\n"                                        // ready-made livery: 3 stickers, 6 quads
                    + "click Autocollants\nclick + Sponsor\nclick SPONSOR\n" + string.Concat(Enumerable.Repeat("press Backspace\n", 7))
                    + "type DIDI\nclick Bandeau\nclick Un seul côté\nclick @800,737\nclick @700,768\nwait 1.5\nstate\n"
                    + "click Profil\nframes 2\nclick @1432,540\nwait 1.5\nscroll 600,700 20\nframes 2\nclick Dupliquer\nwait 1\nstate\nclick Supprimer\nwait 1.5\nstate\n"
                    + "click Atelier\nframes 2\nscreen\nclick Piloter\nframes 2\nclick C'EST PARTI !\nwait 4\nstate");
                string[] s = States(log);
                // One entry per state command: eleven in the script, the last one on the lake.
                Assert.True(s.Length == 11, log);
                Assert.Contains("hull=#FFFFFF", s[0]);
                Assert.Contains("hull=#C8102E", s[1]);
                Assert.Contains("metal=0.85", s[2]);
                Assert.Equal(4, new[] { s[2], s[3], s[4], s[5] }.Select(Cam).Distinct().Count());   // view, wheel and drag move the camera
                Assert.Contains("hull=#0B5394 deck=#EAF4FF gloss=0.85 metal=0.05 decals=6", s[6]);
                Assert.Contains("decals=7", s[7]);                                                 // one side only
                // Dupliquer adds a sticker, and Supprimer then takes one away.
                Assert.Contains("decals=8", s[8]);
                Assert.Contains("decals=7", s[9]);
                Assert.Contains("•  MonRacer", log);
                Assert.Contains("scene=DriveItLotusLake", log);
                Assert.Contains("hull=#0B5394 deck=#EAF4FF gloss=0.85 metal=0.05 decals=7", s[10]);

                string json = File.ReadAllText(g.Path2("BepInEx", "config", "CircuitCreator", "livrees.json"));
                // The text between the first [ and the last ] is read as one LiveryData, so this
                // expects a single livery in the file's list.
                var l = JsonUtility.FromJson<LiveryData>(json.Substring(json.IndexOf('[') + 1, json.LastIndexOf(']') - json.IndexOf('[') - 1));
                Decal d = l.decals.Single(x => x.text == "DIDI");
                Assert.True(d.style == 2 && d.side == 1 && d.size > 1f && d.rot != 0f && d.placed, json);
                Assert.NotEqual(0.325f, d.lp.z, 2);                                                   // moved off its automatic spot by the click

                // Next start: the garage boat wears it again; the hull chip loads the tunnel garage, with its own livery.
                log = g.Play(Garage + "state\nclick Atelier\nclick Tunnel / catamaran\nwait 3\nstate");
                s = States(log);
                Assert.Contains("hull=#0B5394", s[0]);
                Assert.Contains("scene=HullDesignerTunnelBoat", log);
                // The tunnel hull has a livery of its own, still the default white.
                Assert.Contains("hull=#FFFFFF", s[1]);
            }
        }

        [Fact]
        public void DamagedLiveryFileStartsAFreshOneAndAZoneGoesBackToItsColour()
        {
            using (var g = new GameRun())
            {
                Directory.CreateDirectory(g.Path2("BepInEx", "config", "CircuitCreator"));
                // The file breaks off mid-object; the run still starts, and the file is written
                // anew by the end.
                File.WriteAllText(g.Path2("BepInEx", "config", "CircuitCreator", "livrees.json"), "{ \"items\": [ { \"zones\": 12");
                string log = g.Play(Garage + "click @485,610\nstate\nclick Couleur d'origine\nwait 1.5\nstate\nclick Atelier\nframes 2\nscreen");
                string[] s = States(log);
                Assert.Contains("Livrées :", log);
                Assert.Contains("hull=#C8102E", s[0]);
                Assert.Contains("hull=#FFFFFF", s[1]);
                // Said below the saved boats' scroll view, which is closed, not inside it.
                Match m = Regex.Match(log, @"scroll \[\d+,(\d+),\d+,(\d+)\] .*\nlabel \[\d+,(\d+),\d+,\d+\] Dossier Boats introuvable\.");
                // Groups 1 and 2 are the scroll view's y and height and group 3 the label's y, so
                // a view at y 600 that is 200 high needs the label at 800 or lower.
                Assert.True(m.Success && int.Parse(m.Groups[3].Value) >= int.Parse(m.Groups[1].Value) + int.Parse(m.Groups[2].Value), log);
                Assert.Contains("\"boatType\": \"VeeBottomOutboardBoat\"", File.ReadAllText(g.Path2("BepInEx", "config", "CircuitCreator", "livrees.json")));
            }
        }

        [Fact]
        public void PresetsRepaintTheZonesSetTheirFinishAndReplaceTheStickers()
        {
            // The player's own sticker must be replaced by the preset's, not kept.
            var l = new LiveryData { decals = { new Decal { text = "MINE" } } };
            foreach (string f in Livery.ZoneFields) l.zones.Add(new ZoneColor { field = f });
            Livery.ApplyPreset(l, 3);
            Assert.Equal(3, l.finish);                                                            // Noir Carbone: Métallisé, the last chip
            Assert.Equal(new[] { "WAKE", "7", "WAKE RACING" }, l.decals.Select(d => d.text));
            ZoneColor hull = l.zones[0], transom = l.zones.Find(z => z.field == "matBoatTransomOuter"), engine = l.zones.Find(z => z.field == "matOutboardEngine");
            // Hull and transom get the same preset colour; the engine zone is left unset.
            Assert.True(hull.set && transom.set && hull.color == transom.color && !engine.set);
            Livery.ApplyPreset(l, 1);
            Assert.Equal(2, l.finish);                                                            // the others: Brillant
            // A second preset replaces the three stickers rather than adding three more.
            Assert.Equal(3, l.decals.Count);
        }

        [Fact]
        public void RaycastFindsTheNearestHullFaceFacingTheRayAndMissesBeside()
        {
            var hull = new GameObject("MeshBoatMain");
            hull.transform.position = new Vector3(10f, 0f, 0f);
            // A box around x 10 with only its two z faces: the one at z -1 is wound to face -z,
            // the one at z 1 to face +z.
            hull.AddComponent<MeshFilter>().sharedMesh = new Mesh
            {
                vertices = new[] { new Vector3(-1, 0, -1), new Vector3(1, 0, -1), new Vector3(-1, 1, -1), new Vector3(1, 1, -1),
                    new Vector3(-1, 0, 1), new Vector3(1, 0, 1), new Vector3(-1, 1, 1), new Vector3(1, 1, 1) },
                triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6 },                           // the two faces across z
            };
            Vector3 p, n;
            // Moving back from z 5, the ray meets z 1 first, whose face points against it, so the
            // hit is at z 1 with a forward normal; the z -1 face lies behind and faces away.
            Assert.True(Livery.Raycast(hull.transform, new Ray(new Vector3(10.5f, 0.5f, 5f), Vector3.back), out p, out n));
            Assert.Equal(1f, p.z, 3);
            Assert.Equal(Vector3.forward, n);
            // At x 12 the ray runs 2 m from the centre, outside the faces' -1..1 span, so nothing
            // is hit.
            Assert.False(Livery.Raycast(hull.transform, new Ray(new Vector3(12f, 0.5f, 5f), Vector3.back), out p, out n));
        }
    }
}
