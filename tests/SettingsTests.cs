/*
 * Checks the Réglages tabs, key remapping and display settings. Part of it plays scripted game
 * runs and reads the saved settings file and the logged state lines. The rest works in-process on
 * the plug-in's Settings and InputRemap. Those are bound once to a ConfigFile in a fresh temp
 * file, held in the static config, and Fresh resets key bindings at the start of each in-process
 * test so no test sees another's keys. To reaches the private TryRemap by reflection. States, Boat
 * and View parse the state lines.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using CircuitCreator;
using UnityEngine;
using Xunit;

namespace WakeTests
{
    /// <summary>Réglages (W9), the game's keys and keyboard driving (W17), ambience and display (W18).</summary>
    [Collection("WAKE game")]
    public class SettingsTests
    {
        /// <summary>
        /// Keeps only the log lines starting with boat=, one per state command, in order.
        /// </summary>
        static string[] States(string log) { return log.Split('\n').Where(l => l.StartsWith("boat=")).ToArray(); }

        static Vector3 Boat(string state)
        {
            // Takes the text from after boat= up to the first space, so boat=0.00,0.00,-340.00
            // view=… gives (0, 0, -340). Parsing uses the invariant culture so a comma-decimal
            // locale doesn't break it.
            float[] v = state.Substring(5, state.IndexOf(' ') - 5).Split(',').Select(x => float.Parse(x, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            return new Vector3(v[0], v[1], v[2]);
        }

        /// <summary>
        /// The single view= word of a state line: fov, sun, ambient, fog, volumes, fps and vsync.
        /// </summary>
        static string View(string state) { return state.Split(' ').First(w => w.StartsWith("view=")); }

        [Fact]
        public void W9_EachTabChangesItsSettingKeysRebindAndResetAllRestores()
        {
            using (var g = new GameRun().StraightToGarage())
            {
                // Clicks by coordinates hit controls without a label text: the volume slider, a
                // Jeu switch and a HUD switch. Commandes is scrolled first so Espace, F2 and F3
                // are in view. Escape during the F3 capture cancels it, leaving F3 as saved.
                string log = g.Play("frames 2\nwait 2\nclick Réglages\nframes 2\nclick 60\nframes 2\nclick Son\nframes 2\nclick @700,241\nframes 2"
                    + "\nclick Ambiance\nframes 2\nclick Nuit\nframes 2\nclick Jeu\nframes 2\nclick @1250,636\nframes 2"
                    + "\nclick Commandes\nframes 2\nscroll 800,600 400\nframes 2\nclick Espace\nframes 2\npress K\nframes 2\nclick F2\nframes 2\npress K\nframes 2"
                    + "\nclick F3\nframes 2\npress Escape\nframes 2\nscreen\nclick @840,374\nframes 2"
                    + "\nclick Course & en ligne\nframes 2\nclick 5\nframes 2\nclick HUD\nframes 2\nclick @1250,276\nframes 2\nstate");
                Assert.Contains("] aussi : Caméra embarquée", log);
                // The file keeps the frame limit as a choice index (LimiteFPS = 2) while the view
                // reports the 60 fps applied at once.
                Assert.Contains("fps:60", View(States(log).Last()));
                string cfg = g.ReadCfg();
                foreach (string s in new[] { "LimiteFPS = 2", "Heure = 4", "RelanceAuto = false", "ReinitBateau = K", "CamEmbarquee = F2",
                    "CamPoursuite = F3", "NombreAdversaires = 5", "MiniCarte = false" })
                    Assert.Contains(s, cfg);
                // The trailing newline makes the match exact, so a value like 1.25 can't pass for
                // 1.
                Assert.DoesNotContain("VolumeGeneral = 1\n", cfg);

                // The reset asks for a confirmation first. After it, the display goes back to
                // unlimited frames with vsync, and the file holds the defaults listed below.
                log = g.Play("frames 2\nwait 2\nclick Réglages\nframes 2\nclick Tout réinitialiser\nframes 2\nclick Confirmer la réinitialisation\nframes 2\nscreen\nstate");
                Assert.Contains("Réglages remis par défaut.", log);
                Assert.Contains("fps:-1,vsync:1", View(States(log).Last()));
                cfg = g.ReadCfg();
                foreach (string s in new[] { "LimiteFPS = 0", "Heure = 0", "RelanceAuto = true", "ReinitBateau = Space", "NombreAdversaires = 3", "MiniCarte = true", "VolumeGeneral = 1\n" })
                    Assert.Contains(s, cfg);
            }
        }

        [Fact]
        public void W17_ReboundGameKeyAnswersOnItsNewKeyDisplacedKeyIsSilentKeyboardDrives()
        {
            // The file moves ReinitBateau to K and CamEmbarquee to F9 before the game starts.
            using (var g = new GameRun().StraightToGarage("[Touches]\nReinitBateau = K\nCamEmbarquee = F9\n"))
            {
                // Five state lines: at rest, after 2 s holding Z, Q and E, and then after each of
                // Space, F9 and K.
                string[] s = States(g.Play("frames 2\nwait 2\nclick Course officielle\nframes 2\nclick C'EST PARTI\nwait 4\nstate\nhold Z\nhold Q\nhold E\nwait 2\nstate"
                    + "\npress Space\nframes 2\nstate\npress F9\nframes 2\nstate\npress K\nframes 2\nstate"));
                Vector3 start = Boat(s[0]);
                // Z gives full throttle, Q steers to -0.60 and E sets trim to 1.
                Assert.Contains("throttle=1.00 steer=-0.60 trim=1.00", s[1]);
                Assert.True((Boat(s[1]) - start).magnitude > 5f, s[1]);
                Assert.True((Boat(s[2]) - start).magnitude > 5f, "Space still puts the boat back: " + s[2]);
                Assert.Contains("arrows=on", s[3]);
                Assert.True((Boat(s[4]) - start).magnitude < 1f, "K doesn't put the boat back: " + s[4]);
            }
        }

        [Fact]
        public void W18_AmbienceAndDisplayShowAtOnceAndAgainOnArrivingOnALake()
        {
            // Ambience and display are set from the pause menu's Réglages. The run then goes back
            // to the menu and onto the lake again.
            using (var g = new GameRun().StraightToGarage())
            {
                // Escape cancelling a key capture leaves the pause (and its Réglages) open.
                string log = g.Play("frames 2\nwait 2\nclick C'EST PARTI\nwait 4\nstate\npress Escape\nframes 3\nclick Réglages\nframes 3"
                    + "\nclick Commandes\nframes 2\nclick Espace\nframes 2\npress Escape\nframes 3\nscreen"
                    + "\nclick Ambiance\nframes 2\nclick Coucher de soleil\nframes 2\nclick Épaisse\nframes 2\nclick Son\nframes 2\nclick @1032,241\nframes 2"
                    + "\nclick Affichage\nframes 2\nclick 30\nframes 2\nclick @1400,751\nframes 3\nstate\nclick Retour\nframes 2\nclick Menu principal\nwait 3\nclick C'EST PARTI\nwait 4\nstate");
                Assert.Contains("] Espace", log);
                string[] s = States(log);
                // Defaults: fov 60, no fog, master and second volume at 1, unlimited frames with
                // vsync.
                Assert.Equal("view=fov:60.00,sun:50.00/1.00,ambient:1.00,fog:off,vol:1.00/1.00,fps:-1,vsync:1", View(s[0]));
                string set = View(s[1]);
                // Sunset and thick fog set the sun, ambient and fog values. The slider click
                // leaves the first volume below 1, and fov reads 70.
                Assert.StartsWith("view=fov:70.00,sun:6.00/0.90,ambient:0.60,fog:0.0035,vol:0.", set);
                Assert.EndsWith(",fps:30,vsync:0", set);
                // The line read after arriving on the lake again must equal the one right after
                // the changes.
                Assert.Equal(set, View(s[2]));
            }
        }

        // The remap rules in-process, on a settings file of their own.
        static ConfigFile config;
        /// <summary>
        /// First throws if no binding carries the action.
        /// </summary>
        static InputRemap.Binding B(KeyAction a) { return InputRemap.All.First(b => b.action == a); }
        /// <summary>
        /// TryRemap's second argument is an out parameter, so its value comes back in args[1]. When
        /// nothing is redirected the key stands as pressed, and a result of None means the key is
        /// silenced.
        /// </summary>
        static KeyCode To(KeyCode k)
        {
            var args = new object[] { k, KeyCode.None };
            bool redirected = (bool)typeof(InputRemap).GetMethod("TryRemap", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, args);
            return redirected ? (KeyCode)args[1] : k;
        }
        static void Fresh()
        {
            if (config == null)
            {
                // Asks for a non-public ConfigFile constructor that takes a file path and a plugin
                // attribute. The GUID in the name gives each test process its own file.
                config = (ConfigFile)Activator.CreateInstance(typeof(ConfigFile), System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null,
                    new object[] { Path.Combine(Path.GetTempPath(), "wake-settings-" + Guid.NewGuid().ToString("N") + ".cfg"), new BepInPlugin("t", "t", "1.0") }, null);
                // Binding happens only on the first call, since config stays set for the rest of
                // the process.
                Settings.Bind(config);
                InputRemap.Bind(config);
            }
            // Runs on every call, so each test starts from the default keys even though the
            // ConfigFile is shared.
            InputRemap.ResetDefaults();
        }

        [Fact]
        public void SwappedGameKeysFollowEachOtherWithoutChainingAndResetClearsThem()
        {
            Fresh();
            // With the two camera keys swapped, F2 goes to F3 and F3 to F2, each in one step and
            // not passed on again. A swap doesn't count as a conflict, and after ResetDefaults F2
            // maps to itself.
            B(KeyAction.CamEmbarquee).entry.Value = KeyCode.F3;
            B(KeyAction.CamPoursuite).entry.Value = KeyCode.F2;
            Assert.Equal(KeyCode.F3, To(KeyCode.F2));
            Assert.Equal(KeyCode.F2, To(KeyCode.F3));
            Assert.Null(InputRemap.Conflict(B(KeyAction.CamEmbarquee)));
            InputRemap.ResetDefaults();
            Assert.Equal(KeyCode.F2, To(KeyCode.F2));
        }

        [Fact]
        public void GameKeyTakenByAnotherGameActionIsSilencedButModReadsAreNot()
        {
            Fresh();
            // With ReinitBateau on F9, Space is redirected to F9, while a press of F9 itself
            // becomes None. Conflict then names the action already holding FlechesAide's key. With
            // Bypass on, F9 passes through unchanged.
            B(KeyAction.ReinitBateau).entry.Value = KeyCode.F9;
            Assert.Equal(KeyCode.F9, To(KeyCode.Space));
            Assert.Equal(KeyCode.None, To(KeyCode.F9));
            Assert.Equal("Replacer le bateau", InputRemap.Conflict(B(KeyAction.FlechesAide)));
            InputRemap.Bypass = true;
            // The finally clears the static Bypass, so a failing assertion can't leave remapping
            // off for later tests.
            try { Assert.Equal(KeyCode.F9, To(KeyCode.F9)); } finally { InputRemap.Bypass = false; }
        }

        [Fact]
        public void FrameLimitIsClampedAndVSyncOnlyWhenUnlimited()
        {
            // Limit 9 gives 144 fps with vsync off even though VSync is 1. Limit 0 gives -1,
            // unlimited, and only then does vsync follow the VSync setting.
            Fresh();
            Settings.FpsLimit.Value = 9;
            Settings.VSync.Value = 1;
            Settings.ApplyDisplay();
            Assert.Equal(144, Application.targetFrameRate);
            Assert.Equal(0, QualitySettings.vSyncCount);
            Settings.FpsLimit.Value = 0;
            Settings.ApplyDisplay();
            Assert.Equal(-1, Application.targetFrameRate);
            Assert.Equal(1, QualitySettings.vSyncCount);
        }
    }
}
