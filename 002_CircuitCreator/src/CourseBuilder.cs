using System;
using System.Collections.Generic;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>
    /// Builds a real Course out of one of our circuits, pointed at a start position, and
    /// restores whatever the lake had before we touched it.
    ///
    /// The course is made of copies of the game's own buoys, so timing and passing are the
    /// game's own code running on our layout.
    /// </summary>
    public static class CourseBuilder
    {
        public static CircuitData Active;
        public static Course ActiveCourse;

        static GameObject root;
        static Course previousCourse;
        static bool previousParentActive;
        static CourseManager ownerManager;
        static bool recordSaved;
        // Searched for at most every 30 frames while missing.
        static Origin cachedOrigin;
        static int originFrame;
        public static bool IsActive { get { return Active != null && ActiveCourse != null; } }

        // How far the game's Origin has shifted the lake. Gates are stored without it and
        // shifted back here so they sit where the game's buoys are.
        public static Vector3 OriginOffset
        {
            get
            {
                // The lookup block runs once per frame at most; a found Origin is kept until Unity
                // reports it destroyed.
                if (cachedOrigin == null || Time.frameCount != originFrame)
                {
                    // Searching at most every 30 frames keeps FindObjectOfType from running each
                    // frame on a lake without an Origin.
                    if (cachedOrigin == null && Time.frameCount - originSearchFrame > 30)
                    { cachedOrigin = UnityEngine.Object.FindObjectOfType<Origin>(); originSearchFrame = Time.frameCount; }
                    originFrame = Time.frameCount;
                }
                // With no Origin the shift is zero, so gates are placed at their stored
                // coordinates.
                return cachedOrigin != null ? cachedOrigin.deltaMoveAccumulated : Vector3.zero;
            }
        }

        // The game's Origin moves the objects listed in gameObjectsToTranslate when it shifts
        // the lake; our course is added to or removed from that list.
        public static void FollowOrigin(GameObject go, bool follow)
        {
            Origin origin = UnityEngine.Object.FindObjectOfType<Origin>();
            if (origin == null || go == null) return;
            var list = new List<GameObject>();
            if (origin.gameObjectsToTranslate != null)
                foreach (var g in origin.gameObjectsToTranslate)
                    if (g != null && g != go) list.Add(g);
            if (follow) list.Add(go);
            origin.gameObjectsToTranslate = list.ToArray();
        }

        public static CourseManager Manager
        {
            get
            {
                var m = CourseManager.staticCourseManager;
                // The static instance is preferred; the scene search is a fallback when it is not
                // set.
                if (m == null) m = UnityEngine.Object.FindObjectOfType<CourseManager>();
                return m;
            }
        }

        public static Boat PlayerBoat
        {
            get
            {
                try
                {
                    // Read the game's boat list directly.
                    if (Boat.boatDataListNew == null || Boat.boatDataListNew.Count == 0) return null;
                    // The index is clamped so a stale player index still picks a boat instead of
                    // throwing.
                    int i = Mathf.Clamp(Boat.playerBoatListIndex, 0, Boat.boatDataListNew.Count - 1);
                    Boat b = Boat.boatDataListNew[i];
                    return (b != null && b.gameObjectBoat != null) ? b : null;
                }
                catch { return null; }
            }
        }

        /// <summary>Every buoy the lake ships with, whether the game has already copied it or not.</summary>
        static IEnumerable<Buoy> AllOriginalBuoys(CourseManager cm)
        {
            // The lake's own courses first, then any other buoy in the loaded scenes that is
            // not one of ours.
            if (cm != null && cm.courses != null)
                foreach (var course in cm.courses)
                    if (course != null && course.buoys != null && course.courseType != Course.CourseType.Slalom)
                        foreach (var b in course.buoys)
                            if (b != null) yield return b;
            foreach (var b in Resources.FindObjectsOfTypeAll<Buoy>())
                if (b != null && b.gameObject.scene.IsValid() && b.transform.parent != null && !b.transform.parent.name.StartsWith("CircuitCreator"))
                    yield return b;
        }

        /// <summary>Picks a real buoy to copy for a gate of this kind.</summary>
        public static Buoy FindTemplate(CourseManager cm, GateKind kind)
        {
            // Templates are matched by substring of the buoy name, ignoring case.
            string want = kind == GateKind.Porte ? "StartFinish" : (kind == GateKind.BoueeRouge ? "Red" : "Yellow");
            Buoy fallback = null;
            foreach (var b in AllOriginalBuoys(cm))
            {
                if (fallback == null) fallback = b;
                if (b.name.IndexOf(want, StringComparison.OrdinalIgnoreCase) >= 0) return b;
            }
            // With no name match, the first buoy found stands in for any kind; null only when the
            // lake has no buoy at all.
            return fallback;
        }

        /// <summary>What the game's own courses use as a water height.</summary>
        public static float StartHeight(CourseManager cm)
        {
            if (cm != null)
            {
                if (cm.courses != null)
                    foreach (var c in cm.courses)
                        if (c != null && c.startPositions != null && c.startPositions.Length > 0 && c.startPositions[0] != null)
                            return c.startPositions[0].transform.position.y;
                if (cm.startPositionsFreeAsTheWind != null && cm.startPositionsFreeAsTheWind.Length > 0 && cm.startPositionsFreeAsTheWind[0] != null)
                    return cm.startPositionsFreeAsTheWind[0].transform.position.y;
            }
            // NaN means no start position was found; callers test for it and fall back to the
            // boat's height.
            return float.NaN;
        }

        public static float EstimateWaterY()
        {
            float h = StartHeight(Manager);
            if (!float.IsNaN(h)) return h;
            var b = PlayerBoat;
            return b != null ? b.gameObjectBoat.transform.position.y : 0f;
        }

        /// <summary>Starts a circuit. Returns an error string, or null on success.</summary>
        public static string Play(CircuitData data)
        {
            CourseManager cm = Manager;
            if (cm == null) return "Aucun lac chargé.";
            data.FixKinds();
            // A loop needs three gates to enclose a course; a point-to-point needs a start and an
            // end.
            int min = data.IsLoop ? 3 : 2;
            if (data.gates.Count < min) return "Il faut au moins " + min + " bouées pour ce type de circuit.";
            Boat boat = PlayerBoat;
            if (boat == null) return "Bateau du joueur introuvable.";
            if (FindTemplate(cm, GateKind.BoueeJaune) == null) return "Impossible de trouver une bouée du jeu à copier.";

            float y = StartHeight(cm);
            if (float.IsNaN(y))
                y = boat.gameObjectBoat.transform.position.y;

            // If a circuit is already running, go back to how things were before it rather than
            // remembering our own dead course as the one to restore.
            bool wasOurs = IsActive && ownerManager == cm;
            // Restarting keeps the state saved before the first circuit, not our own course that
            // Stop is about to destroy.
            Course savedCourse = wasOurs ? previousCourse : cm.currentCourse;
            bool savedParent = wasOurs ? previousParentActive : (cm.coursesParent != null && cm.coursesParent.activeSelf);
            // Stop(false) leaves the lake's courses hidden and currentCourse cleared, since ours
            // replaces them straight away.
            Stop(false);

            ownerManager = cm;
            previousCourse = savedCourse;
            previousParentActive = savedParent;

            Vector3 lakeShift = OriginOffset;

            root = new GameObject("CircuitCreator_Course");
            // The root stays inactive while buoys and the Course are set up, so no component runs
            // on a half-built course.
            root.SetActive(false);
            Course course = root.AddComponent<Course>();
            course.courseType = data.IsLoop ? Course.CourseType.Loop : Course.CourseType.PointToPoint;
            course.leaderBoardName = string.Empty;   // no leaderboard for our circuits

            var buoys = new List<Buoy>();
            for (int i = 0; i < data.gates.Count; i++)
            {
                GateKind kind = data.KindAt(i);
                Buoy template = FindTemplate(cm, kind);
                var p = data.gates[i];

                Buoy gate = UnityEngine.Object.Instantiate(template);
                gate.name = "Bouee_" + (i + 1) + "_" + kind;
                gate.transform.SetParent(root.transform, true);
                // Height comes from the template so each buoy floats as the game's own does; X and
                // Z are shifted by the current Origin offset.
                gate.transform.position = new Vector3(p.x + lakeShift.x, template.transform.position.y, p.y + lakeShift.z);
                gate.autoAlign = true;
                gate.gameObject.SetActive(true);
                buoys.Add(gate);
            }
            course.buoys = buoys.ToArray();

            // First, second and last gate at water height, shifted back onto the lake.
            Vector3 g0 = new Vector3(data.gates[0].x + lakeShift.x, y, data.gates[0].y + lakeShift.z);
            // Play has already required at least two gates, so index 1 exists.
            Vector3 g1 = new Vector3(data.gates[1].x + lakeShift.x, y, data.gates[1].y + lakeShift.z);
            Vector3 gLast = new Vector3(data.gates[data.gates.Count - 1].x + lakeShift.x, y, data.gates[data.gates.Count - 1].y + lakeShift.z);

            // The start faces from the last gate to the first on a loop, from the first to the
            // second otherwise; a point-to-point's first buoy is turned to match.
            Vector3 away = data.IsLoop ? (g0 - gLast) : (g1 - g0);
            away.y = 0;
            // Two gates at almost the same spot would give a zero direction; a fixed forward
            // avoids a NaN rotation.
            if (away.sqrMagnitude < 0.01f) away = Vector3.forward;
            away.Normalize();

            if (!data.IsLoop)
            {
                buoys[0].autoAlign = false;
                buoys[0].transform.rotation = Quaternion.LookRotation(away, Vector3.up);
            }

            GameObject startGo = new GameObject("Depart");
            startGo.transform.SetParent(root.transform, false);
            // The boat starts 40 units back from the first gate, facing along the course.
            startGo.transform.position = g0 - away * 40f;
            startGo.transform.rotation = Quaternion.LookRotation(away, Vector3.up);
            course.startPositions = new[] { startGo.AddComponent<StartPosition>() };

            if (data.obstacles != null)
                foreach (var o in data.obstacles)
                {
                    // Each obstacle is built on its own, so one bad obstacle is logged and skipped
                    // without stopping the race.
                    try { Obstacles.Build(o, root.transform, 0f, lakeShift); }
                    catch (Exception ex) { Plugin.Log.LogWarning("Obstacle : " + ex.Message); }
                }

            // Hide the lake's own courses while ours runs; Stop can bring them back.
            if (cm.coursesParent != null)
                cm.coursesParent.SetActive(false);

            root.SetActive(true);
            // The root must follow the Origin, or our buoys would stay behind when the lake is
            // shifted.
            FollowOrigin(root, true);
            cm.currentCourse = course;
            course.SetGUIMessageTextReference(cm.guiMessageText);

            // Hold the boat still before and after the game's own Init sets up the race.
            ZeroVelocity(boat);
            course.Init();
            // The lap count is set after Init, so Init does not overwrite it; a point-to-point
            // always runs one, and a loop at least one.
            course.courseTimer.numberOfLapsToRun = data.IsLoop ? Mathf.Max(1, data.laps) : 1;
            ZeroVelocity(boat);

            Active = data;
            ActiveCourse = course;
            recordSaved = false;
            Plugin.Log.LogInfo("Circuit perso lancé : " + data.name + " (" + data.gates.Count + " bouées)");
            return null;
        }

        static void ZeroVelocity(Boat boat)
        {
            if (boat.rigidBodyBoat == null) return;
            boat.rigidBodyBoat.velocity = Vector3.zero;
            boat.rigidBodyBoat.angularVelocity = Vector3.zero;
        }

        public static void Stop(bool restoreOfficial)
        {
            // The root is taken off the Origin's list before it is destroyed so the list holds no
            // destroyed object.
            if (root != null) { FollowOrigin(root, false); UnityEngine.Object.Destroy(root); }
            root = null;

            if (ownerManager != null && ActiveCourse != null)
            {
                // currentCourse is only changed if it still points at our course, so a course the
                // game chose since is left alone.
                if (ownerManager.currentCourse == ActiveCourse)
                    ownerManager.currentCourse = restoreOfficial ? previousCourse : null;
                if (restoreOfficial && ownerManager.coursesParent != null)
                    ownerManager.coursesParent.SetActive(previousParentActive);
            }
            Active = null;
            ActiveCourse = null;
            ownerManager = null;
        }

        /// <summary>Per-frame: detect the end of our own circuit and save a record.</summary>
        public static void Tick()
        {
            if (Active == null) return;
            if (ActiveCourse == null) { Active = null; return; }
            CourseTimer t = ActiveCourse.courseTimer;
            // recordSaved makes the record logic run once per finished race, not every frame
            // afterwards.
            if (t == null || recordSaved) return;
            if (t.raceState != CourseTimer.RaceState.Finished) return;

            recordSaved = true;
            bool beat = false;
            float lap = (float)t.timeBestLap;
            float total = (float)t.timerRace;
            // A very large lap time means no lap was recorded.
            bool lapOk = lap > 0 && lap < 9999999f;
            // A zero or negative stored best means no record yet, so any valid time becomes the
            // first one.
            if (lapOk && (Active.bestLap <= 0 || lap < Active.bestLap)) { Active.bestLap = lap; beat = true; }
            if (total > 0 && (Active.bestTotal <= 0 || total < Active.bestTotal)) { Active.bestTotal = total; beat = true; }
            if (beat)
            {
                try
                {
                    // The file is reloaded and only the two times copied onto it, so unsaved
                    // editor changes held in Active are not written with them.
                    CircuitData d = CircuitStorage.Load(Active.scene, Active.name);
                    if (d != null)
                    {
                        // Write the records onto the saved copy so nothing else in it changes.
                        d.bestLap = Active.bestLap;
                        d.bestTotal = Active.bestTotal;
                        CircuitStorage.Save(d);
                    }
                }
                catch (Exception ex) { Plugin.Log.LogWarning("Record non sauvegardé : " + ex.Message); }
                ShowMessage("NOUVEAU RECORD PERSO sur « " + Active.name + " » !", 6f);
            }
        }

        static int originSearchFrame = -1000;

        public static void ShowMessage(string msg, float seconds)
        {
            CourseManager cm = CourseManager.staticCourseManager;
            if (cm != null && cm.guiMessageText != null)
            { try { cm.guiMessageText.ShowMessage(msg, seconds); return; } catch { } }
            // Fall back to our own toast when the game's message text is missing or fails.
            if (Plugin.Instance != null) Plugin.Instance.Toast(msg, seconds);
        }
    }
}
