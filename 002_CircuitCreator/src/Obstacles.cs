/*
 * Builds water obstacles from Unity primitives, so no asset is needed. Build creates an empty root
 * at the obstacle's X/Z plus off, at height waterY, turned about Y by o.rot. It then adds child
 * boxes, spheres and cylinders according to the kind. Every part's colour goes through Mat, which
 * keeps one Material per Color, cloned from a cube's default material. Footprint and MapColor give
 * each kind a size and a flat colour, separate from the built geometry. Any kind not listed falls
 * back to Mur.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>
    /// Obstacles à poser sur l'eau : rampes, pontons, troncs, bouées…
    /// Construction procédurale (pas d'asset requis).
    /// </summary>
    public static class Obstacles
    {
        /// <summary>
        /// Cache keyed by exact Color value and shared by all obstacles; two colours differing only
        /// slightly get two materials.
        /// </summary>
        private static readonly Dictionary<Color, Material> mats = new Dictionary<Color, Material>();
        private static Material baseMat;

        private static Material Mat(Color c)
        {
            Material m;
            // A destroyed Material compares equal to null in Unity, so such an entry is rebuilt
            // here and overwritten in the cache.
            if (mats.TryGetValue(c, out m) && m != null) return m;
            if (baseMat == null)
            {
                // matériau de base récupéré via une primitive éphémère
                GameObject p = GameObject.CreatePrimitive(PrimitiveType.Cube);
                baseMat = p.GetComponent<Renderer>().sharedMaterial;
                // Destroying the temporary cube removes only the GameObject; baseMat still refers
                // to the default material it used.
                Object.Destroy(p);
            }
            m = new Material(baseMat) { color = c };
            // Only set when the shader exposes this property.
            if (m.HasProperty("_Glossiness")) m.SetFloat("_Glossiness", 0.35f);
            mats[c] = m;
            return m;
        }

        /// <summary>Empreinte (largeur x longueur) de l'obstacle.</summary>
        public static Vector2 Footprint(ObstacleKind k)
        {
            // Width is local X and length is local Z, before rotation; for example, Rampe 8 x 14
            // matches the w and l passed to Ramp in Build.
            switch (k)
            {
                case ObstacleKind.Rampe: return new Vector2(8f, 14f);
                case ObstacleKind.Ponton: return new Vector2(14f, 4f);
                case ObstacleKind.Tronc: return new Vector2(10f, 1.2f);
                case ObstacleKind.GrosseBouee: return new Vector2(3f, 3f);
                case ObstacleKind.LigneBouees: return new Vector2(20f, 1f);
                default: return new Vector2(9f, 22f); // Mur
            }
        }

        /// <summary>
        /// Independent of Build's colours: Ponton is drawn here as (0.75, 0.6, 0.4), while its deck
        /// is built as (0.62, 0.47, 0.3).
        /// </summary>
        public static Color MapColor(ObstacleKind k)
        {
            switch (k)
            {
                case ObstacleKind.Rampe: return Theme.Orange;
                case ObstacleKind.Ponton: return new Color(0.75f, 0.6f, 0.4f);
                case ObstacleKind.Tronc: return new Color(0.55f, 0.35f, 0.2f);
                case ObstacleKind.GrosseBouee: return Theme.Red;
                case ObstacleKind.LigneBouees: return Color.white;
                default: return new Color(0.6f, 0.65f, 0.7f);
            }
        }

        /// <summary>Construit un obstacle à (x, waterY, z), tourné de `rot` degrés.</summary>
        public static GameObject Build(ObstacleData o, Transform parent, float waterY, Vector3 off)
        {
            // kind is stored as an integer; a value with no enum name appears as its number here
            // and is built as a Mur by the default branch.
            GameObject root = new GameObject("Obstacle_" + ((ObstacleKind)o.kind));
            root.transform.SetParent(parent, false);
            // Setting the world position after parenting puts the obstacle at an absolute spot
            // whatever the parent's transform.
            root.transform.position = new Vector3(o.x + off.x, waterY, o.z + off.z);
            root.transform.rotation = Quaternion.Euler(0f, o.rot, 0f);

            switch ((ObstacleKind)o.kind)
            {
                case ObstacleKind.Rampe:
                    Ramp(root.transform, 8f, 14f, -0.7f, 2.4f);
                    break;
                case ObstacleKind.Ponton:
                    Box(root.transform, new Vector3(0f, 0.15f, 0f), new Vector3(14f, 1.1f, 4f), new Color(0.62f, 0.47f, 0.3f));
                    // Three posts at x = -6, 0 and 6, at z = 1.7 near the deck's long edge
                    // (half-depth 2), with no collider.
                    for (int i = -1; i <= 1; i++)
                        Cyl(root.transform, new Vector3(i * 6f, 0.9f, 1.7f), 0.15f, 1.4f, new Color(0.35f, 0.25f, 0.18f), false);
                    break;
                case ObstacleKind.Tronc:
                    // The cylinder keeps its collider; rolling it 90° about Z lays its 10-unit
                    // length along X, matching the 10 x 1.2 footprint.
                    GameObject trunk = Cyl(root.transform, new Vector3(0f, 0.05f, 0f), 0.6f, 10f, new Color(0.42f, 0.28f, 0.16f), true);
                    trunk.transform.localRotation = Quaternion.Euler(0f, 0f, 90f); // couché
                    break;
                case ObstacleKind.GrosseBouee:
                    Sphere(root.transform, new Vector3(0f, 0.4f, 0f), 2.8f, Theme.Red);
                    Cyl(root.transform, new Vector3(0f, 0.9f, 0f), 1.45f, 0.35f, Color.white, false);
                    break;
                case ObstacleKind.LigneBouees:
                    // Seven balls at x = -9 to 9 in steps of 3, yellow for even i and white for
                    // odd; with 0.9 diameter they span about 18.9 of the 20-unit footprint.
                    for (int i = 0; i < 7; i++) Sphere(root.transform, new Vector3(-9f + i * 3f, 0.2f, 0f), 0.9f, i % 2 == 0 ? Theme.Yellow : Color.white);
                    break;
                default: // Mur
                    Box(root.transform, new Vector3(0f, 0.6f, 0f), new Vector3(9f, 2.2f, 22f), new Color(0.45f, 0.5f, 0.55f));
                    // White block raised on the wall's -Z end.
                    Box(root.transform, new Vector3(0f, 2.2f, -8f), new Vector3(7f, 1.4f, 4f), Color.white);
                    break;
            }
            return root;
        }

        private static GameObject Box(Transform p, Vector3 pos, Vector3 size, Color c)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.transform.SetParent(p, false);
            g.transform.localPosition = pos;
            g.transform.localScale = size;
            g.GetComponent<Renderer>().sharedMaterial = Mat(c);
            return g;
        }

        private static GameObject Sphere(Transform p, Vector3 pos, float d, Color c)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            g.transform.SetParent(p, false);
            g.transform.localPosition = pos;
            g.transform.localScale = Vector3.one * d;
            g.GetComponent<Renderer>().sharedMaterial = Mat(c);
            return g;
        }

        private static GameObject Cyl(Transform p, Vector3 pos, float radius, float length, Color c, bool collider)
        {
            GameObject g = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            g.transform.SetParent(p, false);
            g.transform.localPosition = pos;
            // The cylinder primitive has radius 0.5 and height 2, so the X/Z scale is radius*2 and
            // the Y scale is length/2.
            g.transform.localScale = new Vector3(radius * 2f, length / 2f, radius * 2f);
            g.GetComponent<Renderer>().sharedMaterial = Mat(c);
            if (!collider) Object.Destroy(g.GetComponent<Collider>());
            return g;
        }

        /// <summary>Rampe : surface plane selon Z (longueur l), orientée vers +Z (le bateau la prend par l'arrière).</summary>
        private static void Ramp(Transform p, float w, float l, float yLow, float yHigh)
        {
            float dy = yHigh - yLow;
            float len = Mathf.Sqrt(l * l + dy * dy);
            // Negative X rotation lifts the +Z end. With Build's values, dy = 3.1, len ≈ 14.34 and
            // the slope is about 12.5°.
            Quaternion rot = Quaternion.Euler(-(Mathf.Atan2(dy, l) * Mathf.Rad2Deg), 0f, 0f);
            Vector3 center = new Vector3(0f, (yLow + yHigh) / 2f, 0f);
            // The 0.6-thick box is moved down 0.3 along its tilted up axis, so its top face lies
            // on the line from yLow to yHigh.
            GameObject surf = Box(p, center - rot * Vector3.up * 0.3f, new Vector3(w, 0.6f, len), Theme.Orange);
            surf.name = "Rampe";
            surf.transform.localRotation = rot;

            // bandes blanches
            for (int i = 0; i < 3; i++)
            {
                float f = 0.25f + i * 0.25f;
                // f = 0.25, 0.5, 0.75 places stripes at z = -3.5, 0 and 3.5 for l = 14, raised
                // 0.02 so they sit just above the surface.
                Vector3 pos = new Vector3(0f, yLow + dy * f + 0.02f, -l / 2f + l * f);
                GameObject s = GameObject.CreatePrimitive(PrimitiveType.Cube);
                Object.Destroy(s.GetComponent<Collider>());
                s.transform.SetParent(p, false);
                s.transform.localPosition = pos;
                s.transform.localRotation = rot;
                s.transform.localScale = new Vector3(w * 0.98f, 0.04f, 0.6f);
                s.GetComponent<Renderer>().sharedMaterial = Mat(Color.white);
            }
            // piliers latéraux discrets
            Box(p, new Vector3(-w / 2f - 0.4f, -0.1f, 0f), new Vector3(0.8f, 0.8f, l), new Color(0.2f, 0.2f, 0.25f));
            // Side rails sit just outside the ramp width, at x = ±4.4 for w = 8, and run its full
            // flat length l.
            Box(p, new Vector3(w / 2f + 0.4f, -0.1f, 0f), new Vector3(0.8f, 0.8f, l), new Color(0.2f, 0.2f, 0.25f));
        }
    }
}
