using System;
using UnityEngine;
using UnityEngine.UI;

namespace CircuitCreator
{
    /// <summary>An AI or remote boat on the racing line.</summary>
    public class BotBoat
    {
        public string name;
        public Color color;
        public GameObject go;
        public Rigidbody rb;

        // along-track state (controlled boats)
        public float s;          // arc-length position
        public float speed;      // m/s
        public float lane;       // current lane offset (m)
        public float laneTarget;
        public float laneBase;
        public float vmaxFactor;
        public bool started;
        public bool finished;
        /// <summary>
        /// -1 marks a time not yet set.
        /// </summary>
        public float raceTime = -1f;
        public float finishTime = -1f;

        // physics state (remote boats)
        public Vector2 pos2;
        public float yaw;

        public float Progress { get { return s; } }
    }
}
