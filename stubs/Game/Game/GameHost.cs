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
        }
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
        }
        s += " records=" + string.Join(";", CourseManager.Records.Select(kv => kv.Key + ":" + F(kv.Value)).ToArray());
        if (cm != null && cm.guiMessageText != null && cm.guiMessageText.Showing) s += " msg=\"" + cm.guiMessageText.text.Replace("\n", " | ") + "\"";
        return s;
    }
}
