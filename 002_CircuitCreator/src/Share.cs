/*
 * Converts a circuit, an optional world place and an optional ghost into a compact byte stream,
 * and into a "WAKE-" plus Base64 text for chat. Encode and Decode frame the stream with a magic
 * byte and a version, and call WriteCircuit/ReadCircuit and WriteGhost/ReadGhost, which Ghosts
 * also uses for its files. Ghost positions are stored as centimetre steps and angles as single
 * bytes. CopyCircuit builds a pack and places its code on the clipboard. FromCode extracts a code
 * from pasted text, and Import stores the received circuit, place and friend ghost without
 * overwriting a different layout of the same name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

using UnityEngine;

namespace CircuitCreator
{
    /// Encodage compact des circuits, des fantômes et des lieux → chaîne « WAKE-… » à envoyer par chat.
    public static class Share
    {
        public const string Prefix = "WAKE-";
        /// <summary>
        /// First byte of every stream; Decode rejects any other value.
        /// </summary>
        private const byte Magic = 0x57;     // 'W'
        /// <summary>
        /// Decode accepts this version or lower and rejects higher ones.
        /// </summary>
        private const byte Version = 1;

        // ----------------------------------------------------------------------------------- encodage

        public static byte[] Encode(SharePack pack)
        {
            using (MemoryStream ms = new MemoryStream())
            using (BinaryWriter w = new BinaryWriter(ms))
            {
                w.Write(Magic); w.Write(Version);

                WriteCircuit(w, pack.circuit);

                // Each optional block is preceded by a presence flag, and Decode reads them in
                // this same order.
                w.Write(pack.place != null);
                if (pack.place != null)
                {
                    w.Write(pack.place.name ?? "");
                    w.Write(pack.place.lat);
                    w.Write(pack.place.lon);
                    w.Write(pack.place.sizeKm);
                    w.Write(pack.place.waterOffset);
                }

                // A ghost is written only with at least two samples; WriteGhost itself needs at
                // least one for its anchor.
                bool hasGhost = pack.ghost != null && pack.ghost.samples.Count > 1;
                w.Write(hasGhost);
                if (hasGhost) WriteGhost(w, pack.ghost);

                w.Flush();
                return ms.ToArray();
            }
        }

        public static void WriteCircuit(BinaryWriter w, CircuitData c)
        {
            c.FixKinds();
            w.Write(c.name ?? ""); w.Write(c.scene ?? "");
            w.Write((byte)c.type);
            // Laps are clamped to 1..99 so they fit in one byte.
            w.Write((byte)Mathf.Clamp(c.laps, 1, 99));

            w.Write((ushort)c.gates.Count);
            for (int i = 0; i < c.gates.Count; i++)
            {
                w.Write(c.gates[i].x);
                w.Write(c.gates[i].y);
                w.Write((byte)c.KindAt(i));
            }
            // A null obstacle list is written as a count of zero.
            int no = c.obstacles != null ? c.obstacles.Count : 0;
            w.Write((ushort)no);
            for (int i = 0; i < no; i++)
            {
                ObstacleData o = c.obstacles[i];
                w.Write((byte)o.kind);
                w.Write(o.x); w.Write(o.z); w.Write(o.rot);
            }
        }

        public static CircuitData ReadCircuit(BinaryReader r)
        {
            // Fields are read in exactly the order WriteCircuit writes them; any change must be
            // made in both.
            CircuitData c = new CircuitData();
            c.name = r.ReadString();
            c.scene = r.ReadString();
            c.type = r.ReadByte();
            c.laps = r.ReadByte();
            int ng = r.ReadUInt16();
            c.gates = new List<Vector2>();
            c.kinds = new List<int>();
            for (int i = 0; i < ng; i++)
            {
                float x = r.ReadSingle(), z = r.ReadSingle();
                c.gates.Add(new Vector2(x, z));
                c.kinds.Add(r.ReadByte());
            }
            int no = r.ReadUInt16();
            c.obstacles = new List<ObstacleData>();
            for (int i = 0; i < no; i++)
                c.obstacles.Add(new ObstacleData { kind = r.ReadByte(), x = r.ReadSingle(), z = r.ReadSingle(), rot = r.ReadSingle() });
            c.FixKinds();
            return c;
        }

        public static void WriteGhost(BinaryWriter w, GhostData g)
        {
            w.Write(g.player ?? "");
            w.Write(g.lapTime);
            w.Write(g.dt);
            // The sample count is capped at 60000 so it fits the ushort written next.
            int n = Mathf.Min(g.samples.Count, 60000);
            w.Write((ushort)n);
            // The first position is stored as three full floats; later ones are offsets from it.
            Vector3 ancre = g.samples[0].p;
            w.Write(ancre.x); w.Write(ancre.y); w.Write(ancre.z);
            for (int i = 0; i < n; i++)
            {
                GhostSample s = g.samples[i];
                if (i > 0)
                {
                    // Each step is measured from the reconstructed previous position, not the true
                    // one, so rounding errors do not add up. Example: anchor x 10.0, true x 10.004
                    // gives dx 0; the next x 10.012 gives 1.2 cm, rounded to 1, and the anchor
                    // becomes 10.01. Steps saturate at ±327.67 m.
                    short dx = Q(s.p.x - ancre.x), dy = Q(s.p.y - ancre.y), dz = Q(s.p.z - ancre.z);
                    w.Write(dx); w.Write(dy); w.Write(dz);
                    ancre += new Vector3(dx, dy, dz) * 0.01f;   // mêmes arrondis que le déchiffrage
                }
                // Yaw becomes 256 steps of 1.40625°. Example: 359.9° gives 255.93, rounded to 256,
                // which wraps to 0.
                w.Write((byte)(Mathf.RoundToInt(Mathf.Repeat(s.yaw, 360f) / 360f * 256f) % 256));
                // Pitch and roll are folded to -180..180, rounded to whole degrees and clamped to
                // ±127.
                w.Write((sbyte)Mathf.Clamp(Mathf.RoundToInt(Mathf.DeltaAngle(0f, s.pitch)), -127, 127));
                w.Write((sbyte)Mathf.Clamp(Mathf.RoundToInt(Mathf.DeltaAngle(0f, s.roll)), -127, 127));
            }
        }

        /// <summary>
        /// Converts metres to centimetres in a short, saturating at the type's limits.
        /// </summary>
        private static short Q(float metres) { return (short)Mathf.Clamp(Mathf.RoundToInt(metres * 100f), -32768, 32767); }

        public static GhostData ReadGhost(BinaryReader r)
        {
            GhostData g = new GhostData();
            g.player = r.ReadString();
            g.lapTime = r.ReadSingle();
            // dt is floored at 0.02 so a damaged value cannot yield a zero or tiny sample step.
            g.dt = Mathf.Max(0.02f, r.ReadSingle());
            int n = r.ReadUInt16();
            Vector3 p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            for (int i = 0; i < n; i++)
            {
                // Accumulates exactly as the writer did, so each position matches the writer's
                // reconstructed anchor.
                if (i > 0) p += new Vector3(r.ReadInt16(), r.ReadInt16(), r.ReadInt16()) * 0.01f;
                // Undoes the yaw byte; for example, 255 reads back as 358.59°.
                float yaw = (r.ReadByte() / 256f) * 360f;
                float pitch = r.ReadSByte();
                float roll = r.ReadSByte();
                g.samples.Add(new GhostSample { p = p, yaw = yaw, pitch = pitch, roll = roll });
            }
            return g;
        }

        public static SharePack Decode(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream(data))
            using (BinaryReader r = new BinaryReader(ms))
            {
                if (r.ReadByte() != Magic) throw new Exception("ce n'est pas un code WAKE");
                if (r.ReadByte() > Version) throw new Exception("code créé avec une version plus récente de WAKE");
                SharePack pack = new SharePack();
                pack.circuit = ReadCircuit(r);
                if (r.ReadBoolean())
                    pack.place = new WorldPlace { name = r.ReadString(), lat = r.ReadDouble(), lon = r.ReadDouble(), sizeKm = r.ReadSingle(), waterOffset = r.ReadSingle() };
                // The ghost flag is read only if bytes remain, so data ending after the place
                // block still decodes, with no ghost.
                if (ms.Position < ms.Length && r.ReadBoolean())
                    pack.ghost = ReadGhost(r);
                // A circuit sent with a place is filed under that place's id rather than the
                // sender's scene name.
                if (pack.place != null) pack.circuit.scene = pack.place.Id;
                return pack;
            }
        }

        // -------------------------------------------------------------------------- texte (copier-coller)

        public static string ToCode(SharePack pack) { return Prefix + Convert.ToBase64String(Encode(pack)); }

        /// Repère un code WAKE dans un texte (même au milieu d'un message).
        public static SharePack FromCode(string text)
        {
            if (string.IsNullOrEmpty(text)) throw new Exception("le presse-papiers est vide");
            StringBuilder sb = new StringBuilder();
            string t = text.Trim();
            // The prefix is found anywhere in the text, in any letter case.
            int i = t.IndexOf(Prefix, StringComparison.OrdinalIgnoreCase);
            if (i < 0) throw new Exception("aucun code « WAKE-… » trouvé");
            for (int k = i + Prefix.Length; k < t.Length; k++)
            {
                char ch = t[k];
                // Line breaks are skipped, which lets codes broken across lines by chat still join
                // up. Any other character, a space included, ends the code.
                if (char.IsLetterOrDigit(ch) || ch == '+' || ch == '/' || ch == '=') sb.Append(ch);
                else if (ch != '\n' && ch != '\r') break;
            }
            byte[] data;
            // Bad Base64 is rethrown with a readable message; Decode adds its own checks.
            try { data = Convert.FromBase64String(sb.ToString()); }
            catch { throw new Exception("code incomplet ou abîmé"); }
            return Decode(data);
        }

        // ------------------------------------------------------------------ action : copier / coller

        public static string Clipboard
        {
            // A clipboard read failure yields an empty string; a write failure only logs.
            get { try { return GUIUtility.systemCopyBuffer; } catch { return ""; } }
            set { try { GUIUtility.systemCopyBuffer = value; } catch (Exception e) { Plugin.Log.LogWarning("Presse-papiers : " + e.Message); } }
        }

        /// Circuit + (lieu du monde s'il y en a un) + fantôme le plus rapide, placés dans le presse-papiers.
        public static string CopyCircuit(CircuitData c, bool withGhost, out bool hadGhost)
        {
            SharePack pack = new SharePack();
            // A clone is shared so best times can be zeroed without changing the local circuit.
            pack.circuit = c.Clone();
            pack.circuit.bestLap = 0f;
            pack.circuit.bestTotal = 0f;
            // Scenes named "Monde_…" carry their world place in the code.
            if (c.scene != null && c.scene.StartsWith("Monde_")) pack.place = WorldPlace.LoadById(c.scene);

            hadGhost = false;
            if (withGhost)
            {
                // Only the player's own ghost is shared, never a friend's.
                pack.ghost = Ghosts.Load(c, false);
                hadGhost = pack.ghost != null;
            }
            string code = ToCode(pack);
            Clipboard = code;
            return code;
        }

        /// Enregistre un circuit reçu (lieu compris) ; ne duplique pas un circuit déjà rendu.
        /// Retourne le nom sous lequel le circuit a été rangé.
        public static string Import(SharePack pack)
        {
            CircuitData c = pack.circuit;
            // Fewer than two gates counts as an empty circuit.
            if (c.gates == null || c.gates.Count < 2) throw new Exception("le circuit est vide");

            if (pack.place != null)
            {
                // The place is saved first, and the circuit takes its id as scene.
                pack.place.Save();
                c.scene = pack.place.Id;
            }
            if (string.IsNullOrEmpty(c.scene)) throw new Exception("lieu du circuit inconnu");

            string baseName = string.IsNullOrEmpty(c.name) ? "Circuit importé" : c.name;
            string name = baseName;
            CircuitData existing = CircuitStorage.Load(c.scene, name);
            int n = 2;
            // A name taken by a different layout is given " (2)", " (3)", and so on, until the
            // name is free or holds the same layout. Example: "Baie" taken by other gates and
            // "Baie (2)" free gives "Baie (2)". A match is overwritten but keeps its best times.
            while (existing != null && !SameLayout(existing, c))
            {
                name = baseName + " (" + (n++) + ")";
                existing = CircuitStorage.Load(c.scene, name);
            }
            c.name = name;
            if (existing != null)
            {
                c.bestLap = existing.bestLap;
                c.bestTotal = existing.bestTotal;
            }
            CircuitStorage.Save(c);
            // A received ghost is always stored as the friend ghost.
            if (pack.ghost != null) Ghosts.Save(c, pack.ghost, true);
            return name;
        }

        private static bool SameLayout(CircuitData a, CircuitData b)
        {
            // Layouts match when type and gate count agree and each gate lies within 0.5 units of
            // its counterpart (squared distance 0.25).
            if (a.gates.Count != b.gates.Count || a.type != b.type) return false;
            for (int i = 0; i < a.gates.Count; i++)
                if ((a.gates[i] - b.gates[i]).sqrMagnitude > 0.25f) return false;
            return true;
        }

        public static string PlaceLabel(CircuitData c, WorldPlace place)
        {
            // World places are labelled with their name; other scenes with Theme's lake name.
            if (place != null) return place.name + " (monde)";
            return Theme.LakeName(c.scene);
        }
    }
}
