using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace CircuitCreator
{
    // ---------------------------------------------------------------
    //  Données de personnalisation du bateau du joueur : teintes des
    //  zones, finition et marquages (une entrée par modèle de bateau).
    // ---------------------------------------------------------------
    [Serializable] public class ZoneColor { public string field; public Color color = Color.white; public bool set; }
    [Serializable] public class Decal
    {
        public int style; public string text = "SPONSOR";
        public Color color = Color.white, bg = new Color(0.1f, 0.1f, 0.12f, 1f);
        public bool hasBg = true; public float along = 0.45f, height = 0.62f, size = 0.35f, rot;
        public int side;
        public bool placed;
        public Vector3 lp, ln;
        /// <summary>
        /// MemberwiseClone is shallow; text is shared but strings are immutable, and the Color and
        /// Vector3 fields are value types, so the copy is independent.
        /// </summary>
        public Decal Clone() { return (Decal)MemberwiseClone(); }
    }
    [Serializable] public class LiveryData
    {
        /// <summary>
        /// Each entry stores one boat type's paint zones, finish and decals, found by this name.
        /// </summary>
        public string boatType = "";                 // lié à un modèle de bateau
        public List<ZoneColor> zones = new List<ZoneColor>();
        /// <summary>
        /// -1 means no finish has been chosen.
        /// </summary>
        public int finish = -1;
        public List<Decal> decals = new List<Decal>();
    }
    [Serializable] internal class LiveryFile { public List<LiveryData> items = new List<LiveryData>(); }
}
