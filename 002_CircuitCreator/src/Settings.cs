/*
 * Defines the mod's persisted settings as BepInEx config entries and applies some of them to the
 * running game: frame-rate cap and vsync, master volume on both Unity's listener and the FMOD root
 * bus, and per-scene lighting, fog and camera field of view. Bind must run first, because every
 * other method reads the entry fields it assigns. For ambience, the scene's own sun, ambient and
 * fog values are copied once per scene into static fields. Each ApplyAmbience call restores that
 * copy and then layers the chosen time-of-day and fog presets on top. OnSceneLoaded clears the
 * copy so the next scene is captured fresh, and LateTick keeps forcing the camera field of view.
 */
using System;
using BepInEx.Configuration;
using FMODUnity;
using HarmonyLib;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace CircuitCreator {
  public static class Settings {

    public static ConfigEntry<bool> NewMenu;
    public static ConfigEntry<bool> NewPause;

    public static ConfigEntry<bool> AutoReplay;
    public static ConfigEntry<float> MapBrightness;
    public static ConfigEntry<bool> HudSpeed;
    public static ConfigEntry<bool> HudMinimap;
    public static ConfigEntry<bool> HudRace;
    public static ConfigEntry<bool> HudCircuit;
    public static ConfigEntry<float> HudScale;
    public static ConfigEntry<float> MinimapZoom;
    public static ConfigEntry<int> BotCount;
    public static ConfigEntry<int> BotLevel;
    public static ConfigEntry<bool> BotCollisions;
    public static ConfigEntry<bool> BotsInOfficial;
    public static ConfigEntry<bool> Countdown;
    public static ConfigEntry<int> TimeOfDay;
    public static ConfigEntry<int> Fog;
    public static ConfigEntry<float> Fov;
    public static ConfigEntry<int> FpsLimit;
    public static ConfigEntry<int> VSync;
    public static ConfigEntry<float> MasterVolume;
    public static ConfigEntry<bool> KeyboardDriving;
    public static ConfigEntry<bool> SkipControllerScreen;
    public static ConfigEntry<float> KeyboardSteerSpeed;
    public static ConfigEntry<float> KeyboardThrottleSpeed;
    public static ConfigEntry<bool> GhostMine;
    public static ConfigEntry<bool> GhostFriend;
    public static ConfigEntry<bool> NetCollisions;
    public static ConfigEntry<bool> NetPublic;
    public static ConfigEntry<int> NetColor;
    public static ConfigEntry<string> PlaceSearch;

    // Ambiance / vue
    public static readonly string[] TimeNames = new string[] { "Jeu (d'origine)", "Matin", "Midi", "Coucher de soleil", "Nuit" };
    /// <summary>
    /// Each name's index is the value stored in Fog, so 0 is no fog, 1 light and 2 thick.
    /// </summary>
    public static readonly string[] FogNames = new string[] { "Aucune", "Légère", "Épaisse" };
    public static readonly string[] LevelNames = new string[] { "Facile", "Moyen", "Difficile", "Expert" };
    /// <summary>
    /// FpsLimit stores an index into this array, not a frame rate; 0 here means uncapped, and
    /// FpsNames holds the matching labels at the same positions.
    /// </summary>
    public static readonly int[] FpsValues = new int[] { 0, 30, 60, 120, 144 };
    public static readonly string[] FpsNames = new string[] { "Illimité", "30", "60", "120", "144" };
    /// <summary>
    /// True once the current scene's original lighting and fog have been copied into the fields
    /// below; OnSceneLoaded resets it so those values never carry over from a previous scene.
    /// </summary>
    static bool captured;
    static Quaternion sunRot;
    static Color sunColor;
    static float sunIntensity;
    static Color ambient;
    static float ambientIntensity;
    static bool fogOn;
    static Color fogColor;
    static FogMode fogMode;
    static float fogDensity, fogStart, fogEnd;
    /// <summary>
    /// Cached light used as the sun; cleared on scene load because it belongs to the old scene.
    /// </summary>
    static Light sun;

    /// <summary>
    /// Must be called before any Apply method or LateTick, since those read the entry fields
    /// assigned here and the fields stay null until then.
    /// </summary>
    public static void Bind(ConfigFile c) {
      NewMenu = c.Bind("Interface", "NouveauMenuPrincipal", true, "Nouveau menu principal.");
      NewPause = c.Bind("Interface", "NouveauMenuPause", true, "Nouveau menu pause (Échap) sur les lacs.");

      AutoReplay = c.Bind("Options", "RelanceAuto", true, "Relance auto du circuit perso après 'Recommencer'.");
      MapBrightness = c.Bind("Carte", "Luminosite", 1.15f, "Luminosité de la vue satellite.");
      HudSpeed = c.Bind("HUD", "Compteur", true, "Compteur de vitesse.");
      HudMinimap = c.Bind("HUD", "MiniCarte", true, "Mini-carte.");
      HudRace = c.Bind("HUD", "Classement", true, "Classement en course.");
      HudCircuit = c.Bind("HUD", "BandeauCircuit", true, "Bandeau tour / bouée / chrono.");
      HudScale = c.Bind("HUD", "Echelle", 1f, "Taille du HUD (0.7 à 1.5).");
      MinimapZoom = c.Bind("HUD", "ZoomMiniCarte", 900f, "Largeur visible de la mini-carte (m).");
      BotCount = c.Bind("CourseIA", "NombreAdversaires", 3, "Nombre de bots (0 à 7).");
      BotLevel = c.Bind("CourseIA", "Niveau", 1, "0 Facile, 1 Moyen, 2 Difficile, 3 Expert.");
      BotCollisions = c.Bind("CourseIA", "Collisions", true, "Les bots sont solides (on peut les percuter).");
      BotsInOfficial = c.Bind("CourseIA", "BotsCoursesOfficielles", true, "Ajouter les bots aussi sur les courses officielles.");
      Countdown = c.Bind("CourseIA", "CompteARebours", true, "Compte à rebours 3-2-1 avant le départ.");
      TimeOfDay = c.Bind("Ambiance", "Heure", 0, "0 jeu, 1 matin, 2 midi, 3 coucher, 4 nuit.");
      Fog = c.Bind("Ambiance", "Brume", 0, "0 aucune, 1 légère, 2 épaisse.");
      Fov = c.Bind("Ambiance", "ChampDeVision", 0f, "Champ de vision caméra (0 = jeu, sinon 50 à 100).");
      FpsLimit = c.Bind("Affichage", "LimiteFPS", 0, "Index : 0 illimité, 1=30, 2=60, 3=120, 4=144.");
      VSync = c.Bind("Affichage", "VSync", 1, "0 non, 1 oui.");
      MasterVolume = c.Bind("Son", "VolumeGeneral", 1f, "Volume général (0 à 1).");
      SkipControllerScreen = c.Bind("Commandes", "PasserEcranManette", false, "Ne plus afficher l'écran des manettes au démarrage.");
      KeyboardDriving = c.Bind("Commandes", "PilotageClavier", true, "Piloter aussi au clavier (touches ci-dessous).");
      KeyboardSteerSpeed = c.Bind("Commandes", "VitesseDirectionClavier", 2.2f, "Vitesse de braquage au clavier.");
      KeyboardThrottleSpeed = c.Bind("Commandes", "VitesseGazClavier", 0.8f, "Vitesse de la manette des gaz au clavier.");
      GhostMine = c.Bind("Fantomes", "MonFantome", true, "Afficher le fantôme de mon meilleur tour sur mes circuits.");
      GhostFriend = c.Bind("Fantomes", "FantomeAmi", true, "Afficher le fantôme importé avec un code de circuit.");
      NetColor = c.Bind("Multijoueur", "Couleur", 0, "Couleur de mon bateau vu par les autres joueurs (0 à 7).");
      NetCollisions = c.Bind("Multijoueur", "Collisions", true, "Les bateaux des autres joueurs sont solides.");
      NetPublic = c.Bind("Multijoueur", "SalonPublic", false, "Créer des salons publics (sinon : amis Steam seulement).");
      PlaceSearch = c.Bind("Monde", "RechercheLieux", "", "Adresse du service de recherche de lieux par nom (réponse JSON : display_name, lat, lon). Vide : recherche désactivée.");
    }

    /// <summary>Réinitialise tous les réglages aux valeurs par défaut (et applique l'affichage / le volume).</summary>
    public static void ResetAll(ConfigFile c) {
      // Writes each entry's default through BoxedValue, so every entry in the file is reset,
      // whatever its type and including any not listed in Bind.
      foreach (ConfigDefinition def in c.Keys) {
        ConfigEntryBase entry = c[def];
        entry.BoxedValue = entry.DefaultValue;
      }
      // Only display and volume are reapplied after saving; the lighting keeps its current preset
      // until ApplyAmbience runs again.
      c.Save();
      ApplyDisplay();
      ApplyVolume();
    }

    // AFFICHAGE
    public static void ApplyDisplay() {
      try {
        // The stored index is clamped before lookup, so for example a value of 9 becomes 4 and
        // selects 144.
        int i = Mathf.Clamp(FpsLimit.Value, 0, FpsValues.Length - 1);
        // Vsync is only turned on when the frame rate is uncapped. FpsLimit 2 gives vSyncCount 0
        // and a target of 60, while FpsLimit 0 with VSync 1 gives vSyncCount 1 and a target of -1.
        QualitySettings.vSyncCount = VSync.Value > 0 && FpsValues[i] == 0 ? 1 : 0;
        Application.targetFrameRate = FpsValues[i] == 0 ? -1 : FpsValues[i];
      } catch (Exception ex) {
        Plugin.Log.LogWarning("Affichage : " + ex.Message);
      }
    }

    // SON
    public static void ApplyVolume() {
      // Clamped to 0..1, then set on Unity audio and on the FMOD root bus; any FMOD error is
      // ignored, so Unity audio still gets the value.
      float v = Mathf.Clamp01(MasterVolume.Value);
      AudioListener.volume = v;
      try { FMODUnity.RuntimeManager.GetBus("bus:/").setVolume(v); } catch { }
    }

    // AMBIANCE PAR CIRCUIT (soleil, brume, champ de vision)
    public static void OnSceneLoaded() {
      // Clearing both the capture flag and the cached sun makes the next ApplyAmbience treat this
      // scene's lighting as the new baseline.
      captured = false;
      sun = null;
      ApplyAmbience();
      ApplyVolume();
    }
    /// <summary>
    /// Looks first in the cache, then at RenderSettings.sun, then at the first directional light
    /// found; if none exists it returns null and searches again on the next call.
    /// </summary>
    static Light FindSun() {
      if (sun != null) return sun;
      if (RenderSettings.sun != null) return sun = RenderSettings.sun;
      foreach (Light l in UnityEngine.Object.FindObjectsOfType<Light>())
        if (l.type == LightType.Directional) { sun = l; break; }
      return sun;
    }
    public static void ApplyAmbience() {
      // Returns before any capture on scenes without a course manager, so the baseline is taken on
      // the first call made while one exists.
      if (CourseManager.staticCourseManager == null) return;
      Light s = FindSun();
      if (!captured) {
        captured = true;
        if (s != null) { sunRot = s.transform.rotation; sunColor = s.color; sunIntensity = s.intensity; }
        ambient = RenderSettings.ambientLight;
        ambientIntensity = RenderSettings.ambientIntensity;
        fogOn = RenderSettings.fog;
        fogColor = RenderSettings.fogColor;
        fogMode = RenderSettings.fogMode;
        fogDensity = RenderSettings.fogDensity;
        fogStart = RenderSettings.fogStartDistance;
        fogEnd = RenderSettings.fogEndDistance;
      }
      // Restoring the baseline first keeps presets from stacking when this runs repeatedly or
      // after the settings change.
      if (s != null) {
        s.transform.rotation = sunRot;
        s.color = sunColor;
        s.intensity = sunIntensity;
      }
      RenderSettings.ambientLight = ambient;
      RenderSettings.ambientIntensity = ambientIntensity;
      RenderSettings.fog = fogOn;
      RenderSettings.fogColor = fogColor;
      RenderSettings.fogMode = fogMode;
      RenderSettings.fogDensity = fogDensity;
      RenderSettings.fogStartDistance = fogStart;
      RenderSettings.fogEndDistance = fogEnd;

      // The original sun heading is kept, so presets change only the sun's elevation.
      float yaw = s != null ? sunRot.eulerAngles.y : 0f;
      // A value of 0, or any value outside 1..4, leaves the restored original lighting as it is.
      switch (TimeOfDay.Value) {
        case 1: SetSun(s, 18f, yaw, new Color(1f, 0.86f, 0.7f), 0.95f, 0.85f); break;
        case 2: SetSun(s, 62f, yaw, new Color(1f, 0.98f, 0.94f), 1.25f, 1.1f); break;
        case 3: SetSun(s, 6f, yaw, new Color(1f, 0.55f, 0.28f), 0.9f, 0.6f); break;
        case 4: SetSun(s, 35f, yaw, new Color(0.45f, 0.55f, 0.85f), 0.18f, 0.25f); break;
      }
      if (Fog.Value > 0) {
        RenderSettings.fog = true;
        RenderSettings.fogMode = FogMode.Exponential;
        // Level 1 gives density 0.0012; any higher level gives 0.0035, in exponential mode, which
        // overrides the scene's own fog.
        RenderSettings.fogDensity = Fog.Value == 1 ? 0.0012f : 0.0035f;
        // Night and sunset get their own fog tints; every other time of day, including the game
        // default, uses the grey-blue one.
        RenderSettings.fogColor = TimeOfDay.Value == 4 ? new Color(0.08f, 0.1f, 0.16f)
          : TimeOfDay.Value == 3 ? new Color(0.85f, 0.62f, 0.48f) : new Color(0.72f, 0.78f, 0.84f);
      }
    }
    /// <summary>
    /// Scales intensities relative to the captured originals rather than setting absolute values.
    /// The ambient colour is also tinted by the sun colour: for night, an ambient of 0.5 grey
    /// becomes (0.05625, 0.06875, 0.10625).
    /// </summary>
    static void SetSun(Light s, float elevation, float yaw, Color c, float intensity, float amb) {
      if (s != null) {
        s.transform.rotation = Quaternion.Euler(elevation, yaw, 0f);
        s.color = c;
        s.intensity = sunIntensity * intensity;
      }
      RenderSettings.ambientIntensity = ambientIntensity * amb;
      RenderSettings.ambientLight = new Color(ambient.r * amb * c.r, ambient.g * amb * c.g, ambient.b * amb * c.b);
    }
    /// <summary>
    /// Any value below 30, including the default 0, leaves the game's field of view alone, as do
    /// riftMode and scenes without a course manager; otherwise it writes only when the camera
    /// differs by more than 0.05, so the game's changes get overridden each frame.
    /// </summary>
    public static void LateTick() {
      if (Fov.Value < 30f || GameManager.riftMode || CourseManager.staticCourseManager == null) return;
      Camera cam = Camera.main;
      if (cam != null && Mathf.Abs(cam.fieldOfView - Fov.Value) > 0.05f) cam.fieldOfView = Fov.Value;
    }
  }
}
