using System;
using System.Collections.Generic;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>One object placed around the circuit.</summary>
    [Serializable]
    public class ObstacleData
    {
        public int kind;
        public float x;
        public float z;
        public float rot;

        public ObstacleData Clone() { return (ObstacleData)MemberwiseClone(); }
    }

    /// <summary>
    /// Everything we save for one circuit: where the gates are and what each of them is,
    /// whether it's a lap course or a point-to-point, and the objects scattered around it.
    /// </summary>
    [Serializable]
    public class CircuitData
    {
        public string name = "Mon circuit";
        /// <summary>Scene the circuit was made in. Circuits are only offered for the lake they belong to.</summary>
        public string scene = "";
        /// <summary>0 = lap course, 1 = point to point.</summary>
        public int type;
        public int laps = 3;
        /// <summary>One XZ position per gate, in game units.</summary>
        public List<Vector2> gates = new List<Vector2>();
        /// <summary>Parallel to <see cref="gates"/>: 0 yellow buoy, 1 red buoy, 2 finish gate.</summary>
        public List<int> kinds = new List<int>();
        public List<ObstacleData> obstacles = new List<ObstacleData>();
        /// <summary>Our own best times.</summary>
        public float bestLap;
        public float bestTotal;

        public bool IsLoop { get { return type == 0; } }

        public static readonly string[] KindNames = {
            "Bouée jaune", "Bouée rouge", "Porte"
        };
        public static readonly string[] ObstacleNames = {
            "Rampe de saut", "Ponton", "Tronc", "Grosse bouée", "Ligne de bouées", "Barge"
        };

        public GateKind KindAt(int i)
        {
            // A stored kind outside 0..2 is clamped rather than rejected, so a hand-edited file
            // still yields a valid gate kind.
            if (kinds != null && i >= 0 && i < kinds.Count) return (GateKind)Mathf.Clamp(kinds[i], 0, 2);
            // Default layout: first gate (and a point-to-point's last) is the finish, the rest are yellow.
            if (i == 0) return GateKind.Porte;
            // Only reached when kinds is shorter than gates; a loop's last gate stays yellow
            // because the start gate closes it.
            if (!IsLoop && i == gates.Count - 1) return GateKind.Porte;
            return GateKind.BoueeJaune;
        }

        /// <summary>
        /// Keeps kinds exactly as long as gates: missing entries are filled (finish gate first,
        /// yellow after) and extras dropped from the end.
        /// </summary>
        public void FixKinds()
        {
            if (kinds == null) kinds = new List<int>();
            while (kinds.Count < gates.Count) kinds.Add(kinds.Count == 0 ? (int)GateKind.Porte : (int)GateKind.BoueeJaune);
            while (kinds.Count > gates.Count) kinds.RemoveAt(kinds.Count - 1);
        }

        public void AddGate(Vector2 p, int insertAt = -1)
        {
            FixKinds();
            // Only the very first gate of an empty circuit becomes the finish gate; later gates
            // default to yellow wherever they are inserted.
            int kind = gates.Count == 0 ? (int)GateKind.Porte : (int)GateKind.BoueeJaune;
            // Out-of-range positions, including the default -1, append at the end instead of
            // throwing.
            if (insertAt < 0 || insertAt > gates.Count) { gates.Add(p); kinds.Add(kind); return; }
            gates.Insert(insertAt, p);
            kinds.Insert(insertAt, kind);
        }

        public void RemoveGate(int i)
        {
            // Syncing first keeps the two parallel RemoveAt calls from going out of step.
            FixKinds();
            if (i < 0 || i >= gates.Count) return;
            gates.RemoveAt(i);
            kinds.RemoveAt(i);
        }

        /// <summary>Total length of the drawn line.</summary>
        public float Length()
        {
            float len = 0;
            for (int i = 0; i < gates.Count - 1; i++) len += Vector2.Distance(gates[i], gates[i + 1]);
            // The closing segment is only added with three or more gates; with two, the loop would
            // retrace the same line.
            if (IsLoop && gates.Count > 2) len += Vector2.Distance(gates[gates.Count - 1], gates[0]);
            return len;
        }

        public CircuitData Clone()
        {
            // MemberwiseClone shares the lists, so each is replaced with its own copy; obstacles
            // are cloned one by one so edits to the copy never reach the original.
            CircuitData c = (CircuitData)MemberwiseClone();
            c.gates = new List<Vector2>(gates);
            // A null kinds list becomes an empty one in the copy.
            c.kinds = new List<int>(kinds ?? new List<int>());
            c.obstacles = new List<ObstacleData>();
            if (obstacles != null) foreach (var o in obstacles) c.obstacles.Add(o.Clone());
            return c;
        }
    }

    /// <summary>Sorte de bouée, dans l'ordre de CircuitData.KindNames.</summary>
    public enum GateKind { BoueeJaune = 0, BoueeRouge = 1, Porte = 2 }

    /// <summary>Sorte d'obstacle, dans l'ordre de CircuitData.ObstacleNames.</summary>
    public enum ObstacleKind { Rampe, Ponton, Tronc, GrosseBouee, LigneBouees, Barge }
}
