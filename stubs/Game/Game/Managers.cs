// Stand-in for the game's managers and menus (GameManager, LocationAndCourseAbstract,
// LocationAndCourseManager, ControllerSetup, F1AndESCToggle, the garage's mouse behaviours, the
// terrain helpers, DInputTodd): the fields WAKE reads and the little behaviour the jobs rest on.
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

public enum CourseMode { FreeRide, Course }
public enum ActiveScene { LotusLake, GlenCanyon }
public enum WaterSprayLevel { None, Light, Heavy }

public static class GameManager
{
    public static string lastHullDesignerSceneName = "HullDesignerVeeBottomOutboard";
    public static string selectSceneWater = "DriveItLotusLake";
    public static bool playerBoatTypeHasChanged, riftMode;
    public static bool isMetric, lateralAccelMeterActive, reflectionProbeActive, telemetryOutputActive, FFBMechanical;
    public static WaterSprayLevel waterSprayLevel;
    public static float wheelRotationRangeDegrees, wheelRotationRangeDegreesMaxAllowed = 900f;
    internal static string pendingLevel;

    // The game's toggles live in PlayerPrefs: read once at start, written by SaveTogglesToPlayerPrefs.
    static GameManager()
    {
        isMetric = PlayerPrefs.GetInt("isMetric", 1) == 1;
        lateralAccelMeterActive = PlayerPrefs.GetInt("lateralAccelMeterActive", 0) == 1;
        reflectionProbeActive = PlayerPrefs.GetInt("reflectionProbeActive", 1) == 1;
        telemetryOutputActive = PlayerPrefs.GetInt("telemetryOutputActive", 0) == 1;
        FFBMechanical = PlayerPrefs.GetInt("FFBMechanical", 0) == 1;
        waterSprayLevel = (WaterSprayLevel)PlayerPrefs.GetInt("waterSprayLevel", 2);
        wheelRotationRangeDegrees = PlayerPrefs.GetFloat("wheelRotationRangeDegrees", 540f);
    }

    public static void SaveTogglesToPlayerPrefs()
    {
        PlayerPrefs.SetInt("isMetric", isMetric ? 1 : 0);
        PlayerPrefs.SetInt("lateralAccelMeterActive", lateralAccelMeterActive ? 1 : 0);
        PlayerPrefs.SetInt("reflectionProbeActive", reflectionProbeActive ? 1 : 0);
        PlayerPrefs.SetInt("telemetryOutputActive", telemetryOutputActive ? 1 : 0);
        PlayerPrefs.SetInt("FFBMechanical", FFBMechanical ? 1 : 0);
        PlayerPrefs.SetInt("waterSprayLevel", (int)waterSprayLevel);
        PlayerPrefs.SetFloat("wheelRotationRangeDegrees", wheelRotationRangeDegrees);
        PlayerPrefs.Save();
    }

    // Every level goes through the loading scene, which loads the pending level next.
    public static void LoadLevel(string name)
    {
        pendingLevel = name;
        SceneManager.LoadScene(GameScenes.Loading);
    }
}

// What the garage's menu chose: the lake, the mode, the start or course per lake, the laps.
public static class LocationAndCourseAbstract
{
    public static ActiveScene activeScene;
    public static CourseMode courseMode;
    public static int lotusFreeStartIndex, glenFreeStartIndex, lotusCourseIndex, glenCourseIndex;
    public static int numberOfLapsToRun = 3;
}

// The garage's lake and course chooser (uGUI toggles and preview images).
public class LocationAndCourseManager : MonoBehaviour
{
    public Toggle[] toggleSelectCourseLotusLake, toggleSelectCourseGlenCanyon;
    public Toggle[] toggleStartPositionsLotusLake, toggleStartPositionsGlenCanyon;
    public GameObject[] gameObjectsImagesCoursesLotusLake, gameObjectsImagesCoursesGlenCanyon;
    public GameObject gameObjectsImagesFreeLotusLake, gameObjectsImagesFreeGlenCanyon;
}

public class GUICourseType : MonoBehaviour { public Course.CourseType courseMode; }

public class ControllerSetup : MonoBehaviour
{
    public void ClickHullDesigner() { GameManager.LoadLevel(GameManager.lastHullDesignerSceneName); }
}

// Esc on a lake opens or closes the game's own options panel (ESCObject).
public class F1AndESCToggle : MonoBehaviour
{
    public GameObject ESCObject;
    private bool ScreenOpenESC, ScreenOpenESCTemp;

    void Update()
    {
        if (!Input.GetKeyDown(KeyCode.Escape)) return;
        ScreenOpenESC = !ScreenOpenESC;
        ScreenOpenESCTemp = ScreenOpenESC;
        if (ESCObject != null) ESCObject.SetActive(ScreenOpenESC);
        UpdateGUI();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGUI() { Cursor.visible = ScreenOpenESC; }

    // The panel is uGUI in the game; drawn here with IMGUI so the screen command shows it.
    void OnGUI()
    {
        if (ESCObject != null && ESCObject.activeSelf)
            GUI.Box(new Rect(Screen.width / 2f - 300f, 200f, 600f, 500f), "OPTIONS (game)", GUI.skin.box);
    }
}

// Garage and terrain behaviours WAKE only switches off.
public class MouseDragObject : MonoBehaviour { }
public class CameraMouseOrbit : MonoBehaviour { }
public class TerrainOccluderManager : MonoBehaviour { }
public class MultiTerrainBoost : MonoBehaviour { }

// The game's DirectInput wrapper: no joystick here, no throttle axis assigned.
public static class DInputTodd
{
    public class Axis { public bool assigned; }
    public static string[] joyNames = new string[0];
    public static Axis controllerAxisThrottle;
}

public static class MapView { public static float engineMaxRPM = 6000f; }
