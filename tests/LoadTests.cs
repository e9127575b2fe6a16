/*
 * Checks that the game starts with the WAKE plug-in loaded, and that it also starts without it.
 * Each Play call is a new start of the game that returns its log. Because of that, the settings
 * file that the first Play writes can be edited on disk and is then read by the second Play.
 */
using System;
using System.IO;
using Xunit;

namespace WakeTests
{
    [Collection("WAKE game")]
    public class LoadTests
    {
        [Fact]
        public void W1_GameLoadsWakeWritesItsSettingsAndReadsThemBack()
        {
            using (var g = new GameRun())
            {
                string log = g.Play("wait 1\nscreen");
                Assert.Contains("WAKE 1.1.0 (Northwind Games) chargé.", log);
                Assert.DoesNotContain("Harmony :", log);
                Assert.Contains("Prêt à piloter ?", log);
                string cfg = File.ReadAllText(g.Cfg);
                foreach (string key in new[] { "[Interface]", "[HUD]", "[CourseIA]", "[Ambiance]", "[Commandes]", "[Touches]", "PasserEcranManette = false", "Accelerer = Z", "MasquerHud = H" })
                    Assert.Contains(key, cfg);

                // Changed by hand while the game is closed, the setting is read at the next start.
                File.WriteAllText(g.Cfg, cfg.Replace("PasserEcranManette = false", "PasserEcranManette = true"));
                // With PasserEcranManette set to true, the controller screen is skipped. After 3 s
                // the ready prompt never shows and the scene is already HullDesigner.
                log = g.Play("wait 3\nstate\nscreen");
                Assert.DoesNotContain("Prêt à piloter ?", log);
                Assert.Contains("scene=HullDesigner", log);
            }
        }

        [Fact]
        public void GameFolderWithoutWakeStartsBare()
        {
            // install: false leaves the plug-in out, so nothing about WAKE is logged and the game
            // stays on its ControllerSetup scene.
            using (var g = new GameRun(install: false))
            {
                string log = g.Play("wait 1\nstate");
                Assert.DoesNotContain("WAKE", log);
                Assert.Contains("scene=ControllerSetup", log);
            }
        }
    }
}
