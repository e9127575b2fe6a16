using HarmonyLib;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>
    /// Courses persos : on intercepte les sauvegardes de temps, qui n'ont pas de sens
    /// sur un circuit fait main (record et chrono du circuit officiel).
    /// </summary>
    [HarmonyPatch(typeof(CourseManager), "SubmitLapTime")]
    internal static class Patch_SubmitLapTime
    {
        /// <summary>
        /// Returning false skips the game's method, so no lap time is stored while a custom circuit
        /// is running.
        /// </summary>
        private static bool Prefix() { return !CourseBuilder.IsActive; }
    }

    [HarmonyPatch(typeof(CourseManager), "SubmitTopSpeed")]
    internal static class Patch_SubmitTopSpeed
    {
        private static bool Prefix() { return !CourseBuilder.IsActive; }
    }

    /// <summary>
    /// Affichage du temps de tour / fin de course : en circuit perso, on le montre dans
    /// notre overlay (durée plafonnée à 15 s) et on l'empêche d'aller plus loin.
    /// </summary>
    [HarmonyPatch(typeof(SteamLeaderboardDIDI), "SetLapDataString")]
    internal static class Patch_SetLapDataString
    {
        /// <summary>
        /// Custom circuit messages are shown in the mod's overlay with the circuit name, capped at
        /// 15 seconds, and the original display is skipped.
        /// </summary>
        private static bool Prefix(string lapDataString, float messageDuration)
        {
            if (!CourseBuilder.IsActive) return true;
            CourseBuilder.ShowMessage("[" + CourseBuilder.Active.name + "]\n" + lapDataString,
                messageDuration > 15f ? 15f : messageDuration);
            return false;
        }
    }

    /// <summary>Échap : notre menu remplace l'interface d'origine… tant qu'on ne demande pas explicitement les réglages du jeu.</summary>
    [HarmonyPatch(typeof(F1AndESCToggle), "UpdateGUI")]
    internal static class Patch_EscToggle
    {
        private static void Postfix(F1AndESCToggle __instance)
        {
            // Exceptions are logged here so a failure in the pause menu cannot break the game's
            // own GUI update.
            try { if (Plugin.Instance != null) Plugin.Instance.Pause.OnGameEscToggled(__instance); }
            catch (System.Exception e) { Plugin.Log.LogError(e); }
        }
    }

    /// <summary>
    /// Menu pause maison : l'objet ESC d'origine est masqué et remplacé par un menu IMGUI.
    /// Le temps est figé (Time.timeScale = 0) tant qu'il est ouvert, sauf en ligne.
    /// </summary>
    public class PauseMenu
    {
        public bool Visible { get; private set; }

        private F1AndESCToggle owner;
        private bool bypassOriginal;          // l'utilisateur a réclamé les options d'origine
        private bool savedCursorVisible;
        private CursorLockMode savedLock;
        private float savedTimeScale = 1f;
        private bool confirmQuit;
        private bool settingsOpen;

        /// <summary>Appelé depuis UpdateGUI : le jeu vient de (dé)clencher son panneau ESC.</summary>
        public void OnGameEscToggled(F1AndESCToggle toggle)
        {
            // Outside a race, or without an ESC panel, the game's menu is left untouched.
            if (toggle.ESCObject == null || CourseManager.staticCourseManager == null) return; // hors course : on laisse faire

            owner = toggle;
            bool wants = toggle.ESCObject.activeSelf;

            // After the player asked for the original options, the game's panel is left alone
            // until it closes, then the custom menu takes over again.
            if (bypassOriginal)
            {
                if (!wants) bypassOriginal = false;
                return;
            }
            if (!Plugin.Instance.NewPauseEnabled || Plugin.Instance.Editor.IsOpen) return;

            // The original panel is hidden every time before opening or closing the custom menu.
            toggle.ESCObject.SetActive(false);     // on ne montre jamais l'ESC d'origine
            if (wants) Open(); else Close(false);
        }

        public void Open()
        {
            if (Visible) return;
            // A zero time scale is not saved, so closing never restores a frozen game.
            savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
            savedCursorVisible = Cursor.visible;
            savedLock = Cursor.lockState;
            // Time is only frozen offline, so an online session keeps running for other players.
            if (Net.Current == null) Time.timeScale = 0f;
            Visible = true;
            confirmQuit = false;
            settingsOpen = false;
        }

        /// <summary>syncGame=true quand c'est nous qui demandons la fermeture (manette, bouton) : on replie alors l'ESC du jeu ; false quand le jeu se referme tout seul.</summary>
        public void Close(bool syncGame = true)
        {
            if (!Visible) return;
            Visible = false;
            Time.timeScale = savedTimeScale;
            Cursor.visible = savedCursorVisible;
            Cursor.lockState = savedLock;
            // Passing false when the game closed its panel itself avoids writing its state back a
            // second time.
            if (syncGame) SetGameEscState(false);
        }

        /// <summary>Aligne F1AndESCToggle.ESCState sur l'état visible de notre pause : sinon il croit encore le menu ouvert alors qu'il est replié.</summary>
        private void SetGameEscState(bool open)
        {
            if (owner == null) return;
            try
            {
                // The flags are private, so they are set by reflection; a failure is only logged
                // and the menu still closes.
                Traverse t = Traverse.Create(owner);
                t.Field("ScreenOpenESC").SetValue(open);
                t.Field("ScreenOpenESCTemp").SetValue(open);
            }
            catch (System.Exception e) { Plugin.Log.LogWarning("Synchro menu Échap : " + e.Message); }
        }

        public void Update()
        {
            if (!Visible) return;

            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            // Reapplied every frame in case something else resets the time scale while the menu is
            // open.
            if (Time.timeScale != 0f && Net.Current == null) Time.timeScale = 0f;

            // The cursor is not restored here, unlike Close, when the race scene is gone.
            if (CourseManager.staticCourseManager == null) // retour au menu : on ferme tout
            {
                Visible = false;
                Time.timeScale = savedTimeScale;
            }
        }

        public void Draw()
        {
            if (!Visible) return;
            GUI.depth = -950;                      // au-dessus du jeu et des autres de nos overlays

            if (settingsOpen)                      // réglages affichés sans quitter la course
            {
                Theme.Backdrop(new Rect(0f, 0f, Screen.width, Screen.height), 0.97f);
                float sw = Mathf.Min(1000f, Screen.width - 80f);
                SettingsUI.Draw(new Rect((Screen.width - sw) / 2f, 30f, sw, Screen.height - 110f), true);
                if (GUI.Button(new Rect((Screen.width - 260f) / 2f, Screen.height - 70f, 260f, 46f), "Retour", Theme.Primary)) settingsOpen = false;
                return;
            }

            Theme.Backdrop(new Rect(0f, 0f, Screen.width, Screen.height), 0.82f);

            // The panel is taller in a lobby to fit the extra buttons, but never taller than the
            // screen minus 40.
            float pw = 460f, ph = Mathf.Min(Screen.height - 40f, Net.InLobby ? 800f : 700f);
            Rect panel = new Rect((Screen.width - pw) / 2f, (Screen.height - ph) / 2f, pw, ph);
            Theme.Tex(new Rect(panel.x - 120f, panel.y - 120f, panel.width + 240f, panel.height + 240f),
                Theme.Glow, new Color(Theme.Violet.r, Theme.Violet.g, Theme.Violet.b, 0.12f));

            GUILayout.BeginArea(panel, Theme.PanelS);
            Rect head = GUILayoutUtility.GetRect(200f, 80f, GUILayout.Height(80f));
            Theme.Logo(new Rect(head.x, head.y, 200f, 80f), 1f, 0.8f);
            GUILayout.Label("PAUSE", Theme.Kicker);
            string ctx = Plugin.PlaceName + "  ·  ";
            if (CourseBuilder.IsActive) ctx += "Circuit « " + CourseBuilder.Active.name + " »";
            else if (LocationAndCourseAbstract.courseMode == CourseMode.Course) ctx += "Course officielle";
            else ctx += "Balade libre";
            // The player count adds one for the local player.
            if (Net.InLobby) ctx += "  ·  en ligne (" + (Net.Players.Count + 1) + ")";
            GUILayout.Label(ctx, Theme.MutedS);
            GUILayout.Space(16f);

            if (GUILayout.Button("Reprendre", Theme.Primary, GUILayout.Height(52f))) Close(true);
            GUILayout.Space(4f);
            if (GUILayout.Button("Recommencer", Theme.Btn, GUILayout.Height(44f)))
            {
                Close(true);
                Plugin.Instance.RestartRace();
            }
            if (GUILayout.Button("Créer / modifier un circuit  (" + Plugin.Instance.KeyMap + ")", Theme.Btn, GUILayout.Height(44f)))
            {
                Close(true);
                Plugin.Instance.Editor.Open();
            }
            if (CourseBuilder.IsActive && GUILayout.Button("Arrêter le circuit perso", Theme.Btn, GUILayout.Height(44f)))
            {
                Close(true);
                Plugin.Instance.StopCircuit();
            }
            if (Net.InLobby)
            {
                if (Net.IsHost && GUILayout.Button("Ramener le salon au menu", Theme.Btn, GUILayout.Height(44f)))
                {
                    Close(true);
                    Net.HostBackToMenu();
                }
                if (GUILayout.Button("Quitter le salon (" + (Net.Players.Count + 1) + " joueurs)", Theme.Btn, GUILayout.Height(44f)))
                {
                    Close(true);
                    Net.Leave();
                }
            }
            if (GUILayout.Button("Réglages", Theme.Btn, GUILayout.Height(44f)))
            {
                settingsOpen = true;
            }
            if (GUILayout.Button("Menu principal (lac, bateau…)", Theme.Btn, GUILayout.Height(44f)))
            {
                Close(true);
                Plugin.Instance.LoadScene(GameManager.lastHullDesignerSceneName, "Retour au garage…");
            }
            if (GUILayout.Button("Options d'origine du jeu", Theme.Btn, GUILayout.Height(44f)))
            {
                // Visibility and time are reset without Close, so the cursor stays free for the
                // game's own panel.
                Visible = false;
                Time.timeScale = savedTimeScale;
                bypassOriginal = true;
                SetGameEscState(true);
                if (owner != null && owner.ESCObject != null) owner.ESCObject.SetActive(true);
            }

            GUILayout.FlexibleSpace();
            // Quitting takes two clicks; the first only changes the label, and reopening the menu
            // clears it.
            if (GUILayout.Button(confirmQuit ? "Confirmer : quitter le jeu" : "Quitter le jeu", Theme.Danger, GUILayout.Height(42f)))
            {
                if (confirmQuit) Application.Quit();
                else confirmQuit = true;
            }
            GUILayout.Label("Échap : reprendre", Theme.Small);
            GUILayout.EndArea();
        }
    }
}
