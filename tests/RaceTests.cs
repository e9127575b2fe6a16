/*
 * Plays races on Lotus Lake through scripted game runs and checks the logged screen text. It also
 * checks, in-process, the standings order and the racing line. Lake starts each run in the garage
 * with optional settings text and writes the Sprint circuit to disk. Go then opens it from the
 * menu. A long script echoes === between phases, and Parts cuts the log there, so each assertion
 * reads one phase only. Digit, Place and Tag are label sizes in the screen dump, which tell the
 * countdown, standings and name tags apart. The two in-process tests share the static Race state
 * and reset it when they finish.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using CircuitCreator;
using UnityEngine;
using Xunit;

namespace WakeTests
{
    /// <summary>On the lake: AI race (W13), HUD (W15), pause menu (W16), and the rules they rest on.</summary>
    [Collection("WAKE game")]
    public class RaceTests
    {
        // A straight point to point northwards from Lotus Lake's middle: a held throttle finishes it.
        const string Sprint = "{\"name\":\"Sprint\",\"scene\":\"DriveItLotusLake\",\"type\":1,\"laps\":1,\"gates\":[{\"x\":0,\"y\":-300},{\"x\":0,\"y\":-200},{\"x\":0,\"y\":-100}]}";
        /// <summary>
        /// Frames and waits let the menu appear before the click on Mon circuit. The trailing
        /// frames let the next click find the new screen.
        /// </summary>
        const string Go = "frames 2\nwait 3\nclick Mon circuit\nframes 2\n";
        // The countdown's digit and GO (a 160 px high label), the standings' place, a name tag.
        const string Digit = ",160] ", Place = ",200,44] ", Tag = ",100,22] ";

        /// <summary>
        /// cfg is settings text passed to StraightToGarage. Sprint.json goes in a folder named like
        /// the circuit's scene field, and the folder is created first because WriteAllText does not
        /// create folders.
        /// </summary>
        static GameRun Lake(string cfg = "")
        {
            var g = new GameRun().StraightToGarage(cfg);
            string dir = g.Path2("BepInEx", "config", "CircuitCreator", "DriveItLotusLake");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "Sprint.json"), Sprint);
            return g;
        }

        /// <summary>
        /// Element i is the log between the i-th and (i+1)-th marker, so p[0] holds everything
        /// before the first echo ===.
        /// </summary>
        static string[] Parts(string log) { return log.Split(new[] { "===" }, System.StringSplitOptions.None); }

        /// <summary>
        /// The file asks for 1 opponent, but the menu clicks 3 and Expert come later, so the log
        /// reports 3 bots at niveau 3. The course is 200 m because Sprint's three gates are 100 m
        /// apart.
        /// </summary>
        [Fact]
        public void W13_ThreeBotsRaceMyCircuitAfterTheCountdownThenResults()
        {
            using (var g = Lake("[CourseIA]\nNombreAdversaires = 1\n"))
            {
                // Nine screens half a second apart follow the countdown. Then Z is held through
                // two screens, Rejouer restarts the race, and after 20 s Continuer leaves the
                // results.
                string[] p = Parts(g.Play(Go + "click 3\nclick Expert\nclick C'EST PARTI !\nwait 1.5\nscreen\n" + string.Concat(Enumerable.Repeat("wait 0.5\nscreen\n", 9))
                    + "echo ===\nhold Z\nwait 6\nscreen\nwait 8\nscreen\necho ===\nclick Rejouer\nframes 3\nscreen\necho ===\nwait 20\nclick Continuer\nframes 2\nscreen"));
                Assert.Contains("Course IA : 3 bots, niveau 3, 1 tour(s), parcours 200 m", p[0]);
                // Every countdown-height label in log order. One digit shows on several screens in
                // a row.
                var shown = Regex.Matches(p[0], Regex.Escape(Digit) + "(.+)").Cast<Match>().Select(m => m.Groups[1].Value.Trim());
                // Dropping a value equal to the one before it turns, for example, 3 3 2 2 1 1 GO !
                // into 3 2 1 GO !.
                Assert.Equal("3 2 1 GO !", string.Join(" ", shown.Where((d, i) => i == 0 || d != shown.ElementAt(i - 1))));
                Assert.Equal(shown.Count(d => d == "2"), shown.Count(d => d == "1"));   // a second each
                Assert.Contains(Place + "1/4", p[0]);                      // on the grid the bots are behind the player
                Assert.Equal(3, Regex.Matches(p[1], Tag + @"\d\. ").Count);   // their name tags
                Assert.Contains("] 4e place", p[1]);                       // then the experts overtake
                Assert.Contains(Place + "4/4", p[1]);
                Assert.Contains("] Rejouer", p[1]);
                // Times in m:ss.cc form, counted from the 4e place text onwards. Four of them
                // means all racers, the player included, have finished.
                Assert.Equal(4, Regex.Matches(p[1].Substring(p[1].IndexOf("4e place")), @"\] \d:\d\d\.\d\d").Count);   // four finish times
                Assert.Contains(Digit + "3", p[2]);                        // Rejouer: a new start
                Assert.Contains(Place + "1/4", p[2]);
                Assert.DoesNotContain("] Rejouer", p[2]);
                Assert.Contains("] Sprint   |   Terminé", p[3]);          // Continuer: back on the lake
                Assert.DoesNotContain("] Continuer", p[3]);
            }
        }

        [Fact]
        public void W13_OfficialCourseHasBotsUnlessTheSettingIsOff()
        {
            // Niveau = 0 only lowers the bots' level. An official course still gets its 3 bots.
            using (var g = Lake("[CourseIA]\nNiveau = 0\n"))
            {
                // Island Sprint's zigzag, driven by hand: full throttle, right, left, right.
                string turn = "hold {0}\nwait 0.62\nrelease {0}\nwait 0.4\n";
                // The waits between turns are fixed for this course's layout. The run passes only
                // if the boat reaches the finish, which the log reports as state=Finished.
                string log = g.Play("frames 2\nwait 3\nclick Course officielle\nframes 2\nclick Island Sprint\nframes 2\nclick C'EST PARTI !\nwait 6\nhold Z\nwait 9.55\n"
                    + string.Format(turn, "D") + "wait 6.8\n" + string.Format(turn, "Q") + "wait 6.8\n" + string.Format(turn, "D") + "wait 9\nstate\nscreen");
                Assert.Contains("Course IA : 3 bots, niveau 0, 1 tour(s), parcours 624 m", log);
                Assert.Contains("state=Finished", log);
                Assert.Contains("] VICTOIRE !", log);
                Assert.Contains("] Course officielle — Lotus Lake", log);

                // The click at 1250,500 on the Course & en ligne tab switches
                // BotsCoursesOfficielles off, as the saved file shows. Island Sprint isn't picked
                // this time, so the course is Course Lotus Loop, with no bot line and no
                // standings.
                log = g.Play("frames 2\nwait 3\nclick Réglages\nframes 2\nclick Course & en ligne\nframes 2\nclick @1250,500\nclick Piloter\nframes 2\nclick Course officielle\nframes 2\nclick C'EST PARTI !\nwait 6\nstate\nscreen");
                Assert.Contains("BotsCoursesOfficielles = false", g.ReadCfg());
                Assert.Contains("course=Course Lotus Loop state=NotStarted", log);
                Assert.DoesNotContain("Course IA", log);
                Assert.DoesNotContain(Place, log);
            }
        }

        // The minimap's dots of a size: 9 px the boats of the race, 6 px the buoys, 11 px the next buoy.
        static int Dots(string screen, int size)
        {
            // Counts squares of the given size only when x is at least 1670 and y is under 250,
            // the top-right corner where the minimap dots sit.
            return Regex.Matches(screen, @"texture \[(\d+),(\d+)," + size + "," + size + "]").Cast<Match>()
                .Count(m => int.Parse(m.Groups[1].Value) >= 1670 && int.Parse(m.Groups[2].Value) < 250);
        }

        /// <summary>
        /// Five phases: the full HUD while racing, H hides it, H shows it again, then from the
        /// pause menu the Jeu tab switches units and the HUD tab turns off four parts.
        /// </summary>
        [Fact]
        public void W15_HudShowsSpeedMapBannerStandingsTagsHidesAndFollowsItsSettings()
        {
            using (var g = Lake())
            {
                // {0} is the Réglages tab to open and {1} the clicks made inside it. Retour and
                // Reprendre bring the race back before the screen is dumped.
                string pause = "press Escape\nframes 2\nclick Réglages\nframes 2\nclick {0}\nframes 2\n{1}click Retour\nframes 2\nclick Reprendre\nframes 2\nscreen all\necho ===\n";
                string[] p = Parts(g.Play(Go + "click C'EST PARTI !\nwait 6\nhold Z\nwait 5\nscreen all\necho ===\npress H\nframes 2\nscreen\necho ===\npress H\nframes 2\nscreen\necho ===\n"
                    + string.Format(pause, "Jeu", "click @1400,242\n") + string.Format(pause, "HUD", "click @1400,242\nclick @1400,276\nclick @1400,310\nclick @1400,344\n")));
                Assert.Contains("] KM/H", p[0]);
                Assert.Contains("] 6000 tr/min", p[0]);
                Assert.Contains("] N ↑", p[0]);
                Assert.Equal(3, Dots(p[0], 9));
                Assert.Equal(4, Dots(p[0], 6) + Dots(p[0], 11));           // the 3 buoys and the player
                // After 5 s at full throttle the banner names the second of the three buoys as the
                // next one.
                Assert.Contains("] Sprint   |   Bouée 2/3", p[0]);
                Assert.Matches(Regex.Escape(Place) + @"\d/4", p[0]);
                Assert.Equal(3, Regex.Matches(p[0], Tag + @"\d\. ").Count);
                Assert.DoesNotContain("] KM/H", p[1]);                      // H hides it all
                Assert.DoesNotContain(Place, p[1]);
                Assert.DoesNotContain(Tag, p[1]);
                Assert.Contains("] KM/H", p[2]);                            // H again shows it
                Assert.Contains("] MPH", p[3]);                             // Réglages › Jeu: not metric
                // After the four HUD-tab clicks, speed, revs, compass, standings and banner are
                // gone, yet the three name tags remain.
                foreach (string gone in new[] { "] MPH", "tr/min", "] N ↑", Place, "] Sprint   |" }) Assert.DoesNotContain(gone, p[4]);
                Assert.Equal(3, Regex.Matches(p[4], Tag + @"\d\. ").Count);
                string cfg = g.ReadCfg();
                // Each of the four switches is saved to the settings file as false.
                foreach (string k in new[] { "Compteur", "MiniCarte", "Classement", "BandeauCircuit" }) Assert.Contains(k + " = false", cfg);
            }
        }

        [Fact]
        public void W16_PauseStopsTimeAndEachButtonDoesItsJobWithoutBots()
        {
            using (var g = Lake())
            {
                string esc = "press Escape\nframes 2\n", cut = "\necho ===\n";
                // Each part between cuts checks one pause button. Pressing esc twice in the second
                // part opens the pause and then closes it. The last part ends with echo AFTER,
                // which must never be logged.
                string[] p = Parts(g.Play(Go + "click 0\nclick C'EST PARTI !\nwait 3\nhold Z\nwait 2\n" + esc + "state\nwait 2\nstate\nscreen" + cut
                    + "click Reprendre\nwait 1\nstate\n" + esc + esc + "wait 1\nstate" + cut + esc + "click Recommencer\nframes 2\nstate" + cut
                    + esc + "click Créer / modifier\nframes 2\nscreen\npress F7\nframes 2" + cut
                    + esc + "click Réglages\nframes 2\nscreen\nclick Retour\nframes 2\nclick Options d'origine\nframes 2\nstate\nscreen" + cut
                    + esc + "state\nscreen" + cut + esc + "click Arrêter le circuit perso\nframes 2\nstate\nscreen" + cut
                    + esc + "click Menu principal\nwait 3\nstate" + cut + "click C'EST PARTI !\nwait 3\n" + esc + "click Quitter le jeu\nframes 2\nscreen\nclick Confirmer : quitter\nframes 2\necho AFTER"));
                Assert.DoesNotContain("Course IA", p[0]);                   // 0 opponents: no bot
                Assert.DoesNotContain(Place, p[0]);
                // Two boat positions read 2 s apart while paused.
                string[] paused = Regex.Matches(p[0], @"boat=\S+").Cast<Match>().Select(m => m.Value).ToArray();
                Assert.Equal(paused[0], paused[1]);                         // time stands still offline
                foreach (string b in new[] { "] PAUSE", "Circuit « Sprint »", "] Reprendre", "] Recommencer", "] Créer / modifier un circuit  (F7)", "] Arrêter le circuit perso", "] Réglages", "] Menu principal (lac, bateau…)", "] Options d'origine du jeu", "] Quitter le jeu" })
                    Assert.Contains(b, p[0]);
                string[] run = Regex.Matches(p[1], @"boat=\S+").Cast<Match>().Select(m => m.Value).ToArray();
                Assert.Equal(3, new[] { paused[1], run[0], run[1] }.Distinct().Count());   // runs again after Reprendre, and after Esc
                Assert.Contains("boat=0.00,0.00,-340.00", p[2]);            // Recommencer: back at the start
                Assert.Contains("] Créateur de circuits", p[3]);
                Assert.Contains("] PERSONNALISATION", p[4]);
                Assert.Contains("esc=open", p[4]);
                Assert.Contains("] OPTIONS (game)", p[4]);
                Assert.Contains("esc=closed", p[5]);                        // Esc closes the game's panel, no pause
                Assert.DoesNotContain("] PAUSE", p[5]);
                Assert.Contains("course=none", p[6]);
                Assert.Contains("] Circuit perso arrêté.", p[6]);
                // Menu principal leaves the lake for the hull designer scene after 3 s.
                Assert.Contains("scene=HullDesignerVeeBottomOutboard", p[7]);
                Assert.Contains("] Confirmer : quitter le jeu", p[8]);
                // Confirming the quit ends the game before echo AFTER runs, so AFTER never reaches
                // the log.
                Assert.DoesNotContain("AFTER", p[8]);
            }
        }

        /// <summary>
        /// Race.Bots, PlayerFinishTime and PlayerProgress are static, and -1 marks an unfinished
        /// player. Finishers C (38 s) and B (41 s) come first by time. Then come A at 120, the
        /// player at 80 and D at -5, by progress, so the player is 4th. Once the player finishes in
        /// 39 s, Toi falls between C and B.
        /// </summary>
        [Fact]
        public void StandingsPutFinishersFirstByTimeThenTheOthersByProgress()
        {
            Race.Bots.Clear();
            foreach (var b in new[] { ("A", false, 0f, 120f), ("B", true, 41f, 0f), ("C", true, 38f, 0f), ("D", false, 0f, -5f) })
                Race.Bots.Add(new BotBoat { name = b.Item1, finished = b.Item2, finishTime = b.Item3, s = b.Item4 });
            Race.PlayerFinishTime = -1f; Race.PlayerProgress = 80f;
            Assert.Equal("C B A Toi D", string.Join(" ", Race.Standings().Select(e => e.name)));
            Assert.Equal(4, Race.PlayerPosition());
            Race.PlayerFinishTime = 39f;
            Assert.Equal("C Toi B A D", string.Join(" ", Race.Standings().Select(e => e.name)));
            // Restores the shared state so no later test sees these bots or a finished player.
            Race.Bots.Clear(); Race.PlayerFinishTime = -1f;
        }

        [Fact]
        public void RacingLineRunsThroughTheGatesAndWrapsOnALoop()
        {
            var sq = new List<Vector2> { new Vector2(0, 0), new Vector2(100, 0), new Vector2(100, 100), new Vector2(0, 100) };
            RacePath loop = RacePath.Build(sq, true), line = RacePath.Build(sq, false);
            Assert.Null(RacePath.Build(sq.GetRange(0, 1), true));
            Assert.InRange(loop.Length, 400f, 445f);                     // through each corner: past the square, inside its circle
            Assert.InRange(line.Length, 300f, 320f);                     // open: no closing side
            Vector2 t;
            for (int i = 0; i < 4; i++) Assert.True((loop.Eval(loop.gateS[i], out t) - sq[i]).magnitude < 2.5f);
            Assert.Equal(loop.gateS.OrderBy(s => s), loop.gateS);           // in order along the loop, from 0
            Assert.InRange(loop.gateS[0], 0f, 2f);
            Assert.Equal(loop.Length - 5f, loop.Wrap(-5f), 2);
            Assert.Equal(line.Length, line.Wrap(line.Length + 50f), 2);
            Assert.True(loop.CurvatureAt(loop.gateS[1]) > 5f * loop.CurvatureAt((loop.gateS[1] + loop.gateS[2]) / 2f));
        }
    }
}
