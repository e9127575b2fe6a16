/*
 * Draws the settings screen with IMGUI: a header with a two-click full reset, a row of tab chips,
 * and a scrollable body filled by one tab method. Each control reads the current value and writes
 * it back only when it differs, often past a small threshold and snapped to a step, then calls the
 * matching Apply or Rebuild. State lives in static fields: the active tab, scroll positions, the
 * binding waiting for a key, and whether the reset is armed. Changes to GameManager toggles in the
 * Jeu tab are saved in one batch after layout ends. CaptureKey runs at the end of every Draw and
 * assigns the next key pressed to the binding picked in the Commandes tab.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>Onglets système & paramètres (IMGUI, style WAKE).</summary>
    public static class SettingsUI
    {
        static int tab;
        static Vector2 scroll;
        static InputRemap.Binding listening;
        static bool confirmReset;

        /// <summary>
        /// Stays true only if Draw ran in this frame or the one before. For example, at frame 100 a
        /// drawnFrame of 99 gives 1 and counts, while 98 gives 2 and does not. The initial value of
        /// -9 keeps it false until the first draw.
        /// </summary>
        public static bool IsListening => listening != null && Time.frameCount - drawnFrame <= 1;
        // Frame of the last draw: a capture left pending behind a closed Réglages doesn't count.
        static int drawnFrame = -9;

        static readonly string[] Tabs = { "Affichage", "Son", "Ambiance", "Jeu", "Commandes", "Course & en ligne", "HUD" };

        public static void Draw(Rect area, bool fromPause)
        {
            drawnFrame = Time.frameCount;
            GUILayout.BeginArea(area);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            GUILayout.Label("PERSONNALISATION", Theme.Kicker);
            GUILayout.Label("Réglages", Theme.H1);
            Theme.SpectrumBar(GUILayoutUtility.GetRect(60, 3, GUILayout.Width(60), GUILayout.Height(3)), 1f);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            // The first click only arms the reset and relabels the button in the danger style. The
            // second click resets both the config entries and the key bindings, then disarms.
            if (GUILayout.Button(confirmReset ? "Confirmer la réinitialisation" : "Tout réinitialiser",
                    confirmReset ? Theme.Danger : Theme.BtnSmall, GUILayout.Height(34))) {
                if (confirmReset) {
                    Settings.ResetAll(Plugin.Instance.Config);
                    InputRemap.ResetDefaults();
                    confirmReset = false;
                    Plugin.Instance.Toast("Réglages remis par défaut.", 2f);
                }
                else confirmReset = true;
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6);
            int newTab = Theme.Chips(tab, Tabs, GUILayout.Height(36));
            // Switching tab scrolls back to the top, cancels any pending key capture and disarms
            // the reset, so none of these carry over into the new tab.
            if (newTab != tab) { tab = newTab; scroll = Vector2.zero; listening = null; confirmReset = false; }
            GUILayout.Space(10);

            scroll = GUILayout.BeginScrollView(scroll, GUIStyle.none, GUI.skin.verticalScrollbar);
            // Only the Jeu tab reports changes that need saving. Every other tab writes or applies
            // its values directly.
            bool dirtyToggles = false;
            switch (tab) {
                case 0: DrawDisplay(); break;
                case 1: DrawSound(); break;
                case 2: DrawAmbience(); break;
                case 3: dirtyToggles = DrawGame(fromPause); break;
                case 4: DrawControls(fromPause); break;
                case 5: DrawAI(); break;
                case 6: DrawHud(); break;
            }
            GUILayout.Space(20);
            GUILayout.EndScrollView();
            GUILayout.EndArea();

            if (dirtyToggles) {
                // If the save throws, only a warning is logged, so the exception never escapes
                // Draw.
                try { GameManager.SaveTogglesToPlayerPrefs(); }
                catch (Exception e) { Plugin.Log.LogWarning(e.Message); }
            }
            // Runs on every call, whatever the tab. It does nothing unless a binding is waiting,
            // and that can only be set on the Commandes tab because a tab change clears it.
            CaptureKey();
        }

        // ---------------------------------------------------------------- cards -----

        static void Card(string title)
        {
            // Opens a vertical group that only EndCard closes. Each Card call needs exactly one
            // EndCard, or the IMGUI layout groups stop balancing.
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label(title, Theme.H3);
        }

        static void EndCard()
        {
            GUILayout.EndVertical();
            GUILayout.Space(10);
        }

        /// <summary>
        /// Returns the slider's new value without storing it. fmt is display text the caller builds
        /// from the stored value, so the label shows the saved setting rather than the value being
        /// dragged.
        /// </summary>
        static float Slider(string label, float v, float min, float max, string fmt)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Theme.Body, GUILayout.Width(230));
            float nv = Theme.Slider(v, min, max, GUILayout.ExpandWidth(true));
            GUILayout.Label(fmt, Theme.Body, GUILayout.Width(70));
            GUILayout.EndHorizontal();
            return nv;
        }

        /// <summary>
        /// Scroll position of the resolution list, kept apart from the page scroll so the two move
        /// independently.
        /// </summary>
        static Vector2 resScroll;

        // ------------------------------------------------------------------ tabs ------

        static void DrawDisplay()
        {
            Card("Écran");
            bool fs = Theme.Toggle(Screen.fullScreen, "Plein écran");
            if (fs != Screen.fullScreen) Screen.fullScreen = fs;

            GUILayout.Label($"Résolution  (actuelle : {Screen.width} × {Screen.height})", Theme.Body);
            var resolutions = Screen.resolutions;
            var seen = new HashSet<string>();
            resScroll = GUILayout.BeginScrollView(resScroll, GUILayout.Height(110));
            GUILayout.BeginHorizontal();
            int col = 0;
            // Walks the array from the end, so its last entries come first. Sizes repeated across
            // entries get one button only, because the HashSet rejects a "w × h" string it has
            // already seen.
            for (int i = resolutions.Length - 1; i >= 0; i--) {
                string r = resolutions[i].width + " × " + resolutions[i].height;
                if (!seen.Add(r)) continue;
                bool cur = resolutions[i].width == Screen.width && resolutions[i].height == Screen.height;
                if (GUILayout.Button(r, cur ? Theme.ChipOn : Theme.Chip, GUILayout.Width(130)))
                    Screen.SetResolution(resolutions[i].width, resolutions[i].height, Screen.fullScreen);
                // col counts only the buttons drawn, since duplicates skip this line. A new row
                // starts after every fifth button.
                if (++col % 5 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
            GUILayout.EndScrollView();
            EndCard();

            Card("Performances");
            var quality = QualitySettings.names;
            // The quality chips are skipped entirely when the list of names is null or empty.
            if (quality != null && quality.Length > 0) {
                GUILayout.Label("Qualité graphique", Theme.Body);
                int cur = QualitySettings.GetQualityLevel();
                int nv = Theme.Chips(cur, quality);
                if (nv != cur) QualitySettings.SetQualityLevel(nv, true);
            }
            GUILayout.Label("Limite d'images par seconde", Theme.Body);
            // The stored index is clamped to 0..4 for display, but the comparison uses the raw
            // stored value.
            int fpsIdx = Theme.Chips(Mathf.Clamp(Settings.FpsLimit.Value, 0, 4), Settings.FpsNames);
            if (fpsIdx != Settings.FpsLimit.Value) { Settings.FpsLimit.Value = fpsIdx; Settings.ApplyDisplay(); }
            // VSync is stored as an int in which any value above zero means on. The toggle writes
            // only 1 or 0.
            bool vs = Theme.Toggle(Settings.VSync.Value > 0, "Synchronisation verticale (VSync)");
            if (vs != Settings.VSync.Value > 0) { Settings.VSync.Value = vs ? 1 : 0; Settings.ApplyDisplay(); }
            EndCard();

            Card("Caméra");
            // A value below 30 means no custom field of view. Turning the toggle on stores 70 and
            // turning it off stores 0.
            bool customFov = Settings.Fov.Value >= 30;
            bool nf = Theme.Toggle(customFov, "Champ de vision personnalisé");
            if (nf != customFov) Settings.Fov.Value = nf ? 70 : 0;
            if (Settings.Fov.Value >= 30) {
                float f = Slider("Champ de vision", Settings.Fov.Value, 50, 100,
                    Mathf.RoundToInt(Settings.Fov.Value) + "°");
                // Writes only when the slider moves more than half a degree, storing a whole
                // number. For example, 72.3 against a stored 70 differs by 2.3, so 72 is stored.
                if (Mathf.Abs(f - Settings.Fov.Value) > 0.5f) Settings.Fov.Value = Mathf.Round(f);
            }
            EndCard();
        }

        static void DrawSound()
        {
            Card("Volume");
            float v = Slider("Volume général (moteurs compris)", Settings.MasterVolume.Value, 0f, 1f,
                Mathf.RoundToInt(Settings.MasterVolume.Value * 100f) + " %");
            // The threshold of 0.005 is half of one displayed percent. ApplyVolume runs only after
            // a real change.
            if (Mathf.Abs(v - Settings.MasterVolume.Value) > 0.005f) { Settings.MasterVolume.Value = v; Settings.ApplyVolume(); }
            GUILayout.Label("Astuce : le son du moteur dépend du régime ; baisse le volume pour les longues sessions.", Theme.Small);
            EndCard();
        }

        static void DrawAmbience()
        {
            Card("Moment de la journée");
            int ti = Theme.Chips(Settings.TimeOfDay.Value, Settings.TimeNames);
            // Time of day and fog both go through ApplyAmbience straight after the value is
            // stored.
            if (ti != Settings.TimeOfDay.Value) { Settings.TimeOfDay.Value = ti; Settings.ApplyAmbience(); }
            EndCard();
            Card("Brume");
            int fi = Theme.Chips(Settings.Fog.Value, Settings.FogNames);
            if (fi != Settings.Fog.Value) { Settings.Fog.Value = fi; Settings.ApplyAmbience(); }
            GUILayout.Label("S'applique immédiatement sur le lac (ou au prochain lancement).", Theme.Small);
            EndCard();
        }

        /// <summary>Retourne vrai si un toggle « user-facing » jeu a changé (sauvegarde groupée).</summary>
        static bool DrawGame(bool fromPause)
        {
            // dirty is set only for GameManager fields that go through SaveTogglesToPlayerPrefs.
            // Helper arrows and Settings config entries are not counted here.
            bool dirty = false;
            Card("Unités & aides");
            bool metric = Theme.Toggle(GameManager.isMetric, "Unités métriques (km/h)");
            if (metric != GameManager.isMetric) { GameManager.isMetric = metric; dirty = true; }

            bool arrows = Theme.Toggle(CourseManager.helperArrowsOn, "Flèches d'aide vers la prochaine bouée");
            // Besides the static flag, the new state is pushed at once to the course currently
            // loaded, if there is one.
            if (arrows != CourseManager.helperArrowsOn) {
                CourseManager.helperArrowsOn = arrows;
                var cm = CourseManager.staticCourseManager;
                if (cm != null && cm.currentCourse != null) cm.currentCourse.SetHelperArrowState(arrows);
            }
            bool lat = Theme.Toggle(GameManager.lateralAccelMeterActive, "Indicateur d'accélération latérale (G)");
            if (lat != GameManager.lateralAccelMeterActive) { GameManager.lateralAccelMeterActive = lat; dirty = true; }
            EndCard();

            Card("Eau & effets");
            GUILayout.Label("Gerbes d'eau", Theme.Body);
            // The enum value is used directly as the chip index, so the three labels line up with
            // values 0, 1 and 2.
            int sp = Theme.Chips((int)GameManager.waterSprayLevel, new[] { "Aucune", "Légères", "Fortes" });
            if (sp != (int)GameManager.waterSprayLevel) { GameManager.waterSprayLevel = (WaterSprayLevel)sp; dirty = true; }
            bool probe = Theme.Toggle(GameManager.reflectionProbeActive, "Reflets sur la coque");
            if (probe != GameManager.reflectionProbeActive) { GameManager.reflectionProbeActive = probe; dirty = true; }
            EndCard();

            Card("Avancé");
            bool tel = Theme.Toggle(GameManager.telemetryOutputActive, "Sortie télémétrie (simulateurs de mouvement)");
            if (tel != GameManager.telemetryOutputActive) { GameManager.telemetryOutputActive = tel; dirty = true; }
            bool replay = Theme.Toggle(Settings.AutoReplay.Value, "Relancer mon circuit après « Recommencer »");
            if (replay != Settings.AutoReplay.Value) Settings.AutoReplay.Value = replay;
            bool nm = Theme.Toggle(Settings.NewMenu.Value, "Nouveau menu principal WAKE");
            if (nm != Settings.NewMenu.Value) Settings.NewMenu.Value = nm;
            bool np = Theme.Toggle(Settings.NewPause.Value, "Nouveau menu pause WAKE");
            if (np != Settings.NewPause.Value) Settings.NewPause.Value = np;
            EndCard();
            return dirty;
        }

        static void DrawControls(bool fromPause)
        {
            Card("Volant, manette, palonnier");
            bool ffb = Theme.Toggle(GameManager.FFBMechanical, "Retour de force mécanique (volant)");
            // The force-feedback toggle is saved on its own the moment it changes, and any
            // exception from the save is dropped without logging.
            if (ffb != GameManager.FFBMechanical) {
                GameManager.FFBMechanical = ffb;
                try { GameManager.SaveTogglesToPlayerPrefs(); } catch { }
            }
            float rot = Slider("Rotation du volant", GameManager.wheelRotationRangeDegrees, 180f,
                GameManager.wheelRotationRangeDegreesMaxAllowed, Mathf.RoundToInt(GameManager.wheelRotationRangeDegrees) + "°");
            // Writes only when the slider moves more than one degree, snapping the result to a
            // multiple of 10. For example, 453 is stored as 450.
            if (Mathf.Abs(rot - GameManager.wheelRotationRangeDegrees) > 1f)
                GameManager.wheelRotationRangeDegrees = Mathf.Round(rot / 10f) * 10f;
            // Offered only outside the pause menu. It hides the menu, flags the controller screen
            // as a manual request, and loads the VR or the flat setup scene depending on riftMode.
            if (!fromPause && GUILayout.Button("Assigner les axes (écran du jeu)", Theme.Btn, GUILayout.Height(40))) {
                Plugin.Instance.Menu.HideForLoading();
                ControllerScreen.ManualRequest = true;
                Plugin.Instance.LoadScene(GameManager.riftMode ? "ControllerSetupVR" : "ControllerSetup", "Commandes…");
            }
            EndCard();

            Card("Pilotage au clavier");
            bool kb = Theme.Toggle(Settings.KeyboardDriving.Value, "Activer le pilotage au clavier");
            if (kb != Settings.KeyboardDriving.Value) Settings.KeyboardDriving.Value = kb;
            bool skip = Theme.Toggle(Settings.SkipControllerScreen.Value, "Passer l'écran des manettes au démarrage");
            if (skip != Settings.SkipControllerScreen.Value) Settings.SkipControllerScreen.Value = skip;
            float st = Slider("Vitesse de braquage", Settings.KeyboardSteerSpeed.Value, 0.8f, 5f,
                Settings.KeyboardSteerSpeed.Value.ToString("F1"));
            // The threshold of 0.05 matches the one-decimal display, so the value is stored only
            // when the shown number can change.
            if (Mathf.Abs(st - Settings.KeyboardSteerSpeed.Value) > 0.05f) Settings.KeyboardSteerSpeed.Value = st;
            float th = Slider("Réactivité des gaz", Settings.KeyboardThrottleSpeed.Value, 0.3f, 2f,
                Settings.KeyboardThrottleSpeed.Value.ToString("F1"));
            if (Mathf.Abs(th - Settings.KeyboardThrottleSpeed.Value) > 0.05f) Settings.KeyboardThrottleSpeed.Value = th;
            GUILayout.Label("Les gaz restent à la position choisie (comme une vraie manette) : maintiens Accélérer / Ralentir pour les régler.", Theme.Small);
            EndCard();

            // A new card opens each time a binding's section differs from the previous binding's
            // section, so a section split across the list produces two cards. A null lastSection
            // means no card is open yet, and the EndCard after the loop closes the last one.
            string lastSection = null;
            foreach (var b in InputRemap.All) {
                if (b.section != lastSection) {
                    if (lastSection != null) EndCard();
                    lastSection = b.section;
                    Card("Touches — " + lastSection);
                }
                GUILayout.BeginHorizontal();
                GUILayout.Label(b.label, Theme.Body, GUILayout.Width(260));
                // Compares by reference against the binding awaiting a key. That binding's button
                // shows the prompt in the highlighted style.
                bool isListening = listening == b;
                string conflict = InputRemap.Conflict(b);
                if (GUILayout.Button(isListening ? "Appuie sur une touche…" : KeyName(b.Key),
                        isListening ? Theme.ChipOn : Theme.Chip, GUILayout.Width(190))) {
                    listening = b;
                }
                if (GUILayout.Button("Défaut", Theme.BtnSmall, GUILayout.Width(70))) {
                    // Restores only this binding to its DefaultValue, then rebuilds the lookup so
                    // the change takes effect.
                    b.entry.Value = (KeyCode)b.entry.DefaultValue;
                    InputRemap.Rebuild();
                }
                // Conflict returns null when no other action shares this key. Otherwise its text
                // is shown as a warning beside the binding.
                if (conflict != null) GUILayout.Label("aussi : " + conflict, Theme.Warn);
                GUILayout.EndHorizontal();
            }
            if (lastSection != null) EndCard();
            if (GUILayout.Button("Remettre toutes les touches par défaut", Theme.Btn)) {
                InputRemap.ResetDefaults();
                listening = null;
            }
        }

        static void CaptureKey()
        {
            if (listening == null) return;
            var e = Event.current;
            // Mouse events, other event types and key events with KeyCode.None are ignored, so the
            // capture stays pending until a real key goes down.
            if (e.type != EventType.KeyDown || e.keyCode == KeyCode.None) return;
            // Escape cancels without changing the binding. Any other key is stored and the lookup
            // is rebuilt.
            if (e.keyCode != KeyCode.Escape) {
                listening.entry.Value = e.keyCode;
                InputRemap.Rebuild();
            }
            listening = null;
            // Marks the key event as used, so later IMGUI code in the same pass treats it as
            // consumed rather than acting on it.
            e.Use();
        }

        static void DrawAI()
        {
            Card("Adversaires");
            GUILayout.Label("Nombre de bots", Theme.Body);
            // The eight labels map index to bot count, so the stored count is clamped to 0..7 for
            // display.
            int bc = Theme.Chips(Mathf.Clamp(Settings.BotCount.Value, 0, 7), new[] { "Aucun", "1", "2", "3", "4", "5", "6", "7" });
            if (bc != Settings.BotCount.Value) Settings.BotCount.Value = bc;
            GUILayout.Label("Niveau", Theme.Body);
            int bl = Theme.Chips(Mathf.Clamp(Settings.BotLevel.Value, 0, 3), Settings.LevelNames);
            if (bl != Settings.BotLevel.Value) Settings.BotLevel.Value = bl;
            EndCard();

            Card("Règles");
            bool coll = Theme.Toggle(Settings.BotCollisions.Value, "Bots solides (collisions)");
            if (coll != Settings.BotCollisions.Value) Settings.BotCollisions.Value = coll;
            bool official = Theme.Toggle(Settings.BotsInOfficial.Value, "Bots aussi sur les courses officielles");
            if (official != Settings.BotsInOfficial.Value) Settings.BotsInOfficial.Value = official;
            bool cd = Theme.Toggle(Settings.Countdown.Value, "Compte à rebours 3-2-1");
            if (cd != Settings.Countdown.Value) Settings.Countdown.Value = cd;
            GUILayout.Label("Les temps des courses avec bots sur tes circuits restent locaux ; sur les courses officielles, ton temps est envoyé au classement Steam comme d'habitude.", Theme.Small);
            EndCard();

            Card("Fantômes");
            bool gm = Theme.Toggle(Settings.GhostMine.Value, "Fantôme de mon meilleur tour");
            if (gm != Settings.GhostMine.Value) Settings.GhostMine.Value = gm;
            bool gf = Theme.Toggle(Settings.GhostFriend.Value, "Fantôme reçu avec un code de circuit");
            if (gf != Settings.GhostFriend.Value) Settings.GhostFriend.Value = gf;
            GUILayout.Label("Sur tes circuits perso, ton meilleur tour est enregistré automatiquement et " +
                "rejoué en transparence au tour suivant.", Theme.Small);
            EndCard();

            Card("En ligne");
            bool nc = Theme.Toggle(Settings.NetCollisions.Value, "Bateaux des autres joueurs solides (collisions)");
            if (nc != Settings.NetCollisions.Value) Settings.NetCollisions.Value = nc;
            GUILayout.Label("S'applique à la prochaine apparition des bateaux. Les salons se gèrent " +
                "dans Menu principal › Multijoueur.", Theme.Small);
            EndCard();
        }

        static void DrawHud()
        {
            Card("Éléments affichés");
            bool sp = Theme.Toggle(Settings.HudSpeed.Value, "Compteur de vitesse et compte-tours");
            if (sp != Settings.HudSpeed.Value) Settings.HudSpeed.Value = sp;
            bool mm = Theme.Toggle(Settings.HudMinimap.Value, "Mini-carte");
            if (mm != Settings.HudMinimap.Value) Settings.HudMinimap.Value = mm;
            bool race = Theme.Toggle(Settings.HudRace.Value, "Classement en course");
            if (race != Settings.HudRace.Value) Settings.HudRace.Value = race;
            bool ci = Theme.Toggle(Settings.HudCircuit.Value, "Bandeau tour / bouée / chrono");
            if (ci != Settings.HudCircuit.Value) Settings.HudCircuit.Value = ci;
            EndCard();
            Card("Taille");
            float hs = Slider("Taille du HUD", Settings.HudScale.Value, 0.7f, 1.5f,
                Mathf.RoundToInt(Settings.HudScale.Value * 100f) + " %");
            // Snaps the scale to steps of 0.05. For example, 1.23 gives Mathf.Round(24.6) = 25,
            // which is stored as 1.25.
            if (Mathf.Abs(hs - Settings.HudScale.Value) > 0.01f) Settings.HudScale.Value = Mathf.Round(hs * 20f) / 20f;
            float z = Slider("Zoom de la mini-carte", Settings.MinimapZoom.Value, 300f, 3000f,
                Mathf.RoundToInt(Settings.MinimapZoom.Value) + " m");
            // The zoom is snapped to 50 m steps and written only after the slider moves more than
            // 5 m.
            if (Mathf.Abs(z - Settings.MinimapZoom.Value) > 5f) Settings.MinimapZoom.Value = Mathf.Round(z / 50f) * 50f;
            GUILayout.Label($"Touche « {KeyName(InputRemap.Get(KeyAction.MasquerHud))} » : masquer / afficher le HUD en jeu.", Theme.Small);
            EndCard();
        }

        /// <summary>
        /// Turns a key into a short French label. The listed keys get fixed names, while any other
        /// key falls back to its enum name.
        /// </summary>
        public static string KeyName(KeyCode k)
        {
            switch (k) {
                case KeyCode.None: return "—";
                case KeyCode.Space: return "Espace";
                case KeyCode.Return: return "Entrée";
                case KeyCode.Escape: return "Échap";
                case KeyCode.Tab: return "Tab";
                case KeyCode.Backspace: return "Retour arrière";
                case KeyCode.LeftShift: return "Maj gauche";
                case KeyCode.RightShift: return "Maj droite";
                case KeyCode.LeftControl: return "Ctrl gauche";
                case KeyCode.RightControl: return "Ctrl droite";
                case KeyCode.LeftAlt: return "Alt";
                case KeyCode.UpArrow: return "Flèche haut";
                case KeyCode.DownArrow: return "Flèche bas";
                case KeyCode.LeftArrow: return "Flèche gauche";
                case KeyCode.RightArrow: return "Flèche droite";
            }
            string s = k.ToString();
            // For example, Alpha5 becomes "5" and Keypad7 becomes "Pavé 7". Any other key,
            // RightAlt for instance, keeps its enum name unchanged.
            if (s.StartsWith("Alpha")) return s.Substring(5);
            if (s.StartsWith("Keypad")) return "Pavé " + s.Substring(6);
            return s;
        }
    }
}
