/*
 * Records the local player's best lap on a race circuit as a ghost and replays it, along with a
 * friend's imported ghost, as translucent copies of the player's boat. Tick drives everything on
 * each fixed step. While a lap runs it samples the boat pose every rec.dt seconds of lap time. A
 * finished lap goes to FinishLap, which saves it only if it beats the stored file. Tick then moves
 * each shown ghost to its sample at the current lap time. Recording state and display state are
 * static and shared, and are reset by ResetRecording and Clear when the course changes or ends;
 * DrawTags reads the same shown list during the IMGUI pass.
 */
using System;
using System.Collections.Generic;
using System.IO;

using UnityEngine;

namespace CircuitCreator
{
    /// Course « fantôme » : chaque joueur enregistre son meilleur tour sur un circuit de course
    /// ({nom}.ghost), et rejoue aussi celui d'un ami collé depuis le chat ({nom}.ami.ghost).
    public static class Ghosts
    {
        /// <summary>
        /// The circuit a finished lap is saved under; it is captured together with recCourse
        /// whenever a new course instance appears.
        /// </summary>
        static CircuitData recFor;
        static Course recCourse;
        /// <summary>
        /// -1 means no lap is being tracked, so the first InLap tick always opens a new recording.
        /// </summary>
        static int recLap = -1;
        /// <summary>
        /// Lap time at which the next sample is due; it restarts at 0 for each lap and grows by
        /// rec.dt per sample.
        /// </summary>
        static float nextT;
        /// <summary>
        /// Timer reading from the previous InLap tick, used as the end time of a lap when the lap
        /// counter moves on.
        /// </summary>
        static float lastTimerLap;
        static GhostData rec;
        static Course shownCourse;
        static GameObject ghostRoot;
        static Material ghostMat;

        /// <summary>
        /// One entry per spawned ghost; only Clear empties it, and Spawn fills it.
        /// </summary>
        static readonly List<Shown> shown = new List<Shown>();
        class Shown { public GhostData data; public GameObject go; public Material mat; public Color color; public string label; }

        // --------------------------------------------------------------------------------- fichiers

        static string FileFor(CircuitData c, bool friend)
        {
            // The path is the circuit name after Sanitize, plus ".ami" for a friend's ghost, plus
            // ".ghost", inside the circuit's scene directory.
            return Path.Combine(CircuitStorage.SceneDir(c.scene), CircuitStorage.Sanitize(c.name) + (friend ? ".ami" : "") + ".ghost");
        }

        public static GhostData Load(CircuitData c, bool friend)
        {
            // Any failure, such as truncated data, logs a warning and returns null, so callers
            // treat a damaged file like a missing one.
            try
            {
                string path = FileFor(c, friend);
                if (!File.Exists(path)) return null;
                using (BinaryReader r = new BinaryReader(File.OpenRead(path)))
                    return Share.ReadGhost(r);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Fantôme illisible : " + e.Message); return null; }
        }

        /// <summary>
        /// No exception handling here: File.Create overwrites, and errors reach the caller
        /// (FinishLap catches them).
        /// </summary>
        public static void Save(CircuitData c, GhostData g, bool friend)
        {
            using (BinaryWriter w = new BinaryWriter(File.Create(FileFor(c, friend))))
                Share.WriteGhost(w, g);
        }

        public static bool Has(CircuitData c, bool friend)
        {
            try { return File.Exists(FileFor(c, friend)); }
            catch { return false; }
        }

        public static void DeleteAll(string scene, string name)
        {
            foreach (bool friend in new[] { false, true })
            {
                // Builds the same paths as FileFor from a bare scene and name, for both the own
                // and the friend file; errors are ignored.
                string p = Path.Combine(CircuitStorage.SceneDir(scene), CircuitStorage.Sanitize(name) + (friend ? ".ami" : "") + ".ghost");
                try { if (File.Exists(p)) File.Delete(p); } catch { }
            }
        }

        // ------------------------------------------------------------------------------- le nom

        public static string LocalPlayerName
        {
            get
            {
                // When Steam is not ready or the call throws, the fixed fallback name is used.
                try { if (Net.SteamReady) return Steamworks.SteamFriends.GetPersonaName(); } catch { }
                return "Moi";
            }
        }

        /// <summary>
        /// Timer of the running lap, or 0 outside a lap; written by Tick each step.
        /// </summary>
        public static float CurrentLapTime { get; private set; }

        // ---------------------------------------------------------------------------- enregistrement

        /// Appelée à chaque FixedUpdate pendant un circuit de course.
        public static void Tick()
        {
            Course course = CourseBuilder.IsActive ? CourseBuilder.ActiveCourse : null;
            // Without an active course or timer, both the recording and the shown ghosts are
            // dropped.
            if (course == null || course.courseTimer == null) { ResetRecording(); Clear(); return; }
            CourseTimer t = course.courseTimer;
            Boat boat = CourseBuilder.PlayerBoat;

            if (recCourse != course) { ResetRecording(); recCourse = course; recFor = CourseBuilder.Active; }

            // Enregistrement du tour en cours
            if (t.raceState == CourseTimer.RaceState.InLap)
            {
                // When the lap counter changes, the lap in progress is closed if its number is
                // above 0, with its last timer reading plus one fixed step as its time. A fresh
                // recording then starts at sample time 0.
                if (t.currentLap != recLap)
                {
                    if (rec != null && recLap > 0) FinishLap(lastTimerLap + Time.fixedDeltaTime);
                    rec = new GhostData { player = LocalPlayerName };
                    recLap = t.currentLap;
                    nextT = 0f;
                }
                float lt = (float)t.timerLap;
                if (boat != null && rec != null)
                {
                    // Catches up when the timer has passed several sample times, adding the
                    // current pose once per step. Example: nextT 0.2, dt 0.1, lt 0.35 adds two
                    // samples and leaves nextT at 0.4. The 60000 cap matches what WriteGhost
                    // stores.
                    while (lt >= nextT && rec.samples.Count < 60000)
                    {
                        rec.samples.Add(SampleOf(boat));
                        nextT += rec.dt;
                    }
                }
                lastTimerLap = lt;
            }
            else if (t.raceState == CourseTimer.RaceState.Finished && rec != null)
            {
                // The final pose is appended so the replay reaches the finish, and the lap ends at
                // the timer's final value.
                if (boat != null) rec.samples.Add(SampleOf(boat));
                FinishLap((float)t.timerLap);
                rec = null;
            }

            // Affichage
            if (shownCourse != course)
            {
                Clear();
                // shownCourse is set before Spawn, so a spawn that finds nothing is not retried
                // until Clear or a course change.
                shownCourse = course;
                Spawn(CourseBuilder.Active);
            }
            float current = t.raceState == CourseTimer.RaceState.InLap ? (float)t.timerLap : 0f;
            CurrentLapTime = current;
            Vector3 off = CourseBuilder.OriginOffset;
            foreach (Shown sh in shown)
            {
                if (sh.go == null) continue;
                // A ghost is visible only during a lap, up to 1.5 s past its own lap time, outside
                // a networked race, and when the setting for its kind is on (a null label marks
                // the player's own ghost).
                bool live = t.raceState == CourseTimer.RaceState.InLap && current <= sh.data.lapTime + 1.5f && !Net.InRace
                    && (sh.label == null ? Settings.GhostMine.Value : Settings.GhostFriend.Value);
                if (sh.go.activeSelf != live) sh.go.SetActive(live);
                if (!live) continue;
                GhostSample s = sh.data.At(current);
                // Samples are stored relative to the origin offset, which is added back here.
                sh.go.transform.position = s.p + off;
                sh.go.transform.rotation = Quaternion.Euler(s.pitch, s.yaw, s.roll);
            }
        }

        static GhostSample SampleOf(Boat boat)
        {
            Transform t = boat.gameObjectBoat.transform;
            Vector3 e = t.rotation.eulerAngles;
            // Position is stored minus OriginOffset, which lets Tick re-add the offset that
            // applies at replay time.
            return new GhostSample { p = t.position - CourseBuilder.OriginOffset, yaw = e.y, pitch = e.x, roll = e.z };
        }

        static void FinishLap(float lapTime)
        {
            // Laps with fewer than 10 samples, or a time of 1 s or less, are discarded.
            if (rec == null || recFor == null || rec.samples.Count < 10 || lapTime <= 1f) return;
            rec.lapTime = lapTime;
            GhostData old = Load(recFor, false);
            // Only a strictly faster lap replaces the stored ghost; an equal time keeps the old
            // one.
            if (old != null && old.lapTime <= lapTime) return;
            try
            {
                Save(recFor, rec, false);
                // If this course is on display, the ghosts are rebuilt so the new best is loaded
                // from disk at once.
                if (shownCourse == recCourse) { Clear(); shownCourse = recCourse; Spawn(recFor); }
                Plugin.Instance.Toast("Nouveau fantôme : " + Theme.FormatTime(lapTime) + " — il roulera avec toi au prochain tour.", 3.5f);
            }
            catch (Exception e) { Plugin.Log.LogWarning("Fantôme non enregistré : " + e.Message); }
        }

        static void ResetRecording()
        {
            // recCourse is cleared as well, so the next Tick takes the active course again.
            rec = null; recLap = -1; recCourse = null; recFor = null; lastTimerLap = 0f;
        }

        // ------------------------------------------------------------------------------ affichage

        static void Spawn(CircuitData c)
        {
            if (c == null) return;
            Boat pb = CourseBuilder.PlayerBoat;
            if (pb == null) return;
            // The friend ghost is loaded from the ".ami" file written by Share.Import.
            GhostData mine = Load(c, false), friend = Load(c, true);
            if (mine == null && friend == null) return;

            ghostRoot = new GameObject("WAKE_Fantomes");
            GameObject model = null;
            // Both ghosts use the local player's boat model, the friend's included.
            try { model = Race.BuildModel(pb.gameObjectBoat); }
            catch (Exception e) { Plugin.Log.LogWarning("Fantôme : " + e.Message); return; }
            // The template stays hidden and is destroyed after the copies are made.
            model.SetActive(false);

            // Le sien : blanc translucide. Celui de l'ami : violet translucide, avec son pseudo.
            if (mine != null) shown.Add(Make(model, mine, new Color(0.85f, 0.95f, 1f, 0.32f), null));
            if (friend != null) shown.Add(Make(model, friend, new Color(Theme.Violet.r, Theme.Violet.g, Theme.Violet.b, 0.40f), friend.player));
            UnityEngine.Object.Destroy(model);
        }

        static Shown Make(GameObject model, GhostData d, Color col, string label)
        {
            // The base material is created once, from the first of the three shaders that is
            // found; each ghost then gets its own copy so it can have its own colour.
            if (ghostMat == null)
                ghostMat = new Material(Shader.Find("Sprites/Default") ?? Shader.Find("Particles/Alpha Blended") ?? Shader.Find("Unlit/Transparent"));
            GameObject go = UnityEngine.Object.Instantiate(model);
            go.name = label == null ? "Fantome_Moi" : "Fantome_" + label;
            go.transform.SetParent(ghostRoot.transform, false);
            Material m = new Material(ghostMat);
            m.color = col;
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Every material slot on every mesh gets the same tinted material, and shadows are
                // switched off.
                Material[] mats = new Material[r.sharedMaterials.Length];
                for (int i = 0; i < mats.Length; i++) mats[i] = m;
                r.sharedMaterials = mats;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            // Copies start hidden; Tick activates them when they are live.
            go.SetActive(false);
            return new Shown { data = d, go = go, mat = m, color = col, label = label };
        }

        public static void Clear()
        {
            // Destroying the root also removes every ghost object. shownCourse is reset so the
            // next Tick spawns them again. Each ghost's own material goes with it.
            foreach (Shown sh in shown) UnityEngine.Object.Destroy(sh.mat);
            shown.Clear();
            if (ghostRoot != null) UnityEngine.Object.Destroy(ghostRoot);
            ghostRoot = null;
            shownCourse = null;
        }

        /// Pseudo + temps au-dessus du fantôme — IMGUI.
        public static void DrawTags(GUIStyle tag)
        {
            // Draws a name and time label for each active ghost.
            Camera cam = Camera.main;
            if (cam == null) return;
            foreach (Shown sh in shown)
            {
                if (sh.go == null || !sh.go.activeSelf) continue;
                // The label is anchored 1.2 units above the top of the model bounds.
                Vector3 world = sh.go.transform.position + Vector3.up * (Race.ModelBounds.max.y + 1.2f);
                Vector3 p = cam.WorldToScreenPoint(world);
                // Points behind the camera (z ≤ 0) or farther than 300 units get no label.
                if (p.z <= 0f || p.z > 300f) continue;
                string label = (sh.label == null ? "Fantôme · " : sh.label + " · ") + Theme.FormatTime(sh.data.lapTime);
                // Screen y is flipped because WorldToScreenPoint counts from the bottom while
                // IMGUI counts from the top; the 160-wide box is centred on the ghost.
                Rect r = new Rect(p.x - 80f, Screen.height - p.y - 24f, 160f, 22f);
                Theme.Fill(r, new Color(0f, 0f, 0f, 0.45f));
                // A 4-pixel stripe in the ghost's colour, drawn fully opaque.
                Theme.Fill(new Rect(r.x, r.y, 4f, r.height), new Color(sh.color.r, sh.color.g, sh.color.b, 1f));
                GUI.Label(r, label, tag);
            }
        }
    }
}
