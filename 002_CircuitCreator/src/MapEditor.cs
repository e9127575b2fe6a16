/*
 * Full-screen editor that pauses the game and shows a top-down map of the current lake, where the
 * user builds a circuit from gates and obstacles. Open checks that a course and a player boat
 * exist, builds or reuses the WorldMap through EnsureMap, picks the scene's draft, and saves the
 * time scale and cursor state that Close restores. Update keeps the game paused while the map is
 * open and applies deferred texture changes. On each GUI pass Draw lays out the map square and the
 * side panel; DrawMap paints the view and then handles mouse input, and DrawPanel edits the same
 * draft. Positions go from world x/z to normalized map UV through worldRect, then to the visible
 * window (ViewUV from zoom and viewCenter), then to pixels in mapRect, and most edits first store
 * an undo snapshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>
    /// Carte plein ecran pour dessiner un circuit bouee par bouee, avec ses obstacles.
    /// </summary>
    public class MapEditor
    {
        /// <summary>
        /// One working circuit per scene name, created on first request and kept while this editor
        /// lives, so switching lakes and coming back returns to the same draft.
        /// </summary>
        readonly Dictionary<string, CircuitData> drafts = new Dictionary<string, CircuitData>();
        /// <summary>
        /// Snapshots of the draft taken by PushUndo before edits, oldest first, capped at 100
        /// entries.
        /// </summary>
        readonly List<CircuitData> undo = new List<CircuitData>();

        /// <summary>
        /// Cached map, valid only while mapScene and mapManager still match the current scene and
        /// course manager (see EnsureMap and HudMap).
        /// </summary>
        WorldMap map;
        string mapScene;
        CourseManager mapManager;
        CircuitData edit;
        int viewMode;                  // 0 = satellite, 1 = relief

        /// <summary>
        /// 1 shows the whole map; the mouse wheel keeps it between 1 and 64.
        /// </summary>
        float zoom = 1f;
        /// <summary>
        /// Centre of the visible window in map UV (0..1 on both axes), clamped into range by ViewUV
        /// when used.
        /// </summary>
        Vector2 viewCenter = new Vector2(0.5f, 0.5f);
        bool panning;
        /// <summary>
        /// Indices into edit.gates; -1 means no gate is selected or being dragged.
        /// </summary>
        int selected = -1, dragging = -1;
        Vector2 panelScroll, listScroll;
        /// <summary>
        /// Saved-circuit name waiting for a second click to confirm deletion.
        /// </summary>
        string confirmDelete;
        /// <summary>
        /// World position under the cursor, with x as world x and y as world z.
        /// </summary>
        Vector2 hoverWorld;
        bool hoverInMap;
        /// <summary>
        /// Recomputed by Draw on every GUI pass; all pixel conversions depend on it.
        /// </summary>
        Rect mapRect;
        List<string> savedList = new List<string>();

        /// <summary>
        /// Brightness slider changes set dirtyAdjust and push adjustAt 0.15 s ahead, so the texture
        /// update runs once the slider has stayed still.
        /// </summary>
        bool dirtyAdjust;
        float adjustAt;
        /// <summary>
        /// Gate width in metres used to draw gate bars, replaced by MeasureGateWidth when the
        /// measured template is plausible.
        /// </summary>
        float gateWidth = 20f;

        // Obstacles
        int editMode;                  // 0 = boues, 1 = obstacles
        /// <summary>
        /// Index of the obstacle type to place, picked from the 2 x 3 button grid in the panel (0
        /// to 5).
        /// </summary>
        int obsKind;
        /// <summary>
        /// Obstacle indices, used only in obstacle mode; -1 means none.
        /// </summary>
        int selObs = -1, dragObs = -1;

        float savedTimeScale = 1f;
        bool savedCursorVisible;
        CursorLockMode savedLock;

        public bool IsOpen { get; private set; }

        /// <summary>
        /// Returns the scene's draft, creating and storing a default one on first call so later
        /// calls return the same object.
        /// </summary>
        public CircuitData DraftForScene(string scene)
        {
            CircuitData d;
            if (!drafts.TryGetValue(scene, out d))
            {
                d = new CircuitData { scene = scene, name = "Mon circuit" };
                drafts[scene] = d;
            }
            return d;
        }

        /// <summary>
        /// Does nothing but show a toast unless a course manager and player boat exist, so the map
        /// and draft always belong to an active session.
        /// </summary>
        public void Open()
        {
            if (CourseManager.staticCourseManager == null || CourseBuilder.PlayerBoat == null)
            {
                Plugin.Instance.Toast("La carte s'ouvre uniquement sur un lac (lance une session de pilotage).", 4f);
                return;
            }
            string scene = Plugin.SceneName;
            EnsureMap();
            map.RefreshOffset();
            // The draft is edited in place, so changes persist across openings even without
            // saving.
            edit = DraftForScene(scene);
            edit.FixKinds();
            RefreshSaved();
            // Undo history and selection are reset on each opening.
            undo.Clear();
            selected = -1;
            dragging = -1;
            panning = false;
            confirmDelete = null;

            // If the game was already paused, 1 is stored instead of 0, so Close never leaves time
            // frozen.
            savedTimeScale = Time.timeScale > 0f ? Time.timeScale : 1f;
            savedCursorVisible = Cursor.visible;
            savedLock = Cursor.lockState;
            Time.timeScale = 0f;
            IsOpen = true;
        }

        /// <summary>
        /// Exposes the map only while it still matches the current scene and course manager;
        /// otherwise returns null, so callers never draw a map built for another lake.
        /// </summary>
        public WorldMap HudMap
        {
            get { return map != null && mapScene == Plugin.SceneName && mapManager == CourseManager.staticCourseManager && mapManager != null ? map : null; }
        }

        /// <summary>
        /// Builds the map only when none exists or the scene or course manager changed, then resets
        /// view mode, gate width, zoom and centre; otherwise it keeps the existing map and view
        /// untouched.
        /// </summary>
        public void EnsureMap()
        {
            if (CourseManager.staticCourseManager == null || CourseBuilder.PlayerBoat == null) return;
            string scene = Plugin.SceneName;
            if (map == null || mapScene != scene || CourseManager.staticCourseManager != mapManager)
            {
                // Textures of the previous map are released before it is replaced.
                if (map != null) map.DestroyTextures();
                map = new WorldMap();
                map.brightness = Plugin.Instance.MapBrightness;
                map.Build(scene, CourseBuilder.EstimateWaterY(), CourseBuilder.PlayerBoat.gameObjectBoat.transform.position);
                mapScene = scene;
                mapManager = CourseManager.staticCourseManager;
                // Starts on the satellite view only when a satellite texture was built; otherwise
                // on relief.
                viewMode = map.satellite != null ? 0 : 1;
                MeasureGateWidth();
                zoom = 1f;
                viewCenter = new Vector2(0.5f, 0.5f);
            }
        }

        /// <summary>
        /// Safe to call twice: the second call returns early, so saved time scale and cursor state
        /// are restored once.
        /// </summary>
        public void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            dragging = -1;
            panning = false;
            Time.timeScale = savedTimeScale;
            Cursor.visible = savedCursorVisible;
            Cursor.lockState = savedLock;
        }

        /// <summary>
        /// While open, cursor visibility, lock state and a zero time scale are forced again every
        /// frame, overriding any change made elsewhere.
        /// </summary>
        public void Update()
        {
            if (!IsOpen) return;
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            if (Time.timeScale != 0f) Time.timeScale = 0f;

            // Le redressement des textures est ralenti : on l'applique une fois le curseur stabilise.
            if (dirtyAdjust && Time.realtimeSinceStartup > adjustAt && map != null)
            {
                // The flag is cleared first, so one burst of slider moves produces one
                // ApplyAdjustments call.
                dirtyAdjust = false;
                map.ApplyAdjustments();
            }
        }

        /// <summary>Pose une bouee juste a la position du bateau.</summary>
        public void AddGateAtBoat()
        {
            Boat boat = CourseBuilder.PlayerBoat;
            if (boat == null || CourseBuilder.Manager == null) return;
            var d = DraftForScene(Plugin.SceneName);
            Vector3 local = boat.gameObjectBoat.transform.position - CourseBuilder.OriginOffset;
            d.AddGate(new Vector2(local.x, local.z), -1);
            CourseBuilder.ShowMessage("Bouée " + d.gates.Count + " ajoutée à « " + d.name + " »", 2.5f);
        }

        /// <summary>
        /// Takes the union of all renderer bounds of the gate template and uses the larger
        /// horizontal side as width; values outside 2 to 300 m are ignored and the previous width
        /// is kept. Example: bounds 24 x 3 give 24.
        /// </summary>
        void MeasureGateWidth()
        {
            Buoy template = CourseBuilder.FindTemplate(CourseBuilder.Manager, GateKind.Porte);
            if (template == null) return;
            var rs = template.GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0) return;
            Bounds b = rs[0].bounds;
            foreach (var r in rs) b.Encapsulate(r.bounds);
            float w = Mathf.Max(b.size.x, b.size.z);
            if (w > 2f && w < 300f) gateWidth = w;
        }

        /// <summary>
        /// Converts the boat position relative to map.off into map UV and sets it as the view
        /// centre. Example: worldRect x = -500, width 1000, boat at x = 0 gives u = 0.5.
        /// </summary>
        void CenterOnBoat(float z)
        {
            Boat boat = CourseBuilder.PlayerBoat;
            if (boat == null || map == null) return;
            Vector3 l = boat.gameObjectBoat.transform.position - map.off;
            zoom = z;
            viewCenter = new Vector2((l.x - map.worldRect.x) / map.worldRect.width,
                                     (l.z - map.worldRect.y) / map.worldRect.height);
        }

        /// <summary>
        /// On failure the error is logged and an empty list is shown instead.
        /// </summary>
        void RefreshSaved()
        {
            try { savedList = CircuitStorage.List(Plugin.SceneName); }
            catch (Exception e) { Plugin.Log.LogError(e); savedList = new List<string>(); }
        }

        void PushUndo()
        {
            // Clones before the change happens; past 100 entries the oldest is dropped.
            undo.Add(edit.Clone());
            if (undo.Count > 100) undo.RemoveAt(0);
        }

        // ---------- Geometrie de la vue ----------
        Rect ViewUV
        {
            // Window size is 1 / zoom and its corner is clamped so the window stays inside 0..1.
            // Example: zoom 4 gives size 0.25; a centre x of 0.05 would give -0.075, clamped to 0.
            get
            {
                float size = 1f / zoom;
                float x = Mathf.Clamp(viewCenter.x - size * 0.5f, 0f, 1f - size);
                float y = Mathf.Clamp(viewCenter.y - size * 0.5f, 0f, 1f - size);
                return new Rect(x, y, size, size);
            }
        }

        /// <summary>
        /// World x/z to map UV through worldRect, then relative to the visible window, then to
        /// pixels inside mapRect. Vertical is flipped because GUI y grows downward while v grows
        /// with world z.
        /// </summary>
        Vector2 WorldToLocal(Vector2 w)
        {
            Rect wr = map.worldRect;
            Rect uv = ViewUV;
            float u = (w.x - wr.x) / wr.width;
            float v = (w.y - wr.y) / wr.height;
            float u0 = (u - uv.x) / uv.width;
            float v0 = (v - uv.y) / uv.height;
            return new Vector2(u0 * mapRect.width, mapRect.height - v0 * mapRect.height);
        }

        /// <summary>
        /// Exact inverse of WorldToLocal: pixel to window fraction, to map UV, to world x/z.
        /// </summary>
        Vector2 LocalToWorld(Vector2 l)
        {
            Rect wr = map.worldRect;
            Rect uv = ViewUV;
            float u0 = uv.x + (l.x / mapRect.width) * uv.width;
            float v0 = uv.y + ((mapRect.height - l.y) / mapRect.height) * uv.height;
            return new Vector2(wr.x + u0 * wr.width, wr.y + v0 * wr.height);
        }

        float MetersToPixels(float m)
        {
            // Pixels per metre is mapRect.width divided by the visible world width. Example: 1000
            // m map at zoom 2 shows 500 m; on an 800 px map 20 m becomes 32 px.
            return m / (map.worldRect.width * ViewUV.width) * mapRect.width;
        }

        /// <summary>
        /// Direction from the previous gate to gate i; loops wrap to the last gate for gate 0, open
        /// routes use the first leg for gate 0. Fewer than two gates or coincident gates give
        /// Vector2.up.
        /// </summary>
        Vector2 ApproachDir(int i)
        {
            var g = edit.gates;
            int n = g.Count;
            if (n < 2) return Vector2.up;
            Vector2 d = edit.IsLoop ? (g[i] - g[(i - 1 + n) % n]) : (i == 0 ? g[1] - g[0] : g[i] - g[i - 1]);
            return d.sqrMagnitude < 0.0001f ? Vector2.up : d.normalized;
        }

        /// <summary>
        /// Finds the route segment nearest to w and returns its heading in degrees, using Atan2(x,
        /// y) so 0 points to +z and 90 to +x. Example: a segment running along +x gives 90. With
        /// fewer than two gates it returns 0.
        /// </summary>
        float RouteAngleAt(Vector2 w)
        {
            var g = edit.gates;
            int n = g.Count;
            if (n < 2) return 0f;
            float best = float.MaxValue;
            Vector2 bd = Vector2.up;
            // Loops with more than two gates include the closing segment from the last gate back
            // to the first.
            int segs = edit.IsLoop && n > 2 ? n : n - 1;
            for (int i = 0; i < segs; i++)
            {
                Vector2 a = g[i];
                Vector2 seg = g[(i + 1) % n] - a;
                float len2 = seg.sqrMagnitude;
                // Segments between coincident gates are skipped, avoiding a division by zero
                // below.
                if (len2 < 0.0001f) continue;
                // t is the projection of w onto the segment, clamped to the segment ends, so the
                // distance is to the nearest point on the segment, not on its infinite line.
                float t = Mathf.Clamp01(Vector2.Dot(w - a, seg) / len2);
                float d = (a + seg * t - w).sqrMagnitude;
                if (d < best) { best = d; bd = seg.normalized; }
            }
            return Mathf.Atan2(bd.x, bd.y) * Mathf.Rad2Deg;
        }

        /// <summary>
        /// Draws the obstacle's footprint as a rotated rectangle in pixels, with a centre dot; sel
        /// switches to the accent colour and thicker lines.
        /// </summary>
        void DrawObstacle(ObstacleData o, bool sel)
        {
            var kind = (ObstacleKind)o.kind;
            Vector2 size = Obstacles.Footprint(kind);
            // Au moins 3 px de demi-cote, pour que l'obstacle reste visible de loin.
            float halfW = Mathf.Max(3f, MetersToPixels(size.x) * 0.5f);
            float halfD = Mathf.Max(3f, MetersToPixels(size.y) * 0.5f);
            Vector2 c = WorldToLocal(new Vector2(o.x, o.z));
            float rad = o.rot * Mathf.Deg2Rad;
            // Screen-space unit vectors with y flipped: at rot 0, axis is (0, -1), pointing up the
            // screen (world +z), and side is (1, 0). Footprint x spans side and y spans axis.
            Vector2 axis = new Vector2(Mathf.Sin(rad), -Mathf.Cos(rad));
            Vector2 side = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            Vector2 a = c - side * halfW - axis * halfD;
            Vector2 b = c + side * halfW - axis * halfD;
            Vector2 d = c + side * halfW + axis * halfD;
            Vector2 e = c - side * halfW + axis * halfD;
            Color col = sel ? Theme.Accent : Obstacles.MapColor(kind);
            float th = sel ? 3f : 2f;
            Theme.Line(a, b, col, th);
            Theme.Line(b, d, col, th);
            Theme.Line(d, e, col, th);
            Theme.Line(e, a, col, th);
            // sens de descente pour les rampes
            if (kind == ObstacleKind.Rampe)
            {
                // The line runs from 0.6 to 0.9 half-depths on either side of the centre, so its
                // longer end shows the ramp direction.
                Theme.Line(c - axis * halfD * 0.6f, c + axis * halfD * 0.9f, col, 2f);
            }
            Theme.Dot(c, sel ? 10f : 7f, col, true);
        }

        /// <summary>
        /// Any kind other than the two listed is drawn yellow.
        /// </summary>
        static Color KindColor(GateKind k)
        {
            switch (k)
            {
                case GateKind.BoueeRouge: return Theme.Red;
                case GateKind.Porte: return Theme.Green;
                default: return Theme.Yellow;
            }
        }

        // ====================================================================== Dessin
        public void Draw()
        {
            // Requires a built map; Open calls EnsureMap before setting IsOpen.
            if (!IsOpen || map == null) return;
            // A very low depth puts this GUI above other OnGUI layers, over a nearly opaque
            // background.
            GUI.depth = -1000;
            Theme.Fill(new Rect(0, 0, Screen.width, Screen.height), new Color(Theme.Bg.r, Theme.Bg.g, Theme.Bg.b, 0.96f));

            // Largest square that fits beside the 380 px panel with margins. Example: 1920 x 1080
            // gives min(1498, 1022) = 1022 px.
            float size = Mathf.Min(Screen.width - 380f - 42f, Screen.height - 28f - 30f);
            mapRect = new Rect(14f, 14f, size, size);
            DrawMap();

            // hoverInMap and hoverWorld come from DrawMap on the same event, and hoverWorld.y is
            // world z.
            string info = hoverInMap
                ? string.Format("X {0:F0}   Z {1:F0}   ·   {2}", hoverWorld.x, hoverWorld.y,
                                map.IsWater(hoverWorld.x, hoverWorld.y) ? "eau" : "TERRE")
                : "Survole la carte";
            GUI.Label(new Rect(14f, mapRect.yMax + 6f, size, 22f), info + "      Zoom ×" + zoom.ToString("F1"), Theme.Small);

            DrawPanel(new Rect(mapRect.xMax + 14f, 14f, 380f, Screen.height - 28f));
        }

        /// <summary>
        /// Paints the background, route, obstacles, gates, boat and legend, then handles mouse
        /// input. Painting and input share one GUI group, so mouse and drawing coordinates are both
        /// local to mapRect.
        /// </summary>
        void DrawMap()
        {
            Event e = Event.current;
            GUI.BeginGroup(mapRect);
            var local = new Rect(0, 0, mapRect.width, mapRect.height);

            // Falls back to relief when satellite is chosen but missing, and to flat blue when no
            // texture exists.
            Texture2D bg = viewMode == 0 && map.satellite != null ? map.satellite : map.relief;
            if (bg != null) GUI.DrawTextureWithTexCoords(local, bg, ViewUV);
            else Theme.Fill(local, new Color(0.1f, 0.25f, 0.45f));

            var gs = edit.gates;
            int n = gs.Count;

            // Trace
            Color line = new Color(1f, 1f, 1f, 0.9f);
            // Each leg is drawn twice, a wide dark line under a thinner white one, so it reads on
            // both light and dark ground.
            for (int i = 0; i < n - 1; i++)
            {
                Vector2 a = WorldToLocal(gs[i]), b = WorldToLocal(gs[i + 1]);
                Theme.Line(a, b, new Color(0f, 0f, 0f, 0.5f), 5f);
                Theme.Line(a, b, line, 2.5f);
            }
            // The closing leg of a loop is drawn fainter than the others.
            if (edit.IsLoop && n > 2)
            {
                Vector2 a = WorldToLocal(gs[n - 1]), b = WorldToLocal(gs[0]);
                Theme.Line(a, b, new Color(0f, 0f, 0f, 0.4f), 5f);
                Theme.Line(a, b, new Color(1f, 1f, 1f, 0.6f), 2.5f);
            }
            if (n >= 2)
            {
                // The start marker sits 40 m before gate 0 along the arrival direction: from the
                // last gate on a loop, otherwise opposite the first leg.
                Vector2 d = (edit.IsLoop && n > 2 ? (gs[0] - gs[n - 1]) : (gs[1] - gs[0])).normalized;
                Vector2 start = WorldToLocal(gs[0] - d * 40f);
                Theme.Line(start, WorldToLocal(gs[0]), Theme.Green, 2f);
                Theme.Dot(start, 10f, Theme.Green, true);
                GUI.Label(new Rect(start.x + 9f, start.y - 10f, 90f, 20f), "DÉPART", Theme.MapLabel);
            }

            // Obstacles sous les bouees
            if (edit.obstacles == null) edit.obstacles = new List<ObstacleData>();
            // Obstacles are drawn before gates, so gates stay on top; selection is highlighted
            // only in obstacle mode.
            for (int i = 0; i < edit.obstacles.Count; i++)
                DrawObstacle(edit.obstacles[i], editMode == 1 && i == selObs);

            // Chicanes
            float halfW = Mathf.Max(7f, MetersToPixels(gateWidth) * 0.5f);
            for (int i = 0; i < n; i++)
            {
                Vector2 c = WorldToLocal(gs[i]);
                Vector2 dir = ApproachDir(i);
                GateKind k = edit.KindAt(i);
                bool onLand = !map.IsWater(gs[i].x, gs[i].y);
                Color col = KindColor(k);
                Vector2 screenDir = new Vector2(dir.x, -dir.y);
                if (k == GateKind.Porte)
                {
                    // Perpendicular to the approach direction, so a gate bar crosses the route
                    // gateWidth wide.
                    Vector2 side = new Vector2(screenDir.y, -screenDir.x);
                    Theme.Line(c - side * halfW, c + side * halfW, col, 4f);
                }
                Theme.Line(c, c + screenDir * 18f, col, 2f);
                // A red halo marks gates whose position the map reports as land.
                if (onLand) Theme.Dot(c, 30f, new Color(1f, 0.1f, 0.1f, 0.55f), false);
                Theme.Dot(c, i == selected ? 24f : 18f, i == selected ? Theme.Accent : col, true);
                // Numbers shown are 1-based, while indices are 0-based.
                GUI.Label(new Rect(c.x - 15f, c.y - 10f, 30f, 20f), (i + 1).ToString(), Theme.MapNum);
            }

            // Bateau
            Boat boat = CourseBuilder.PlayerBoat;
            if (boat != null)
            {
                Transform bt = boat.gameObjectBoat.transform;
                // The boat is placed with the same map.off offset used when the map was built.
                Vector2 bw = new Vector2(bt.position.x - map.off.x, bt.position.z - map.off.z);
                Vector2 bp = WorldToLocal(bw);
                Vector2 fwd = new Vector2(bt.forward.x, -bt.forward.z).normalized;
                Theme.Line(bp, bp + fwd * 20f, Color.white, 3f);
                Theme.Dot(bp, 13f, Theme.Accent, true);
            }

            // ---------- Entrees souris ----------
            Vector2 m = e.mousePosition;
            // Hover state is updated on every event, not only on mouse moves.
            hoverInMap = local.Contains(m);
            if (hoverInMap) hoverWorld = LocalToWorld(m);

            int hit = -1;
            // Searched from the last gate, so where markers overlap the one drawn on top wins; hit
            // radius is 13 px.
            for (int i = n - 1; i >= 0; i--)
                if ((WorldToLocal(gs[i]) - m).sqrMagnitude < 13f * 13f) { hit = i; break; }

            int hitObs = -1;
            // Obstacles are hit-tested only in obstacle mode, with a 14 px radius.
            if (editMode == 1)
                for (int i = edit.obstacles.Count - 1; i >= 0; i--)
                    if ((WorldToLocal(new Vector2(edit.obstacles[i].x, edit.obstacles[i].z)) - m).sqrMagnitude < 14f * 14f) { hitObs = i; break; }

            // Mode obstacles
            if (editMode == 1 && e.type == EventType.MouseDown && hoverInMap && (e.button == 0 || (e.button == 1 && hitObs >= 0)))
            {
                // A snapshot is taken before any of the three actions, including plain selection.
                PushUndo();
                if (e.button == 1)
                {
                    edit.obstacles.RemoveAt(hitObs);
                    selObs = -1;
                }
                else if (hitObs >= 0)
                {
                    selObs = hitObs;
                    dragObs = hitObs;
                }
                else
                {
                    Vector2 w = LocalToWorld(m);
                    // A new obstacle is turned to match the nearest route segment.
                    edit.obstacles.Add(new ObstacleData { kind = obsKind, x = w.x, z = w.y, rot = RouteAngleAt(w) });
                    selObs = edit.obstacles.Count - 1;
                    dragObs = selObs;
                }
                // Use() sets the event type to Used, so the gate handling below does not process
                // the same click.
                e.Use();
            }
            if (editMode == 1 && e.type == EventType.MouseDrag && dragObs >= 0 && dragObs < edit.obstacles.Count && e.button == 0)
            {
                // The cursor is clamped to the map edges, so a dragged item cannot leave the map.
                Vector2 w = LocalToWorld(new Vector2(Mathf.Clamp(m.x, 0f, local.width), Mathf.Clamp(m.y, 0f, local.height)));
                edit.obstacles[dragObs].x = w.x;
                edit.obstacles[dragObs].z = w.y;
                e.Use();
            }
            // Any mouse release ends an obstacle drag, even outside the map.
            if (e.type == EventType.MouseUp) dragObs = -1;

            // Mode bouees, et navigation dans la vue
            if (editMode == 0 || e.type == EventType.ScrollWheel || e.type == EventType.MouseUp
                || (e.type == EventType.MouseDown && e.button != 0 && hitObs < 0)
                || (e.type == EventType.MouseDrag && panning))
            switch (e.type)
            {
                case EventType.MouseDown:
                    // Clicks outside the map are ignored here.
                    if (!hoverInMap) break;
                    if (e.button == 0)
                    {
                        // A snapshot is taken even when the click only selects an existing gate.
                        PushUndo();
                        if (hit >= 0) { selected = hit; dragging = hit; }
                        else
                        {
                            Vector2 w = LocalToWorld(m);
                            // Shift-click inserts after the selected gate and moves the selection
                            // to the new one. Example: selected 2 inserts at index 3 and selects
                            // 3. Otherwise the new gate is selected as the last index.
                            if (e.shift && selected >= 0 && selected < n) { edit.AddGate(w, selected + 1); selected++; }
                            else { edit.AddGate(w, -1); selected = edit.gates.Count - 1; }
                            dragging = selected;
                        }
                        e.Use();
                    }
                    else if (e.button == 1 && hit >= 0 && editMode == 0)
                    {
                        PushUndo();
                        edit.RemoveGate(hit);
                        // Keeps the selection in range after removal; removing the only gate
                        // leaves -1.
                        selected = Mathf.Min(selected, edit.gates.Count - 1);
                        e.Use();
                    }
                    else if (e.button == 1 || e.button == 2)
                    {
                        // Right click off a gate, or middle click, starts panning until the button
                        // is released.
                        panning = true;
                        e.Use();
                    }
                    break;

                case EventType.MouseDrag:
                    // Only a left-button drag moves the gate, and only while the index is still
                    // valid.
                    if (dragging >= 0 && dragging < edit.gates.Count && e.button == 0)
                    {
                        var cl = new Vector2(Mathf.Clamp(m.x, 0f, local.width), Mathf.Clamp(m.y, 0f, local.height));
                        edit.gates[dragging] = LocalToWorld(cl);
                        e.Use();
                    }
                    else if (panning)
                    {
                        // The pixel delta is converted to UV; x subtracts and y adds because
                        // screen y grows downward. Example: 100 px right on an 800 px map at zoom
                        // 2 moves the centre by 0.0625 to the left. Starting from the clamped
                        // window centre stops overshoot from building up at the edges.
                        Rect uv = ViewUV;
                        viewCenter = new Vector2(
                            uv.center.x - e.delta.x / mapRect.width * uv.width,
                            uv.center.y + e.delta.y / mapRect.height * uv.height);
                        e.Use();
                    }
                    break;

                // Not consumed, so the release also reaches other GUI handling.
                case EventType.MouseUp:
                    dragging = -1;
                    panning = false;
                    break;

                // Zooms around the cursor: its UV is taken first, zoom scales by 0.8 (wheel down)
                // or 1.25 (wheel up) within 1 to 64, and the centre is moved so that UV stays
                // under the cursor. Example: at the map centre, viewCenter stays the same. Near
                // the edges ViewUV clamping can still shift the view.
                case EventType.ScrollWheel:
                    if (hoverInMap)
                    {
                        Rect uv = ViewUV;
                        float cursorU = uv.x + (m.x / mapRect.width) * uv.width;
                        float cursorV = uv.y + ((mapRect.height - m.y) / mapRect.height) * uv.height;
                        zoom = Mathf.Clamp(zoom * (e.delta.y > 0 ? 0.8f : 1.25f), 1f, 64f);
                        float newSize = 1f / zoom;
                        viewCenter = new Vector2(
                            cursorU - (m.x / mapRect.width - 0.5f) * newSize,
                            cursorV - ((mapRect.height - m.y) / mapRect.height - 0.5f) * newSize);
                        e.Use();
                    }
                    break;
            }

            GUI.EndGroup();

            // Legende
            Rect leg = new Rect(mapRect.x + 10f, mapRect.y + 10f, 300f, 28f);
            GUI.Box(leg, "", Theme.Hud);
            float gateX = leg.x + 14f;
            Theme.Dot(new Vector2(gateX, leg.y + 14f), 11f, Theme.Green, true); GUI.Label(new Rect(gateX + 10f, leg.y + 4f, 60f, 20f), "Porte", Theme.MapLabel);
            float yellowX = gateX + 70f;
            Theme.Dot(new Vector2(yellowX, leg.y + 14f), 11f, Theme.Yellow, true); GUI.Label(new Rect(yellowX + 10f, leg.y + 4f, 60f, 20f), "Jaune", Theme.MapLabel);
            float redX = yellowX + 70f;
            Theme.Dot(new Vector2(redX, leg.y + 14f), 11f, Theme.Red, true); GUI.Label(new Rect(redX + 10f, leg.y + 4f, 60f, 20f), "Rouge", Theme.MapLabel);
            float boatX = redX + 70f;
            Theme.Dot(new Vector2(boatX, leg.y + 14f), 11f, Theme.Accent, true); GUI.Label(new Rect(boatX + 10f, leg.y + 4f, 60f, 20f), "Toi", Theme.MapLabel);
        }

        // ====================================================================== Panneau
        void DrawPanel(Rect r)
        {
            GUILayout.BeginArea(r, Theme.PanelS);
            panelScroll = GUILayout.BeginScrollView(panelScroll, GUIStyle.none, GUI.skin.verticalScrollbar);

            GUILayout.Label("Créateur de circuits", Theme.H2);
            GUILayout.Label(Plugin.PlaceName, Theme.MutedS);
            GUILayout.Space(8f);

            GUILayout.Label("Nom", Theme.H3);
            // Name limited to 40 characters; a null name shows as empty.
            edit.name = GUILayout.TextField(edit.name ?? "", 40, Theme.Field);
            GUILayout.Space(6f);

            edit.type = Theme.Chips(edit.type, new[] { "Boucle", "Point à point" });
            if (edit.IsLoop)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Tours", Theme.Body, GUILayout.Width(80f));
                // Laps stay between 1 and 99.
                if (GUILayout.Button("-", Theme.Btn, GUILayout.Width(40f))) edit.laps = Mathf.Max(1, edit.laps - 1);
                GUILayout.Label(edit.laps.ToString(), Theme.Center, GUILayout.Width(40f));
                if (GUILayout.Button("+", Theme.Btn, GUILayout.Width(40f))) edit.laps = Mathf.Min(99, edit.laps + 1);
                GUILayout.EndHorizontal();
            }

            var gs = edit.gates;
            int onLand = 0;
            foreach (var g in gs) if (!map.IsWater(g.x, g.y)) onLand++;
            float length = edit.Length();
            GUILayout.Space(6f);
            // Length is shown in km from 1000 m. Example: 1530 m gives "1.53 km". The record
            // appears only when bestLap is positive.
            GUILayout.Label(gs.Count + " bouées  ·  " +
                (length >= 1000f ? (length / 1000f).ToString("F2") + " km" : length.ToString("F0") + " m") +
                (edit.bestLap > 0f ? "  ·  record " + Theme.FormatTime(edit.bestLap) : ""), Theme.Body);
            if (onLand > 0) GUILayout.Label(onLand + " bouée(s) sur la terre !", Theme.Warn);

            GUILayout.Space(8f);
            editMode = Theme.Chips(editMode, new[] { "Bouées", "Obstacles (" + (edit.obstacles != null ? edit.obstacles.Count : 0) + ")" }, GUILayout.Height(34f));

            if (editMode == 1)
            {
                GUILayout.BeginVertical(Theme.CardS);
                GUILayout.Label("Type d'obstacle à poser", Theme.H3);
                // Two rows of three buttons, indices 0 to 5 into ObstacleNames.
                for (int row = 0; row < 2; row++)
                {
                    GUILayout.BeginHorizontal();
                    for (int col = row * 3; col < row * 3 + 3; col++)
                        if (GUILayout.Button(CircuitData.ObstacleNames[col], col == obsKind ? Theme.ChipOn : Theme.Chip))
                            obsKind = col;
                    GUILayout.EndHorizontal();
                }
                if (selObs >= 0 && selObs < edit.obstacles.Count)
                {
                    var o = edit.obstacles[selObs];
                    GUILayout.Label("Sélection : " + CircuitData.ObstacleNames[o.kind] + "  ·  " + Mathf.RoundToInt(o.rot) + "°", Theme.Body);
                    GUILayout.BeginHorizontal();
                    // Rotation is not wrapped, so rot may go below 0 or above 360; only its sine
                    // and cosine are used for drawing.
                    if (GUILayout.Button("< 15°", Theme.BtnSmall)) { PushUndo(); o.rot -= 15f; }
                    if (GUILayout.Button("15° >", Theme.BtnSmall)) { PushUndo(); o.rot += 15f; }
                    if (GUILayout.Button("Suivre le tracé", Theme.BtnSmall)) { PushUndo(); o.rot = RouteAngleAt(new Vector2(o.x, o.z)); }
                    if (GUILayout.Button("Supprimer", Theme.Danger)) { PushUndo(); edit.obstacles.RemoveAt(selObs); selObs = -1; }
                    GUILayout.EndHorizontal();
                }
                GUILayout.Label("Clic : poser · glisser : déplacer · clic droit : supprimer. Les rampes s'orientent automatiquement dans le sens du tracé.", Theme.Small);
                GUILayout.EndVertical();
            }

            if (editMode == 0 && selected >= 0 && selected < gs.Count)
            {
                GUILayout.Space(6f);
                GUILayout.BeginVertical(Theme.CardS);
                GUILayout.Label("Bouée " + (selected + 1), Theme.H3);
                // FixKinds runs before kinds is indexed or reversed directly, as it does in Open;
                // reads go through KindAt.
                int k = (int)edit.KindAt(selected);
                int nk = Theme.Chips(k, CircuitData.KindNames);
                if (nk != k)
                {
                    PushUndo();
                    edit.FixKinds();
                    edit.kinds[selected] = nk;
                }
                GUILayout.BeginHorizontal();
                // Prev/next wrap around. Example: selected 0 of 5 gates goes to 4.
                if (GUILayout.Button("< Préc.", Theme.BtnSmall)) selected = (selected - 1 + gs.Count) % gs.Count;
                if (GUILayout.Button("Suiv. >", Theme.BtnSmall)) selected = (selected + 1) % gs.Count;
                if (GUILayout.Button("Supprimer", Theme.Danger)) { PushUndo(); edit.RemoveGate(selected); selected = Mathf.Min(selected, edit.gates.Count - 1); }
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }

            GUILayout.Space(6f);
            GUILayout.BeginHorizontal();
            GUI.enabled = undo.Count > 0;
            // Restores the latest snapshot as the scene's draft and clears gate selection, since
            // indices may not match the restored list.
            if (GUILayout.Button("Annuler", Theme.BtnSmall)) { edit = undo[undo.Count - 1]; undo.RemoveAt(undo.Count - 1); drafts[Plugin.SceneName] = edit; selected = -1; }
            GUI.enabled = gs.Count > 1;
            // Gates and kinds are reversed together, so each gate keeps its kind and the route
            // runs the other way.
            if (GUILayout.Button("Inverser", Theme.BtnSmall)) { PushUndo(); edit.FixKinds(); edit.gates.Reverse(); edit.kinds.Reverse(); selected = -1; }
            GUI.enabled = gs.Count > 0 || (edit.obstacles != null && edit.obstacles.Count > 0);
            // Clears gates, kinds and obstacles in one undoable step.
            if (GUILayout.Button("Tout effacer", Theme.BtnSmall)) { PushUndo(); edit.gates.Clear(); edit.kinds.Clear(); if (edit.obstacles != null) edit.obstacles.Clear(); selected = -1; selObs = -1; }
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (GUILayout.Button("Ajouter une bouée sur mon bateau", Theme.BtnSmall))
            {
                Boat boat = CourseBuilder.PlayerBoat;
                if (boat != null)
                {
                    PushUndo();
                    // Unlike AddGateAtBoat, the gate position is made relative to map.off.
                    Vector3 local = boat.gameObjectBoat.transform.position - map.off;
                    edit.AddGate(new Vector2(local.x, local.z), -1);
                    selected = edit.gates.Count - 1;
                }
            }

            GUILayout.Space(10f);
            GUILayout.Label("Affichage", Theme.H3);
            int nv = Theme.Chips(viewMode, new[] { "Satellite", "Relief" });
            // Satellite can be chosen only when a satellite texture exists.
            if (nv != viewMode && (nv == 1 || map.satellite != null)) viewMode = nv;

            if (viewMode == 0 && map.satellite != null)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Luminosité", Theme.Body, GUILayout.Width(95f));
                float b = Theme.Slider(map.brightness, 0.6f, 2.2f, GUILayout.ExpandWidth(true));
                GUILayout.EndHorizontal();
                // Changes under 0.01 are ignored; others are stored on the plugin and applied by
                // Update after the 0.15 s real-time delay, which still runs with the game paused.
                if (Mathf.Abs(b - map.brightness) > 0.01f)
                {
                    map.brightness = b;
                    Plugin.Instance.MapBrightness = b;
                    dirtyAdjust = true;
                    adjustAt = Time.realtimeSinceStartup + 0.15f;
                }
                bool tw = Theme.Toggle(map.tintWater, "Eau en bleu");
                if (tw != map.tintWater)
                {
                    // The water tint is applied at once, not deferred.
                    map.tintWater = tw;
                    map.ApplyAdjustments();
                }
            }

            GUILayout.BeginHorizontal();
            // Centres on the boat at zoom 4 or more, keeping a higher current zoom.
            if (GUILayout.Button("Centrer sur moi", Theme.BtnSmall)) CenterOnBoat(Mathf.Max(zoom, 4f));
            if (GUILayout.Button("Vue d'ensemble", Theme.BtnSmall)) { zoom = 1f; viewCenter = new Vector2(0.5f, 0.5f); }
            GUILayout.EndHorizontal();

            GUILayout.Space(10f);
            GUILayout.Label("Mes circuits sur ce lac", Theme.H3);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Enregistrer", Theme.Btn))
            {
                // The scene is stamped before saving; on success the list is reloaded, on failure
                // the message is shown as a toast.
                try
                {
                    edit.scene = Plugin.SceneName;
                    CircuitStorage.Save(edit);
                    RefreshSaved();
                    Plugin.Instance.Toast("« " + edit.name + " » enregistré.", 2f);
                }
                catch (Exception ex) { Plugin.Instance.Toast("Erreur d'enregistrement : " + ex.Message, 5f); }
            }
            if (GUILayout.Button("Nouveau", Theme.Btn))
            {
                // The current draft is pushed to undo, so Annuler can bring it back; the default
                // name counts saved circuits.
                PushUndo();
                edit = new CircuitData { scene = Plugin.SceneName, name = "Circuit " + (savedList.Count + 1) };
                drafts[Plugin.SceneName] = edit;
                selected = -1;
            }
            GUILayout.EndHorizontal();

            listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(140f));
            if (savedList.Count == 0) GUILayout.Label("Aucun circuit enregistré.", Theme.Small);
            // Iterates a copy, so replacing savedList through RefreshSaved inside the loop does
            // not affect this pass.
            foreach (var name in savedList.ToArray())
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label(name, Theme.Body, GUILayout.Width(170f));
                if (GUILayout.Button("Ouvrir", Theme.BtnSmall, GUILayout.Width(70f)))
                {
                    var loaded = CircuitStorage.Load(Plugin.SceneName, name);
                    // A loaded circuit becomes the scene's draft and the undo history is dropped;
                    // a null result changes nothing.
                    if (loaded != null) { undo.Clear(); edit = loaded; drafts[Plugin.SceneName] = loaded; selected = -1; }
                }
                // Deleting takes two clicks: X arms confirmDelete, then the confirm button deletes
                // the stored circuit and its ghosts and reloads the list.
                if (confirmDelete == name)
                {
                    if (GUILayout.Button("Sûr ?", Theme.Danger, GUILayout.Width(60f)))
                    {
                        CircuitStorage.Delete(Plugin.SceneName, name);
                        Ghosts.DeleteAll(Plugin.SceneName, name);
                        confirmDelete = null;
                        RefreshSaved();
                    }
                }
                else if (GUILayout.Button("X", Theme.BtnSmall, GUILayout.Width(60f))) confirmDelete = name;
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();

            GUILayout.Space(10f);
            if (GUILayout.Button("JOUER CE CIRCUIT", Theme.Primary, GUILayout.Height(50f)))
            {
                edit.scene = Plugin.SceneName;
                // The run gets a clone, so later edits to the draft do not change the circuit
                // being played; Close restores time scale and cursor before play starts.
                var run = edit.Clone();
                Close();
                Plugin.Instance.PlayCircuit(run);
            }

            // Shown only while a circuit is running, naming the active one.
            if (CourseBuilder.IsActive)
            {
                if (GUILayout.Button("Arrêter « " + CourseBuilder.Active.name + " »", Theme.Danger))
                    Plugin.Instance.StopCircuit();
            }

            if (GUILayout.Button("Fermer la carte  (" + Plugin.Instance.KeyMap + ")", Theme.Btn)) Close();

            GUILayout.Space(10f);
            // Help text for the mouse controls handled in DrawMap.
            GUILayout.Label("Clic gauche : poser / déplacer une bouée\nMaj + clic : insérer après la bouée sélectionnée\nClic droit sur une bouée : la supprimer\nClic droit (ou molette) + glisser : déplacer la vue\nMolette : zoom", Theme.Small);

            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }
    }
}
