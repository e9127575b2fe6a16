using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Threading;
using BepInEx.Configuration;
using CircuitCreator;
using UnityEngine;
using Xunit;

namespace WakeTests
{
    [Collection("WAKE game")]
    public class NetTests
    {
        // A loop the two boats drive with the same keys from their grid slots, 12 m apart: south from the
        // start through the finish gate, a right U-turn (3.4 s of D), north past the red buoy, a U-turn, south.
        const string Oval = "{\"name\":\"Ovale\",\"scene\":\"DriveItLotusLake\",\"type\":0,\"laps\":3,\"gates\":[{\"x\":0,\"y\":-300},{\"x\":-46,\"y\":-300},{\"x\":0,\"y\":-285}],\"kinds\":[2,1,0]}";

        const string Menu = "0 click Continuer au clavier\n3 click @500,500\n4 click Multijoueur\n";
        // Both push the throttle up during the countdown (the boat stays on its slot), then turn at the same times.
        const string Race = "11.7 echo @grid\n11.7 screen\n12.5 hold Z\n20.18 hold D\n23.58 release D\n24.8 echo @north\n24.8 screen\n"
            + "25.85 hold D\n29.25 release D\n31.52 hold D\n34.92 release D\n37.19 hold D\n40.59 release D\n44 echo @end\n44 state\n44 screen\n"
            + "45.8 echo @rematch\n45.8 screen\n50.5 echo @menu\n50.5 state\n50.5 screen\n";

        [Fact]
        public void W8_TwoPlayersShareALobbyAndARaceThenGoBackAndLeave()
        {
            string steam = Path.Combine(Path.GetTempPath(), "wake-steam-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            using (var host = new GameRun())
            using (var guest = new GameRun())
            {
                foreach (var g in new[] { host, guest }) File.WriteAllText(g.Path2("steam_appid.txt"), "1232290");
                Directory.CreateDirectory(host.Path2("BepInEx", "config", "CircuitCreator", "DriveItLotusLake"));
                File.WriteAllText(host.Path2("BepInEx", "config", "CircuitCreator", "DriveItLotusLake", "Ovale.json"), Oval);
                string[] logs = PlayTogether(steam,
                    (host, "--steam-user 76561190000000011 --steam-name Alice", Timed(Menu + Race + "4.3 click Créer un salon\n8.5 echo @lobby\n8.5 screen\n8.5 click Course\n"
                        + "8.8 click LANCER POUR LE SALON\n9.1 echo @nocircuit\n9.1 screen\n9.1 click OK\n9.1 click Ovale\n9.4 click -\n9.7 click LANCER POUR LE SALON\n"
                        + "44.5 click Revanche pour tous\n46.5 press Escape\n47 click Ramener le salon au menu\n51 click Quitter le salon")),
                    (guest, "--steam-user 76561190000000022 --steam-name Bob", Timed(Menu + Race + "6 click Chercher des salons\n6.5 echo @found\n6.5 screen\n"
                        + "6.5 click Rejoindre\n7.5 click Vert\n8 echo @lobby\n8 screen\n53 echo @left\n53 screen\n"
                        + "40.6 hold S\n42 release S\n42 echo @s1\n42 screen\n43 echo @s2\n43 screen")));
                string a = logs[0], b = logs[1];
                try { Directory.Delete(steam, true); } catch { }

                Assert.Contains("Salon de Alice", Part(b, "found"));
                // Both members on each page, with the colour the guest picked.
                Assert.Matches(@"Alice  \(toi\)[\s\S]*Cyan  ·  hôte[\s\S]*Bob\n[\s\S]*Vert", Part(a, "lobby"));
                Assert.Matches(@"Salon de Alice[\s\S]*Alice\n[\s\S]*Bob  \(toi\)[\s\S]*Vert", Part(b, "lobby"));
                Assert.Contains("Choisis un circuit pour la course.", Part(a, "nocircuit"));
                // Both on the lake in the countdown, each seeing the other's boat beside it (facing south:
                // the guest on the host's right); on the way back north the sides swap.
                Assert.Contains(",160] 5\n", Part(a, "grid"));
                Assert.Contains(",160] 5\n", Part(b, "grid"));
                Assert.True(TagX(Part(a, "grid"), "Bob") > 960 && TagX(Part(b, "grid"), "Alice") < 960);
                Assert.True(TagX(Part(a, "north"), "Bob") < 960);
                // The guest brakes on the last straight: the host pulls away ahead, on its left.
                Assert.True(TagX(Part(b, "s1"), "Alice") < TagX(Part(b, "s2"), "Alice"));
                Assert.True(TagX(Part(b, "s2"), "Alice") < 960);
                // The guest got the circuit from the network; both finish their 2 laps and see both times.
                foreach (string log in new[] { a, b })
                {
                    Assert.Contains("course=CircuitCreator_Course state=Finished lap=2/2", Part(log, "end"));
                    Assert.Contains(",160] 4\n", Part(log, "rematch"));
                    Assert.Contains("scene=HullDesigner", Part(log, "menu"));
                }
                Assert.Contains("VICTOIRE !", Part(a, "end"));
                Assert.Contains("2e place", Part(b, "end"));
                Assert.Contains("Revanche pour tous", Part(a, "end"));
                Assert.Contains("L'hôte peut lancer une revanche.", Part(b, "end"));
                // The shared standings: the host first, both with their times.
                Assert.Matches(Row(1, "Toi") + ".*" + Row(2, "Bob"), Part(a, "end"));
                Assert.Matches(Row(1, "Alice") + ".*" + Row(2, "Toi"), Part(b, "end"));
                Assert.Contains("Alice a quitté le salon.", Part(b, "left"));
                Assert.Contains("Joueurs  (1 / 8)", Part(b, "left"));
            }
        }

        [Fact]
        public void SetupSentByTheHostIsReadBackWithItsPlaceAndCircuit()
        {
            var place = new WorldPlace { name = "Lac d'Annecy", lat = 45.845, lon = 6.17, sizeKm = 6f, waterOffset = -1.5f };
            var circuit = new CircuitData { name = "Baie", type = 0, laps = 5, gates = new List<Vector2> { new Vector2(1, 2), new Vector2(30, 4), new Vector2(12, 40) } };
            var sent = new NetSetup { session = 4321, mode = 1, lake = "", place = place, circuit = circuit, laps = 2 };
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            Call("WriteSetup", w, sent);
            w.Flush();
            var r = new BinaryReader(new MemoryStream(ms.ToArray()));
            Assert.Equal(2, r.ReadByte());   // MsgSetup
            var got = (NetSetup)Call("ReadSetup", r);

            Assert.True(got.session == 4321 && got.mode == 1 && got.PlaceName == "Lac d'Annecy" && got.place.waterOffset == -1.5f);
            Assert.Equal(place.Id, got.SceneId);
            // The circuit takes the setup's laps and the place's scene, whatever the host's file said.
            Assert.Equal(2, got.circuit.laps);
            Assert.Equal(place.Id, got.circuit.scene);
            Assert.Equal(circuit.gates, got.circuit.gates);
        }

        [Fact]
        public void SharedStandingsPutRemoteFinishesByTimeAndLeaveOtherSessionsOut()
        {
            var cfg = (ConfigFile)Activator.CreateInstance(typeof(ConfigFile), BindingFlags.NonPublic | BindingFlags.Instance, null,
                new object[] { Path.Combine(Path.GetTempPath(), "wake-net-" + Guid.NewGuid().ToString("N") + ".cfg"), new BepInEx.BepInPlugin("wake.net.tests", "NetTests", "1.0") }, null);
            var color = Settings.NetColor;
            Settings.NetColor = cfg.Bind("Multijoueur", "Couleur", 3, "");
            typeof(CircuitCreator.Race).GetProperty("Multi").SetValue(null, true);
            Net.Current = new NetSetup { session = 9, mode = 1 };
            Net.Players[1] = new NetPlayer { id = 1, name = "Bob", session = 9, finished = true, finishTime = 61.5f };
            Net.Players[2] = new NetPlayer { id = 2, name = "Chloé", session = 9, progress = 900f };
            Net.Players[3] = new NetPlayer { id = 3, name = "Dan", session = 8, finished = true, finishTime = 10f };
            CircuitCreator.Race.PlayerFinishTime = 63.25f;
            try
            {
                var list = CircuitCreator.Race.Standings();
                Assert.Equal(new[] { "Bob", "Toi", "Chloé" }, list.Select(e => e.name).ToArray());
                Assert.True(list[0].finished && list[1].finished && !list[2].finished);
                Assert.Equal(Net.Colors[3], list[1].color);
                Assert.Equal(2, CircuitCreator.Race.PlayerPosition());
            }
            finally
            {
                typeof(CircuitCreator.Race).GetProperty("Multi").SetValue(null, false);
                Net.Current = null; Net.Players.Clear(); CircuitCreator.Race.PlayerFinishTime = -1f; Settings.NetColor = color;
            }
        }

        // Both games start at their own pace; once each has run its first frame, both scripts are typed at
        // the same moment, so that their waits (real time without --fast) keep the two games in step.
        static string[] PlayTogether(string steam, params (GameRun g, string args, string script)[] games)
        {
            var runs = games.Select(g =>
            {
                var p = Process.Start(new ProcessStartInfo("mono", "DIDIBoats.exe --steam-dir " + steam + " " + g.args)
                {
                    WorkingDirectory = g.g.Dir, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
                });
                var o = new StringBuilder();
                DataReceivedEventHandler add = (s, e) => { if (e.Data != null) lock (o) o.AppendLine(e.Data); };
                p.OutputDataReceived += add; p.ErrorDataReceived += add;
                p.BeginOutputReadLine(); p.BeginErrorReadLine();
                p.StandardInput.Write("echo @up\n");
                p.StandardInput.Flush();
                return (p, o, g.script);
            }).ToArray();
            Func<(Process p, StringBuilder o, string script), string> text = r => { lock (r.o) return r.o.ToString(); };
            try
            {
                var up = Stopwatch.StartNew();
                while (!runs.All(r => text(r).Contains("@up")) && up.Elapsed.TotalSeconds < 60) Thread.Sleep(20);
                foreach (var r in runs) { r.p.StandardInput.Write(r.script + "quit\n"); r.p.StandardInput.Close(); }
                foreach (var r in runs) Assert.True(r.p.WaitForExit(120000), text(r));
                return runs.Select(r => text(r)).ToArray();
            }
            finally { foreach (var r in runs) { if (!r.p.HasExited) r.p.Kill(); r.p.Dispose(); } }
        }

        static string Row(int place, string name) { return place + @"\.\n.*\] " + name + @"\n.*\] \d:\d\d\.\d\d\n"; }

        static object Call(string name, params object[] args)
        {
            return typeof(Net).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        }

        // "T command" lines, T in game seconds from the start, become the commands with waits between them.
        static string Timed(string plan)
        {
            var sb = new StringBuilder("frames 2\n");
            var inv = System.Globalization.CultureInfo.InvariantCulture;
            double now = 0;
            foreach (var s in plan.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(new[] { ' ' }, 2)).OrderBy(s => double.Parse(s[0], inv)))
            {
                double t = double.Parse(s[0], inv);
                if (t > now) { sb.Append("wait " + (t - now).ToString("0.###", inv) + "\n"); now = t; }
                sb.Append(s[1]).Append('\n');
            }
            return sb.ToString();
        }

        // What the game printed after "echo @name" up to the end of the next screen.
        static string Part(string log, string name)
        {
            int i = log.IndexOf("@" + name + "\n", StringComparison.Ordinal);
            Assert.True(i >= 0, "no @" + name);
            int j = log.IndexOf("--- end", i, StringComparison.Ordinal);
            return log.Substring(i, (j < 0 ? log.Length : j) - i).Replace("\r", "");
        }

        // Middle of the name tag drawn over a boat (a 22 px label with the player's name).
        static float TagX(string screen, string name)
        {
            var m = Regex.Match(screen, @"label \[(-?\d+),-?\d+,(\d+),22\] " + name + "\n");
            Assert.True(m.Success, "no tag for " + name);
            return float.Parse(m.Groups[1].Value) + float.Parse(m.Groups[2].Value) / 2f;
        }
    }
}
