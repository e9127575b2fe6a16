using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace CircuitCreator
{
    // ---------------------------------------------------------------
    //  Touches configurables : toutes les touches du mod et les touches
    //  de base réaffectées passent par ici.
    //  Deux sortes de touches :
    //   - les touches DE BASE du jeu sont redirigées depuis leurs racines
    //     (Input.GetKey / GetKeyDown patchés) ;
    //   - les touches propres au mod lisent Input.GetKey avec une bascule
    //     « bypass » qui court-circuite la redirection.
    //  Clavier en pilotage actif (optionnel) : accélérer, ralentir,
    //  gauche/droite et trim.
    // ---------------------------------------------------------------
    public static class InputRemap
    {
        public class Binding
        {
            public KeyAction action;
            public string label, section;
            /// <summary>
            /// Only bindings with an original game key are redirected; the mod's own keys are read
            /// directly through Down and Held.
            /// </summary>
            public KeyCode original;                 // 0 = touche propre au mod
            public ConfigEntry<KeyCode> entry;
            public KeyCode Key { get { return entry.Value; } }
        }
        public static readonly List<Binding> All = new List<Binding>();
        private static readonly Dictionary<KeyAction, Binding> byAction = new Dictionary<KeyAction, Binding>();
        private static readonly Dictionary<KeyCode, KeyCode> remap = new Dictionary<KeyCode, KeyCode>();

        [ThreadStatic] public static bool Bypass;      // lecture propre au mod → vraie touche
        private static void Add(ConfigFile c, KeyAction a, string section, string label, KeyCode def,
                               KeyCode original)
        {
            var b = new Binding { action = a, label = label, section = section, original = original };
            b.entry = c.Bind("Touches", a.ToString(), def, label);
            // Any change to a key in the settings rebuilds the redirect table at once.
            b.entry.SettingChanged += (s, e) => { Rebuild(); };
            All.Add(b);
            byAction[a] = b;
        }
        public static void Bind(ConfigFile c)
        {
            Add(c, KeyAction.Accelerer,   "Pilotage au clavier", "Accélérer",              KeyCode.Z, KeyCode.None);
            Add(c, KeyAction.Ralentir,    "Pilotage au clavier", "Ralentir",               KeyCode.S, KeyCode.None);
            Add(c, KeyAction.Gauche,      "Pilotage au clavier", "Tourner à gauche",       KeyCode.Q, KeyCode.None);
            Add(c, KeyAction.Droite,      "Pilotage au clavier", "Tourner à droite",       KeyCode.D, KeyCode.None);
            Add(c, KeyAction.TrimHaut,    "Pilotage au clavier", "Trim moteur +",          KeyCode.E, KeyCode.None);
            Add(c, KeyAction.TrimBas,     "Pilotage au clavier", "Trim moteur −",          KeyCode.A, KeyCode.None);
            Add(c, KeyAction.ReinitBateau, "Jeu", "Replacer le bateau", KeyCode.Space, KeyCode.Space);
            Add(c, KeyAction.CamEmbarquee,  "Jeu", "Caméra embarquée",         KeyCode.F2,  KeyCode.F2);
            Add(c, KeyAction.CamPoursuite,  "Jeu", "Caméra poursuite / orbite", KeyCode.F3,  KeyCode.F3);
            Add(c, KeyAction.CamFixe,       "Jeu", "Caméra fixe",              KeyCode.F4,  KeyCode.F4);
            Add(c, KeyAction.CamMobile,     "Jeu", "Caméra mobile",            KeyCode.F5,  KeyCode.F5);
            Add(c, KeyAction.FlechesAide,   "Jeu", "Flèches d'aide (courses)", KeyCode.F9,  KeyCode.F9);
            Add(c, KeyAction.RecentrerVR,   "Jeu", "Recentrer la VR",          KeyCode.R,   KeyCode.R);
            Add(c, KeyAction.Aide,          "Jeu", "Écran d'aide",             KeyCode.F1,  KeyCode.F1);
            Add(c, KeyAction.LignesForces,  "Jeu", "Afficher les forces (physique)", KeyCode.Tab, KeyCode.Tab);
            Add(c, KeyAction.Carte,        "Circuits & HUD", "Carte / éditeur de circuit", KeyCode.F7, KeyCode.None);
            Add(c, KeyAction.BoueeIci,     "Circuits & HUD", "Bouée sur mon bateau",       KeyCode.F6, KeyCode.None);
            Add(c, KeyAction.Recommencer,  "Circuits & HUD", "Recommencer le circuit",     KeyCode.F10, KeyCode.None);
            Add(c, KeyAction.MasquerHud,   "Circuits & HUD", "Masquer / afficher le HUD",  KeyCode.H, KeyCode.None);
            Rebuild();
        }

        public static KeyCode Get(KeyAction a) { return byAction[a].Key; }

        /// <summary>
        /// The flag is raised around the read so the patched GetKeyDown/GetKey return the physical
        /// key instead of redirecting it; finally clears it even if the read throws.
        /// </summary>
        public static bool Down(KeyAction a) { Bypass = true; try { return Input.GetKeyDown(byAction[a].Key); } finally { Bypass = false; } }
        public static bool Held(KeyAction a) { Bypass = true; try { return Input.GetKey(byAction[a].Key); } finally { Bypass = false; } }

        /// <summary>
        /// Maps each game key whose binding was changed to its new key. Example: if the camera
        /// bound to F2 is moved to F8, pressing F8 answers the game's F2 query.
        /// </summary>
        public static void Rebuild()
        {
            remap.Clear();
            foreach (var b in All)
                if (b.original != KeyCode.None && b.Key != b.original) remap[b.original] = b.Key;
            // une touche d'origine reprise par une autre action réaffectée
            // ne doit plus rien déclencher
            foreach (var b in All)
            {
                // Skips keys already redirected; an untouched game key whose code was taken by
                // another remapped action is mapped to None so one press does not fire both
                // actions.
                if (b.original == KeyCode.None || remap.ContainsKey(b.original)) continue;
                foreach (var x in All)
                    if (x != b && x.original != KeyCode.None && x.Key == b.original && x.Key != x.original)
                    { remap[b.original] = KeyCode.None; break; }
            }
        }

        // action qui porte déjà cette touche — sinon null
        public static string Conflict(Binding b)
        {
            foreach (var x in All)
                if (x != b && x.Key == b.Key && b.Key != KeyCode.None)
                    return x.label;
            return null;
        }

        public static void ResetDefaults()
        {
            foreach (var b in All) b.entry.Value = (KeyCode)b.entry.DefaultValue;
            Rebuild();
        }
        internal static bool TryRemap(KeyCode key, out KeyCode to)
        {
            // With Bypass set, the key is left as is and false makes the patches let the original
            // call run.
            to = key;                               // sans changement si le Bypass le signale
            if (Bypass) return false;
            // Escape cancels a key capture in Réglages: the game mustn't also take it (it would close the pause).
            if (key == KeyCode.Escape && SettingsUI.IsListening) { to = KeyCode.None; return true; }
            return remap.TryGetValue(key, out to);  // touche d'origine → touche choisie
        }

        // ---- clavier en pilotage actif -----------------------------------
        static float kbThrottle = 0f, kbSteer = 0f, kbTrim = 0.5f;
        static bool kbActive = false;
        public static void ApplyKeyboardDriving(ref BoatController.DriverInputs inputs)
        {
            if (!Settings.KeyboardDriving.Value) return;
            if (Plugin.Instance != null && Plugin.Instance.BlockingUi) return;
            float dt = Time.fixedDeltaTime;
            bool up = Held(KeyAction.Accelerer), down = Held(KeyAction.Ralentir),
                 left = Held(KeyAction.Gauche), right = Held(KeyAction.Droite),
                 trimUp = Held(KeyAction.TrimHaut), trimDn = Held(KeyAction.TrimBas);
            bool noThrottleAxis = false;
            try { noThrottleAxis = DInputTodd.controllerAxisThrottle == null || !DInputTodd.controllerAxisThrottle.assigned; }
            catch { noThrottleAxis = true; }
            // With no throttle axis assigned, the keyboard takes over at once, starting at zero
            // throttle, centred steering and mid trim.
            if (noThrottleAxis && !kbActive)
            {
                // aucun axe de gaz assigné : le clavier prend la main, au neutre
                kbActive = true;
                kbThrottle = 0f; kbSteer = 0f; kbTrim = 0.5f;
            }
            // Otherwise the keyboard only takes over on the first driving key, starting from the
            // game's current throttle and trim so the boat does not jump.
            if ((up || down || left || right || trimUp || trimDn) && !kbActive)
            {   // première touche : on reprend le dernier état
                kbThrottle = Mathf.Clamp01(inputs.throttleSetting);
                kbTrim = Mathf.Clamp01(inputs.engineTrimSetting);
                kbActive = true;
            }
            if (!kbActive) return;       // aucune touche encore : le jeu pilote normalement
            // accélérer monte progressivement, ralentir retombe plus vite
            float accel = Settings.KeyboardThrottleSpeed.Value;
            if (up) kbThrottle += accel * dt;
            // Braking runs at 1.6 times the throttle speed: at speed 1 and a 0.02 s step, throttle
            // rises 0.02 and falls 0.032 per step.
            if (down) kbThrottle -= accel * 1.6f * dt;
            kbThrottle = Mathf.Clamp01(kbThrottle);
            float dir = (right ? 1f : 0f) - (left ? 1f : 0f);
            float steerSpeed = Settings.KeyboardSteerSpeed.Value;
            // la barre revient au neutre plus vite qu'elle ne s'incline
            kbSteer = Mathf.MoveTowards(kbSteer, dir * 0.6f,
                (dir == 0f ? steerSpeed * 1.5f : steerSpeed) * 0.6f * dt);
            // Trim moves 0.5 per second, so going from 0 to 1 takes two seconds of holding.
            if (trimUp) kbTrim += 0.5f * dt;   // ~2 s de plage complète
            if (trimDn) kbTrim -= 0.5f * dt;
            kbTrim = Mathf.Clamp01(kbTrim);
            inputs.throttleSetting = kbThrottle;
            inputs.steeringAngle = kbSteer;
            inputs.engineTrimSetting = kbTrim;
        }
        public static void ResetKeyboardState()
        {
            // Trim is kept so the next takeover without a throttle axis starts again at 0.5, while
            // a key takeover reads it back from the game.
            kbActive = false; kbSteer = 0f; kbThrottle = 0f;
        }
    }

    [HarmonyPatch(typeof(Input), "GetKeyDown", new Type[] { typeof(KeyCode) })]
    internal static class Patch_GetKeyDown
    {
        static bool Prefix(KeyCode key, ref bool __result)
        {
            KeyCode to;
            if (!InputRemap.TryRemap(key, out to)) return true;
            // Bypass stops the nested call from being redirected again, so chains of remaps cannot
            // recurse.
            InputRemap.Bypass = true;       // lecture de la touche choisie, sans redirection
            // A target of None makes the key read as not pressed, which is how displaced game keys
            // are silenced.
            try { __result = to != KeyCode.None && Input.GetKeyDown(to); }
            finally { InputRemap.Bypass = false; }
            return false;
        }
    }
    [HarmonyPatch(typeof(Input), "GetKey", new Type[] { typeof(KeyCode) })]
    internal static class Patch_GetKey
    {
        static bool Prefix(KeyCode key, ref bool __result)
        {
            KeyCode to;
            if (!InputRemap.TryRemap(key, out to)) return true;
            InputRemap.Bypass = true;
            try { __result = to != KeyCode.None && Input.GetKey(to); }
            finally { InputRemap.Bypass = false; }
            return false;
        }
    }
    // le clavier prend le relais des entrées de pilotage
    [HarmonyPatch(typeof(PlayerDrivingControls), "GetDriverInputs")]
    internal static class Patch_DriverInputs
    {
        static void Postfix(ref BoatController.DriverInputs __result)
        {
            // Exceptions are logged and swallowed so a failure here leaves the game's own inputs
            // in place.
            try { InputRemap.ApplyKeyboardDriving(ref __result); } catch (Exception e) { Plugin.Log.LogError(e); }
        }
    }

    /// <summary>Actions réaffectables ; leurs noms sont les clés de la section [Touches].</summary>
    public enum KeyAction
    {
        Accelerer, Ralentir, Gauche, Droite, TrimHaut, TrimBas,
        ReinitBateau, CamEmbarquee, CamPoursuite, CamFixe, CamMobile, FlechesAide, RecentrerVR, Aide, LignesForces,
        Carte, BoueeIci, Recommencer, MasquerHud
    }
}
