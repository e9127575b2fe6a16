// Stand-in for the game's courses (CourseManager, Course, CourseTimer, Buoy, GateCollide,
// StartPosition, GUIMessageText, SteamLeaderboardDIDI, Origin): a lake's official courses of buoys,
// a course that times the player through its buoys, the game's own records and lap messages.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class StartPosition : MonoBehaviour { }
public class GateCollide : MonoBehaviour { }
public class Buoy : MonoBehaviour { public bool autoAlign; }

// The lake's world shift (never shifted here: the lakes are small).
public class Origin : MonoBehaviour
{
    public Vector3 deltaMoveAccumulated;
    public GameObject[] gameObjectsToTranslate = new GameObject[0];
}

public class CourseTimer
{
    public enum RaceState { NotStarted, InLap, Finished }
    public RaceState raceState;
    public double timerLap, timerRace, timerStartRace, timeBestLap = 9999999d;
    public int currentLap, numberOfLapsToRun = 1;
    internal float topSpeed;
}

// The lake's course manager: its official courses, free-ride starts and message text. It starts
// the chosen official course in the official mode.
public class CourseManager : MonoBehaviour
{
    public static CourseManager staticCourseManager;
    public static bool helperArrowsOn = true;
    // The game's records (what SubmitLapTime/SubmitTopSpeed keep), per leaderboard name.
    internal static readonly Dictionary<string, float> Records = new Dictionary<string, float>();
    public Course[] courses;
    public Course currentCourse;
    public GameObject coursesParent;
    public StartPosition[] startPositionsFreeAsTheWind;
    public GUIMessageText guiMessageText;

    void Awake() { staticCourseManager = this; }

    void Start()
    {
        Boat boat = Boat.Player;
        bool glen = LocationAndCourseAbstract.activeScene == ActiveScene.GlenCanyon;
        if (LocationAndCourseAbstract.courseMode == CourseMode.Course && courses.Length > 0)
        {
            currentCourse = courses[Mathf.Clamp(glen ? LocationAndCourseAbstract.glenCourseIndex : LocationAndCourseAbstract.lotusCourseIndex, 0, courses.Length - 1)];
            currentCourse.Init();
        }
        else if (boat != null && startPositionsFreeAsTheWind.Length > 0)
            boat.PlaceAt(startPositionsFreeAsTheWind[Mathf.Clamp(glen ? LocationAndCourseAbstract.glenFreeStartIndex : LocationAndCourseAbstract.lotusFreeStartIndex, 0, startPositionsFreeAsTheWind.Length - 1)].transform);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitLapTime(string board, float seconds)
    {
        float best;
        if (!Records.TryGetValue(board + ".lap", out best) || seconds < best) Records[board + ".lap"] = seconds;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitTopSpeed(string board, float metresPerSecond)
    {
        float best;
        if (!Records.TryGetValue(board + ".top", out best) || metresPerSecond > best) Records[board + ".top"] = metresPerSecond;
    }
}

public class Course : MonoBehaviour
{
    public enum CourseType { Loop, PointToPoint, Slalom, newspaper }
    public CourseType courseType;
    public string leaderBoardName = "";
    public Buoy[] buoys;
    public StartPosition[] startPositions;
    public CourseTimer courseTimer;
    public int buoyTrackerIndex;
    internal bool helperArrowShown;
    GUIMessageText messageText;
    const float PassRadius = 12f;

    public void SetGUIMessageTextReference(GUIMessageText t) { messageText = t; }
    public void SetHelperArrowState(bool on) { helperArrowShown = on; }

    // Starts a fresh race: boat on the start, timer waiting for the first buoy.
    public void Init()
    {
        courseTimer = new CourseTimer { numberOfLapsToRun = courseType == CourseType.Loop ? Mathf.Max(1, LocationAndCourseAbstract.numberOfLapsToRun) : 1 };
        buoyTrackerIndex = 0;
        helperArrowShown = CourseManager.helperArrowsOn;
        if (messageText == null && CourseManager.staticCourseManager != null) messageText = CourseManager.staticCourseManager.guiMessageText;
        Boat boat = Boat.Player;
        if (boat != null && startPositions != null && startPositions.Length > 0 && startPositions[0] != null) boat.PlaceAt(startPositions[0].transform);
        if (messageText != null) messageText.ShowMessage("Pass the first buoy to start the timer", 4f);
    }

    void Update()
    {
        CourseManager cm = CourseManager.staticCourseManager;
        if (cm == null || cm.currentCourse != this || courseTimer == null || buoys == null || buoys.Length == 0) return;
        // The game's helper-arrow key, on its own courses.
        if (Input.GetKeyDown(KeyCode.F9) && System.Array.IndexOf(cm.courses, this) >= 0)
            SetHelperArrowState(CourseManager.helperArrowsOn = !CourseManager.helperArrowsOn);
        CourseTimer t = courseTimer;
        Boat boat = Boat.Player;
        if (boat == null || t.raceState == CourseTimer.RaceState.Finished) return;
        float dt = Time.deltaTime;
        if (t.raceState == CourseTimer.RaceState.NotStarted) t.timerStartRace += dt;
        else
        {
            t.timerLap += dt; t.timerRace += dt;
            if (boat.rigidBodyBoat != null) t.topSpeed = Mathf.Max(t.topSpeed, boat.rigidBodyBoat.velocity.magnitude);
        }
        int i = Mathf.Clamp(buoyTrackerIndex, 0, buoys.Length - 1);
        if (buoys[i] == null) return;
        Vector3 d = buoys[i].transform.position - boat.gameObjectBoat.transform.position;
        if (new Vector2(d.x, d.z).magnitude > PassRadius) return;
        bool last = courseType == CourseType.Loop ? i == 0 : i == buoys.Length - 1;
        if (t.raceState == CourseTimer.RaceState.NotStarted)
        {
            t.raceState = CourseTimer.RaceState.InLap;
            t.timerLap = t.timerRace = 0d; t.currentLap = 1; t.topSpeed = 0f;
            buoyTrackerIndex = 1 % buoys.Length;
        }
        else if (!last) buoyTrackerIndex = (i + 1) % buoys.Length;
        else LapDone(t, cm);
    }

    // A lap ends: records, the lap message, then the next lap or the finish.
    void LapDone(CourseTimer t, CourseManager cm)
    {
        float lap = (float)t.timerLap;
        if (lap < t.timeBestLap) t.timeBestLap = lap;
        string board = string.IsNullOrEmpty(leaderBoardName) ? name : leaderBoardName;
        cm.SubmitLapTime(board, lap);
        cm.SubmitTopSpeed(board, t.topSpeed);
        bool done = t.currentLap >= t.numberOfLapsToRun;
        string text = "Lap " + t.currentLap + "/" + t.numberOfLapsToRun + ": " + Clock(lap) + "   best " + Clock((float)t.timeBestLap)
            + (done ? "\nFinished! Total " + Clock((float)t.timerRace) : "");
        SteamLeaderboardDIDI lb = FindObjectOfType<SteamLeaderboardDIDI>();
        if (lb != null) lb.SetLapDataString(text, 6f);
        if (done) { t.raceState = CourseTimer.RaceState.Finished; return; }
        t.currentLap++;
        t.timerLap = 0d;
        buoyTrackerIndex = 1 % buoys.Length;
    }

    internal static string Clock(float s) { return (int)(s / 60f) + ":" + (s % 60f).ToString("00.00", System.Globalization.CultureInfo.InvariantCulture); }
}

// The game's message line (a uGUI text in the game; drawn with IMGUI here so the screen shows it).
public class GUIMessageText : MonoBehaviour
{
    internal string text;
    internal float until;

    public void ShowMessage(string message, float seconds) { text = message; until = Time.realtimeSinceStartup + seconds; }
    internal bool Showing { get { return text != null && Time.realtimeSinceStartup < until; } }

    void OnGUI()
    {
        if (Showing) GUI.Label(new Rect(Screen.width / 2f - 400f, 140f, 800f, 80f), text, GUI.skin.label);
    }
}

// The game's Steam leaderboard: the lap text is shown on the lake's message line.
public class SteamLeaderboardDIDI : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLapDataString(string lapDataString, float messageDuration)
    {
        CourseManager cm = CourseManager.staticCourseManager;
        if (cm != null && cm.guiMessageText != null) cm.guiMessageText.ShowMessage(lapDataString, messageDuration);
    }
}
