/*
 * Builds a smooth 2D racing line from the gate waypoints by sampling a Catmull-Rom spline roughly
 * every 3 m, then precomputes cumulative arc length, a curvature per sample and each gate's arc
 * position. Afterwards everything is queried by arc length s: Wrap normalises s, IndexAt finds the
 * sample at or before it, Eval interpolates position and tangent, CurvatureAt reads the stored
 * curvature, and Project searches a window for the nearest s. Build returns null for fewer than
 * two waypoints.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>
    /// Finished, smooth racing line built from the course gates.
    /// Centripetal Catmull-Rom through the gates.
    /// </summary>
    public class RacePath
    {
        /// <summary>
        /// Parallel per-sample lists: pts holds the samples, cum the distance from pts[0] to each
        /// sample, curv its curvature; gateS holds one arc position per waypoint, in waypoint
        /// order.
        /// </summary>
        public readonly List<Vector2> pts = new List<Vector2>();
        public readonly List<float> cum = new List<float>();
        public readonly List<float> curv = new List<float>();
        public readonly List<float> gateS = new List<float>();
        public bool closed;
        public float Length;

        public static RacePath Build(List<Vector2> way, bool closed)
        {
            RacePath p = new RacePath();
            p.closed = closed;
            int n = way.Count;
            if (n < 2) return null;

            int segCount = closed ? n : n - 1;
            for (int i = 0; i < segCount; i++)
            {
                // Open paths clamp the outer neighbours, so the first and last segments reuse
                // their own endpoint as p0 or p3.
                Vector2 p0 = way[closed ? (i - 1 + n) % n : Mathf.Max(0, i - 1)];
                Vector2 p1 = way[i];
                Vector2 p2 = way[(i + 1) % n];
                Vector2 p3 = way[closed ? (i + 2) % n : Mathf.Min(n - 1, i + 2)];
                float seg = Vector2.Distance(p1, p2);
                // One sample per started 3 m, at least 2: a 10 m segment gives 4 samples at t = 0,
                // 0.25, 0.5, 0.75; t = 1 is the next segment's t = 0.
                int samples = Mathf.Max(2, Mathf.CeilToInt(seg / 3f));
                for (int j = 0; j < samples; j++)
                    p.pts.Add(CatmullRom(p0, p1, p2, p3, j / (float)samples));
            }
            // An open path never reaches t = 1 on its last segment, so the final waypoint is
            // appended explicitly.
            if (!closed) p.pts.Add(way[n - 1]);

            float d = 0f;
            for (int i = 0; i < p.pts.Count; i++)
            {
                if (i > 0) d += Vector2.Distance(p.pts[i - 1], p.pts[i]);
                p.cum.Add(d);
            }
            // A closed path also counts the closing stretch from the last sample back to pts[0].
            p.Length = closed ? (d + Vector2.Distance(p.pts[p.pts.Count - 1], p.pts[0])) : d;

            int m = p.pts.Count;
            for (int i = 0; i < m; i++)
            {
                // Neighbours two samples away keep the estimate less sensitive to tiny sample
                // spacing.
                Vector2 a = p.pts[closed ? (i - 2 + m) % m : Mathf.Max(0, i - 2)];
                Vector2 b = p.pts[i];
                Vector2 c = p.pts[closed ? (i + 2) % m : Mathf.Min(m - 1, i + 2)];
                p.curv.Add(Curvature(a, b, c));
            }

            // Searching 0 to the length, with nothing behind 0, covers the whole path once, so each
            // gate gets its best arc position within [0, Length].
            foreach (Vector2 g in way) p.gateS.Add(p.Project(g, 0f, p.Length, 0f));
            return p;
        }

        private static Vector2 CatmullRom(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
        {
            float t2 = t * t, t3 = t2 * t;
            // Uniform Catmull-Rom polynomial: t = 0 returns p1 and t = 1 returns p2.
            return 0.5f * (2f * p1
                         + (-p0 + p2) * t
                         + (2f * p0 - 5f * p1 + 4f * p2 - p3) * t2
                         + (-p0 + 3f * p1 - 3f * p2 + p3) * t3);
        }

        /// <summary>
        /// Inverse circumradius, 4·area/(ab·bc·ca); area2 is twice the area. For (0,0), (1,1),
        /// (2,0): 2·2/(√2·√2·2) = 1, a circle of radius 1. Collinear or coincident points give 0.
        /// </summary>
        private static float Curvature(Vector2 a, Vector2 b, Vector2 c)
        {
            float ab = Vector2.Distance(a, b), bc = Vector2.Distance(b, c), ca = Vector2.Distance(c, a);
            if (ab < 0.01f || bc < 0.01f || ca < 0.01f) return 0f;
            float area2 = Mathf.Abs((b.x - a.x) * (c.y - a.y) - (b.y - a.y) * (c.x - a.x));
            return 2f * area2 / (ab * bc * ca);
        }

        private int IndexAt(float s)
        {
            int lo = 0, hi = cum.Count - 1;
            while (lo < hi)
            {
                // Upper-rounded midpoint so lo always advances; returns the last index with cum ≤
                // s. With cum [0,3,6] and s = 4 the result is 1.
                int mid = (lo + hi + 1) / 2;
                if (cum[mid] <= s) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        public float Wrap(float s)
        {
            if (!closed) return Mathf.Clamp(s, 0f, Length);
            // With Length 100, s = -5 gives -5 % 100 = -5, shifted to 95.
            s %= Length;
            if (s < 0f) s += Length;
            return s;
        }

        public Vector2 Eval(float s, out Vector2 tangent)
        {
            s = Wrap(s);
            int i = IndexAt(s);
            int j = i + 1;
            Vector2 a = pts[i];
            Vector2 b;
            float segStart = cum[i], segLen;
            if (j < pts.Count) { b = pts[j]; segLen = cum[j] - segStart; }
            else if (closed) { b = pts[0]; segLen = Length - segStart; }
            else { b = a; segLen = 0f; tangent = (a - pts[Mathf.Max(0, i - 1)]).normalized; return a; }
            tangent = (b - a).sqrMagnitude > 1e-6f ? (b - a).normalized : Vector2.up;
            if (segLen <= 1e-4f) return a;
            return Vector2.Lerp(a, b, (s - segStart) / segLen);
        }

        public float CurvatureAt(float s) { return curv[IndexAt(Wrap(s))]; }

        /// <summary>
        /// Arc-length position closest to boat position (limited window so it doesn't jump on overlaps).
        /// On an open path, positions outside [0, Length] are skipped.
        /// </summary>
        public float Project(Vector2 p, float s0, float range, float back = -1f)
        {
            if (back < 0) back = range;
            float best = s0; float bestD = float.MaxValue;
            const float step = 2f;
            // Steps of 2 m; ties keep the earliest s. On a closed path the result is not wrapped,
            // so it can fall outside [0, Length].
            for (float s = s0 - back; s <= s0 + range; s += step)
            {
                if (!closed && (s < 0f || s > Length)) continue;
                Vector2 t;
                float d = (Eval(s, out t) - p).sqrMagnitude;
                if (d < bestD) { bestD = d; best = s; }
            }
            return best;
        }
    }
}
