/*
 * Stores a lap as poses sampled every dt seconds, and returns a pose blended between samples for
 * any lap time. An empty list yields the default all-zero pose.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>Trajectoire d'un tour.</summary>
    public class GhostData
    {
        public string player = "Moi";
        public float lapTime;
        public float dt = 0.1f;
        public readonly List<GhostSample> samples = new List<GhostSample>();

        public GhostSample At(float t)
        {
            if (samples.Count == 0) return default;
            // For example, with dt 0.1 and t 0.25, f is 2.5, a is 2, b is 3 and u is 0.5, giving
            // the midpoint of samples 2 and 3. Past the last sample, a and b both clamp to the
            // last index, so the final pose holds.
            float f = Mathf.Max(0f, t) / dt;
            int a = Mathf.Min(samples.Count - 1, (int)f);
            int b = Mathf.Min(samples.Count - 1, a + 1);
            float u = Mathf.Clamp01(f - a);
            var s0 = samples[a]; var s1 = samples[b];
            return new GhostSample {
                p = Vector3.Lerp(s0.p, s1.p, u),
                yaw = Mathf.LerpAngle(s0.yaw, s1.yaw, u),
                pitch = Mathf.LerpAngle(s0.pitch, s1.pitch, u),
                roll = Mathf.LerpAngle(s0.roll, s1.roll, u)
            };
        }
    }

    /// <summary>Une pose du fantôme : position (relative à l'origine) et angles en degrés.</summary>
    public struct GhostSample
    {
        public Vector3 p;
        public float yaw, pitch, roll;
    }
}
