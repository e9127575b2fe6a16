/*
 * Draws the in-race overlay with Unity's immediate-mode GUI. Draw runs during GUI rendering and
 * Tick runs once per frame; they share goFlash and lastCount, so Tick times the GO flash and Draw
 * paints it. Draw places name tags in raw screen pixels, then switches GUI.matrix to the user's
 * HUD scale for the dial, minimap, banner, standings and countdown. It then restores the matrix
 * and shows the results window unscaled. OnRaceStarted must be called at each race start to reset
 * the results delay and the dismissal flag.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CircuitCreator
{
    // ---------------------------------------------------------------- HUD jeu
    // Tableau de bord circulaire de la course : vitesse + barre rpm, mini-carte du
    // tracé, bannière de tours/temps en haut, compte à rebours 3-2-1-GO.
    public class Hud
    {
        public bool Hidden;                                // masquage du HUD
        /// <summary>
        /// Clears the results delay and the dismissal flag so the window opens again after the next
        /// finish; without it a window closed once would stay closed for later races.
        /// </summary>
        public void OnRaceStarted() { resultsAt = -1f; resultsClosed = false; }
        /// <summary>
        /// Realtime at which the results window may appear; -1 means it is not yet scheduled for
        /// the current finish.
        /// </summary>
        float resultsAt = -1f;
        /// <summary>
        /// Countdown value seen on the previous Tick; 99 is a sentinel meaning no previous value,
        /// set while no race runs.
        /// </summary>
        float lastCount = 99f;

        /// <summary>
        /// Created once in Styles; Draw calls Styles before any of them is used.
        /// </summary>
        GUIStyle big, speedNum, unit, tag, rowS, posBig;
        /// <summary>
        /// Engines found under enginesOf; the lookup is redone only when the player's boat object
        /// changes.
        /// </summary>
        Engine[] engines;                                   // cache (GetComponentsInChildren tue le FPS sinon)
        GameObject enginesOf;
        /// <summary>
        /// Set by any results button; keeps the window hidden until OnRaceStarted clears it.
        /// </summary>
        bool resultsClosed;

        /// <summary>
        /// GUI.skin can only be read while GUI code runs, so the styles are built here on the first
        /// Draw rather than in a constructor.
        /// </summary>
        void Styles()
        {
            // big is created first, so it serves as the "already built" flag for the whole set.
            if (big != null) return;
            big = new GUIStyle(GUI.skin.label) { font = Theme.TitleFont, fontSize = 120, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            big.normal.textColor = Color.white;
            speedNum = new GUIStyle(GUI.skin.label) { font = Theme.TitleFont, fontSize = 50, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            speedNum.normal.textColor = Color.white;
            unit = new GUIStyle(GUI.skin.label) { font = Theme.TitleFont, fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            unit.normal.textColor = Theme.Muted;
            tag = new GUIStyle(GUI.skin.label) { font = Theme.TitleFont, fontSize = 13, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
            tag.normal.textColor = Color.white;
            rowS = new GUIStyle(GUI.skin.label) { font = Theme.TitleFont, fontSize = 15, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            rowS.normal.textColor = Color.white;
            posBig = new GUIStyle(GUI.skin.label) { font = Theme.TitleFont, richText = true, fontSize = 44, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
            posBig.normal.textColor = Color.white;
        }

        public void Draw()
        {
            // Nothing is drawn until both a course manager and a player boat exist.
            if (CourseManager.staticCourseManager == null) return;
            Styles();
            Boat player = CourseBuilder.PlayerBoat;
            if (player == null) return;

            // Identifiants au-dessus des coureurs et des fantômes, avant la mise à
            // l'échelle du HUD.
            if (!Hidden && Race.Active) DrawBotTags();
            // Network and ghost tags are drawn even outside a race, unlike bot tags.
            if (!Hidden) { Net.DrawTags(tag); Ghosts.DrawTags(tag); }

            // Le tableau de bord suit l'échelle réglée, via une matrice GUI.
            float sc = Mathf.Clamp(Settings.HudScale.Value, 0.6f, 1.6f);
            // The HUD is laid out in virtual units. W and H are the screen size divided by the
            // scale, so right and bottom anchors stay at the screen edges. For example, with a
            // 1920 px width and a scale of 1.6, W is 1200.
            Matrix4x4 prev = GUI.matrix;
            GUI.matrix = Matrix4x4.Scale(new Vector3(sc, sc, 1f));
            float W = Screen.width / sc;
            float H = Screen.height / sc;

            // Le HUD disparaît au masquage.
            if (!Hidden)
            {
                // Right-hand widgets sit 250 virtual units from the right and bottom edges, so
                // they stay in the corners at any scale.
                if (Settings.HudSpeed.Value) DrawSpeed(player, new Rect(W - 250f, H - 250f, 230f, 230f));
                if (Settings.HudMinimap.Value) DrawMinimap(player, new Rect(W - 250f, 20f, 230f, 230f));
                if (Settings.HudCircuit.Value && CourseBuilder.IsActive) DrawCircuitBanner(W);
                if (Settings.HudRace.Value && Race.Active) DrawStandings(new Rect(20f, H * 0.28f, 240f, 400f));
            }
            // Compte à rebours et résultats : jamais masqués, ce sont des ordres de course.
            if (Race.Active && Race.CountdownLeft > 0f) DrawCountdown(W, H);
            else if (Race.Active && Race.CountdownLeft == 0f && goFlash > 0f) DrawGo(W, H);
            // Restoring the matrix here keeps the results window at native size and centred on
            // real screen pixels.
            GUI.matrix = prev;

            if (Race.Active && Race.Finished && !resultsClosed)
            {
                // The first frame after the finish schedules the window 1.2 s ahead in real time,
                // so the delay holds whatever the time scale; resultsAt then stays set until
                // OnRaceStarted.
                if (resultsAt < 0f) resultsAt = Time.realtimeSinceStartup + 1.2f;
                if (Time.realtimeSinceStartup >= resultsAt) DrawResults();
            }
        }

        // Perception des événements de course (compte à rebours, départ), indépendante du rendu.
        float goFlash;

        /// <summary>
        /// Per-frame update that starts a 1.2 s GO flash when the countdown crosses zero, decays it
        /// with unscaled time, and toggles Hidden on the mapped key.
        /// </summary>
        public void Tick()
        {
            if (Race.Active)
            {
                // Fires once, when the value drops from above zero to zero or below; for example,
                // 0.02 then 0 sets goFlash to 1.2. The lastCount < 90 test skips the 99 sentinel,
                // so a race starting with no countdown does not flash.
                if (lastCount > 0f && Race.CountdownLeft <= 0f && lastCount < 90f) goFlash = 1.2f;
                lastCount = Race.CountdownLeft;
            }
            else lastCount = 99f;
            if (goFlash > 0f) goFlash -= Time.unscaledDeltaTime;
            // Masquage du HUD.
            if (InputRemap.Down(KeyAction.MasquerHud))
                Hidden = !Hidden;
        }

        // ------------------------------------------------------ compteur vitesse
        float shownSpeed;

        /// <summary>
        /// Converts the rigidbody speed to km/h or mph and smooths it. It then draws the ticks,
        /// needle and numeric readout, with an rpm bar beneath.
        /// </summary>
        void DrawSpeed(Boat player, Rect r)
        {
            float ms = player.rigidBodyBoat != null ? player.rigidBodyBoat.velocity.magnitude : 0f;
            bool metric = GameManager.isMetric;
            // m/s becomes km/h with ×3.6 and mph with ×2.23694; a boat without a rigidbody reads
            // 0.
            float cur = metric ? ms * 3.6f : ms * 2.23694f;
            // Exponential smoothing: with a 0.016 s frame the shown value moves 16% of the way to
            // the target; frames of 0.1 s or longer jump straight to it.
            shownSpeed = Mathf.Lerp(shownSpeed, cur, Mathf.Clamp01(Time.unscaledDeltaTime * 10f));

            // The 270° sweep runs from lower left (225°) through straight up (90°) to lower right
            // (-45°).
            const float start = 225f, end = -45f;          // cadran (degrés, sens horaire)
            float max = metric ? 160f : 100f;
            Vector2 ctr = r.center;
            float rad = r.width * 0.42f;

            // Halo + socle + anneau
            Theme.Tex(new Rect(r.x - 30f, r.y - 30f, r.width + 60f, r.height + 60f), Theme.Glow, new Color(0, 0, 0, 0.55f));
            Theme.Dot(r.center, r.width, new Color(0.03f, 0.06f, 0.11f, 0.82f), false);
            Theme.Tex(new Rect(r.x, r.y, r.width, r.height), Theme.Ring, new Color(1, 1, 1, 0.10f));

            // Graduations
            for (int i = 0; i <= 40; i++)
            {
                float t = i / 40f;
                float deg = Mathf.Lerp(start, end, t) * Mathf.Deg2Rad;
                // The sine is negated because GUI y grows downward, so 90° points up.
                Vector2 d = new Vector2(Mathf.Cos(deg), -Mathf.Sin(deg));
                // 41 ticks: every fifth is major and every tenth is labelled, giving labels 0, 40,
                // 80, 120 and 160 in km/h.
                bool major = i % 5 == 0;
                float val = t * max;
                // Ticks at or below the shown speed take the spectrum colour; the rest stay faint.
                Color tc = val <= shownSpeed ? Theme.Spectrum(t * 0.95f) : new Color(1, 1, 1, 0.18f);
                Theme.Line(ctr + d * (rad - (major ? 16f : 9f)), ctr + d * rad, tc, major ? 3f : 2f);
                if (major && i % 10 == 0)
                {
                    Vector2 p = ctr + d * (rad - 30f);
                    GUI.Label(new Rect(p.x - 20f, p.y - 10f, 40f, 20f), Mathf.RoundToInt(val).ToString(), unit);
                }
            }
            // Aiguille
            float f = Mathf.Clamp01(shownSpeed / max);
            // The needle stops at full scale; 80 km/h gives f 0.5, an angle of 90° and a needle
            // pointing straight up.
            float hrad = Mathf.Lerp(start, end, f) * Mathf.Deg2Rad;
            Vector2 h = new Vector2(Mathf.Cos(hrad), -Mathf.Sin(hrad));
            Theme.Line(ctr, ctr + h * (rad - 12f), Theme.Orange, 3f);
            Theme.Dot(ctr, 12f, Theme.Orange);

            GUI.Label(new Rect(ctr.x - 70f, ctr.y + 18f, 140f, 50f), Mathf.RoundToInt(shownSpeed).ToString(), speedNum);
            GUI.Label(new Rect(ctr.x - 70f, ctr.y + 62f, 140f, 18f), metric ? "KM/H" : "MPH", unit);

            // Barre rpm
            float rpm = 0f;
            // The child search is costly, so it runs again only when the boat object changes.
            if (enginesOf != player.gameObjectBoat)
            {
                engines = player.gameObjectBoat.GetComponentsInChildren<Engine>();
                enginesOf = player.gameObjectBoat;
            }
            // Only the first engine found drives the bar; with no engine, rpm stays 0.
            if (engines != null && engines.Length > 0 && engines[0] != null) rpm = engines[0].rpm;
            // Falls back to 7000 when MapView.engineMaxRPM is not above 1000.
            float maxR = MapView.engineMaxRPM > 1000f ? MapView.engineMaxRPM : 7000f;
            Rect bar = new Rect(r.x + 40f, r.yMax - 22f, r.width - 80f, 6f);
            Theme.Fill(bar, new Color(1, 1, 1, 0.15f));
            float rf = Mathf.Clamp01(rpm / maxR);
            // The fill turns red above 90% of the maximum, e.g. above 6300 rpm with the fallback.
            Theme.Fill(new Rect(bar.x, bar.y, bar.width * rf, bar.height), rf > 0.9f ? Theme.Red : Theme.Green);
            GUI.Label(new Rect(bar.x, bar.y - 18f, bar.width, 16f), Mathf.RoundToInt(rpm) + " tr/min", unit);
        }

        // ------------------------------------------------------------ mini-carte
        void DrawMinimap(Boat player, Rect r)
        {
            // La carte de l'éditeur sert de fond (avec sa position réelle) ;
            // sans elle, fond uni + parcours seul.
            WorldMap map = Plugin.Instance.Editor.HudMap;

            // Positions are taken relative to CourseBuilder.OriginOffset so the boat, the map's
            // world rect and the buoys share one frame.
            Vector3 off = CourseBuilder.OriginOffset;
            Vector3 bp = player.gameObjectBoat.transform.position - off;
            Vector2 boat = new Vector2(bp.x, bp.z);

            // span is the metres covered by the square; 1000 m over 230 units is about 4.3 m per
            // unit.
            float span = Mathf.Clamp(Settings.MinimapZoom.Value, 300f, 4000f);     // mètres montrés, zoom fixe
            Theme.Fill(new Rect(r.x - 3f, r.y - 3f, r.width + 6f, r.height + 6f), new Color(0.04f, 0.07f, 0.12f, 0.85f));
            GUI.BeginGroup(r);

            // Le monde circule sous le bateau fixe ; le nord reste vers le haut.
            Rect face = new Rect(0f, 0f, r.width, r.height);
            // Satellite imagery is preferred over relief; with neither, the face gets a plain
            // colour.
            if (map != null && (map.satellite != null || map.relief != null))
            {
                Texture2D tex = map.satellite != null ? map.satellite : map.relief;
                Rect wr = map.worldRect;
                // cx and cz are the boat's normalised position in the map's world rect, and hu is
                // half the span as a fraction of map width. The texture window is centred on the
                // boat; with a 4000 m wide rect and a 1000 m span, hu is 0.125 and the window 0.25
                // wide.
                float cx = (boat.x - wr.x) / wr.width;
                float cz = (boat.y - wr.y) / wr.height;
                float hu = span / wr.width / 2f;
                GUI.DrawTextureWithTexCoords(face, tex, new Rect(cx - hu, cz - hu, hu * 2f, hu * 2f));
            }
            else Theme.Fill(face, Theme.Hex(0x0E2A44));
            // Maps world x/z to group-local units around the centred boat, negating z so north is
            // up. A buoy 500 m east with span 1000 and width 230 lands at x 230, the right edge.
            System.Func<Vector2, Vector2> scr = (w) => new Vector2(
                (w.x - boat.x) / span * r.width + r.width / 2f,
                -(w.y - boat.y) / span * r.height + r.height / 2f);

            Course c = CourseManager.staticCourseManager.currentCourse;
            // Buoys are drawn only while the course object is active in the hierarchy.
            if (c != null && c.buoys != null && c.gameObject.activeInHierarchy)
            {
                List<Vector2> pts = new List<Vector2>();
                foreach (Buoy b in c.buoys)
                {
                    // Null buoys are skipped, so pts can hold fewer points than c.buoys.
                    if (b == null) continue;
                    Vector3 p = b.transform.position - off;
                    pts.Add(new Vector2(p.x, p.z));
                }
                // Only Loop courses draw a fainter closing segment from the last buoy back to
                // the first.
                bool isLoop = c.courseType == Course.CourseType.Loop;

                // Legs join consecutive buoys in list order.
                for (int i = 0; i < pts.Count - 1; i++)
                    Theme.Line(scr(pts[i]), scr(pts[i + 1]), new Color(1, 1, 1, 0.55f), 2f);
                if (isLoop && pts.Count > 2)
                    Theme.Line(scr(pts[pts.Count - 1]), scr(pts[0]), new Color(1, 1, 1, 0.35f), 2f);
                for (int i = 0; i < pts.Count; i++)
                {
                    // The buoy at buoyTrackerIndex is drawn larger and green as the next target.
                    bool next = i == c.buoyTrackerIndex;
                    Theme.Dot(scr(pts[i]), next ? 11f : 6f, next ? Theme.Green : Theme.Yellow);
                }
            }

            // Autres bateaux à leur couleur.
            if (Race.Active)
            {
                foreach (BotBoat b in Race.Bots)
                {
                    // Bots without a GameObject are skipped.
                    if (b.go == null) continue;
                    Vector3 p = b.go.transform.position - off;
                    Theme.Dot(scr(new Vector2(p.x, p.z)), 9f, b.color);
                }
            }

            // Bateau (fixe) et cap au centre.
            Vector3 fwd = player.gameObjectBoat.transform.forward;
            // Forward is projected onto the horizontal plane and its z flipped to match GUI y.
            Vector2 heading = new Vector2(fwd.x, -fwd.z).normalized;     // monde -> GUI (y vers le bas)
            Vector2 pc = new Vector2(r.width / 2f, r.height / 2f);
            Theme.Line(pc, pc + heading * 14f, Color.white, 3f);
            Theme.Dot(pc, 11f, Theme.Accent);

            // Closes the group, so the labels below use r's outer coordinates again.
            GUI.EndGroup();
            GUI.Label(new Rect(r.x + 6f, r.y + 4f, 60f, 18f), "N ↑", unit);
            // Without an editor map, a hint shows the key bound to the map action.
            if (map == null)
                GUI.Label(new Rect(r.x, r.yMax - 22f, r.width, 18f), "Carte : " + InputRemap.Get(KeyAction.Carte), unit);
        }

        // ------------------------------------------------------------ bandeau tour
        void DrawCircuitBanner(float W)
        {
            // Reads CourseBuilder's active course and circuit data, and returns without drawing
            // when the course has no timer.
            Course c = CourseBuilder.ActiveCourse;
            CircuitData data = CourseBuilder.Active;
            CourseTimer t = c.courseTimer;
            if (t == null) return;

            string etat;
            switch (t.raceState)
            {
                case CourseTimer.RaceState.NotStarted:
                    etat = "Passe la bouée 1 pour démarrer";
                    break;
                case CourseTimer.RaceState.Finished:
                    etat = "Terminé !  Total " + Theme.FormatTime((float)t.timerRace);
                    break;
                default:
                    // The lap counter appears only on loop circuits and shows at least 1 even
                    // before currentLap counts up; the buoy number is 1-based.
                    string tour = data.IsLoop ? "Tour " + Mathf.Max(1, t.currentLap) + "/" + t.numberOfLapsToRun + "    " : "";
                    etat = tour + "Bouée " + (c.buoyTrackerIndex + 1) + "/" + c.buoys.Length + "    " + Theme.FormatTime((float)t.timerLap);
                    break;
            }
            // The record is appended only when a best lap above zero is stored.
            string best = data.bestLap > 0f ? "    Record " + Theme.FormatTime(data.bestLap) : "";
            GUI.Box(new Rect(W / 2f - 300f, 12f, 600f, 40f), data.name + "   |   " + etat + best, Theme.Hud);
        }

        // ------------------------------------------------------ classement de course
        void DrawStandings(Rect r)
        {
            List<Race.Entry> list = Race.Standings();
            // The player's place defaults to 1 if no entry is marked as the player.
            int mine = 1;
            for (int i = 0; i < list.Count; i++) if (list[i].isPlayer) mine = i + 1;

            // Boîtier englobant.
            float cardH = 64 + list.Count * 28;
            GUI.Box(new Rect(r.x, r.y, r.width, cardH), "", Theme.Hud);

            // Place en gros + nombre de coureurs.
            GUI.Label(new Rect(r.x + 14f, r.y + 6f, 200f, 44f), mine + "<size=20>/" + list.Count + "</size>", posBig);
            posBig.richText = true;
            // Lap = floor(progress / Race.Path.Length) + 1, clamped to 1..Laps. With Path.Length
            // 100, progress 250 and three laps this shows "TOUR 3/3"; negative progress counts as
            // lap 1, and a single-lap race shows "COURSE".
            GUI.Label(new Rect(r.x + 110f, r.y + 14f, 120f, 30f), Race.Laps > 1 ? "TOUR " + Mathf.Clamp(Mathf.FloorToInt(Mathf.Max(0f, Race.PlayerProgress) / Race.Path.Length) + 1, 1, Race.Laps) + "/" + Race.Laps : "COURSE", unit);
            for (int i = 0; i < list.Count; i++)
            {
                Race.Entry e = list[i];
                // Cartouche restreint dans le boîtier englobant (boîte dans la boîte).
                Rect row = new Rect(r.x + 10f, r.y + 56f + i * 28, r.width - 20f, 26f);
                // The player's row gets a translucent accent highlight.
                if (e.isPlayer) Theme.Fill(row, new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.25f));
                Theme.Fill(new Rect(row.x + 4f, row.y + 6f, 4f, 14f), e.color);
                GUI.Label(new Rect(row.x + 16f, row.y, 30f, 26f), (i + 1).ToString(), rowS);
                GUI.Label(new Rect(row.x + 40f, row.y, 120f, 26f), e.name, rowS);
                // A finish time appears only for entries that have finished.
                if (e.finished) GUI.Label(new Rect(row.x + 140f, row.y, 80f, 26f), Theme.FormatTime(e.time), unit);
            }
        }

        // ------------------------------------------------------- compte à rebours
        void DrawCountdown(float W, float H)
        {
            int n = Mathf.CeilToInt(Race.CountdownLeft);      // 3, 2, 1
            if (n < 1) n = 1;
            // n rounds up and anim is the fractional part. At 2.3 s left, n is 3, anim 0.3 and
            // alpha 0.45, so each digit is opaque for the first third of its second and fades to
            // nothing at the whole number.
            float anim = Race.CountdownLeft - Mathf.Floor(Race.CountdownLeft);
            Color c = n == 1 ? Theme.Orange : Color.white;
            c.a = Mathf.Clamp01(anim * 1.5f);
            // big is shared with DrawGo, so its colour is set for this label and reset to white
            // afterwards.
            big.normal.textColor = c;
            GUI.Label(new Rect(0, H * 0.25f, W, 160f), n.ToString(), big);
            big.normal.textColor = Color.white;
        }

        /// <summary>
        /// Alpha is goFlash clamped to 1: with a 1.2 s flash, GO stays opaque for the first 0.2 s
        /// and then fades out.
        /// </summary>
        void DrawGo(float W, float H)
        {
            Color c = Theme.Green;
            c.a = Mathf.Clamp01(goFlash);
            big.normal.textColor = c;
            GUI.Label(new Rect(0, H * 0.25f, W, 160f), "GO !", big);
            big.normal.textColor = Color.white;
        }

        // ------------------------------------------------ identifiants des bateaux
        // L'identifiant accompagne chaque coureur visible, précédé de sa place en course.
        void DrawBotTags()
        {
            // Runs before the HUD scale matrix is set because WorldToScreenPoint returns raw
            // pixels.
            Camera cam = Camera.main;
            if (cam == null) return;
            List<Race.Entry> list = Race.Standings();
            foreach (BotBoat b in Race.Bots)
            {
                if (b.go == null) continue;
                Vector3 p = Race.BotWorldPos(b);
                Vector3 sp = cam.WorldToScreenPoint(p);
                // Skips bots behind the camera (z ≤ 0) or farther than 400 units away.
                if (sp.z <= 0f || sp.z > 400f) continue;
                int place = 0;
                for (int i = 0; i < list.Count; i++)
                    if (!list[i].isPlayer && list[i].name == b.name) place = i + 1;
                // Screen y counts up from the bottom, GUI y down from the top.
                float y = Screen.height - sp.y;
                Rect box = new Rect(sp.x - 50f, y - 24f, 100f, 22f);
                Theme.Fill(box, new Color(0f, 0f, 0f, 0.55f));
                Theme.Fill(new Rect(box.x, box.y, 4f, box.height), b.color);
                GUI.Label(box, place + ". " + b.name, tag);
            }
        }

        // ----------------------------------------------------------- résultats
        void DrawResults()
        {
            List<Race.Entry> list = Race.Standings();
            // The window grows 38 units per entry and is centred on the unscaled screen.
            float W = 520f, H = 150 + list.Count * 38;
            Rect r = new Rect((Screen.width - W) / 2f, (Screen.height - H) / 2f, W, H);
            // Voile plein écran, puis fenêtre.
            Theme.Fill(new Rect(0f, 0f, Screen.width, Screen.height), new Color(0f, 0f, 0f, 0.35f));
            GUILayout.BeginArea(r, Theme.PanelS);
            int mine = 1;
            for (int i = 0; i < list.Count; i++) if (list[i].isPlayer) mine = i + 1;
            // First place gets a victory title and other places their ordinal.
            GUILayout.Label(mine == 1 ? "VICTOIRE !" : mine + (mine == 1 ? "er" : "e") + " place", Theme.H1);
            GUILayout.Label(Race.Title, Theme.MutedS);
            GUILayout.Space(8f);
            for (int i = 0; i < list.Count; i++)
            {
                Race.Entry e = list[i];
                GUILayout.BeginHorizontal(GUILayout.Height(34));
                GUILayout.Label((i + 1) + ".", Theme.H3, GUILayout.Width(36));
                // The player's row reads "Toi" in heading style.
                GUILayout.Label(e.isPlayer ? "Toi" : e.name, e.isPlayer ? Theme.H3 : Theme.Body, GUILayout.Width(220));
                GUILayout.FlexibleSpace();
                GUILayout.Label(e.finished ? Theme.FormatTime(e.time) : "en course…", Theme.Body);
                GUILayout.EndHorizontal();
            }
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            // In multiplayer only the host gets a rematch button, which closes the window and
            // calls Net.HostRematch; other players see a note. Solo races get a Rejouer button
            // that closes the window and restarts.
            if (Race.Multi)
            {
                if (Net.IsHost)
                {
                    if (GUILayout.Button("Revanche pour tous", Theme.Primary, GUILayout.Height(46)))
                    { resultsClosed = true; Net.HostRematch(); }
                }
                else GUILayout.Label("L'hôte peut lancer une revanche.", Theme.MutedS);
            }
            else if (GUILayout.Button("Rejouer", Theme.Primary, GUILayout.Height(46)))
            {
                resultsClosed = true;
                Plugin.Instance.RestartRace();
            }
            // Continuer only hides the window and leaves the race state as it is.
            if (GUILayout.Button("Continuer", Theme.Btn, GUILayout.Height(46)))
                resultsClosed = true;
            GUILayout.EndHorizontal();
            GUILayout.EndArea();
        }
    }
}
