/*
 * Runs one boat race over a circuit's buoys, either against locally simulated bots (Start) or
 * against online players whose entries come from Net (StartMulti). Both start paths call Stop
 * first, then build a RacePath from the buoy gate points in origin-relative XZ coordinates. Update
 * must then run once per frame: it spends the countdown, projects the player onto the path to get
 * PlayerProgress, and moves each bot by arc length s with a curvature-limited speed and a sideways
 * lane offset. PlaceBot turns that 2D state back into a world pose. Standings merges bots, online
 * players and the player into one ranking, and all state is static and shared until Stop clears
 * it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CircuitCreator
{
    public static class Race
    {
        /// <summary>
        /// One ranking row; time counts only when finished is true, and progress is arc length
        /// along the path, negative before the start line.
        /// </summary>
        public class Entry
        {
            public string name; public Color color; public bool isPlayer; public bool finished; public float time; public float progress;
        }

        /// <summary>
        /// Only Start fills this list, Stop clears it, and an online race leaves it empty.
        /// </summary>
        public static readonly List<BotBoat> Bots = new List<BotBoat>();
        /// <summary>
        /// Start and StartMulti force this to 1 when the course is not a loop, whatever lap count
        /// is passed.
        /// </summary>
        public static int Laps = 1;
        /// <summary>
        /// A negative value means the player has not finished, and Standings tests it with &gt;= 0.
        /// </summary>
        public static float PlayerFinishTime = -1f;
        public static string Title = "";
        /// <summary>Décompte avant le départ (secondes restantes) : les bots attendent.</summary>
        public static float CountdownLeft;

        static readonly string[] Names = { "Léa", "Marius", "Inès", "Hugo", "Chloé", "Nathan", "Jade", "Louis", "Manon", "Tom", "Zoé", "Enzo" };
        static readonly Color[] Colors =
        {
            Theme.Hex(0xE63946), Theme.Hex(0x2A9D8F), Theme.Hex(0xF4A261), Theme.Hex(0x9B5DE5),
            Theme.Hex(0x00BBF9), Theme.Hex(0xF15BB5), Theme.Hex(0xFEE440), Theme.Hex(0x80ED99),
        };

        // Niveau du bot (Settings.BotLevel) : plafond, tenue latérale, accélération et facteur face au
        // joueur. Consigne : max(plafond, vitesse de pointe du joueur × facteur), bornée en virage par la tenue latérale.
        static readonly float[] VMax = { 20f, 28f, 36f, 44f };
        /// <summary>
        /// Example at level 2 with a player top speed of 40: 40 × 0.96 = 38.4 beats the 36 cap,
        /// then each bot's vmaxFactor scales it.
        /// </summary>
        static readonly float[] PlayerFactor = { 0.72f, 0.86f, 0.96f, 1.04f };
        /// <summary>
        /// Lateral grip used as vCurve = sqrt(ALat / curvature); at level 1 with curvature 0.02 (a
        /// 50 m radius) that gives sqrt(425) ≈ 20.6 m/s.
        /// </summary>
        static readonly float[] ALat = { 6.0f, 8.5f, 11f, 14f };
        /// <summary>
        /// Used only while speeding up, since braking toward a lower target always uses 11.
        /// </summary>
        static readonly float[] Accel = { 3.5f, 5f, 6.5f, 8f };

        /// <summary>
        /// Update does nothing while this is false; it becomes true only at the end of a start that
        /// succeeded.
        /// </summary>
        public static bool Active { get; private set; }
        /// <summary>Course en ligne (balises du salon, chaque joueur voit les autres).</summary>
        public static bool Multi { get; private set; }
        /// <summary>Circuit courant.</summary>
        public static Course RaceCourse;
        /// <summary>Parcours capté au départ.</summary>
        public static RacePath Path;

        /// <summary>
        /// Local bounds of the last model built, used for the bots' box colliders, the wake
        /// position and the label height.
        /// </summary>
        public static Bounds ModelBounds
        {
            get { return modelBounds; }
        }

        /// <summary>
        /// Set only by the solo Start; Update falls back to startDir when a bot sits exactly on its
        /// slot.
        /// </summary>
        static Vector2 startPos, startDir;
        /// <summary>
        /// leadIn is the distance from the start transform to the first gate, baseY is the player's
        /// height at start and is used as the water level for every bot, and clock counts seconds
        /// since the countdown ended.
        /// </summary>
        static float leadIn, baseY, clock;
        /// <summary>
        /// Parent of every object the race creates; destroying it in Stop removes bots, wakes and
        /// the template together.
        /// </summary>
        static GameObject root;
        static Bounds modelBounds;

        /// <summary>Centre de la porte de la balise (collider), sinon position de la balise.</summary>
        static Vector3 GatePoint(Buoy b)
        {
            // The true argument also finds a gate component on an inactive child.
            GateCollide g = b.GetComponentInChildren<GateCollide>(true);
            if (g != null)
            {
                Collider c = g.GetComponent<Collider>();
                if (c != null)
                {
                    Vector3 bc = c.bounds.center;
                    // A collider with near-empty bounds (squared size at most 0.01) gives no
                    // usable centre, so the gate's transform is used instead.
                    if (c.bounds.size.sqrMagnitude > 0.01f) return bc;
                }
                return g.transform.position;
            }
            return b.transform.position;
        }

        /// <summary>
        /// Keeps the highest player speed seen; Stop does not reset it, so it carries over into
        /// later races.
        /// </summary>
        public static float PlayerTopSpeed;
        /// <summary>
        /// Created on first use and shared by every wake trail.
        /// </summary>
        static Material wakeMat;

        /// <summary>
        /// Copie les mailles du modèle de carène pour en faire des clones de bot.
        /// On ignore ce qu'on ne veut pas en sillage/collision : décors/caméras,
        /// mailles invisibles (hydro, cursor), et surtout les DÉCALS de peinture (numéros,
        /// tête de morte ; ils surplombent et faisaient une « marche »).
        /// </summary>
        public static GameObject BuildModel(GameObject src)
        {
            // The copy sits at the origin with no rotation, so each mesh is re-expressed in the
            // source root's local space below.
            GameObject m = new GameObject("BotModel");
            Transform srcT = src.transform;
            bool first = true;
            // Only a fallback; the first mesh that is kept replaces it, so this unit box never
            // inflates the real bounds.
            modelBounds = new Bounds(Vector3.zero, Vector3.one);
            // false skips inactive children, so hidden parts of the hull are not copied.
            foreach (MeshFilter mf in src.GetComponentsInChildren<MeshFilter>(false))
            {
                MeshRenderer mr = mf.GetComponent<MeshRenderer>();
                if (mr == null || !mr.enabled || mf.sharedMesh == null) continue;
                string nm = mf.name.ToLower();
                if (mf.gameObject.layer == 5) continue;                       /* UI */
                if (nm.Contains("cursor") || nm.Contains("invisible") || nm.Contains("hydro") || nm.Contains("debug")) continue;
                if (mf.GetComponentInParent<Camera>() != null) continue;       /* caméras */
                if (Livery.IsDecal(mf.transform)) continue;                    /* décals */

                GameObject sub = new GameObject(mf.name);
                sub.transform.SetParent(m.transform, false);
                // Position, rotation and scale relative to the source root let the copy match the
                // hull's shape wherever the source sits in the world.
                sub.transform.localPosition = srcT.InverseTransformPoint(mf.transform.position);
                sub.transform.localRotation = Quaternion.Inverse(srcT.rotation) * mf.transform.rotation;
                // The ratio of lossy scales gives the scale relative to the root; Div keeps a zero
                // root scale from dividing by zero.
                sub.transform.localScale = Div(mf.transform.lossyScale, srcT.lossyScale);
                sub.AddComponent<MeshFilter>().sharedMesh = mf.sharedMesh;
                MeshRenderer nr = sub.AddComponent<MeshRenderer>();
                nr.sharedMaterials = mr.sharedMaterials;

                // Bounds are built in the model's local space, so the box collider and the wake
                // offset line up with the copy.
                Bounds b = TransformBounds(sub.transform, mf.sharedMesh.bounds);
                if (first) { modelBounds = b; first = false; }
                else modelBounds.Encapsulate(b);
            }
            if (first)   /* modèle vide : cube de remplacement */
            {
                GameObject placeholder = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The primitive's own collider is removed, so a bot collides only through the
                // BoxCollider that Start may add.
                UnityEngine.Object.DestroyImmediate(placeholder.GetComponent<Collider>());
                placeholder.transform.SetParent(m.transform, false);
                placeholder.transform.localScale = new Vector3(2.4f, 0.8f, 7f);
                modelBounds = new Bounds(Vector3.zero, placeholder.transform.localScale);
            }
            return m;
        }

        static Vector3 Div(Vector3 a, Vector3 b)
        {
            // Each divisor has a floor of 0.0001; for example (2,2,2) / (1,0,4) gives (2, 20000,
            // 0.5).
            return new Vector3(a.x / Mathf.Max(0.0001f, b.x), a.y / Mathf.Max(0.0001f, b.y), a.z / Mathf.Max(0.0001f, b.z));
        }

        /// <summary>Boîte axiale du sous-ensemble (centre/moitiés redressés).</summary>
        static Bounds TransformBounds(Transform t, Bounds b)
        {
            // The centre is scaled, then rotated, then offset, the same order a Transform applies
            // to a local point.
            Vector3 c = t.localPosition + t.localRotation * Vector3.Scale(b.center, t.localScale);
            Vector3 e = Vector3.Scale(b.extents, t.localScale);
            Vector3 r0 = t.localRotation * new Vector3(e.x, 0f, 0f);
            Vector3 r1 = t.localRotation * new Vector3(0f, e.y, 0f);
            Vector3 r2 = t.localRotation * new Vector3(0f, 0f, e.z);
            // Each world half-extent is the sum of the absolute projections of the three rotated
            // half-axes; a 90° yaw turns extents (1, 0.5, 3) into (3, 0.5, 1).
            Vector3 ext = new Vector3(Mathf.Abs(r0.x) + Mathf.Abs(r1.x) + Mathf.Abs(r2.x), Mathf.Abs(r0.y) + Mathf.Abs(r1.y) + Mathf.Abs(r2.y), Mathf.Abs(r0.z) + Mathf.Abs(r1.z) + Mathf.Abs(r2.z));
            return new Bounds(c, ext * 2f);
        }

        public static float PlayerProgress;
        public static bool Finished;

        /// <summary>
        /// Course en ligne : `course` (balises du salon) sert de tracé
        /// pour tous les bateaux, avec le même classement que les bots.
        /// </summary>
        public static void StartMulti(Course course, string title, int laps, float countdown)
        {
            // Stop runs first so a start that returns early leaves no race running.
            Stop();
            if (course == null || course.buoys == null || course.buoys.Length < 2) return;
            Boat player = CourseBuilder.PlayerBoat;
            if (player == null) return;

            Vector3 off = CourseBuilder.OriginOffset;
            List<Vector2> pts = new List<Vector2>();
            foreach (Buoy b in course.buoys)
            {
                if (b == null) continue;
                // Paths are stored relative to the origin offset with world Z in the Vector2's y.
                Vector3 g = GatePoint(b) - off;
                pts.Add(new Vector2(g.x, g.z));
            }
            bool closed = course.courseType == Course.CourseType.Loop;
            Path = RacePath.Build(pts, closed);
            if (Path == null) return;

            RaceCourse = course;
            Laps = closed ? Mathf.Max(1, laps) : 1;
            Title = title;
            // An empty root is still needed, because Update stops the race when root is null.
            root = new GameObject("WAKE_CourseEnLigne");
            // The 0.01 floor keeps the countdown branch in Update reached at least once, so clock
            // starts from zero there.
            CountdownLeft = Mathf.Max(0.01f, countdown);
            Finished = false;
            // Before the line, progress is minus the player's distance to the first gate, which
            // ranks the player behind anyone who has crossed.
            PlayerProgress = -Vector2.Distance(new Vector2(player.gameObjectBoat.transform.position.x - off.x, player.gameObjectBoat.transform.position.z - off.z), pts[0]);
            PlayerFinishTime = -1f;
            clock = 0f;
            Multi = true;
            Active = true;
        }

        public static void Start(Course course, string title, int laps)
        {
            Stop();
            // Up to 7 bots; a count of 0 means no race, and Active stays false.
            int n = Mathf.Clamp(Settings.BotCount.Value, 0, 7);
            if (n == 0) return;
            if (course == null || course.buoys == null || course.buoys.Length < 2) return;
            if (course.courseType == Course.CourseType.newspaper) return;
            Boat player = CourseBuilder.PlayerBoat;
            if (player == null) return;

            /* tracé : balises du circuit, relatives à l'origine */
            Vector3 off = CourseBuilder.OriginOffset;
            List<Vector2> pts = new List<Vector2>();
            foreach (Buoy bu in course.buoys)
            {
                if (bu == null) continue;
                Vector3 g = GatePoint(bu) - off;
                pts.Add(new Vector2(g.x, g.z));
            }
            bool closed = course.courseType == Course.CourseType.Loop;
            Path = RacePath.Build(pts, closed);
            if (Path == null) return;

            RaceCourse = course;
            Laps = closed ? Mathf.Max(1, laps) : 1;
            Title = title;

            // The first start position gives the grid origin and heading, and the player's boat is
            // used when no start position exists.
            Transform sp = course.startPositions != null && course.startPositions.Length > 0 && course.startPositions[0] != null
                ? course.startPositions[0].transform
                : player.gameObjectBoat.transform;
            Vector3 spP = sp.position - off;
            startPos = new Vector2(spP.x, spP.z);
            Vector3 fwd = sp.forward;
            startDir = new Vector2(fwd.x, fwd.z).normalized;
            // A forward vector that is almost vertical has a near-zero XZ projection, so the
            // direction toward the first gate replaces it.
            if (startDir.sqrMagnitude < 0.5f) startDir = (pts[0] - startPos).normalized;
            leadIn = Vector2.Distance(startPos, pts[0]);
            baseY = player.gameObjectBoat.transform.position.y;

            root = new GameObject("WAKE_Bots");
            GameObject model = BuildModel(player.gameObjectBoat);       /* copie des mailles du bateau du joueur */
            model.transform.SetParent(root.transform, false);
            // The template stays inactive and is only cloned; it is destroyed after the loop.
            model.SetActive(false);

            System.Random rnd = new System.Random();
            // Names are drawn from a copy without replacement, so they are unique; 7 bots never
            // empty the list.
            List<string> free = new List<string>(Names);
            // startDir turned a quarter turn clockwise: a forward of (0,1) gives (1,0).
            Vector2 side = new Vector2(startDir.y, -startDir.x);
            for (int i = 0; i < n; i++)
            {
                BotBoat b = new BotBoat();
                int ni = rnd.Next(free.Count);
                b.name = free[ni]; free.RemoveAt(ni);
                // With at most 7 bots and 8 colours, no two bots share a colour.
                b.color = Colors[i % Colors.Length];
                b.go = UnityEngine.Object.Instantiate(model);
                b.go.name = "Bot_" + b.name;
                b.go.transform.SetParent(root.transform, false);
                b.go.SetActive(true);
                Tint(b.go, b.color);

                // A kinematic rigidbody lets other bodies hit the bot while PlaceBot still drives
                // it with MovePosition.
                if (Settings.BotCollisions.Value)
                {
                    BoxCollider bc = b.go.AddComponent<BoxCollider>();
                    bc.center = modelBounds.center; bc.size = modelBounds.size;
                    b.rb = b.go.AddComponent<Rigidbody>();
                    b.rb.isKinematic = true;
                    b.rb.interpolation = RigidbodyInterpolation.Interpolate;
                }
                AddWake(b.go, modelBounds);

                /* grille au départ : 2 par ligne, à 7 m de part et d'autre
                   de l'axe, lignes espacées de 11 m, la première 4 m
                   derrière le départ */
                int row = i / 2;
                // Example i = 3: row 1, lat +7, behind 4 + 11 = 15 m, and laneBase +2.7.
                float lat = (i % 2 == 0 ? -1f : 1f) * 7f;
                float behind = 4f + row * 11f;
                Vector2 pos = startPos + side * lat - startDir * behind;
                b.laneBase = (i % 2 == 0 ? -1f : 1f) * (1.5f + (i / 2) * 1.2f);
                // The bot starts at its grid offset of ±7 and drifts toward laneBase at the lane
                // speed set in Update.
                b.lane = lat;
                b.laneTarget = b.laneBase;
                // Negative s covers the lead-in plus the grid row distance, so s reaches 0 roughly
                // at the first gate.
                b.s = -leadIn - behind;            /* avance depuis la ligne */
                b.pos2 = pos;
                // Random factor from 0.9 to 1.06 that scales top speed and also sets each bot's
                // lane-sway and bob phase.
                b.vmaxFactor = 0.9f + (float)rnd.NextDouble() * 0.16f;
                Bots.Add(b);
                PlaceBot(b, pos, startDir, 0f, 0f, off);
            }
            UnityEngine.Object.Destroy(model);

            // A 3-second countdown or none, depending on the setting; during it the bots hold
            // still.
            CountdownLeft = Settings.Countdown.Value ? 3f : 0f;
            Finished = false;
            PlayerProgress = -leadIn;
            PlayerFinishTime = -1f;
            clock = 0f;
            Active = true;
            Plugin.Log.LogInfo("Course IA : " + n + " bots, niveau " + Settings.BotLevel.Value + ", " + Laps + " tour(s), parcours " + Path.Length.ToString("F0") + " m");
        }

        public static void Stop()
        {
            // Resets everything a start set up; PlayerProgress, clock and PlayerTopSpeed are not
            // cleared here.
            Active = false; Multi = false;
            Bots.Clear();
            if (root != null) UnityEngine.Object.Destroy(root);
            root = null;
            Path = null; RaceCourse = null; Finished = false;
        }

        /// <summary>
        /// Teinte la carène (plus grosse maille rendu) en conservant la texture.
        /// </summary>
        public static void Tint(GameObject go, Color col)
        {
            // The renderer with the largest bounds volume is taken as the hull.
            MeshRenderer best = null; float bv = -1f;
            foreach (MeshRenderer r in go.GetComponentsInChildren<MeshRenderer>())
            {
                Vector3 s = r.bounds.size;
                float v = s.x * s.y * s.z;
                if (v > bv) { bv = v; best = r; }
            }
            if (best == null) return;
            // Reading materials gives this renderer its own instances, so tinting does not change
            // other objects that share the material.
            Material[] mats = best.materials;
            foreach (Material mat in mats)
            {
                if (mat == null) continue;
                if (mat.HasProperty("_Color")) mat.color = col;
            }
            best.materials = mats;
        }

        /// <summary>
        /// Ruban de sillage : TrailRenderer à la poupe, couleur propre
        /// grâce au matériau particules standard.
        /// </summary>
        public static void AddWake(GameObject go, Bounds b)
        {
            try
            {
                if (wakeMat == null)
                {
                    // A chain of fallback shaders; if none is found, the bot just gets no wake.
                    Shader sh = Shader.Find("Particles/Alpha Blended") ?? Shader.Find("Sprites/Default") ?? Shader.Find("Unlit/Transparent");
                    if (sh == null) return;
                    wakeMat = new Material(sh);
                    wakeMat.color = new Color(1f, 1f, 1f, 0.55f);
                    if (wakeMat.HasProperty("_TintColor")) wakeMat.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.35f));
                }
                GameObject tg = new GameObject("Sillage");
                tg.transform.SetParent(go.transform, false);
                // Placed at the stern, at the bounds' minimum Z, because PlaceBot points the bot's
                // +Z along its heading.
                tg.transform.localPosition = new Vector3(b.center.x, b.min.y + 0.3f, b.min.z);
                TrailRenderer tr = tg.AddComponent<TrailRenderer>();
                tr.sharedMaterial = wakeMat;
                tr.time = 2.2f;
                // At least 1.5 m wide, and the trail widens fourfold over its 2.2-second life.
                tr.startWidth = Mathf.Max(1.5f, b.size.x * 0.9f);
                tr.endWidth = tr.startWidth * 4f;
                tr.minVertexDistance = 1f;
                tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                tr.receiveShadows = false;
            }
            catch (Exception e) { Plugin.Log.LogWarning("Sillage : " + e.Message); }
        }

        /// <summary>
        /// Avance la course d'une image : décompte, avancée du joueur sur le tracé,
        /// puis vitesse, couloir et placement de chaque bot.
        /// </summary>
        public static void Update()
        {
            if (!Active) return;
            // If the course or root has gone, the race is torn down instead of reading stale
            // state.
            if (RaceCourse == null || root == null) { Stop(); return; }
            float dt = Time.deltaTime;
            // A zero time step, as when paused, moves nothing.
            if (dt <= 0f) return;

            Vector3 off = CourseBuilder.OriginOffset;
            Boat player = CourseBuilder.PlayerBoat;
            Vector2 playerPos = Vector2.zero;
            if (player != null)
            {
                Vector3 pp = player.gameObjectBoat.transform.position - off;
                playerPos = new Vector2(pp.x, pp.z);
            }

            // The frame that takes the countdown past zero goes on with clock starting from 0.
            if (CountdownLeft > 0f)
            {
                CountdownLeft -= dt;
                if (CountdownLeft > 0f) return;
                CountdownLeft = 0f;
            }
            clock += dt;

            CourseTimer timer = RaceCourse.courseTimer;
            if (player != null)
            {
                if (timer == null || timer.raceState == CourseTimer.RaceState.NotStarted)
                {
                    // Until the course timer starts, progress tracks minus the distance to the
                    // first gate.
                    PlayerProgress = -Vector2.Distance(playerPos, Path.pts[0]);
                }
                else
                {
                    float cur = Mathf.Max(0f, PlayerProgress);
                    // Projection starts from the lap-wrapped current progress; 120 and 40 are
                    // passed as search limits to Project.
                    float proj = Path.Project(playerPos, Path.Wrap(cur), 120f, 40f);
                    // Adds back the whole laps already done; for example, with a 1000 m loop, cur
                    // = 1990 and proj = 5 give 1005.
                    float next = (Path.closed ? Mathf.Floor(cur / Path.Length) * Path.Length : 0f) + proj;
                    if (Path.closed)
                    {
                        // Picks the nearest lap: in the example, 1005 − 1990 < −500, so next
                        // becomes 2005, which counts the lap.
                        if (next - cur < -Path.Length * 0.5f) next += Path.Length;
                        if (next - cur > Path.Length * 0.5f) next -= Path.Length;
                    }
                    // A jump of 150 m or more in one frame is treated as a bad projection and
                    // ignored.
                    if (Mathf.Abs(next - cur) < 150f) PlayerProgress = next;
                }
                if (timer != null && timer.raceState == CourseTimer.RaceState.Finished && PlayerFinishTime < 0f)
                {
                    // Set only once; online races use the local clock, solo races use the course
                    // timer.
                    PlayerFinishTime = Multi ? clock : (float)timer.timerRace;
                    // Progress is pushed just past the total distance so the player also ranks as
                    // having covered the whole race.
                    PlayerProgress = Path.Length * Laps + 1f;
                    Finished = true;
                }
            }

            int lvl = Mathf.Clamp(Settings.BotLevel.Value, 0, 3);
            float total = Path.Length * Laps;
            if (player != null && player.rigidBodyBoat != null)
                PlayerTopSpeed = Mathf.Max(PlayerTopSpeed, player.rigidBodyBoat.velocity.magnitude);

            foreach (BotBoat b in Bots)
            {
                if (b.finished)
                {
                    // A finished bot slows to cruise at 4 m/s, losing 6 m/s each second.
                    b.speed = Mathf.MoveTowards(b.speed, 4f, 6f * dt);
                }
                else
                {
                    float vmax = Mathf.Max(VMax[lvl], PlayerTopSpeed * PlayerFactor[lvl]) * b.vmaxFactor;
                    // At levels 0 and 1, a bot more than 120 m ahead loses 10% of its top speed,
                    // and one more than 150 m behind gains 8%.
                    if (lvl <= 1 && player != null)
                    {
                        float gap = b.s - PlayerProgress;
                        if (gap > 120f) vmax *= 0.9f;
                        else if (gap < -150f) vmax *= 1.08f;
                    }
                    // Looks ahead further at speed: at 20 m/s, 52 m, sampled every 6 m (9
                    // samples), with the sharpest curvature kept.
                    float look = b.speed * 1.6f + 20f;
                    float curv = 0f;
                    if (b.s >= 0f)
                    {
                        for (float d = 0f; d < look; d += 6f) curv = Mathf.Max(curv, Path.CurvatureAt(b.s + d));
                    }
                    // Braking to vCurve before a bend keeps the bot's lateral acceleration within
                    // ALat.
                    float vCurve = curv > 0.0001f ? Mathf.Sqrt(ALat[lvl] / curv) : vmax;
                    float target = Mathf.Min(vmax, vCurve);
                    float acc = target > b.speed ? Accel[lvl] : 11f;
                    b.speed = Mathf.MoveTowards(b.speed, target, acc * dt);
                }

                float prevS = b.s;
                b.s += b.speed * dt;
                // Crossing s = 0 stamps the bot's own start time, so finishTime measures its race
                // from the line.
                if (prevS < 0f && b.s >= 0f) { b.started = true; b.raceTime = clock; }
                if (!b.finished && b.s >= total)
                {
                    b.finished = true;
                    b.finishTime = clock - Mathf.Max(0f, b.raceTime);
                }

                // Slow sideways sway of ±1.2 m with a period of about 21 s (2π / 0.3),
                // phase-shifted for each bot.
                b.laneTarget = b.laneBase + Mathf.Sin(clock * 0.3f + b.vmaxFactor * 20f) * 1.2f;
                Vector2 tangent = Vector2.up;
                // On an open course s is capped at the path length, so finished bots stay at the
                // end; before the line onPath is not used.
                Vector2 onPath = b.s >= 0f ? Path.Eval(Path.closed ? b.s : Mathf.Min(b.s, Path.Length), out tangent) : Vector2.zero;

                /* dépassement : s'écarte d'un bot juste devant dans le même couloir */
                foreach (BotBoat o in Bots)
                {
                    if (o == b) continue;
                    float gapBot = o.s - b.s;
                    // Every bot up to 14 m ahead within 3 m sideways adds a 3.5 m shift away from
                    // it, so several such bots add up.
                    if (gapBot > 0f && gapBot < 14f && Mathf.Abs(o.lane - b.lane) < 3f)
                        b.laneTarget += b.lane >= o.lane ? 3.5f : -3.5f;
                }
                if (player != null)
                {
                    float gapPlayer = PlayerProgress - b.s;
                    // The player counts only if up to 16 m ahead in progress and within 20 m in
                    // the plane (400 squared).
                    if (gapPlayer > 0f && gapPlayer < 16f && (playerPos - b.pos2).sqrMagnitude < 400f)
                        b.laneTarget += b.laneBase >= 0f ? 4f : -4f;
                }
                // Clamped to ±7 m, the same width as the start grid, and the lane then moves
                // toward it at 2.5 m/s.
                b.laneTarget = Mathf.Clamp(b.laneTarget, -7f, 7f);
                b.lane = Mathf.MoveTowards(b.lane, b.laneTarget, 2.5f * dt);

                Vector2 pos, dir;
                if (b.s < 0f)
                {
                    /* avant la ligne : rejoint son couloir au premier point du tracé */
                    Vector2 p0 = Path.Eval(0f, out tangent);
                    Vector2 side = new Vector2(tangent.y, -tangent.x);
                    Vector2 slot = p0 + side * b.lane;
                    dir = slot - b.pos2;
                    float dist = dir.magnitude;
                    dir = dist > 0.01f ? dir / dist : startDir;
                    pos = b.pos2 + dir * Mathf.Min(dist, b.speed * dt);
                    float left = Vector2.Distance(pos, slot);
                    // Here s is reset to minus the remaining distance to the slot, replacing the
                    // advance made above, and snaps to 0 within 1.5 m.
                    b.s = left < 1.5f ? 0f : -left;
                    if (prevS < 0f && b.s >= 0f) { b.started = true; b.raceTime = clock; }
                }
                else
                {
                    Vector2 side = new Vector2(tangent.y, -tangent.x);
                    pos = onPath + side * b.lane;
                    dir = pos - b.pos2;
                    // With no movement this frame, the heading falls back to the path tangent.
                    dir = dir.sqrMagnitude > 0.0001f ? dir.normalized : tangent;
                }

                float curvHere = b.s >= 0f ? Path.CurvatureAt(b.s) : 0f;
                // The sign of the cross product's Y between the current heading and the new
                // direction tells which way the bot is turning.
                float turn = Mathf.Sign(Vector3.Cross(new Vector3(Mathf.Sin(b.yaw * Mathf.Deg2Rad), 0f, Mathf.Cos(b.yaw * Mathf.Deg2Rad)), new Vector3(dir.x, 0f, dir.y)).y);
                // Curvature × speed² is the lateral acceleration, turned into a lean of up to 22°;
                // curvature 0.02 at 20 m/s gives 14.4°.
                float roll = Mathf.Clamp(curvHere * b.speed * b.speed * 1.8f, 0f, 22f) * -turn;
                b.pos2 = pos;
                PlaceBot(b, pos, dir, roll, Mathf.Clamp(b.speed * 0.15f, 0f, 5f), off);
            }
        }

        /// <summary>Place le bot (XZ relatif à l'origine), cap lissé, léger tangage de houle.</summary>
        static void PlaceBot(BotBoat b, Vector2 pos, Vector2 dir, float roll, float pitch, Vector3 off)
        {
            // Yaw is measured from +Z toward +X: a direction of (1,0) gives 90°.
            float yaw = Mathf.Atan2(dir.x, dir.y) * Mathf.Rad2Deg;
            // Heading is smoothed at a rate of 6 per second rather than snapped.
            b.yaw = Mathf.LerpAngle(b.yaw, yaw, Mathf.Clamp01(Time.deltaTime * 6f));
            // A bot standing on the grid takes its exact heading, so it does not swing round from
            // a zero yaw.
            if (b.speed < 0.1f && b.s < -1f) b.yaw = yaw;
            // Vertical bob of ±0.06 m, phase-shifted for each bot by its vmaxFactor.
            float bob = Mathf.Sin(Time.time * 2.1f + b.vmaxFactor * 13f) * 0.06f;
            Vector3 p = new Vector3(pos.x + off.x, baseY + bob, pos.y + off.z);
            Quaternion q = Quaternion.Euler(-pitch, b.yaw, roll);
            // With a rigidbody the pose goes through the physics calls, so collisions see the
            // move.
            if (b.rb != null)
            {
                b.rb.MovePosition(p);
                b.rb.MoveRotation(q);
                return;
            }
            b.go.transform.position = p;
            b.go.transform.rotation = q;
        }

        /// <summary>Classement : arrivés d'abord par temps, puis les autres par avancée décroissante.</summary>
        public static List<Entry> Standings()
        {
            List<Entry> list = new List<Entry>();
            foreach (BotBoat b in Bots)
                list.Add(new Entry { name = b.name, color = b.color, finished = b.finished, time = b.finishTime, progress = b.s });
            if (Multi)
            {
                foreach (NetPlayer p in Net.InSession())
                    list.Add(new Entry { name = p.name, color = p.Col, finished = p.finished && p.finishTime >= 0f, time = p.finishTime, progress = p.progress });
            }
            list.Add(new Entry
            {
                name = "Toi",
                color = Multi ? Net.Colors[Mathf.Clamp(Settings.NetColor.Value, 0, Net.Colors.Length - 1)] : Theme.Accent,
                isPlayer = true,
                finished = PlayerFinishTime >= 0f,
                time = PlayerFinishTime,
                progress = PlayerProgress
            });
            // Finished entries come first, ordered by shorter time; the rest follow by descending
            // progress.
            list.Sort((x, y) =>
            {
                if (x.finished && y.finished) return x.time.CompareTo(y.time);
                if (x.finished) return -1;
                if (y.finished) return 1;
                return y.progress.CompareTo(x.progress);
            });
            return list;
        }

        public static int PlayerPosition()
        {
            // Standings always adds the player's entry, so the loop finds it; the last return is
            // only a fallback.
            List<Entry> list = Standings();
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].isPlayer) return i + 1;
            }
            return list.Count;
        }

        /// <summary>Point au-dessus du bot (pour son étiquette).</summary>
        public static Vector3 BotWorldPos(BotBoat b)
        {
            if (b.go == null) return Vector3.zero;
            // The label sits 1.2 m above the model's top, measured from the bot's pivot.
            return b.go.transform.position + Vector3.up * (modelBounds.max.y + 1.2f);
        }
    }
}
