/*
 * Replaces the game's ControllerSetup scene with an IMGUI overlay, and can leave that scene on its
 * own. OnSceneChanged sets the state that Update and Draw read: it disables the scene's enabled
 * root canvases, remembers them in hidden, and may schedule an automatic Continue. The overlay
 * offers two routes. Keyboard driving goes straight to Continue. Controller setup re-enables the
 * hidden canvases and shows a bottom bar whose button also ends in Continue. Continue leaves
 * through the game's own hull-designer button or, without it, by loading the last hull-designer
 * scene.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>
    /// The game's controller-setup screen normally halts startup until you configure a steering
    /// wheel or gamepad. This hides it behind our own overlay, which offers keyboard driving or
    /// the game's own setup tool, and can skip it entirely.
    /// </summary>
    public class ControllerScreen
    {
        /// <summary>
        /// While true, the automatic skip is not scheduled; Continue clears it, so it lasts for one
        /// visit.
        /// </summary>
        public static bool ManualRequest;

        bool inScene;               // we are currently ON ControllerSetup
        bool showOverlay;
        bool configuring;
        /// <summary>
        /// Canvases this class disabled, kept so Restore can turn them back on.
        /// </summary>
        readonly List<Canvas> hidden = new List<Canvas>();
        /// <summary>
        /// Negative means no skip pending; otherwise the realtime at which Update calls Continue.
        /// </summary>
        float autoAt = -1f;

        public bool Visible { get { return inScene && showOverlay; } }

        public void OnSceneChanged(string scene)
        {
            // Cleared without re-enabling, since the canvases listed belong to the scene being
            // left.
            hidden.Clear();
            inScene = scene == "ControllerSetup";
            if (inScene)
            {
                foreach (var c in Object.FindObjectsOfType<Canvas>())
                {
                    if (c.enabled && c.isRootCanvas) { c.enabled = false; hidden.Add(c); }
                }
            }
            configuring = false;
            showOverlay = inScene;
            autoAt = -1;
            // The skip needs all of: the skip setting on, no manual request, and keyboard driving
            // already chosen.
            if (inScene && Settings.SkipControllerScreen.Value && !ManualRequest && Settings.KeyboardDriving.Value)
                autoAt = Time.realtimeSinceStartup;
        }

        public void Update()
        {
            if (!inScene) return;

            if (autoAt > 0 && Time.realtimeSinceStartup >= autoAt)
            {
                autoAt = -1;
                Continue();
                return;
            }

            if (showOverlay)
            {
                Cursor.visible = true; Cursor.lockState = CursorLockMode.None;
                // Scanned again every frame so canvases the game enables or creates after the
                // scene loads stay hidden while the overlay shows.
                foreach (var c in Object.FindObjectsOfType<Canvas>())
                {
                    if (c.enabled && c.isRootCanvas) { c.enabled = false; hidden.Add(c); }
                }
            }
        }

        void Restore()
        {
            // Destroyed canvases compare equal to null in Unity and are skipped.
            foreach (var c in hidden) if (c != null) c.enabled = true;
            hidden.Clear();
        }

        void Continue()
        {
            ManualRequest = false;
            showOverlay = false;
            configuring = false;
            var setup = Object.FindObjectOfType<ControllerSetup>();
            if (setup != null)
            {
                // Go through the game's own button, behind a loading screen.
                Plugin.Instance.BeginLoadingOverlay("Préparation du garage…");
                setup.ClickHullDesigner();
                return;
            }
            // Used when the scene has no ControllerSetup component to click through.
            Plugin.Instance.LoadScene(GameManager.lastHullDesignerSceneName, "Préparation du garage…");
        }

        static List<string> Devices()
        {
            var devices = new List<string>();
            // Any exception while reading the game's joystick names gives an empty list; blank or
            // whitespace-only names are dropped.
            try { if (DInputTodd.joyNames != null) foreach (string j in DInputTodd.joyNames) if (!string.IsNullOrEmpty(j) && j.Trim().Length > 0) devices.Add(j.Trim()); } catch { }
            return devices;
        }

        public void Draw()
        {
            if (!inScene) return;

            // In configuring mode only this bar is drawn, over the game's own setup canvases,
            // which Restore turned back on.
            if (configuring)
            {
                Rect c = new Rect(Screen.width / 2f - 330, Screen.height - 86, 660, 66);
                GUI.Box(c, "", Theme.PanelS);
                GUI.Label(new Rect(c.x + 22, c.y + 12, 400, 22), "Configure tes axes avec les boutons du jeu (Set Steering, Set Throttle…)", Theme.Body);
                GUI.Label(new Rect(c.x + 22, c.y + 34, 400, 20), "Puis termine ici ou avec DONE.", Theme.Small);
                if (GUI.Button(new Rect(c.xMax - 200, c.y + 11, 180, 44), "Terminer", Theme.Primary)) Continue();
                return;
            }

            if (!showOverlay) return;

            // A low GUI.depth puts this overlay in front of IMGUI drawn with higher depths.
            GUI.depth = -980;
            float W = Screen.width, H = Screen.height;
            Theme.Backdrop(new Rect(0, 0, W, H), 1f);

            // Width is capped at 980 and keeps 40 px margins: at W=1920 outW is 980, at W=800 it
            // is 720. The top sits 300 px above centre but never above y=40, e.g. 240 when H=1080.
            float outW = Mathf.Min(980, W - 80);
            Rect outer = new Rect((W - outW) / 2f, Mathf.Max(40, H / 2f - 300), outW, 600);
            Theme.Logo(new Rect(outer.x, outer.y, 300, 80), 1f, 0.9f);

            GUI.Label(new Rect(outer.x, outer.y + 92, 400, 18), "COMMANDES", Theme.Kicker);
            GUI.Label(new Rect(outer.x, outer.y + 108, outW, 50), "Prêt à piloter ?", Theme.H1);
            Theme.SpectrumBar(new Rect(outer.x, outer.y + 160, 60, 3), 1f);

            var devices = Devices();
            GUI.Label(new Rect(outer.x, outer.y + 172, outW, 24),
                devices.Count == 0 ? "Aucune manette ni volant détecté : tu peux piloter directement au clavier."
                                   : "Périphérique(s) détecté(s) : " + string.Join(", ", devices.ToArray()), Theme.MutedS);

            // Two cards with a 24 px gap: with outW=980 each card is 478 wide.
            float cardW = (outW - 24) / 2, ch = 250;
            float cy = outer.y + 214;

            Rect left = new Rect(outer.x, cy, cardW, ch);
            GUI.Box(left, "", Theme.CardS);
            Theme.DrawIcon(Icon.Drive, new Rect(left.x + 24, left.y + 24, 34, 34), Theme.Accent);
            GUI.Label(new Rect(left.x + 74, left.y + 22, cardW - 90, 30), "Jouer au clavier", Theme.H2);
            // Built every frame from the current remapping, so changed keys show at once.
            string bindings = SettingsUI.KeyName(InputRemap.Get(KeyAction.Accelerer)) + " accélérer   ·   " + SettingsUI.KeyName(InputRemap.Get(KeyAction.Ralentir)) + " ralentir\n"
                            + SettingsUI.KeyName(InputRemap.Get(KeyAction.Gauche)) + " / " + SettingsUI.KeyName(InputRemap.Get(KeyAction.Droite)) + " tourner   ·   "
                            + SettingsUI.KeyName(InputRemap.Get(KeyAction.TrimHaut)) + " / " + SettingsUI.KeyName(InputRemap.Get(KeyAction.TrimBas)) + " trim moteur";
            GUI.Label(new Rect(left.x + 24, left.y + 76, cardW - 48, 60), bindings, Theme.Body);
            GUI.Label(new Rect(left.x + 24, left.y + 132, cardW - 48, 40), "Touches modifiables dans Réglages › Commandes.", Theme.Small);
            if (GUI.Button(new Rect(left.x + 24, left.yMax - 70, cardW - 48, 50), "Continuer au clavier", Theme.Primary))
            {
                // Setting keyboard driving also meets one of the conditions for the automatic skip
                // on later visits.
                Settings.KeyboardDriving.Value = true;
                Continue();
            }

            Rect right = new Rect(outer.x + cardW + 24, cy, cardW, ch);
            GUI.Box(right, "", Theme.CardS);
            Theme.DrawIcon(Icon.Gear, new Rect(right.x + 24, right.y + 24, 34, 34), Theme.Violet);
            GUI.Label(new Rect(right.x + 74, right.y + 22, cardW - 90, 30), "Manette ou volant", Theme.H2);
            GUI.Label(new Rect(right.x + 24, right.y + 76, cardW - 48, 80),
                "Assigne la direction, les gaz, le trim et le jackplate à ton volant, ta manette ou ton palonnier avec l'outil du jeu.", Theme.Body);
            if (GUI.Button(new Rect(right.x + 24, right.yMax - 70, cardW - 48, 50), "Configurer", Theme.Btn))
            {
                // Handing control to the game's tool brings its canvases back and drops the
                // overlay.
                Restore();
                showOverlay = false;
                configuring = true;
            }

            bool skip = Theme.ToggleAt(new Rect(outer.x, cy + ch + 22, outW, 34), Settings.SkipControllerScreen.Value, "Ne plus afficher cet écran au démarrage (clavier par défaut)");
            // Written only on change, so the setting is not reassigned every frame.
            if (skip != Settings.SkipControllerScreen.Value) Settings.SkipControllerScreen.Value = skip;
        }
    }
}
