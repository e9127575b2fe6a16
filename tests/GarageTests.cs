/*
 * Runs the game through GameRun with scripts of one command per line (frames, wait, click by label
 * or at @x,y, press, state, screen, clip and setclip, echo). It then checks the log the run prints
 * and the files left under BepInEx/config/CircuitCreator. The scripts cover the controller screen,
 * the loading screen, menu routes to each lake, sharing circuits by code, and quitting. The last
 * two facts call Share and CircuitStorage directly with no game running. Sharing the "WAKE game"
 * collection, these tests never run in parallel with that collection's other tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using CircuitCreator;
using UnityEngine;
using Xunit;

namespace WakeTests
{
    /// <summary>The garage's screens: controller screen, loading screen, main menu, Mes circuits, Quitter.</summary>
    [Collection("WAKE game")]
    public class GarageTests
    {
        /// <summary>
        /// A two-lap diamond of four gates around (0,-200), 100 m from its centre each way, with no
        /// scene field.
        /// </summary>
        const string Loop = "{\"name\":\"Baie\",\"type\":0,\"laps\":2,\"gates\":[{\"x\":0,\"y\":-300},{\"x\":100,\"y\":-200},{\"x\":0,\"y\":-100},{\"x\":-100,\"y\":-200}]}";

        // A game folder whose settings skip the controller screen, with circuits written as WAKE saves them.
        static GameRun Garage(params string[] lotusCircuits)
        {
            var g = new GameRun().StraightToGarage();
            string dir = g.Path2("BepInEx", "config", "CircuitCreator", "DriveItLotusLake");
            Directory.CreateDirectory(dir);
            // Arguments come in pairs, file name then content, so Garage("Baie.json", Loop) writes
            // one file and an odd count throws on i + 1; the folder is made even with no pairs.
            for (int i = 0; i < lotusCircuits.Length; i += 2) File.WriteAllText(Path.Combine(dir, lotusCircuits[i]), lotusCircuits[i + 1]);
            return g;
        }

        [Fact]
        public void W2_ControllerScreenConfigureKeyboardAndSkip()
        {
            using (var g = new GameRun())
            {
                // With keyboard driving off and no PasserEcranManette line, the run opens on the
                // controller screen; Configurer then Terminer reaches the garage and leaves the
                // setting false.
                File.WriteAllText(g.Cfg, "[Commandes]\nPilotageClavier = false\n");
                string log = g.Play("frames 2\nwait 0.5\nclick Configurer\nframes 2\nscreen\nclick Terminer\nwait 2\nstate");
                Assert.Contains("] Terminer", log);
                Assert.Contains("scene=HullDesignerVeeBottomOutboard", log);
                Assert.Contains("PilotageClavier = false", g.ReadCfg());

                // The switch is the text-less button drawn just after its label.
                log = g.Play("frames 2\nwait 0.5\nclick @496,742\nclick Continuer au clavier\nframes 1\nscreen\nwait 2\nstate");
                Assert.Contains("] Préparation du garage…", log);
                Assert.Contains("scene=HullDesignerVeeBottomOutboard", log);
                Assert.Contains("PilotageClavier = true", g.ReadCfg());
                Assert.Contains("PasserEcranManette = true", g.ReadCfg());

                // With PasserEcranManette now true, a third start skips the controller screen, so
                // its title never shows.
                log = g.Play("wait 2\nstate\nscreen");
                Assert.DoesNotContain("Prêt à piloter ?", log);
                Assert.Contains("scene=HullDesignerVeeBottomOutboard", log);
            }
        }

        [Fact]
        public void W3_LoadingScreenShowsUntilTheSceneIsThere()
        {
            using (var g = Garage())
            {
                // The echo splits the log into the screen just after the click and the screen 2 s
                // later.
                string[] parts = g.Play("frames 2\nwait 3\nclick C'EST PARTI !\nstate\nscreen\necho ===\nwait 2\nstate\nscreen").Split(new[] { "===" }, StringSplitOptions.None);
                Assert.Contains("] Cap sur Lotus Lake…", parts[0]);
                // Only text from the screen dump on is searched, so the button must be gone from
                // what is drawn; with no dump, IndexOf gives -1 and Substring throws.
                Assert.DoesNotContain("C'EST PARTI", parts[0].Substring(parts[0].IndexOf("--- screen")));
                Assert.Contains("scene=DriveItLotusLake", parts[1]);
                Assert.DoesNotContain("Cap sur", parts[1]);
                Assert.Contains("KM/H", parts[1]);
            }
        }

        [Fact]
        public void W4_MainMenuChoicesLandOnTheChosenLake()
        {
            using (var g = Garage("Baie.json", Loop))
            {
                // One run visits three lakes, coming back through the pause menu each time: a Glen
                // Canyon race with bots, a free ride from Lotus Lake's second start, then the
                // circuit written by Garage.
                string log = g.Play("frames 2\nwait 3\nclick Mon bateau\nclick Atelier\nclick Ouvrir l'atelier\nframes 2\nscreen\nclick MENU\nclick Piloter\n"
                    + "click Glen Canyon\nclick Course officielle\nclick Canyon Loop\nclick +\nclick +\nclick -\nclick 2\nclick Difficile\nclick C'EST PARTI !\nwait 3\nstate\n"
                    + "press Escape\nframes 3\nclick Menu principal\nwait 4\nclick Lotus Lake\nclick Balade libre\nclick Lotus Lake start 2\nclick C'EST PARTI !\nwait 3\nstate\n"
                    + "press Escape\nframes 3\nclick Menu principal\nwait 4\nclick Mon circuit\nclick C'EST PARTI !\nwait 4\nstate");
                Assert.Contains("button [16,1018,130,46] MENU", log);
                Assert.Contains("Course IA : 2 bots, niveau 2, 4 tour(s)", log);
                Assert.Contains("scene=DriveItGlenCanyon", log);
                Assert.Contains("course=Course Canyon Loop state=NotStarted lap=0/4", log);
                // Carriage returns are stripped so the scene and boat lines match as consecutive
                // lines; start 2 places the boat at x 300, yaw 270.
                Assert.Contains("scene=DriveItLotusLake\nboat=300.00,0.00,0.00 yaw=270.00", log.Replace("\r", ""));
                // The 2 laps come from Loop's laps field.
                Assert.Contains("course=CircuitCreator_Course state=NotStarted lap=0/2", log);
                Assert.Contains("Niveau = 2", g.ReadCfg());
            }
        }

        [Fact]
        public void W7_ShareImportRenameDeleteAndPlay()
        {
            string code;
            using (var a = Garage("Baie.json", Loop, "Baie.ghost", "x", "Baie.ami.ghost", "x"))
            {
                string log = a.Play("frames 2\nwait 3\nclick Mes circuits\nclick Partager\nframes 2\nclip\nclick Supprimer\nclick Confirmer\nframes 2\nscreen");
                // The clip line reads "clip WAKE-…"; skipping 5 characters drops "clip ", so the
                // code keeps its WAKE- prefix, up to the end of the line.
                code = log.Substring(log.IndexOf("clip WAKE-") + 5).Split('\n')[0].Trim();
                Assert.Contains("Lotus Lake  (0)", log);
                // The empty folder shows that deleting Baie also removed both of its ghost files.
                Assert.Empty(Directory.GetFiles(a.Path2("BepInEx", "config", "CircuitCreator", "DriveItLotusLake")));
            }
            // Replacing 100 by 150 moves the east and west gates to ±150, so this Baie is another
            // layout and the import is named Baie (2).
            using (var b = Garage("Baie.json", Loop.Replace("100", "150")))
            {
                // The code is first pasted inside other words and still found; then only its first
                // 30 characters are pasted, which gives the unreadable-code message.
                string log = b.Play("frames 2\nwait 3\nclick Mes circuits\nsetclip Tiens : " + code + " à plus !\nclick Coller le code d'un ami\nframes 2\nscreen\nclick Ajouter\nframes 2\nscreen\n"
                    + "setclip " + code.Substring(0, 30) + "\nclick Coller le code d'un ami\nframes 2\nscreen\nclick Jouer\nwait 4\nstate");
                Assert.Contains("« Baie »  ·  Lotus Lake", log);
                Assert.Contains("« Baie (2) » ajouté à tes circuits.", log);
                Assert.Contains("Code illisible :", log);
                Assert.Contains("scene=DriveItLotusLake", log);
                Assert.Contains("course=CircuitCreator_Course", log);
                CircuitData c = JsonUtility.FromJson<CircuitData>(File.ReadAllText(b.Path2("BepInEx", "config", "CircuitCreator", "DriveItLotusLake", "Baie (2).json")));
                // Gate 1 still at x 100 shows the import kept the sender's layout.
                Assert.Equal(new Vector2(100, -200), c.gates[1]);
            }
        }

        [Fact]
        public void W10_QuitFromTheMenuAndFromThePause()
        {
            using (var g = Garage())
            {
                // Quitting ends the run before the later echo, so still-here never reaches the
                // log; the second run quits the same way from the lake's pause menu.
                Assert.DoesNotContain("still-here", g.Play("frames 2\nwait 3\nclick Quitter\nclick Quitter le jeu\nclick Oui, quitter\nframes 5\necho still-here"));
                string log = g.Play("frames 2\nwait 3\nclick C'EST PARTI !\nwait 3\npress Escape\nframes 3\nclick Quitter le jeu\nclick Confirmer : quitter le jeu\nframes 5\necho still-here");
                Assert.Contains("Carte DriveItLotusLake", log);
                Assert.DoesNotContain("still-here", log);
            }
        }

        /// <summary>
        /// Only the middle gate moves, by dx along x, so different dx values give different layouts
        /// under one name.
        /// </summary>
        static CircuitData Circ(string scene, float dx)
        {
            var c = new CircuitData { name = "Baie", scene = scene, laps = 2 };
            foreach (var p in new[] { new Vector2(0, 0), new Vector2(100 + dx, 50), new Vector2(0, 100) }) c.AddGate(p);
            return c;
        }

        [Fact]
        public void ImportRenamesOtherLayoutsAndKeepsBestTimesOfTheSame()
        {
            // A fresh scene name keeps these files apart from any other run; the finally block
            // removes its folder.
            string scene = "GarageTests-" + Guid.NewGuid().ToString("N");
            try
            {
                CircuitData mine = Circ(scene, 0);
                mine.bestLap = 42f;
                CircuitStorage.Save(mine);
                // The same layout, round-tripped through a code, keeps the name Baie and leaves
                // the stored best lap of 42 in place.
                Assert.Equal("Baie", Share.Import(Share.FromCode(Share.ToCode(new SharePack { circuit = Circ(scene, 0) }))));
                Assert.Equal(42f, CircuitStorage.Load(scene, "Baie").bestLap);
                Assert.Equal("Baie (2)", Share.Import(new SharePack { circuit = Circ(scene, 30) }));
                Assert.Equal("Baie (3)", Share.Import(new SharePack { circuit = Circ(scene, 60) }));
                // Importing dx 30 again matches Baie (2) instead of making Baie (4).
                Assert.Equal("Baie (2)", Share.Import(new SharePack { circuit = Circ(scene, 30) }));
                Assert.Equal(new List<string> { "Baie", "Baie (2)", "Baie (3)" }, CircuitStorage.List(scene));
                var empty = new CircuitData { scene = scene };
                empty.AddGate(Vector2.zero);
                Assert.Contains("vide", Assert.ThrowsAny<Exception>(() => Share.Import(new SharePack { circuit = empty })).Message);
            }
            finally { Directory.Delete(CircuitStorage.SceneDir(scene), true); }
        }

        [Theory]
        [InlineData("", "presse-papiers est vide")]
        [InlineData("salut !", "aucun code")]
        [InlineData("WAKE-abc", "incomplet ou abîmé")]
        [InlineData("WAKE-AAAA", "pas un code WAKE")]
        [InlineData("WAKE-Vwk=", "version plus récente")]
        public void DamagedCodesSaySo(string text, string message)
        {
            // The cases are empty text, text without a code, a cut-short code, a payload that is
            // not WAKE's and one from a newer version; each must fail with its own message.
            Assert.Contains(message, Assert.ThrowsAny<Exception>(() => Share.FromCode(text)).Message);
        }
    }
}
