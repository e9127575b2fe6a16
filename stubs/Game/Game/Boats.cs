// Stand-in for the game's boats (Boat and its hull subclasses, BoatController, PlayerDrivingControls,
// Engine): the player's boat data WAKE reads, and a plain boat that moves each frame from the
// driver's inputs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// The game's list of boats in the scene; the player's is at playerBoatListIndex.
public class Boat
{
    public static List<Boat> boatDataListNew = new List<Boat>();
    public static int playerBoatListIndex;
    public GameObject gameObjectBoat;
    public Rigidbody rigidBodyBoat;
    // Paint zones (WAKE's liveries read them by name).
    public Material matBoatBottom, matBoatBowCover, matBoatTransomOuter, matBoatInner, matBoatTransomInner,
        matBoatDashboard, matSeats, matOutboardEngine, matShirts;

    internal static Boat Player
    {
        get
        {
            if (boatDataListNew.Count == 0) return null;
            Boat b = boatDataListNew[Mathf.Clamp(playerBoatListIndex, 0, boatDataListNew.Count - 1)];
            return b != null && b.gameObjectBoat != null ? b : null;
        }
    }

    // Puts the boat at a start, still, and remembers it as the place Space brings it back to.
    internal void PlaceAt(Transform start)
    {
        gameObjectBoat.transform.position = start.position;
        gameObjectBoat.transform.rotation = Quaternion.Euler(0f, start.eulerAngles.y, 0f);
        if (rigidBodyBoat != null) { rigidBodyBoat.velocity = Vector3.zero; rigidBodyBoat.angularVelocity = Vector3.zero; }
        BoatController c = gameObjectBoat.GetComponent<BoatController>();
        if (c != null) c.start = start;
    }
}

public class VeeBottomOutboardBoat : Boat { }
public class TunnelBoat : Boat { }

public class Engine : MonoBehaviour { public float rpm; }

// Moves the boat on the water (y = 0) from the driver's inputs, plainly: throttle sets the
// speed, steering the turn rate, trim a little top speed.
public class BoatController : MonoBehaviour
{
    public struct DriverInputs { public float throttleSetting, steeringAngle, engineTrimSetting; }
    internal Transform start;
    internal DriverInputs last;

    void Update()
    {
        if (Input.GetKeyDown(KeyCode.Space) && start != null && Boat.Player != null) Boat.Player.PlaceAt(start);
        PlayerDrivingControls pdc = GetComponent<PlayerDrivingControls>();
        if (pdc == null) return;
        DriverInputs i = last = pdc.GetDriverInputs();
        Rigidbody rb = GetComponent<Rigidbody>();
        Engine e = GetComponent<Engine>();
        float dt = Time.deltaTime, thr = Mathf.Clamp01(i.throttleSetting);
        if (e != null) e.rpm = Mathf.MoveTowards(e.rpm, 800f + thr * 5200f, 6000f * dt);
        if (rb == null || dt <= 0f) return;
        // Speed is read back from the body each frame, so a boat stopped by someone else stays stopped.
        float speed = Mathf.Max(0f, Vector3.Dot(rb.velocity, transform.forward));
        float target = thr * 22f * (0.9f + 0.2f * Mathf.Clamp01(i.engineTrimSetting));
        speed = Mathf.MoveTowards(speed, target, (target > speed ? 5f : 3f) * dt);
        float yaw = transform.eulerAngles.y + Mathf.Clamp(i.steeringAngle, -1f, 1f) * 90f * Mathf.Clamp01(0.2f + speed / 10f) * dt;
        transform.rotation = Quaternion.Euler(0f, yaw, 0f);
        transform.position = new Vector3(transform.position.x, 0f, transform.position.z);
        rb.velocity = transform.forward * speed;
        rb.angularVelocity = Vector3.zero;
    }
}

// The player's controls: no joystick here, so neutral inputs unless something (WAKE) changes them.
public class PlayerDrivingControls : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public BoatController.DriverInputs GetDriverInputs()
    {
        return new BoatController.DriverInputs { engineTrimSetting = 0.5f };
    }
}
