using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CircuitCreator
{
    [BepInPlugin(GUID, ProductName, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "fr.quarenix.draledor.circuitcreator";
        public const string VERSION = "1.1.0";
        public const string ProductName = "WAKE";
        public const string Studio = "Northwind Games";

        public static Plugin Instance;
        public static ManualLogSource Log;

        public MapEditor Editor = new MapEditor();
        public MainMenu Menu = new MainMenu();
        public PauseMenu Pause = new PauseMenu();
        public Hud HudUi = new Hud();
        public ControllerScreen Controllers = new ControllerScreen();
        private CircuitData lastPlayed = null;
        private CircuitData pendingCircuit = null;   // joué automatiquement à l'arrivée sur le lac
        private CourseManager trackedManager = null;
        private string lastScene = null;
        private string toast = null;
        private float toastUntil = 0f;
        private float liveryAt = -1f;   // appliquer la livrée une fois le port chargé
        private float replayAt = -1f;   // rejouer le circuit une fois le lac prêt
        private float worldApplyAt = -1f;   // poser le pays inventé une fois le lac prêt
        private float officialRaceAt = -1f;   // démarrer les bateaux IA sur un lac officiel
        private float mapBuildAt = -1f;       // construire la vraie carte du monde vectorielle
        private string loadingText = null;    // chargement d'un monde : écran cache tout le reste
        private string loadingFrom = null;    // scène d'origine — un échec de chargement = retour en clair
        private float loadingSince = 0f;
        private float loadingClearAt = -1f;   // l'écran de chargement s'efface à l'instant où la scène apparaît

        // ------------------------------------------------------------- menus
        // Les raccourcis passent par InputRemap (touches + manettes), et un seul état « menu
        // ouvert » à la fois — Échap et la touche carte ne se marchent plus dessus.
        public KeyCode KeyMap    { get { return InputRemap.Get(KeyAction.Carte); } }
        public KeyCode KeyDrop   { get { return InputRemap.Get(KeyAction.BoueeIci); } }
        public KeyCode KeyReplay { get { return InputRemap.Get(KeyAction.Recommencer); } }

        // Ces propriétés gardent la clé publique avec un setter qui passe par Settings.
        public bool NewMenuEnabled
        {
            get { return Settings.NewMenu.Value; }
            set { Settings.NewMenu.Value = value; }
        }
        public bool NewPauseEnabled
        {
            get { return Settings.NewPause.Value; }
            set { Settings.NewPause.Value = value; }
        }

        // Luminosité du fond de carte (réglage partagé).
        public float MapBrightness
        {
            get { return Settings.MapBrightness.Value; }
            set { Settings.MapBrightness.Value = value; }
        }

        // Un menu, une pause, l'éditeur ou l'écran de contrôleurs occupe l'écran.
        public bool BlockingUi
        {
            get { return Editor.IsOpen || Pause.Visible || Menu.Visible || Controllers.Visible; }
        }

        public bool IsLoading
        {
            get { return loadingText != null; }
        }

        // Charge une scène derrière l'écran de chargement.
        public void LoadScene(string scene, string text)
        {
            // A null text falls back to a default label, so IsLoading is true for every scene load
            // started here.
            loadingText = text ?? "Chargement…";
            // The origin scene is recorded so HandleSceneChange can tell the requested scene from
            // a reload of the same one; the overlay clears only when the active scene differs.
            loadingFrom = SceneManager.GetActiveScene().name;
            loadingSince = Time.realtimeSinceStartup;
            loadingClearAt = -1f;
            // Root canvases are hidden before the load so the IMGUI overlay is the only thing
            // visible until the new scene arrives.
            HideAllCanvases();
            GameManager.LoadLevel(scene);
        }

        // Affiche l'écran de chargement sans lancer de changement de scène.
        public void BeginLoadingOverlay(string text)
        {
            loadingText = text;
            loadingFrom = SceneManager.GetActiveScene().name;
            loadingSince = Time.realtimeSinceStartup;
            loadingClearAt = -1f;
            HideAllCanvases();
        }

        // Masque tous les canvas racine encore actifs.
        public static void HideAllCanvases()
        {
            foreach (Canvas c in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                if (c.isRootCanvas && c.enabled) c.enabled = false;
            }
        }

        void Awake()
        {
            Instance = this;
            Log = Logger;
            Settings.Bind(Config);
            InputRemap.Bind(Config);
            // A failed patch is logged rather than thrown, so settings, input and scene hooks
            // below still get registered.
            try { new Harmony(GUID).PatchAll(typeof(Plugin).Assembly); }
            catch (Exception e) { Log.LogError("Harmony : " + e); }
            Settings.ApplyDisplay();
            // Both this event and the per-frame name check in Update can see a scene change; the
            // lastScene guard in each makes HandleSceneChange run once per new scene.
            SceneManager.sceneLoaded += OnSceneLoaded;
            // On laisse tourner le jeu en fond, même fenêtre inactive.
            Application.runInBackground = true;
            Log.LogInfo(ProductName + " " + VERSION + " (" + Studio + ") chargé.");
        }

        // Le lieu actif : l'identifiant du monde tuilé, sinon le nom de la scène.
        public static string SceneName
        {
            // A tiled world identifier wins over the Unity scene name, so circuits saved there
            // compare against the world id, not the underlying lake scene.
            get { return WorldGen.ActiveId ?? SceneManager.GetActiveScene().name; }
        }

        // Le vrai nom du lac (atlas), jamais le nom de scène.
        public static string PlaceName
        {
            get
            {
                if (WorldGen.ActiveId == null || WorldGen.Place == null)
                    return Theme.LakeName(SceneManager.GetActiveScene().name);
                return WorldGen.Place.name;
            }
        }

        public void Toast(string msg, float seconds)
        {
            toast = msg;
            toastUntil = Time.realtimeSinceStartup + seconds;
        }

        public void SetPendingCircuit(CircuitData c)
        {
            pendingCircuit = c;
        }

        public void PlayCircuit(CircuitData c)
        {
            string err = CourseBuilder.Play(c);
            if (err != null) { Toast(err, 5f); return; }
            lastPlayed = c;
            // StartRaceOn runs only after CourseBuilder accepted the circuit, so the bots race the
            // course that was just built.
            StartRaceOn(CourseBuilder.ActiveCourse, c.name, c.laps);
            // The start hint is shown only when no AI race took over, for example online, with
            // zero bots, or after a failed Race.Start.
            if (!Race.Active)
                CourseBuilder.ShowMessage("« " + c.name + " » : passe la première bouée dans les 15 s pour lancer le chrono !\n" + KeyReplay + " = recommencer   " + KeyMap + " = carte", 7f);
        }

        // Démarre la course pour un parcours régulier (circuit personnel ou course officielle).
        private void StartRaceOn(Course course, string title, int laps)
        {
            Race.Stop();
            // Race.Stop has already run, so online no local bot race is left behind even though
            // none starts here.
            if (Net.Current != null) return;   // en ligne, le hôte démarre la course partagée
            if (Settings.BotCount.Value <= 0 || course == null) return;
            try
            {
                Race.Start(course, title, laps);
                HudUi.OnRaceStarted();
            }
            catch (Exception e)
            {
                Log.LogError("Course IA : " + e);
                // A partly started race is stopped again so a failure leaves Race inactive rather
                // than half set up.
                Race.Stop();
            }
        }

        public void Replay()
        {
            // The running circuit takes priority over the last played one; with neither, nothing
            // happens.
            CircuitData c = CourseBuilder.Active ?? lastPlayed;
            if (c == null) return;
            PlayCircuit(c);
        }

        // R / Échap→Recommencer : relance le circuit perso en cours, sinon recharge la scène.
        public void RestartRace()
        {
            // Mode 1 is the shared online race; other online modes fall through to the local
            // restart below.
            if (Net.Current != null && Net.Current.mode == 1)
            {
                // Course partagée : seul l'hôte la relance (remise à zéro des classements au passage).
                if (Net.IsHost) Net.HostRematch();
                else Toast("En ligne, c'est l'hôte qui relance la course.", 3f);
                return;
            }
            if (CourseBuilder.IsActive || lastPlayed != null) { Replay(); return; }
            Race.Stop();
            // With no personal circuit to replay, the official race is restarted by reloading the
            // current scene behind the loading overlay.
            LoadScene(SceneManager.GetActiveScene().name, "Nouveau départ…");   // course officielle
        }

        public void StopCircuit()
        {
            Race.Stop();
            CourseBuilder.Stop(true);
            // Clearing lastPlayed also stops the automatic replay in HandleWaterScene and makes
            // RestartRace fall back to a scene reload.
            lastPlayed = null;
            Toast("Circuit perso arrêté.", 2f);
        }

        void Update()
        {
            try
            {
                string scene = SceneManager.GetActiveScene().name;
                // Checked every frame as well as in OnSceneLoaded so a change is handled even if
                // the event was missed.
                if (scene != lastScene) HandleSceneChange(scene);

                // Livrée : une fois le port chargé et le bateau apparu, appliquée une seule fois.
                if (liveryAt > 0f && Time.realtimeSinceStartup >= liveryAt && CourseBuilder.PlayerBoat != null)
                {
                    // Reset before applying so a throwing Apply is not retried every frame.
                    liveryAt = -1f;
                    try { Livery.Apply(CourseBuilder.PlayerBoat, true); }
                    catch (Exception e) { Log.LogWarning("Livrée : " + e.Message); }
                }

                Controllers.Update();        // périphériques des joueurs 2-4
                LiveryUI.Update();           // temporisations du créateur + capture d'un bind
                TileFetcher.Poll();          // récupérer les carreaux IGN téléchargés
                WorldGen.Update();           // relancer la construction du pays / passer à l'intro
                CourseBuilder.Tick();
                Ghosts.Tick();
                Net.Update();                // multijoueur : socket + bateaux distants
                HandleWaterScene();
                Race.Update();
                HudUi.Tick();
                Menu.Update();
                Pause.Update();
                Editor.Update();

                // The map, drop and restart keys act only while a CourseManager exists, that is on
                // water.
                bool inWater = CourseManager.staticCourseManager != null;

                // La touche carte ouvre ou referme l'éditeur, hors pause.
                if (inWater && !Pause.Visible && InputRemap.Down(KeyAction.Carte))
                {
                    // Editor toggling is checked before the block below, so the frame that closes
                    // the map does not also drop a buoy or restart.
                    if (Editor.IsOpen)
                        Editor.Close();          // la même touche referme la carte
                    else
                        Editor.Open();
                }

                if (inWater && !Editor.IsOpen && !Pause.Visible)
                {
                    if (InputRemap.Down(KeyAction.BoueeIci)) Editor.AddGateAtBoat();
                    if (InputRemap.Down(KeyAction.Recommencer)) RestartRace();
                    // ActiveCourse is dereferenced only when CourseBuilder.IsActive, which guards
                    // the arrow toggle.
                    if (CourseBuilder.IsActive && InputRemap.Down(KeyAction.FlechesAide))
                    {
                        CourseManager.helperArrowsOn = !CourseManager.helperArrowsOn;
                        CourseBuilder.ActiveCourse.SetHelperArrowState(CourseManager.helperArrowsOn);
                    }
                }
            }
            catch (Exception e) { Log.LogError(e); }
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            try
            {
                if (scene.name != lastScene) HandleSceneChange(scene.name);
            }
            catch (Exception e) { Log.LogError(e); }
        }

        void HandleSceneChange(string scene)
        {
            // Set first so a re-entry from the other detection path during this call is ignored.
            lastScene = scene;
            if (Editor.IsOpen) Editor.Close();
            Race.Stop();
            InputRemap.ResetKeyboardState();   // paires de touches : pas de direction fuitant d'une scène à l'autre

            Ghosts.Clear();   // les fantômes appartiennent à la scène qui vient de partir
            Net.OnSceneChanged();

            // Arriver au port (HullDesigner) fait sortir des lacs du monde tuilé.
            if (scene.StartsWith("HullDesigner")) WorldGen.OnLeftLakes();
            // Le pays ne reste actif d'une scène à l'autre que s'il est marqué comme tel.
            if (WorldGen.ActiveId != null && !WorldGen.StayActive) WorldGen.ActiveId = null;

            WorldMap.Override = null;   // vue carte = celle du lac courant

            Menu.OnSceneChanged(scene);
            Controllers.OnSceneChanged(scene);

            // Ports and lakes get the livery 1.2 s after arrival; any other scene cancels a
            // pending application.
            liveryAt = (scene.StartsWith("HullDesigner") || scene.StartsWith("DriveIt")) ? Time.realtimeSinceStartup + 1.2f : -1f;

            // L'écran de chargement s'efface à l'instant où la scène demandée apparaît. En cas
            // d'échec de chargement, la limite de sécurité (60 s) ouvre de toute façon l'interface
            // sur la scène où l'on était resté.
            if (loadingText != null && scene != loadingFrom)
                loadingClearAt = Time.realtimeSinceStartup + (scene.StartsWith("DriveIt") ? 0.8f : 0.15f);
        }

        void OnApplicationQuit()
        {
            // Sortir proprement de la salle en ligne.
            try { Net.Leave(); } catch { }
        }

        void LateUpdate()
        {
            // Après l'UI (Update) mais avant le rendu.
            try { Settings.LateTick(); } catch { }
        }

        // detect when CourseManager gets (re)initialized and prepare a circuit to resume
        void HandleWaterScene()
        {
            CourseManager cm = CourseManager.staticCourseManager;
            float now = Time.realtimeSinceStartup;
            // A new or vanished CourseManager means the lake was (re)initialized, so every delayed
            // action from the previous lake is discarded.
            if (cm != trackedManager)
            {
                trackedManager = cm;
                replayAt = -1f;          // plus aucune action en attente : on repart d'une page blanche
                worldApplyAt = -1f;
                officialRaceAt = -1f;
                mapBuildAt = -1f;
                if (cm != null)
                {
                    Settings.OnSceneLoaded();   // l'ambiance associée au lac a été réinstallée

                    // Le monde tuilé prêt se pose ~0,8 s après l'arrivée sur le lac ; sinon les
                    // marqueurs « pays en cours » (ActiveId, StayActive) sont effacés.
                    bool worldPending = WorldGen.Status == WorldGen.State.Ready
                        && (WorldGen.ApplyOnNextLake || WorldGen.StayActive);
                    if (worldPending) worldApplyAt = now + 0.8f;
                    else { WorldGen.ActiveId = null; WorldGen.StayActive = false; }

                    // For a pending tiled world, circuits are matched against the world id,
                    // consistent with SceneName once the world is applied.
                    string here = worldPending ? WorldGen.Place.Id : SceneManager.GetActiveScene().name;
                    // Reprise auto : on rejoue le dernier circuit de CE lac (jamais imposé en ligne,
                    // désactivable).
                    if (pendingCircuit == null && lastPlayed != null && Net.Current == null
                        && Settings.AutoReplay.Value && lastPlayed.scene == here)
                        pendingCircuit = lastPlayed;
                    // A pending circuit for another place is dropped, so it never fires on the
                    // wrong lake.
                    if (pendingCircuit != null && pendingCircuit.scene == here)
                        replayAt = now + (worldPending ? 1.6f : 1.0f);   // après l'apparition du monde tuilé
                    else pendingCircuit = null;

                    // Lac officiel sans circuit perso d'abord servi : course IA officielle.
                    if (pendingCircuit == null && !worldPending
                        && LocationAndCourseAbstract.courseMode == CourseMode.Course && Settings.BotsInOfficial.Value)
                        officialRaceAt = now + 1.2f;

                    // La vraie carte du monde sert aussi dans les ports : on construit son
                    // image ~2 s après l'arrivée sur le lac (une fois la scène posée).
                    if (Settings.HudMinimap.Value)
                        mapBuildAt = now + (worldPending ? 2.5f : 2.0f);
                }
            }
            if (cm == null) return;

            bool player = CourseBuilder.PlayerBoat != null;
            // Every delayed action below also waits for the player boat, so its time is a minimum,
            // not an exact moment.
            if (worldApplyAt > 0f && now >= worldApplyAt && player)
            {
                worldApplyAt = -1f;
                WorldGen.ApplyOnNextLake = false;
                string err = null;
                try { err = WorldGen.ApplyToScene(); }
                catch (Exception e) { err = e.Message; Log.LogError(e); }
                if (err != null) Toast("Monde : " + err, 6f);
                else CourseBuilder.ShowMessage("Bienvenue à " + WorldGen.Place.name + " !\n" + KeyMap + " = carte et circuits   ·   Échap = menu", 6f);
            }

            // The replay waits until the world has been applied, since worldApplyAt is reset to -1
            // only then.
            if (replayAt > 0f && worldApplyAt < 0f && now >= replayAt && player && pendingCircuit != null)
            {
                replayAt = -1f;
                CircuitData c = pendingCircuit;
                pendingCircuit = null;
                // Rechecked against SceneName at fire time in case the place changed during the
                // delay.
                if (c.scene == SceneName) PlayCircuit(c);
            }

            if (officialRaceAt > 0f && now >= officialRaceAt && player)
            {
                officialRaceAt = -1f;
                // Aucun circuit personnel n'a pris le lac : la course officielle du jeu démarre.
                if (cm.currentCourse != null && !CourseBuilder.IsActive)
                    StartRaceOn(cm.currentCourse, "Course officielle — " + Theme.LakeName(SceneManager.GetActiveScene().name), LocationAndCourseAbstract.numberOfLapsToRun);
            }

            // The minimap is built only after the world is applied and not while the editor is
            // drawing.
            if (mapBuildAt > 0f && now >= mapBuildAt && worldApplyAt < 0f && player && !Editor.IsOpen)
            {
                mapBuildAt = -1f;
                try { Editor.EnsureMap(); } catch (Exception e) { Log.LogWarning("Mini-carte : " + e.Message); }
            }
        }

        // Pendant un chargement de monde : uniquement l'affiche WAKE + spinner, 100 % IMGUI
        // (aucun objet de scène créé ni modifié), par-dessus les canvas masqués.
        private void DrawLoading()
        {
            // A very low depth draws the overlay above other IMGUI windows.
            GUI.depth = -2000;
            float w = Screen.width, h = Screen.height;
            Theme.Backdrop(new Rect(0f, 0f, w, h), 1f);
            Theme.Logo(new Rect(w / 2f - 130f, h / 2f - 90f, 400f, 140f), 1f, 2f);
            GUIStyle ms = new GUIStyle(Theme.MutedS) { alignment = TextAnchor.MiddleCenter, wordWrap = false };
            GUI.Label(new Rect(0f, h / 2f + 60f, w, 26f), loadingText, ms);
            // Spinner : 12 grains en ronde.
            Vector2 c = new Vector2(w / 2f, h / 2f + 120f);
            // At 300 degrees per second the ring turns just under once per 1.2 s; dots are 30
            // degrees apart and fade from opaque to near clear.
            float phase = Time.realtimeSinceStartup * 300f;
            for (int i = 0; i < 12; i++)
            {
                float a = (phase + i * 30f) * Mathf.Deg2Rad;
                Color col = Theme.Spectrum(i / 12f);
                col.a = (i + 1) / 12f;
                Theme.Dot(c + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * 18f, 6f, col, false);
            }
        }

        void OnGUI()
        {
            try
            {
                Theme.Init();
                // Un chargement de monde plus vieux que 60 s est sûrement coincé : on rend la main.
                if (loadingText != null && loadingClearAt > 0f && Time.realtimeSinceStartup >= loadingClearAt)
                {
                    loadingText = null;   // la scène attendue est là : l'interface revient
                    loadingClearAt = -1f;
                }
                else if (loadingText != null && Time.realtimeSinceStartup - loadingSince > 60f)
                    loadingText = null;
                // Returning here keeps menus, HUD and toasts hidden under the overlay.
                if (loadingText != null) { DrawLoading(); return; }
                // L'affecteur de contrôleurs s'ouvre sur l'écran-titre et tout le temps devant :
                // un menu, une pause ou un éditeur ouverts restent intacts derrière.
                if (Controllers.Visible || SceneManager.GetActiveScene().name == "ControllerSetup") Controllers.Draw();
                else if (Editor.IsOpen) Editor.Draw();
                else if (Pause.Visible) Pause.Draw();
                else if (Menu.Visible) Menu.Draw();
                else
                {
                    Menu.DrawReopenButton();
                    HudUi.Draw();
                }

                // Toasts are drawn on top of whichever UI was drawn above.
                if (toast != null && Time.realtimeSinceStartup < toastUntil)
                    GUI.Box(new Rect(Screen.width / 2f - 320, Screen.height - 120, 640, 64), toast, Theme.Toast);
            }
            catch (Exception e) { Log.LogError(e); }
        }
    }
}
