/*
 * Plays Lotus Lake with no bots through GameRun scripts and checks both the log, cut into sections
 * by echo marks, and the circuit and ghost files in the lake's folder. Essai writes a four-gate
 * circuit that the fixed Drive sequence of throttle and timed right turns follows for two laps. As
 * a result, lap times land near 19 s and ghost labels sit at a known screen x. The facts cover the
 * editor, timing and records, ghosts shared between two game folders, the buoy minimum, a run
 * slower than the record and the ghost file round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CircuitCreator;
using UnityEngine;
using Xunit;

namespace WakeTests
{
    /// <summary>On a lake: the circuit editor (W11), custom circuits (W12) and ghosts (W14).</summary>
    [Collection("WAKE game")]
    public class LakeTests
    {
        // Keyboard driving with no bots, straight to the garage's menu (free ride on Lotus Lake by default).
        static GameRun Lake()
        {
            // The extra config text sets NombreAdversaires to 0, so no bots join.
            return new GameRun().StraightToGarage("[CourseIA]\nNombreAdversaires = 0\n");
        }

        static string Dir(GameRun g) { return g.Path2("BepInEx", "config", "CircuitCreator", "DriveItLotusLake"); }

        // A loop the boat follows with Z held and four right U-turns, start 40 m south of gate 1 facing north.
        static void Essai(GameRun g, string extra = "")
        {
            Directory.CreateDirectory(Dir(g));
            // Gate y becomes world z: the boat starts at z -340, 40 m south of gate 1 at -300.
            // Kinds 2, 1, 0, 0 come out as Porte, BoueeRouge and two BoueeJaune parts, and
            // obstacle kind 1 comes out as Obstacle_Ponton. extra is inserted just before
            // obstacles, so a non-empty value must end with a comma.
            File.WriteAllText(Path.Combine(Dir(g), "Essai.json"), "{\"name\":\"Essai\",\"scene\":\"DriveItLotusLake\",\"type\":0,\"laps\":2,"
                + "\"gates\":[{\"x\":0,\"y\":-300},{\"x\":23.4,\"y\":-229},{\"x\":46.8,\"y\":-330},{\"x\":0,\"y\":-370}],\"kinds\":[2,1,0,0]," + extra
                + "\"obstacles\":[{\"kind\":1,\"x\":120,\"z\":-300,\"rot\":0}]}");
        }

        const string Go = "wait 2\nclick C'EST PARTI !\nwait 3\n";
        /// <summary>
        /// F7, Ouvrir and JOUER CE CIRCUIT start the saved circuit, then the start mark and state
        /// record where the boat begins.
        /// </summary>
        const string Play = "press F7\nframes 2\nclick Ouvrir\nclick JOUER CE CIRCUIT\nframes 2\necho =start\nstate\n";
        const string Turn = "hold D\nwait 3.4\nrelease D\n";
        // Two laps: lap 1 ends on the north leg, the ghost is looked at in the middle of lap 2.
        const string Drive = "hold Z\nwait 6\n" + Turn + "wait 6.54\n" + Turn + "wait 6.54\necho =lap1\nstate\n"
            + Turn + "wait 3\necho =lap2\nscreen\nwait 3.54\n" + Turn + "wait 6\necho =end\nstate\nrelease Z\n";

        // What the game printed after `echo =mark`, up to the next mark.
        static string At(string log, string mark)
        {
            // The mark must be followed by a newline, so lap1 never matches lap10; the section
            // stops at the next line starting with = or runs to the end of the log.
            int i = log.IndexOf("=" + mark + "\n", StringComparison.Ordinal);
            Assert.True(i >= 0, "no mark " + mark + "\n" + log);
            int j = log.IndexOf("\n=", i + 1, StringComparison.Ordinal);
            return j < 0 ? log.Substring(i) : log.Substring(i, j - i);
        }

        static float X(string label, string text)
        {
            // Takes the left x of the label starting with text, so a dump line such as label
            // [860,40,200,30] Fantôme · 0:19.4 gives 860; no such label fails the assert.
            Match m = Regex.Match(label, @"label \[(\d+),\d+,\d+,\d+\] " + Regex.Escape(text));
            Assert.True(m.Success, text + "\n" + label);
            return float.Parse(m.Groups[1].Value);
        }

        [Fact]
        public void W11_EditorDrawsEditsSavesOpensAndDeletes()
        {
            using (var g = Lake())
            {
                Directory.CreateDirectory(Dir(g));
                File.WriteAllText(Path.Combine(Dir(g), "Circuit 2.ghost"), "");   // a deleted circuit takes its ghost along
                // The boat waits at (0,-400); the map shows x,z = -1000..1000 in 1022 px from (14,14).
                string log = g.Play(Go + "press F6\nframes 2\necho =f6\nstate\npress F7\nframes 2\n"
                    + "click @525,678\nclick @700,576\ndrag 700,576 525,474\nclick @525,678\nshiftclick @600,630\necho =insert\nscreen\n"
                    + "rclick @600,630\nclick Bouée rouge\nclick +\nclick Point à point\nclick Inverser\n"
                    + "click Obstacles\nclick Ponton\nclick @560,600\nclick 15° >\nclick Rampe de saut\nclick @480,520\nclick Supprimer\nclick Bouées\n"
                    + "click @300,300\necho =land\nscreen\nrclick @300,300\nclick Tout effacer\necho =clear\nscreen\nclick Annuler\n"
                    + "click @1100,166\n" + string.Concat(Enumerable.Repeat("press Backspace\n", 11)) + "type Anse\nclick Enregistrer\n"
                    + "click Nouveau\nclick Enregistrer\nclick X\nclick Sûr ?\nclick Ouvrir\necho =open\nscreen\n");
                Assert.Contains("msg=\"Bouée 1 ajoutée à « Mon circuit »\"", At(log, "f6"));
                Assert.Contains("source satellite = photos du terrain", log);
                Assert.Contains("4 bouées  ·  ", At(log, "insert"));
                Assert.Contains("1 bouée(s) sur la terre !", At(log, "land"));
                Assert.Contains("0 bouées  ·  0 m", At(log, "clear"));
                // Point to point from z 100 to -300 to -400 measures 400 + 100 = 500 m.
                Assert.Contains("3 bouées  ·  500 m", At(log, "open"));
                Assert.Contains("] Anse", At(log, "open"));
                Assert.DoesNotContain("] Circuit 2\n", At(log, "open"));
                Assert.False(File.Exists(Path.Combine(Dir(g), "Circuit 2.json")));
                Assert.False(File.Exists(Path.Combine(Dir(g), "Circuit 2.ghost")));

                CircuitData c = JsonUtility.FromJson<CircuitData>(File.ReadAllText(Path.Combine(Dir(g), "Anse.json")));
                Assert.Equal(1, c.type);
                Assert.Equal(4, c.laps);
                // A pixel is about 2 m, so y is rounded to the nearest 5 m, e.g. -299.4 becomes
                // -300.
                Assert.Equal(new[] { 100f, -300f, -400f }, c.gates.Select(p => (float)Math.Round(p.y / 5f) * 5f).ToArray());
                Assert.All(c.gates, p => Assert.InRange(p.x, -1f, 1f));
                Assert.Equal(new List<int> { 1, 0, 2 }, c.kinds);
                ObstacleData o = Assert.Single(c.obstacles);
                Assert.Equal((int)ObstacleKind.Ponton, o.kind);
                Assert.Equal(195f, o.rot, 1);   // follows the route (180°), then turned by 15°
            }
        }

        [Fact]
        public void W12_CustomCircuitIsTimedRecordedRestartedAndStopped()
        {
            using (var g = Lake())
            {
                Essai(g);
                string log = g.Play("wait 2\nclick Course officielle\nframes 2\nclick C'EST PARTI !\nwait 3\n" + Play + Drive
                    + "press F9\necho =arrows\nstate\npress F10\nframes 2\necho =restart\nstate\n"
                    + "press Escape\nframes 2\nclick Menu principal\nwait 3\nclick C'EST PARTI !\nwait 3\necho =again\nstate\n"
                    + "press Escape\nframes 2\nclick Arrêter le circuit perso\nframes 2\necho =stopped\nstate\n");
                string start = At(log, "start");
                Assert.Contains("boat=0.00,0.00,-340.00 yaw=0.00", start);
                Assert.Contains("parts=Bouee_1_Porte,Bouee_2_BoueeRouge,Bouee_3_BoueeJaune,Bouee_4_BoueeJaune,Depart,Obstacle_Ponton", start);
                Assert.Contains("msg=\"« Essai » : passe la première bouée dans les 15 s pour lancer le chrono !", start);
                Assert.Contains("state=InLap lap=2/2", At(log, "lap1"));
                // Lap 1 is timed at 0:19.x, and the counter then shows lap 2 of 2.
                Assert.Contains("msg=\"[Essai] | Lap 1/2: 0:19.", At(log, "lap1"));
                string end = At(log, "end");
                Assert.Contains("state=Finished lap=2/2", end);
                Assert.Contains("records= ", end);   // the game's own records are left alone
                Assert.Contains("msg=\"NOUVEAU RECORD PERSO sur « Essai » !\"", end);
                CircuitData c = JsonUtility.FromJson<CircuitData>(File.ReadAllText(Path.Combine(Dir(g), "Essai.json")));
                // Best lap and race time are read back from the saved JSON and written with two
                // decimals in the invariant culture, as the state line prints them.
                Assert.Contains("best=" + c.bestLap.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), end);
                Assert.Contains("race=" + c.bestTotal.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture), end);
                Assert.Contains("arrows=off", At(log, "arrows"));
                // After the F10 restart, z may come back a few hundredths short of -340.
                Assert.Matches(@"boat=0\.00,0\.00,-(339\.9\d|340\.00) yaw=0\.00", At(log, "restart"));   // back on the start
                Assert.Contains("state=NotStarted lap=0/2", At(log, "restart"));
                Assert.Contains("course=CircuitCreator_Course state=NotStarted", At(log, "again"));   // RelanceAuto
                // Stopping the custom circuit brings back the game's three-lap Lotus Loop and its
                // own buoys.
                Assert.Contains("course=Course Lotus Loop state=NotStarted lap=0/3", At(log, "stopped"));
                Assert.Contains("parts=Buoy1_StartFinish,", At(log, "stopped"));
            }
        }

        [Fact]
        public void W14_BestLapBecomesAGhostAndAFriendsCodeRacesWithItsName()
        {
            // Two separate game folders stand for two players; only alice gets Essai written, and
            // bob receives it through her code.
            using (var alice = Lake())
            using (var bob = Lake())
            {
                Essai(alice);
                File.WriteAllText(alice.Path2("steam_appid.txt"), "480");
                // The extra arguments give the Steam name Alice, which ends up as the ghost's
                // player.
                string log = alice.Play(Go + Play + Drive + "press Escape\nframes 2\nclick Menu principal\nwait 3\nclick Mes circuits\nframes 2\nclick + Fantôme\nframes 2\nclip\n",
                    "--steam-name Alice --steam-dir " + alice.Path2("steam"));
                Assert.InRange(X(At(log, "lap2"), "Fantôme · 0:19."), 840f, 920f);   // the ghost rides with the boat
                CircuitData c = JsonUtility.FromJson<CircuitData>(File.ReadAllText(Path.Combine(Dir(alice), "Essai.json")));
                GhostData ghost;
                using (var r = new BinaryReader(File.OpenRead(Path.Combine(Dir(alice), "Essai.ghost")))) ghost = Share.ReadGhost(r);
                Assert.Equal("Alice", ghost.player);
                Assert.Equal(c.bestLap, ghost.lapTime, 3);
                // About 200 samples for a lap of roughly 19 s is close to ten per second; the
                // first sample sits near gate 1 at z -300.
                Assert.InRange(ghost.samples.Count, 199, 202);
                Assert.InRange(ghost.samples[0].p.z, -315f, -285f);
                string code = Regex.Match(log, @"clip (WAKE-\S+)").Groups[1].Value;

                // Drive is rewritten for bob: the mid-lap-2 mark becomes x, and the end of lap 1
                // dumps the screen under lap2. The check below therefore reads bob's first lap,
                // where Alice's ghost is already riding.
                log = bob.Play("wait 2\nsetclip " + code + "\nclick Mes circuits\nframes 2\nclick Coller le code d'un ami\nframes 2\necho =code\nscreen\n"
                    + "click Ajouter\nframes 2\nclick Jouer\nwait 4\n" + "echo =start\nstate\n" + Drive.Replace("lap2", "x").Replace("=lap1\nstate", "=lap2\nscreen"));
                Assert.Contains("Avec le fantôme de Alice (0:19.", At(log, "code"));
                // The friend's ghost is kept under the .ami.ghost name, apart from a ghost of
                // bob's own.
                Assert.True(File.Exists(Path.Combine(Dir(bob), "Essai.ami.ghost")));
                Assert.Contains("course=CircuitCreator_Course state=NotStarted", At(log, "start"));
                Assert.InRange(X(At(log, "lap2"), "Alice · 0:19."), 840f, 920f);
            }
        }

        [Fact]
        public void LoopNeedsThreeBuoysPointToPointTwo()
        {
            using (var g = Lake())
            {
                // F6 twice, 2 s of throttle apart, drops two buoys, one short of a loop's minimum;
                // switched to point to point, the same circuit starts with one lap and buoy 1 of
                // 2.
                string log = g.Play(Go + "press F6\nhold Z\nwait 2\nrelease Z\npress F6\npress F7\nframes 2\nclick JOUER CE CIRCUIT\nframes 2\necho =loop\nscreen\nstate\n"
                    + "press F7\nframes 2\nclick Point à point\nclick JOUER CE CIRCUIT\nframes 2\necho =p2p\nstate\n");
                Assert.Contains("Il faut au moins 3 bouées pour ce type de circuit.", At(log, "loop"));
                Assert.Contains("course=none", At(log, "loop"));
                Assert.Contains("course=CircuitCreator_Course state=NotStarted lap=0/1 buoy=1/2", At(log, "p2p"));
            }
        }

        [Fact]
        public void SlowerRunKeepsTheRecord()
        {
            using (var g = Lake())
            {
                Directory.CreateDirectory(Dir(g));
                string path = Path.Combine(Dir(g), "Ligne.json");
                // A 100 m point-to-point line with a stored best of 3.5 s, which the 10 s
                // full-throttle run finishes without beating, so both records stay as written.
                File.WriteAllText(path, "{\"name\":\"Ligne\",\"type\":1,\"gates\":[{\"x\":0,\"y\":-300},{\"x\":0,\"y\":-200}],\"bestLap\":3.5,\"bestTotal\":3.5}");
                string log = g.Play(Go + Play + "hold Z\nwait 10\necho =end\nstate\n");
                Assert.Contains("state=Finished lap=1/1", At(log, "end"));
                Assert.DoesNotContain("NOUVEAU RECORD", log);
                CircuitData c = JsonUtility.FromJson<CircuitData>(File.ReadAllText(path));
                Assert.Equal(3.5f, c.bestLap);
                Assert.Equal(3.5f, c.bestTotal);
            }
        }

        [Fact]
        public void GhostReadBackEqualsTheLap()
        {
            var lap = new GhostData { player = "Alice", lapTime = 12.34f };
            for (int i = 0; i < 120; i++)
                lap.samples.Add(new GhostSample { p = new Vector3(30f * Mathf.Sin(i * 0.05f), 0.3f * (i % 3), -300f + 2.2f * i), yaw = (i * 7.3f) % 360f, pitch = -4f, roll = 6f });
            var ms = new MemoryStream();
            Share.WriteGhost(new BinaryWriter(ms), lap);
            ms.Position = 0;
            GhostData back = Share.ReadGhost(new BinaryReader(ms));
            Assert.Equal(lap.player, back.player);
            Assert.Equal(lap.lapTime, back.lapTime);
            Assert.Equal(lap.samples.Count, back.samples.Count);
            for (int i = 0; i < lap.samples.Count; i++)
            {
                Assert.True((lap.samples[i].p - back.samples[i].p).magnitude < 0.01f, "sample " + i);
                // DeltaAngle compares across the wrap, so 359.8 against 0.2 counts as 0.4.
                // Positions may come back up to 1 cm off and yaw up to 0.71°, while name, lap time
                // and roll come back equal.
                Assert.InRange(Mathf.Abs(Mathf.DeltaAngle(lap.samples[i].yaw, back.samples[i].yaw)), 0f, 0.71f);
                Assert.Equal(lap.samples[i].roll, back.samples[i].roll);
            }
            // A lookup at a time between samples agrees within 1 cm after the read-back too.
            Assert.True((lap.At(5.55f).p - back.At(5.55f).p).magnitude < 0.01f);
        }
    }
}
