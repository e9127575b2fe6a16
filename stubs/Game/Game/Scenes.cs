// Stand-in for the game's scenes (built in code here, not loaded from files): the controller screen,
// the loading scene, the two garages and the two lakes, with the objects WAKE looks for.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

/// <summary>
/// Build clears Boat's shared boat list and player index, then makes the objects of the named
/// scene: a LevelLoader for the loading scene, a camera, canvas and ControllerSetup for controller
/// setup, a garage for hull-designer names, and for a lake name listed in Lakes its terrain, water,
/// boat, courses and starts. Garage and Lake both read the Lakes table, so the course toggles of
/// one match the courses of the other in order. The hull built on a lake follows
/// GameManager.lastHullDesignerSceneName, which Garage sets; a name matching nothing builds no
/// objects.
/// </summary>
internal static class GameScenes
{
    internal const string Loading = "Loading";

    // One lake: its shape (height of the ground at x,z; water at y = 0), courses and free starts.
    class CourseDef { public string label; public Course.CourseType type; public Vector2[] pts; }
    class LakeDef
    {
        public string scene, title; public System.Func<float, float, float> ground; public Color tint;
        public CourseDef[] courses; public Vector3[] starts;   // x, z, yaw
    }

    static Vector2[] Ring(float r, int n, float a0)
    {
        var p = new Vector2[n];
        for (int i = 0; i < n; i++) { float a = (a0 - i * 360f / n) * Mathf.Deg2Rad; p[i] = new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r; }
        return p;
    }

    static readonly LakeDef[] Lakes =
    {
        new LakeDef { scene = "DriveItLotusLake", title = "Lotus Lake", tint = new Color(0.25f, 0.5f, 0.3f),
            ground = (x, z) => { float r = Mathf.Sqrt(x * x + z * z); return r < 520f ? -6f : Mathf.Min(40f, -6f + (r - 520f) * 0.25f); },
            courses = new[] {
                new CourseDef { label = "Lotus Loop", type = Course.CourseType.Loop, pts = Ring(200f, 5, 90f) },
                new CourseDef { label = "Island Sprint", type = Course.CourseType.PointToPoint,
                    pts = new[] { new Vector2(-300, -100), new Vector2(-150, -60), new Vector2(0, -100), new Vector2(150, -60), new Vector2(300, -100) } },
                new CourseDef { label = "Grand Loop", type = Course.CourseType.Loop, pts = Ring(330f, 6, 0f) } },
            starts = new[] { new Vector3(0, -400, 0), new Vector3(300, 0, -90) } },
        new LakeDef { scene = "DriveItGlenCanyon", title = "Glen Canyon", tint = new Color(0.7f, 0.45f, 0.3f),
            ground = (x, z) => { float e = Mathf.Max(Mathf.Abs(x) - 180f - 40f * Mathf.Sin(z / 150f), Mathf.Abs(z) - 800f); return e < 0f ? -8f : Mathf.Min(60f, -8f + e * 1.2f); },
            courses = new[] {
                new CourseDef { label = "Canyon Loop", type = Course.CourseType.Loop,
                    pts = new[] { new Vector2(0, -350), new Vector2(80, 0), new Vector2(0, 350), new Vector2(-80, 0) } },
                new CourseDef { label = "Canyon Run", type = Course.CourseType.PointToPoint,
                    pts = new[] { new Vector2(0, -600), new Vector2(50, -300), new Vector2(-50, 0), new Vector2(50, 300), new Vector2(0, 600) } } },
            starts = new[] { new Vector3(0, -650, 0), new Vector3(0, 650, 180) } },
    };

    internal static void Build(string name)
    {
        Boat.boatDataListNew.Clear();
        Boat.playerBoatListIndex = 0;
        if (name == Loading) new GameObject("LevelLoader").AddComponent<LevelLoader>();
        else if (name.StartsWith("ControllerSetup"))
        {
            Cam(new Vector3(0, 2, -10), Vector3.zero);
            Canvas(name, "Controller setup");
            new GameObject("ControllerSetup").AddComponent<ControllerSetup>();
        }
        else if (name.StartsWith("HullDesigner")) Garage(name);
        else foreach (LakeDef l in Lakes) if (l.scene == name) Lake(l);
    }

    static Camera Cam(Vector3 pos, Vector3 look)
    {
        var go = new GameObject("Main Camera") { tag = "MainCamera" };
        go.transform.position = pos;
        go.transform.rotation = Quaternion.LookRotation(look - pos, Vector3.up);
        return go.AddComponent<Camera>();
    }

    static void Sun()
    {
        var go = new GameObject("Directional Light");
        go.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
        Light l = go.AddComponent<Light>();
        l.type = LightType.Directional;
        l.intensity = 1f;
        // A Unity scene carries its own lighting settings: loading it sets them back to the scene's.
        RenderSettings.sun = l;
        RenderSettings.ambientLight = new Color(0.5f, 0.5f, 0.5f);
        RenderSettings.ambientIntensity = 1f;
        RenderSettings.fog = false;
        RenderSettings.fogMode = FogMode.ExponentialSquared;
        RenderSettings.fogDensity = 0.01f;
        RenderSettings.fogColor = Color.gray;
    }

    static GameObject Canvas(string name, string caption)
    {
        var go = new GameObject("Canvas " + name);
        go.AddComponent<Canvas>();
        if (caption != null) Child(go, "Title").AddComponent<Text>().text = caption;
        return go;
    }

    static GameObject Child(GameObject parent, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        return go;
    }

    static Texture2D Picture(int w, int h, System.Func<int, int, Color32> px)
    {
        var t = new Texture2D(w, h);
        var c = new Color32[w * h];
        for (int y = 0; y < h; y++) for (int x = 0; x < w; x++) c[y * w + x] = px(x, y);
        t.SetPixels32(c);
        t.Apply();
        return t;
    }

    // A plain box mesh, centred on x and z, standing on y = 0.
    static Mesh Box(Vector3 s)
    {
        var v = new List<Vector3>();
        for (int i = 0; i < 8; i++) v.Add(new Vector3(((i & 1) - 0.5f) * s.x, ((i >> 1) & 1) * s.y, ((i >> 2) - 0.5f) * s.z));
        return new Mesh { vertices = v.ToArray(), triangles = new[] {
            0, 2, 1, 1, 2, 3,  4, 5, 6, 5, 7, 6,  0, 1, 4, 1, 5, 4,  2, 6, 3, 3, 6, 7,  0, 4, 2, 2, 4, 6,  1, 3, 5, 3, 7, 5 } };
    }

    static Material Mat(Color c) { return new Material(Shader.Find("Standard")) { color = c }; }

    // The player's boat: Boat subclass per hull, its paint materials, a MeshBoatMain hull; on a lake
    // it also drives (Rigidbody, Engine, controls).
    static Boat PlayerBoat(bool drive)
    {
        bool vee = GameManager.lastHullDesignerSceneName != "HullDesignerTunnelBoat";
        Boat b = vee ? (Boat)new VeeBottomOutboardBoat() : new TunnelBoat();
        b.matBoatBottom = Mat(Color.white); b.matBoatBowCover = Mat(new Color(0.8f, 0.1f, 0.1f));
        b.matBoatTransomOuter = Mat(Color.white); b.matBoatInner = Mat(new Color(0.9f, 0.9f, 0.85f));
        b.matBoatTransomInner = Mat(new Color(0.9f, 0.9f, 0.85f)); b.matBoatDashboard = Mat(Color.gray);
        b.matSeats = Mat(new Color(0.2f, 0.2f, 0.25f)); b.matOutboardEngine = Mat(Color.black); b.matShirts = Mat(Color.blue);
        var go = new GameObject("PlayerBoat " + b.GetType().Name);
        GameObject hull = Child(go, "MeshBoatMain");
        hull.AddComponent<MeshFilter>().sharedMesh = Box(vee ? new Vector3(2.4f, 0.9f, 6.5f) : new Vector3(2.8f, 0.8f, 7f));
        hull.AddComponent<MeshRenderer>().sharedMaterials = new[] { b.matBoatBottom, b.matBoatBowCover, b.matBoatTransomOuter, b.matBoatInner, b.matBoatTransomInner };
        GameObject motor = Child(go, "OutboardEngine");
        motor.transform.localPosition = new Vector3(0f, 0.3f, -3.5f);
        motor.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(0.5f, 1.2f, 0.6f));
        motor.AddComponent<MeshRenderer>().sharedMaterials = new[] { b.matOutboardEngine };
        b.gameObjectBoat = go;
        b.rigidBodyBoat = go.AddComponent<Rigidbody>();
        b.rigidBodyBoat.isKinematic = !drive;
        b.rigidBodyBoat.useGravity = false;   // it floats: the controller holds it on the water
        if (drive) { go.AddComponent<Engine>(); go.AddComponent<PlayerDrivingControls>(); go.AddComponent<BoatController>(); }
        Boat.boatDataListNew.Add(b);
        return b;
    }

    static Sprite Location(LakeDef l)
    {
        Texture2D t = Picture(256, 128, (x, y) => y < 50 ? new Color32(40, 90, 150, 255) : (Color32)Color.Lerp(l.tint, Color.white, y / 256f));
        Sprite s = Sprite.Create(t, new Rect(0, 0, 256, 128), new Vector2(0.5f, 0.5f));
        s.name = "Location " + l.title;
        return s;
    }

    static GameObject Image(GameObject parent, string name, Sprite s)
    {
        GameObject go = Child(parent, name);
        go.AddComponent<Image>().sprite = s;
        return go;
    }

    static Toggle[] Toggles(GameObject parent, string[] labels, Course.CourseType[] types)
    {
        var t = new Toggle[labels.Length];
        for (int i = 0; i < labels.Length; i++)
        {
            GameObject go = Child(parent, "Toggle " + labels[i]);
            t[i] = go.AddComponent<Toggle>();
            Child(go, "Label").AddComponent<Text>().text = labels[i];
            if (types != null) go.AddComponent<GUICourseType>().courseMode = types[i];
        }
        return t;
    }

    static void Garage(string name)
    {
        GameManager.lastHullDesignerSceneName = name;
        GameManager.playerBoatTypeHasChanged = false;
        Sun();
        Cam(new Vector3(6f, 3f, -8f), new Vector3(0f, 0.5f, 0f)).gameObject.AddComponent<CameraMouseOrbit>();
        PlayerBoat(false).gameObjectBoat.AddComponent<MouseDragObject>();
        GameObject canvas = Canvas(name, "Hull designer");
        var m = canvas.AddComponent<LocationAndCourseManager>();
        for (int k = 0; k < 2; k++)
        {
            LakeDef l = Lakes[k];
            Sprite s = Location(l);
            var labels = new string[l.courses.Length];
            var types = new Course.CourseType[l.courses.Length];
            var images = new GameObject[l.courses.Length];
            for (int i = 0; i < labels.Length; i++) { labels[i] = l.courses[i].label; types[i] = l.courses[i].type; images[i] = Image(canvas, "Image " + labels[i], s); }
            var starts = new string[l.starts.Length];
            for (int i = 0; i < starts.Length; i++) starts[i] = l.title + " start " + (i + 1);
            Toggle[] ct = Toggles(canvas, labels, types), st = Toggles(canvas, starts, null);
            GameObject free = Image(canvas, "Image free " + l.title, s);
            if (k == 0) { m.toggleSelectCourseLotusLake = ct; m.toggleStartPositionsLotusLake = st; m.gameObjectsImagesCoursesLotusLake = images; m.gameObjectsImagesFreeLotusLake = free; }
            else { m.toggleSelectCourseGlenCanyon = ct; m.toggleStartPositionsGlenCanyon = st; m.gameObjectsImagesCoursesGlenCanyon = images; m.gameObjectsImagesFreeGlenCanyon = free; }
        }
    }

    static StartPosition StartAt(GameObject parent, string name, Vector3 pos, float yaw)
    {
        GameObject go = Child(parent, name);
        go.transform.position = pos;
        go.transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        return go.AddComponent<StartPosition>();
    }

    // A buoy of the game: named with its kind, a float, and a GateCollide child with its collider.
    static Buoy MakeBuoy(GameObject parent, string name, Vector2 p)
    {
        GameObject go = Child(parent, name);
        go.transform.position = new Vector3(p.x, 0f, p.y);
        GameObject body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
        body.name = "Float";
        body.transform.SetParent(go.transform, false);
        body.transform.localScale = new Vector3(1.2f, 0.8f, 1.2f);
        body.GetComponent<Renderer>().sharedMaterial = Mat(name.Contains("Red") ? Color.red : name.Contains("Yellow") ? Color.yellow : Color.white);
        GameObject gate = Child(go, "GateCollide");
        gate.AddComponent<GateCollide>();
        gate.AddComponent<BoxCollider>().size = new Vector3(12f, 4f, 1f);
        Buoy b = go.AddComponent<Buoy>();
        b.autoAlign = true;
        return b;
    }

    static void Lake(LakeDef l)
    {
        LocationAndCourseAbstract.activeScene = l == Lakes[0] ? ActiveScene.LotusLake : ActiveScene.GlenCanyon;
        Sun();
        // Terrain: 2 km square, the heightmap from the lake's shape, a ground texture coloured by height.
        const int N = 129; const float S = 2000f, lo = -10f, hi = 60f;
        var h = new float[N, N];
        for (int j = 0; j < N; j++) for (int i = 0; i < N; i++) h[j, i] = (l.ground(i * S / (N - 1) - S / 2f, j * S / (N - 1) - S / 2f) - lo) / (hi - lo);
        var td = new TerrainData { heightmapResolution = N, size = new Vector3(S, hi - lo, S) };
        td.SetHeights(0, 0, h);
        Texture2D ground = Picture(256, 256, (x, y) =>
        {
            float g = l.ground(x * S / 256f - S / 2f, y * S / 256f - S / 2f);
            return g < 0f ? new Color32(30, 70, 120, 255) : g < 3f ? new Color32(200, 185, 140, 255) : (Color32)Color.Lerp(l.tint, new Color(0.55f, 0.5f, 0.45f), g / 60f);
        });
        ground.name = "Ground " + l.title;
        td.splatPrototypes = new[] { new SplatPrototype { texture = ground, tileSize = new Vector2(S, S), tileOffset = Vector2.zero } };
        td.alphamapResolution = 16;
        var am = new float[16, 16, 1];
        for (int j = 0; j < 16; j++) for (int i = 0; i < 16; i++) am[j, i, 0] = 1f;
        td.SetAlphamaps(0, 0, am);
        GameObject terrains = new GameObject("Terrains");
        GameObject tgo = Terrain.CreateTerrainGameObject(td);
        tgo.name = "Terrain " + l.title;
        tgo.transform.SetParent(terrains.transform, false);
        tgo.transform.position = new Vector3(-S / 2f, lo, -S / 2f);
        tgo.AddComponent<TerrainOccluderManager>();
        terrains.AddComponent<MultiTerrainBoost>();
        // The water: a flat sheet at y = 0 (1 m mesh scaled to the lake), no collider.
        GameObject water = new GameObject("WaterProDaytime");
        water.transform.position = new Vector3(0f, -0.01f, 0f);
        water.transform.localScale = new Vector3(S, 1f, S);
        water.AddComponent<MeshFilter>().sharedMesh = Box(new Vector3(1f, 0.01f, 1f));
        water.AddComponent<MeshRenderer>().sharedMaterial = Mat(new Color(0.1f, 0.3f, 0.5f));

        new GameObject("Origin").AddComponent<Origin>();
        Boat boat = PlayerBoat(true);
        // The camera rides behind the boat.
        Cam(new Vector3(0f, 4f, -12f), new Vector3(0f, 1f, 10f)).transform.SetParent(boat.gameObjectBoat.transform, false);
        GameObject root = new GameObject("CourseManager");
        var cm = root.AddComponent<CourseManager>();
        cm.guiMessageText = Child(Canvas(l.scene, null), "GUIMessageText").AddComponent<GUIMessageText>();
        cm.coursesParent = Child(root, "Courses");
        cm.courses = new Course[l.courses.Length];
        for (int c = 0; c < l.courses.Length; c++)
        {
            CourseDef d = l.courses[c];
            GameObject cgo = Child(cm.coursesParent, "Course " + d.label);
            Course course = cgo.AddComponent<Course>();
            course.courseType = d.type;
            course.leaderBoardName = l.title + " - " + d.label;
            course.buoys = new Buoy[d.pts.Length];
            for (int i = 0; i < d.pts.Length; i++)
                course.buoys[i] = MakeBuoy(cgo, "Buoy" + (i + 1) + "_" + (i == 0 ? "StartFinish" : i % 2 == 1 ? "Red" : "Yellow"), d.pts[i]);
            // The start faces the course 40 m before its first buoy, like WAKE's own starts.
            bool loop = d.type == Course.CourseType.Loop;
            Vector2 away = (loop ? d.pts[0] - d.pts[d.pts.Length - 1] : d.pts[1] - d.pts[0]).normalized, s0 = d.pts[0] - away * 40f;
            course.startPositions = new[] { StartAt(cgo, "StartPosition", new Vector3(s0.x, 0f, s0.y), Mathf.Atan2(away.x, away.y) * Mathf.Rad2Deg) };
            course.SetGUIMessageTextReference(cm.guiMessageText);
            cm.courses[c] = course;
        }
        cm.startPositionsFreeAsTheWind = new StartPosition[l.starts.Length];
        for (int i = 0; i < l.starts.Length; i++)
            cm.startPositionsFreeAsTheWind[i] = StartAt(root, "FreeStart" + (i + 1), new Vector3(l.starts[i].x, 0f, l.starts[i].y), l.starts[i].z);
        boat.PlaceAt(cm.startPositionsFreeAsTheWind[0].transform);
        GameObject ui = Canvas(l.scene + " ESC", null);
        var esc = ui.AddComponent<F1AndESCToggle>();
        esc.ESCObject = Child(ui, "ESC panel");
        esc.ESCObject.SetActive(false);
        new GameObject("SteamLeaderboard").AddComponent<SteamLeaderboardDIDI>();
    }
}

// The loading scene's one job: load the level GameManager.LoadLevel asked for, a frame later.
internal class LevelLoader : MonoBehaviour
{
    void Update() { if (GameManager.pendingLevel != null) { string n = GameManager.pendingLevel; GameManager.pendingLevel = null; SceneManager.LoadScene(n); } }
}
