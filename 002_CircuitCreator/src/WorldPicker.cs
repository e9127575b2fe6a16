using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace CircuitCreator
{
    /// <summary>Page « Partout dans le monde » du menu principal : carte, lieux, recherche, génération.</summary>
    public class WorldPicker
    {
        private WorldPlace place = WorldPlace.Presets[0].Clone();
        /// <summary>Le nom vient d'une liste : un clic sur la carte le remplace par « Mon spot ».</summary>
        private bool nameFromList = true;

        // vue de la carte : centre en pixels du zoom courant
        private int zoom;
        private double cx, cy;
        private bool pressing;
        private float moved;

        // recherche par nom
        private string query = "";
        private WWW searchWww;
        private string searched;
        private string searchMsg;
        private NomItem[] results;

        private List<WorldPlace> saved;
        private float savedAt = -10f;
        private WorldGen.State lastStatus;
        private Vector2 scroll;

        private const int MinZoom = 2, MaxZoom = 17;

        public void Update()
        {
            if (searchWww != null && searchWww.isDone)
            {
                results = null;
                searchMsg = null;
                try
                {
                    if (!string.IsNullOrEmpty(searchWww.error)) searchMsg = "Recherche impossible : " + searchWww.error;
                    else
                    {
                        // JsonUtility ne lit pas un tableau nu : on l'enveloppe.
                        NomList list = JsonUtility.FromJson<NomList>("{\"items\":" + searchWww.text + "}");
                        results = list != null ? list.items : null;
                        if (results == null || results.Length == 0) searchMsg = "Aucun lieu trouvé pour « " + searched + " ».";
                    }
                }
                catch (Exception e) { searchMsg = "Réponse illisible : " + e.Message; }
                searchWww.Dispose();
                searchWww = null;
            }
            // un lieu généré vient s'ajouter à « Mes lieux »
            if (WorldGen.Status != lastStatus) { lastStatus = WorldGen.Status; saved = null; }
        }

        public void Draw(Rect area, MainMenu menu)
        {
            // première ouverture : vue d'ensemble de la région, avec les repères des lieux
            if (zoom == 0) CenterOn(place, 0f, 5);
            if (saved == null || Time.realtimeSinceStartup - savedAt > 3f)
            {
                saved = WorldPlace.AllSaved();
                savedAt = Time.realtimeSinceStartup;
            }
            Rect map = new Rect(area.x, area.y + 128f, area.width - 420f, area.height - 128f - 46f);

            GUILayout.BeginArea(new Rect(area.x, area.y, map.width, 124f));
            GUILayout.Label("PARTOUT DANS LE MONDE", Theme.Kicker);
            GUILayout.Label("Choisis ton spot", Theme.H1);
            Theme.SpectrumBar(GUILayoutUtility.GetRect(60f, 3f, GUILayout.Width(60f), GUILayout.Height(3f)), 1f);
            GUILayout.Space(6f);
            GUILayout.Label("Clique sur la carte pour placer le centre, glisse pour te déplacer, molette pour zoomer. WAKE en tire un plan d'eau avec son relief et ses photos satellite.", Theme.MutedS);
            GUILayout.EndArea();

            DrawMap(map);
            GUI.Label(new Rect(map.x, map.yMax + 4f, map.width, 20f),
                place.name + "   ·   " + Geo.Fmt(place.lat) + ", " + Geo.Fmt(place.lon) + "   ·   Zoom " + zoom, Theme.Small);
            GUI.Label(new Rect(map.x, map.yMax + 22f, map.width, 20f), TileFetcher.Attribution, Theme.Small);

            GUILayout.BeginArea(new Rect(area.xMax - 400f, area.y, 400f, area.height));
            DrawSearch(map.width);
            GUILayout.Space(10f);
            scroll = GUILayout.BeginScrollView(scroll, GUIStyle.none, GUI.skin.verticalScrollbar);
            GUILayout.Label("Mes lieux", Theme.H3);
            if (saved.Count == 0) GUILayout.Label("Les lieux que tu génères s'ajoutent ici.", Theme.MutedS);
            foreach (WorldPlace p in saved) PlaceButton(p, map.width);
            GUILayout.Space(10f);
            GUILayout.Label("Lieux proposés", Theme.H3);
            foreach (WorldPlace p in WorldPlace.Presets) PlaceButton(p, map.width);
            GUILayout.EndScrollView();
            GUILayout.Space(10f);
            DrawPlace(menu);
            GUILayout.EndArea();
        }

        // ------------------------------------------------------------------ carte
        private void DrawMap(Rect map)
        {
            Event e = Event.current;
            GUI.Box(new Rect(map.x - 6f, map.y - 6f, map.width + 12f, map.height + 12f), "", Theme.CardS);
            GUI.BeginGroup(map);
            Rect local = new Rect(0f, 0f, map.width, map.height);
            double left = cx - map.width / 2.0, top = cy - map.height / 2.0;
            int n = 1 << zoom;
            if (e.type == EventType.Repaint)
            {
                Theme.Fill(local, Theme.Hex(0x0a1f33));
                int tx0 = (int)Math.Floor(left / 256.0), tx1 = (int)Math.Floor((left + map.width) / 256.0);
                int ty0 = Math.Max(0, (int)Math.Floor(top / 256.0)), ty1 = Math.Min(n - 1, (int)Math.Floor((top + map.height) / 256.0));
                for (int ty = ty0; ty <= ty1; ty++)
                    for (int tx = tx0; tx <= tx1; tx++)
                        DrawTile(new Rect((float)(tx * 256.0 - left), (float)(ty * 256.0 - top), 256f, 256f), tx, ty, n);
            }
            // repères des lieux proposés et enregistrés
            foreach (WorldPlace p in WorldPlace.Presets) Marker(p, left, top, Theme.Orange);
            foreach (WorldPlace p in saved) Marker(p, left, top, Theme.Green);
            // le carré qui sera généré, à sa taille réelle
            Vector2 c = ToLocal(place.lat, place.lon, left, top);
            float side = (float)(place.sizeKm * 1000.0 / Geo.MetersPerPixel(place.lat, zoom));
            if (side > 6f)
            {
                Rect sq = new Rect(c.x - side / 2f, c.y - side / 2f, side, side);
                Theme.Fill(sq, new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.16f));
                Theme.Line(new Vector2(sq.x, sq.y), new Vector2(sq.xMax, sq.y), Theme.Accent, 2f);
                Theme.Line(new Vector2(sq.xMax, sq.y), new Vector2(sq.xMax, sq.yMax), Theme.Accent, 2f);
                Theme.Line(new Vector2(sq.xMax, sq.yMax), new Vector2(sq.x, sq.yMax), Theme.Accent, 2f);
                Theme.Line(new Vector2(sq.x, sq.yMax), new Vector2(sq.x, sq.y), Theme.Accent, 2f);
            }
            Theme.Dot(c, 14f, Theme.Accent, true);

            // boutons de zoom, servis avant la carte pour garder leurs clics
            if (GUI.Button(new Rect(map.width - 54f, 12f, 42f, 40f), "+", Theme.BtnSmall)) ZoomAt(1, new Vector2(map.width / 2f, map.height / 2f), map);
            if (GUI.Button(new Rect(map.width - 54f, 56f, 42f, 40f), "−", Theme.BtnSmall)) ZoomAt(-1, new Vector2(map.width / 2f, map.height / 2f), map);

            Vector2 m = e.mousePosition;
            switch (e.type)
            {
                case EventType.MouseDown:
                    if (e.button == 0 && local.Contains(m)) { pressing = true; moved = 0f; e.Use(); }
                    break;
                case EventType.MouseDrag:
                    if (!pressing) break;
                    cx -= e.delta.x;
                    cy = Math.Max(0.0, Math.Min(256.0 * n, cy - e.delta.y));
                    moved += e.delta.magnitude;
                    e.Use();
                    break;
                case EventType.MouseUp:
                    if (!pressing) break;
                    pressing = false;
                    // un clic sans glisser choisit le centre ; un glisser fait oublier les tuiles hors vue
                    if (moved < 5f) Choose(Geo.PxToLat(top + m.y, zoom), Geo.PxToLon(left + m.x, zoom));
                    else TileFetcher.DropDisplayQueue();
                    e.Use();
                    break;
                case EventType.ScrollWheel:
                    if (!local.Contains(m)) break;
                    ZoomAt(e.delta.y > 0f ? -1 : 1, m, map);
                    e.Use();
                    break;
            }
            GUI.EndGroup();
        }

        /// <summary>La tuile au zoom courant, sinon une tuile plus grossière déjà chargée, agrandie.</summary>
        private void DrawTile(Rect r, int tx, int ty, int n)
        {
            Texture2D t = TileFetcher.GetDisplayTile(zoom, tx, ty);
            if (t != null) { GUI.DrawTexture(r, t); return; }
            int x = ((tx % n) + n) % n;
            for (int k = 1; k <= 6 && zoom - k >= 0; k++)
            {
                Texture2D p = TileFetcher.PeekDisplayTile(zoom - k, x >> k, ty >> k);
                if (p == null) continue;
                float f = 1f / (1 << k);
                // les coordonnées de texture partent du bas
                GUI.DrawTextureWithTexCoords(r, p, new Rect((x & ((1 << k) - 1)) * f, 1f - ((ty & ((1 << k) - 1)) + 1) * f, f, f));
                return;
            }
        }

        private Vector2 ToLocal(double lat, double lon, double left, double top)
        {
            double px = Geo.LonToPx(lon, zoom) - left, w = 256.0 * (1 << zoom);
            // la copie du monde la plus proche de la vue (la carte boucle en longitude)
            px -= Math.Round((px - (cx - left)) / w) * w;
            return new Vector2((float)px, (float)(Geo.LatToPx(lat, zoom) - top));
        }

        private void Marker(WorldPlace p, double left, double top, Color col)
        {
            if (zoom < 4) return;
            Theme.Dot(ToLocal(p.lat, p.lon, left, top), 9f, col, true);
        }

        /// <summary>Zoom d'un cran en gardant sous la souris le même point du globe.</summary>
        private void ZoomAt(int dz, Vector2 m, Rect map)
        {
            int nz = Mathf.Clamp(zoom + dz, MinZoom, MaxZoom);
            if (nz == zoom) return;
            double f = Math.Pow(2.0, nz - zoom), ox = m.x - map.width / 2.0, oy = m.y - map.height / 2.0;
            cx = (cx + ox) * f - ox;
            cy = (cy + oy) * f - oy;
            zoom = nz;
            TileFetcher.DropDisplayQueue();
        }

        /// <summary>Centre la vue sur le lieu : au zoom donné, sinon son carré occupe le tiers de la carte.</summary>
        private void CenterOn(WorldPlace p, float mapW, int z = 0)
        {
            zoom = z > 0 ? z : Geo.ZoomFor(p.lat, p.sizeKm * 3000.0 / Math.Max(200f, mapW), MinZoom, MaxZoom);
            cx = Geo.LonToPx(p.lon, zoom);
            cy = Geo.LatToPx(p.lat, zoom);
            TileFetcher.DropDisplayQueue();
        }

        private void Choose(double lat, double lon)
        {
            place = new WorldPlace
            {
                name = nameFromList ? "Mon spot" : place.name,
                lat = Math.Round(lat, 5),
                lon = Math.Round(((lon + 540.0) % 360.0) - 180.0, 5),
                sizeKm = place.sizeKm,
                waterOffset = place.waterOffset
            };
            nameFromList = false;
        }

        // -------------------------------------------------------------- listes
        private void PlaceButton(WorldPlace p, float mapW)
        {
            bool on = p.Id == place.Id;
            if (GUILayout.Button(p.name + "   ·   " + p.sizeKm.ToString("0.#") + " km", on ? Theme.ChipOn : Theme.Chip))
            {
                place = p.Clone();
                nameFromList = true;
                CenterOn(place, mapW);
            }
        }

        private void DrawSearch(float mapW)
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Chercher un lieu", Theme.H3);
            GUILayout.BeginHorizontal();
            query = GUILayout.TextField(query, 60, Theme.Field, GUILayout.ExpandWidth(true), GUILayout.Height(36f));
            if (query.Length == 0) GUI.Label(GUILayoutUtility.GetLastRect(), "  Nom d'un lac, d'une ville…", Theme.MutedS);
            GUI.enabled = searchWww == null && query.Trim().Length > 0;
            if (GUILayout.Button("Chercher", Theme.Btn, GUILayout.Width(110f), GUILayout.Height(36f))) Search();
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            if (searchWww != null) GUILayout.Label("Recherche de « " + searched + " »…", Theme.MutedS);
            if (searchMsg != null) GUILayout.Label(searchMsg, Theme.Warn);
            if (results != null)
            {
                foreach (NomItem it in results)
                {
                    string label = it.display_name ?? "?";
                    if (label.Length > 52) label = label.Substring(0, 50) + "…";
                    if (GUILayout.Button(label, Theme.Chip)) Pick(it, mapW);
                }
            }
            GUILayout.EndVertical();
        }

        private void Search()
        {
            string baseUrl = Settings.PlaceSearch.Value.Trim();
            searched = query.Trim();
            results = null;
            if (baseUrl.Length == 0)
            {
                searchMsg = "Recherche indisponible : indique l'adresse d'un service de recherche de lieux (réglage RechercheLieux, section [Monde] du fichier .cfg).";
                return;
            }
            searchMsg = null;
            searchWww = TileFetcher.MakeWww(baseUrl + (baseUrl.Contains("?") ? "&" : "?") + "format=json&limit=8&q=" + Uri.EscapeDataString(searched));
        }

        private void Pick(NomItem it, float mapW)
        {
            double lat, lon;
            if (!double.TryParse(it.lat, NumberStyles.Float, CultureInfo.InvariantCulture, out lat)
                || !double.TryParse(it.lon, NumberStyles.Float, CultureInfo.InvariantCulture, out lon))
            {
                searchMsg = "Coordonnées illisibles pour ce lieu.";
                return;
            }
            string name = (it.display_name ?? "").Split(',')[0].Trim();
            place = new WorldPlace { name = name.Length > 0 ? name : "Mon spot", lat = lat, lon = lon, sizeKm = place.sizeKm, waterOffset = place.waterOffset };
            nameFromList = true;
            CenterOn(place, mapW);
        }

        // --------------------------------------------------------- lieu choisi
        private void DrawPlace(MainMenu menu)
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("LIEU CHOISI", Theme.Kicker);
            place.name = GUILayout.TextField(place.name ?? "", 40, Theme.Field, GUILayout.Height(36f));
            GUILayout.Label(Geo.Fmt(place.lat) + ", " + Geo.Fmt(place.lon), Theme.MutedS);
            GUILayout.Space(6f);
            GUILayout.Label("Taille : " + place.sizeKm.ToString("0") + " × " + place.sizeKm.ToString("0") + " km", Theme.Body);
            place.sizeKm = Mathf.Round(Theme.Slider(place.sizeKm, 1f, 10f, GUILayout.ExpandWidth(true)));
            GUILayout.Label("Niveau de l'eau : " + (place.waterOffset >= 0f ? "+" : "") + place.waterOffset.ToString("0.0") + " m", Theme.Body);
            place.waterOffset = Mathf.Round(Theme.Slider(place.waterOffset, -10f, 10f, GUILayout.ExpandWidth(true)) * 2f) / 2f;
            GUILayout.Label("Plus haut, l'eau noie les rives ; plus bas, elle se retire.", Theme.Small);
            GUILayout.Space(8f);
            if (WorldGen.Busy)
            {
                GUILayout.Label(WorldGen.Message, Theme.Body);
                Rect bar = GUILayoutUtility.GetRect(10f, 8f, GUILayout.ExpandWidth(true), GUILayout.Height(8f));
                Theme.Fill(bar, Theme.Card);
                Theme.Fill(new Rect(bar.x, bar.y, bar.width * WorldGen.Progress, bar.height), Theme.Accent);
                GUILayout.Space(6f);
                if (GUILayout.Button("Annuler", Theme.Btn, GUILayout.Height(40f))) WorldGen.Cancel();
            }
            else
            {
                if (WorldGen.Status == WorldGen.State.Failed) GUILayout.Label(WorldGen.Message, Theme.Warn);
                if (GUILayout.Button("GÉNÉRER ET NAVIGUER", Theme.Primary, GUILayout.Height(56f)))
                    menu.PlayWorld(place.Clone(), null);
            }
            GUILayout.EndVertical();
        }
    }
}
