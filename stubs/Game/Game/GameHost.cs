// Stand-in for what a player sees of the game's state: one line for the host's `state` command
// (boat, speed, course and timer, the game's records, its message line).
using System.Globalization;
using System.Linq;
using UnityEngine;

internal static class GameHost
{
    static string F(float v) { return v.ToString("0.00", CultureInfo.InvariantCulture); }

    internal static string State()
    {
        Boat b = Boat.Player;
        string s = "boat=none";
        if (b != null)
        {
            Vector3 p = b.gameObjectBoat.transform.position;
            float speed = b.rigidBodyBoat != null ? b.rigidBodyBoat.velocity.magnitude : 0f;
            Engine e = b.gameObjectBoat.GetComponent<Engine>();
            BoatController c = b.gameObjectBoat.GetComponent<BoatController>();
            s = "boat=" + F(p.x) + "," + F(p.y) + "," + F(p.z) + " yaw=" + F(b.gameObjectBoat.transform.eulerAngles.y) + " speed=" + F(speed)
                + " rpm=" + (e != null ? F(e.rpm) : "-")
                + (c != null ? " throttle=" + F(c.last.throttleSetting) + " steer=" + F(c.last.steeringAngle) + " trim=" + F(c.last.engineTrimSetting) : "");
            // What the player would see of the boat with a 3D view: its paint, finish and stickers.
            Material m = b.matBoatBottom;
            s += " hull=#" + ColorUtility.ToHtmlStringRGB(m.color) + " deck=#" + ColorUtility.ToHtmlStringRGB(b.matBoatBowCover.color)
                + " gloss=" + F(m.GetFloat("_Glossiness")) + " metal=" + F(m.GetFloat("_Metallic"))
                + " decals=" + b.gameObjectBoat.GetComponentsInChildren<Transform>(true).Count(t => t.name.StartsWith("WAKE_Decal"));
        }
        Camera cam = Camera.main;
        if (cam != null) s += " cam=" + F(cam.transform.position.x) + "," + F(cam.transform.position.y) + "," + F(cam.transform.position.z);
        CourseManager cm = CourseManager.staticCourseManager;
        if (cm != null)
        {
            Course co = cm.currentCourse;
            CourseTimer t = co != null ? co.courseTimer : null;
            s += " course=" + (co == null ? "none" : co.name) + (t == null ? "" : " state=" + t.raceState + " lap=" + t.currentLap + "/" + t.numberOfLapsToRun
                + " buoy=" + (co.buoyTrackerIndex + 1) + "/" + co.buoys.Length + " timer=" + F((float)t.timerLap) + " race=" + F((float)t.timerRace)
                + " best=" + (t.timeBestLap < 9999999d ? F((float)t.timeBestLap) : "-"))
                + " arrows=" + (CourseManager.helperArrowsOn ? "on" : "off");
            F1AndESCToggle esc = Object.FindObjectOfType<F1AndESCToggle>();
            if (esc != null) s += " esc=" + (esc.ESCObject.activeSelf ? "open" : "closed");
            // What the player would see of the course on the water: its buoys, start and other pieces.
            if (co != null) s += " parts=" + string.Join(",", Enumerable.Range(0, co.transform.childCount).Select(i => co.transform.GetChild(i).name).ToArray());
        }
        // What the player would see of the ambience and display: field of view, sun (elevation/intensity),
        // ambient intensity, fog density, volume (listener/FMOD bus), frame-rate limit and vsync.
        Light sun = RenderSettings.sun != null ? RenderSettings.sun : Object.FindObjectsOfType<Light>().FirstOrDefault(l => l.type == LightType.Directional);
        Camera view = Camera.main;
        float bus; FMODUnity.RuntimeManager.GetBus("bus:/").getVolume(out bus);
        s += " view=fov:" + (view != null ? F(view.fieldOfView) : "-") + ",sun:" + (sun != null ? F(sun.transform.eulerAngles.x) + "/" + F(sun.intensity) : "-")
            + ",ambient:" + F(RenderSettings.ambientIntensity) + ",fog:" + (RenderSettings.fog ? RenderSettings.fogDensity.ToString("0.0000", CultureInfo.InvariantCulture) : "off")
            + ",vol:" + F(AudioListener.volume) + "/" + F(bus) + ",fps:" + Application.targetFrameRate + ",vsync:" + QualitySettings.vSyncCount;
        s += " records=" + string.Join(";", CourseManager.Records.Select(kv => kv.Key + ":" + F(kv.Value)).ToArray());
        if (cm != null && cm.guiMessageText != null && cm.guiMessageText.Showing) s += " msg=\"" + cm.guiMessageText.text.Replace("\n", " | ") + "\"";
        return s;
    }
}
