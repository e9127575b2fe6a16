/*
 * Builds the garage panel and the 3D preview controls that edit the player boat's livery. Draw
 * shows a tabbed panel (colours, stickers, workshop) that changes the boat's LiveryData.
 * HandlePreview handles orbiting, zoom and sticker placement inside the preview rectangle, and
 * records the frame it last ran on. OrbitActive reads that frame so a pre-cull hook moves the main
 * camera only while the preview is being drawn. Edits go through Changed, which applies colours at
 * once but only schedules decal rebuilds and saves as timestamps; Update must run every frame for
 * those to take effect. All state is static and shared by the panel and the preview.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CircuitCreator
{
    /// <summary>Garage + preview UI: colour presets, per-zone picking, finish, decals.</summary>
    public static class LiveryUI
    {
        /// <summary>
        /// Selected garage tab: 0 is colours, 1 is stickers, any other value is the workshop. It
        /// also gates placement, because the preview treats a sticker as selected only on tab 1.
        /// </summary>
        static int tab;
        /// <summary>
        /// Index into Livery.ZoneFields of the zone being painted. DrawColors moves it to the first
        /// available zone when the current boat lacks it.
        /// </summary>
        static int zone;
        static Vector2 scroll;
        /// <summary>
        /// Hue gradient texture, built on the first ColorPicker call and reused afterwards.
        /// </summary>
        static Texture2D hueTex;

        /// <summary>
        /// Index of the selected sticker in the current livery's decals, or -1 for none. Readers
        /// check it against the list count before indexing.
        /// </summary>
        static int decal = -1;
        /// <summary>
        /// Realtime deadlines for a pending decal rebuild and a pending save; any value not above
        /// zero means nothing is pending. Each reschedule pushes the deadline later, so a burst of
        /// edits ends in one rebuild and one save.
        /// </summary>
        static float rebuildAt = -1f, saveAt = -1f;

        static readonly Color[] Palette =
        {
            Theme.Hex(0xFFFFFF, 1f), Theme.Hex(0xD9D9D9, 1f), Theme.Hex(0x7A7A7A, 1f), Theme.Hex(0x1A1A1A, 1f), Theme.Hex(0x0B1220, 1f),
            Theme.Hex(0xC8102E, 1f), Theme.Hex(0xFF5A6A, 1f), Theme.Hex(0xFF6B00, 1f), Theme.Hex(0xFFC300, 1f), Theme.Hex(0xF4E409, 1f),
            Theme.Hex(0x34D399, 1f), Theme.Hex(0x0B6E4F, 1f), Theme.Hex(0x35D0FF, 1f), Theme.Hex(0x0B5394, 1f), Theme.Hex(0x1E2A78, 1f),
            Theme.Hex(0x8B5CF6, 1f), Theme.Hex(0xEC4899, 1f), Theme.Hex(0x8C5A3C, 1f), Theme.Hex(0xC9B27C, 1f), Theme.Hex(0x9EA7B3, 1f)
        };

        /// <summary>
        /// Orbit angles in degrees, measured from the hull's frame. The defaults equal the first
        /// viewpoint button.
        /// </summary>
        static float yaw = 215f;
        static float pitch = 16f;
        /// <summary>
        /// Divides the camera distance, so larger values bring the camera closer. Scrolling keeps
        /// it between 0.5 and 3.5.
        /// </summary>
        static float zoom = 1f;
        /// <summary>
        /// Frame of the last HandlePreview call. Starting at -10 keeps OrbitActive false until the
        /// preview first draws.
        /// </summary>
        static float lastDrawFrame = -10f;
        static bool autoSpin = false;

        /// <summary>The garage is open while the preview keeps rendering: show it in the boat's orbit.</summary>
        public static bool OrbitActive { get { return Time.frameCount - lastDrawFrame <= 2; } }

        // ---- Orbit camera -----------------------------------------------------
        // The camera orbits around the hull's own frame while the garage is open.
        static bool camHooked;
        /// <summary>
        /// Set on a mouse-down in the preview and cleared on mouse-up. It decides whether drags
        /// orbit the camera or move the selected sticker.
        /// </summary>
        static bool orbiting, placing;
        static Vector2 downPos;
        static float downTime;
        /// <summary>
        /// Screen x where the preview begins, i.e. the panel's right edge. ApplyCamera uses it to
        /// offset the boat into the free area.
        /// </summary>
        static float panelRight;

        /// <summary>
        /// Registers the camera hook once. HandlePreview calls this on every GUI event, and
        /// camHooked stops the lambda from being added again each time.
        /// </summary>
        static void HookCamera()
        {
            if (camHooked) return;
            camHooked = true;
            // Cull callback for every camera; we act only on the main one while the garage is open.
            Camera.onPreCull += cam =>
            {
                // Exceptions from camera placement are swallowed, so a failure is not thrown out
                // of the render callback.
                try
                {
                    // OrbitActive stays true for two frames after the last preview draw. Closing
                    // the garage therefore hands the camera back without unhooking anything.
                    if (OrbitActive && cam == Camera.main) ApplyCamera(cam);
                }
                catch { }
            };
        }

        /// <summary>
        /// Yields the orbit pivot, a size estimate and the hull's heading. With no player boat it
        /// returns false and leaves defaults, and ApplyCamera then leaves the camera untouched.
        /// </summary>
        static bool BoatFrame(out Vector3 center, out float radius, out Quaternion baseRot)
        {
            center = Vector3.zero; radius = 4f; baseRot = Quaternion.identity;
            var boat = CourseBuilder.PlayerBoat;
            if (boat == null) return false;
            var hull = Livery.Hull(boat);
            var boatTr = boat.gameObjectBoat.transform;
            // Uses the hull renderer's world bounds when there is one; otherwise it uses a 6-unit
            // box around the boat's origin.
            var bounds = hull != null && hull.GetComponent<Renderer>() != null
                ? hull.GetComponent<Renderer>().bounds
                : new Bounds(boatTr.position, Vector3.one * 6f);
            center = bounds.center;
            // The half-diagonal of the bounds serves as the radius, floored at 1.5 so tiny bounds
            // do not pull the camera into the hull.
            radius = Mathf.Max(1.5f, bounds.extents.magnitude);
            if (hull != null)
            {
                Vector3 lenAxis, beamAxis, hullCenter, halfSize;
                Livery.HullAxes(boatTr, hull, out lenAxis, out beamAxis, out hullCenter, out halfSize);
                // Forward is the hull's length axis converted to world space, so yaw and pitch are
                // measured from the hull's length rather than from the transform's forward.
                baseRot = Quaternion.LookRotation(boatTr.TransformDirection(lenAxis), boatTr.up);
            }
            else baseRot = boatTr.rotation;
            return true;
        }

        static void ApplyCamera(Camera cam)
        {
            Vector3 center;
            float radius;
            Quaternion baseRot;
            if (!BoatFrame(out center, out radius, out baseRot)) return;
            // Distance from the hull's size, scaled by the zoom control.
            float dist = radius * 2.3f / zoom;
            Quaternion orbit = baseRot * Quaternion.Euler(pitch, yaw, 0);
            // The camera sits dist units back along the orbit's forward direction and looks at the
            // centre with world up.
            Vector3 pos = center - orbit * Vector3.forward * dist;
            cam.transform.position = pos;
            cam.transform.rotation = Quaternion.LookRotation(center - pos, Vector3.up);
            // Slide the camera along its own right axis so the boat sits centred in the space left
            // of the panel while the orbit stays centred on the boat.
            float sw = Screen.width;
            // frac is how far the free area's centre lies from the screen centre, as a fraction of
            // half the screen width. For example, width 1920 and panelRight 640 give (640 + 640 -
            // 960) / 960 = 0.333.
            float frac = (panelRight + (sw - panelRight) / 2f - sw / 2f) / (sw / 2f);
            // Half the view width at unit distance is tan(fov/2) times aspect. Multiplied by dist,
            // it gives the half-width in world units at the boat's depth.
            float halfWidth = Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad) * cam.aspect;
            // Shifting the camera left by frac of that half-width makes the boat appear at frac
            // across the right half. In the example that is pixel 1280, the centre of the 640–1920
            // area; the camera's rotation is unchanged.
            cam.transform.position -= cam.transform.right * (frac * dist * halfWidth);
        }

        /// <summary>The garage tabs set a viewpoint (yaw/pitch degrees).</summary>
        public static void View(float y, float p) { yaw = y; pitch = p; }

        /// <summary>The preview rectangle: drag to orbit, click-and-drag a sticker to place it.</summary>
        public static void HandlePreview(Rect preview, MainMenu menu)
        {
            // Runs on every GUI event while the preview is shown. Stamping the frame is what keeps
            // OrbitActive true.
            HookCamera();
            lastDrawFrame = Time.frameCount;
            panelRight = preview.x;
            var e = Event.current;
            var mp = e.mousePosition;
            bool inPreview = preview.Contains(mp);

            var b = CourseBuilder.PlayerBoat;
            var l = b != null ? Livery.Current(b) : null;
            // A sticker counts as selected only on the stickers tab and with an in-range index, so
            // clicks on other tabs always orbit.
            Decal selectedDecal = l != null && tab == 1 && decal >= 0 && decal < l.decals.Count
                ? l.decals[decal] : null;

            // Viewpoint buttons inside the preview.
            float bx = preview.x + 30;
            float by = preview.yMax - 64;
            string[] views = { "3/4 avant", "Profil", "Arrière", "Dessus" };
            // Yaw/pitch pairs in the same order as the view labels.
            float[,] vy = { { 215, 16 }, { 270, 4 }, { 0, 12 }, { 270, 80 } };
            for (int i = 0; i < 4; i++)
                if (GUI.Button(new Rect(bx + i * 108, by, 100, 38), views[i], Theme.Chip))
                {
                    yaw = vy[i, 0]; pitch = vy[i, 1];
                }
            // The toggle sits after the four buttons, which are 100 wide and spaced 108 apart (4 ×
            // 108 = 432).
            autoSpin = Theme.ToggleAt(new Rect(bx + 432 + 10, by + 5, 200, 30), autoSpin, "Rotation auto");

            // With a sticker selected, a left click that hits the hull places it; any other drag
            // orbits the camera.
            GUI.Label(new Rect(preview.x + 30, preview.y + 20, preview.width - 60, 40),
                selectedDecal != null
                    ? "<b>Clique sur la coque</b> pour coller l'autocollant sélectionné, puis fais-le glisser.  ·  Clic droit + glisser : tourner  ·  Molette : zoom"
                    : "Glisser : tourner autour du bateau (360°)  ·  Molette : zoom",
                Theme.MutedS);

            // Auto-spin turns once per frame, on Repaint, and pauses while the user drags, so it
            // does not fight manual orbiting or sticker placement.
            if (autoSpin && !orbiting && !placing && e.type == EventType.Repaint) yaw += Time.unscaledDeltaTime * 12;

            switch (e.type)
            {
                case EventType.MouseDown:
                    if (!inPreview) break;
                    // This strip covers the view buttons and the toggle. Clicks there go to those
                    // controls instead of starting a drag.
                    if (new Rect(bx, by, 652, 38).Contains(mp)) break;
                    downPos = mp; downTime = Time.realtimeSinceStartup;
                    // A left click with a selected sticker that hits the hull starts placement. A
                    // miss, another button or no selection starts orbiting instead. Using the
                    // event stops other controls from also reacting to it.
                    if (e.button == 0 && selectedDecal != null && TryPlace(b, selectedDecal, mp))
                    {
                        placing = true; e.Use();
                    }
                    else
                    {
                        orbiting = true; e.Use();
                    }
                    break;
                case EventType.MouseDrag:
                    // During placement each drag raycasts again; a drag that misses the hull
                    // leaves the sticker where it last landed.
                    if (placing && selectedDecal != null)
                    {
                        TryPlace(b, selectedDecal, mp);
                        e.Use();
                    }
                    else if (orbiting)
                    {
                        // Horizontal drag turns yaw by 0.4° per pixel with no limit. Vertical drag
                        // turns pitch by 0.3° per pixel, kept between -10 and 85 degrees.
                        yaw += e.delta.x * 0.4f;
                        pitch = Mathf.Clamp(pitch + e.delta.y * 0.3f, -10, 85);
                        e.Use();
                    }
                    break;
                case EventType.MouseUp:
                    // Mouse-up ends either mode wherever it happens, even outside the preview.
                    // Ending a placement schedules the decal rebuild and a save.
                    if (placing) { placing = false; Changed(true); }
                    orbiting = false;
                    break;
                case EventType.ScrollWheel:
                    if (inPreview)
                    {
                        // Each notch multiplies zoom by 0.9 for a downward scroll (farther) or 1.1
                        // otherwise (closer). From 1, ten downward notches give about 0.35, which
                        // the clamp raises to 0.5.
                        zoom = Mathf.Clamp(zoom * (e.delta.y > 0 ? 0.9f : 1.1f), 0.5f, 3.5f);
                        e.Use();
                    }
                    break;
            }
        }

        /// <summary>Raycast the GUI position onto the hull and store the local point/normal on the decal.</summary>
        static bool TryPlace(Boat b, Decal d, Vector2 guiPos)
        {
            // Returns false when there is no main camera or boat, or when the ray misses the hull;
            // the decal is then left unchanged.
            var cam = Camera.main;
            if (cam == null || b == null) return false;
            var hull = Livery.Hull(b);
            // GUI y is top-down; Unity's is bottom-up.
            var ray = cam.ScreenPointToRay(new Vector3(guiPos.x, Screen.height - guiPos.y, 0));
            Vector3 wp, wn;
            if (!Livery.Raycast(hull, ray, out wp, out wn)) return false;
            var t = b.gameObjectBoat.transform;
            // Point and normal are stored in the boat's local space, so the sticker stays put on
            // the hull as the boat moves.
            d.lp = t.InverseTransformPoint(wp);
            d.ln = t.InverseTransformDirection(wn);
            d.placed = true;
            // The short 0.02 s rebuild delay gives near-live feedback while dragging. The save
            // waits 1 s, and each further drag pushes it back.
            rebuildAt = Time.realtimeSinceStartup + 0.02f;
            saveAt = Time.realtimeSinceStartup + 1f;
            return true;
        }

        /// <summary>Per-frame: apply a pending livery rebuild or save.</summary>
        public static void Update()
        {
            float now = Time.realtimeSinceStartup;
            var b = CourseBuilder.PlayerBoat;
            // Fires once when the deadline passes, then resets to -1. Without a boat the rebuild
            // stays pending until one exists.
            if (rebuildAt > 0 && now >= rebuildAt && b != null)
            {
                rebuildAt = -1f;
                Livery.Apply(b, true);   // rebuild decals
            }
            // The save does not depend on a boat being present.
            if (saveAt > 0 && now >= saveAt) { saveAt = -1f; Livery.Save(); }
        }

        /// <summary>
        /// Every edit calls this. Colour-only edits re-apply the materials immediately. Decal edits
        /// delay the rebuild by 0.25 s, so typing or dragging a slider does not rebuild on every
        /// event. Each call restarts the 1 s save timer.
        /// </summary>
        static void Changed(bool decals)
        {
            var b = CourseBuilder.PlayerBoat;
            if (b != null && !decals) Livery.Apply(b, false);   // colours apply at once
            if (decals) rebuildAt = Time.realtimeSinceStartup + 0.25f;
            saveAt = Time.realtimeSinceStartup + 1f;
        }

        // ---- Garage panel -----------------------------------------------------
        static Vector2 boatsScroll;

        /// <summary>The garage panel itself.</summary>
        public static void Draw(Rect area, MainMenu menu)
        {
            var boat = CourseBuilder.PlayerBoat;
            GUILayout.BeginArea(area);

            GUILayout.Label("GARAGE", Theme.Kicker);
            GUILayout.Label("Mon bateau", Theme.H1);
            // A fixed-width rect for the spectrum motif.
            Theme.SpectrumBar(GUILayoutUtility.GetRect(60, 3, GUILayout.Width(60), GUILayout.Height(3)));
            GUILayout.Space(12);

            tab = Theme.Chips(tab, new[] { "Couleurs", "Autocollants", "Atelier" }, GUILayout.Height(36));
            GUILayout.Space(10);

            // The colour and sticker tabs need a boat, while the workshop tab works without one.
            // The early return also closes the area opened above.
            if (boat == null && tab != 2)
            {
                GUILayout.Label("Bateau introuvable dans cet écran.", Theme.MutedS);
                GUILayout.EndArea();
                return;
            }
            var l = boat != null ? Livery.Current(boat) : null;

            // Scroll view with no background style and only a vertical scrollbar.
            scroll = GUILayout.BeginScrollView(scroll, GUIStyle.none, GUI.skin.verticalScrollbar);
            if (tab == 0) DrawColors(boat, l);
            else if (tab == 1) DrawDecals(boat, l);
            else DrawWorkshop(menu);
            GUILayout.Space(20);
            GUILayout.EndScrollView();
            GUILayout.EndArea();
        }

        static void DrawColors(Boat b, LiveryData l)
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Livrées toutes prêtes", Theme.H3);
            // Two rows of three buttons cover PresetNames indices 0 to 5.
            for (int row = 0; row < 2; row++)
            {
                GUILayout.BeginHorizontal();
                for (int i = row * 3; i < row * 3 + 3; i++)
                    if (GUILayout.Button(Livery.PresetNames[i], Theme.Chip))
                    {
                        // ApplyPreset changes the data. Changed(true) schedules a decal rebuild
                        // and a save, and Apply(b, false) puts the colours on at once.
                        Livery.ApplyPreset(l, i);
                        Changed(true);
                        Livery.Apply(b, false);
                    }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();

            GUILayout.Space(10);
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Zone à peindre", Theme.H3);
            var avail = new List<int>();
            // Only zones whose material exists on this boat are offered for painting.
            for (int i = 0; i < Livery.ZoneFields.Length; i++)
                if (Livery.ZoneMaterial(b, Livery.ZoneFields[i]) != null) avail.Add(i);
            if (avail.Count == 0)
            {
                GUILayout.Label("Ce type de bateau n'expose pas ses zones de peinture.", Theme.MutedS);
                GUILayout.EndVertical();
                return;
            }
            // Keeps the zone index valid when this boat lacks the previously selected zone.
            if (!avail.Contains(zone)) zone = avail[0];

            int col = 0;
            GUILayout.BeginHorizontal();
            foreach (int i in avail)
            {
                var zc = l.zones.Find(z => z.field == Livery.ZoneFields[i]);
                var mat = Livery.ZoneMaterial(b, Livery.ZoneFields[i]);
                // Shows the saved colour if the zone has been painted; otherwise the material's
                // current _Color, or white if there is none.
                Color cur = zc.set ? zc.color : (mat != null && mat.HasProperty("_Color") ? mat.color : Color.white);
                // The leading spaces leave room for the colour dot, which is drawn over the
                // button's left side just after.
                if (GUILayout.Button("     " + Livery.ZoneNames[i], i == zone ? Theme.ChipOn : Theme.Chip, GUILayout.Height(34)))
                    zone = i;
                var last = GUILayoutUtility.GetLastRect();
                Theme.Dot(new Vector2(last.x + 16, last.center.y), 14, cur, true);
                // Starts a new row after every third zone button.
                if (++col % 3 == 0) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();

            GUILayout.Space(10);
            var selZone = l.zones.Find(z => z.field == Livery.ZoneFields[zone]);
            var selMat = Livery.ZoneMaterial(b, selZone.field);
            Color selColor = selZone.set ? selZone.color : (selMat != null && selMat.HasProperty("_Color") ? selMat.color : Color.white);

            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.BeginHorizontal();
            GUILayout.Label(Livery.ZoneNames[zone], Theme.H3);
            GUILayout.FlexibleSpace();
            if (selZone.set && GUILayout.Button("Couleur d'origine", Theme.BtnSmall))
            {
                Livery.ResetZone(b, selZone);
                Changed(false);
            }
            GUILayout.EndHorizontal();

            // ColorPicker returns its input unchanged unless a swatch or slider was used, so a
            // differing result means the user edited the colour.
            Color nc = ColorPicker(selColor);
            if (nc != selColor)
            {
                selZone.set = true;
                selZone.color = nc;
                Changed(false);
            }
            GUILayout.EndVertical();

            GUILayout.Space(10);
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Finition de la peinture", Theme.H3);
            // Chip indices are the finish plus one, so finish -1 shows as chip 0. The chosen chip
            // minus one is stored back: chip 0 gives -1, chip 2 gives 1.
            int fin = Theme.Chips(l.finish + 1, Livery.FinishNames) - 1;
            if (fin != l.finish)
            {
                l.finish = fin;
                Changed(false);
            }
            GUILayout.EndVertical();
        }

        /// <summary>A 20-colour palette + hue / saturation / brightness sliders + hex readout.</summary>
        public static Color ColorPicker(Color c)
        {
            // Palette grid
            GUILayout.BeginHorizontal();
            // Twenty swatches in two rows of ten; the row breaks after index 9.
            for (int i = 0; i < Palette.Length; i++)
            {
                var r = GUILayoutUtility.GetRect(26, 26, GUILayout.Width(26), GUILayout.Height(26));
                // A swatch counts as selected when its summed RGB difference is under 0.02. It
                // then gets a white ring and a smaller inner dot.
                bool sel = Mathf.Abs(Palette[i].r - c.r) + Mathf.Abs(Palette[i].g - c.g) + Mathf.Abs(Palette[i].b - c.b) < 0.02f;
                if (sel) Theme.Dot(r.center, 26, Color.white);
                Theme.Dot(r.center, sel ? 20 : 22, Palette[i]);
                if (GUI.Button(r, "", GUIStyle.none)) c = Palette[i];
                if (i == 9) { GUILayout.EndHorizontal(); GUILayout.BeginHorizontal(); }
            }
            GUILayout.EndHorizontal();

            float h, s, v;
            // HSV comes from the colour after any swatch click, so the sliders show the newly
            // picked colour on the same pass.
            Color.RGBToHSV(c, out h, out s, out v);
            if (hueTex == null)
            {
                // A 256×1 strip of fully saturated, full-brightness hues. Clamp stops sampling at
                // the edges from wrapping, and DontSave keeps the texture out of saved scenes.
                hueTex = new Texture2D(256, 1, TextureFormat.RGB24, false) { wrapMode = TextureWrapMode.Clamp };
                for (int x = 0; x < 256; x++) hueTex.SetPixel(x, 0, Color.HSVToRGB(x / 255f, 1f, 1f));
                hueTex.Apply();
                hueTex.hideFlags = HideFlags.DontSave;
            }
            float nh = Bar("Teinte", h, hueTex, Color.white);
            // The saturation bar's tint uses a brightness of at least 0.4, so the gradient stays
            // visible for dark colours.
            float ns = Bar("Saturation", s, null, Color.HSVToRGB(h, 1, Mathf.Max(0.4f, v)));
            float nv = Bar("Luminosité", v, null, Color.HSVToRGB(h, s, 1));

            GUILayout.BeginHorizontal();
            GUILayout.Label("Aperçu", Theme.Body, GUILayout.Width(110));
            Theme.Fill(GUILayoutUtility.GetRect(120, 26, GUILayout.Width(120)), c);
            GUILayout.Label("#" + ColorUtility.ToHtmlStringRGB(c), Theme.MutedS);
            GUILayout.EndHorizontal();

            // Only rebuild the colour when a slider actually moved.
            if (Mathf.Abs(nh - h) > 0.001f || Mathf.Abs(ns - s) > 0.001f || Mathf.Abs(nv - v) > 0.001f)
                c = Color.HSVToRGB(nh, ns, nv);
            // Returns the swatch choice, or the colour rebuilt from moved sliders. An untouched
            // picker returns exactly the input, without an RGB–HSV round trip.
            return c;
        }

        static float Bar(string label, float v, Texture2D tex, Color tint)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Theme.Body, GUILayout.Width(110));
            // The whole row rectangle is the slider's hit area; the visible bar is an 8-pixel
            // strip, 7 pixels down inside it.
            var r = GUILayoutUtility.GetRect(100, 22, GUILayout.ExpandWidth(true));
            var inner = new Rect(r.x, r.y + 7, r.width, 8);
            // Without a texture, 24 segments blend from white (saturation) or black (other bars)
            // to the tint. Each segment is 1 pixel wider so no gaps show.
            if (tex != null) GUI.DrawTexture(inner, tex);
            else for (int i = 0; i < 24; i++)
                    Theme.Fill(new Rect(inner.x + inner.width * i / 24f, inner.y, inner.width / 24f + 1, inner.height),
                        Color.Lerp(label == "Saturation" ? Color.white : Color.black, tint, i / 23f));
            // The slider draws no track, only its thumb, over the custom bar.
            float nv = GUI.HorizontalSlider(r, v, 0, 1, GUIStyle.none, Theme.ThumbS);
            GUILayout.EndHorizontal();
            return nv;
        }

        // --- Décalques / autocollants -------------------------------------------
        static void DrawDecals(Boat b, LiveryData l)
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Autocollants & sponsors", Theme.H3);
            GUILayout.Label("Ajoute des noms de sponsors, ton numéro de course ou des bandeaux : ils sont collés sur les flancs de la coque.", Theme.Small);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("+ Sponsor", Theme.Btn))
            {
                // Each new sticker is appended and selected. The sponsor also switches to the
                // profile view (yaw 270, pitch 4), the same as the "Profil" button.
                l.decals.Add(new Decal { text = "SPONSOR", style = 0, hasBg = true, along = 0.45f, height = 0.62f, size = 0.30f });
                decal = l.decals.Count - 1; Changed(true); View(270f, 4f);
            }
            if (GUILayout.Button("+ Numéro", Theme.Btn))
            {
                l.decals.Add(new Decal { text = "7", style = 1, color = Color.black, bg = Color.white, hasBg = true, along = 0.2f, height = 0.62f, size = 0.55f });
                decal = l.decals.Count - 1; Changed(true);
            }
            if (GUILayout.Button("+ Bandeau", Theme.Btn))
            {
                l.decals.Add(new Decal { text = "WAKE RACING", style = 2, color = Color.white, bg = Theme.Violet, hasBg = true, along = 0.6f, height = 0.55f, size = 0.28f });
                decal = l.decals.Count - 1; Changed(true);
            }
            GUILayout.EndHorizontal();
            GUILayout.Space(6);

            for (int i = 0; i < l.decals.Count; i++)
            {
                var d = l.decals[i];
                GUILayout.BeginHorizontal();
                var thumbTex = Livery.DecalTexture(d);
                var tr = GUILayoutUtility.GetRect(110, 34, GUILayout.Width(110), GUILayout.Height(34));
                Theme.Fill(tr, new Color(0.5f, 0.55f, 0.6f, 0.25f));
                if (thumbTex != null)
                {
                    // The thumbnail fits 6 pixels inside the 110×34 cell and keeps its aspect
                    // ratio. A 4:1 texture gives w = min(104, 28 × 4 = 112) = 104 and h = 26.
                    float ar = (float)thumbTex.width / thumbTex.height;
                    float w = Mathf.Min(tr.width - 6, (tr.height - 6) * ar), h = w / ar;
                    GUI.DrawTexture(new Rect(tr.center.x - w / 2, tr.y + 3, w, h), thumbTex);
                }
                bool sel = i == decal;
                // The label shows the 1-based position, the text and the style name.
                if (GUILayout.Button((i + 1) + ". " + d.text + "  ·  " + Livery.StyleNames[d.style], sel ? Theme.ChipOn : Theme.Chip, GUILayout.Height(34)))
                    decal = i;
                if (GUILayout.Button("X", Theme.BtnSmall, GUILayout.Width(36), GUILayout.Height(34)))
                {
                    l.decals.RemoveAt(i);
                    // Keeps the selection on the same sticker, and within range after a removal; an
                    // empty list gives -1.
                    if (i < decal) decal--;
                    if (decal >= l.decals.Count) decal = l.decals.Count - 1;
                    Changed(true);
                    GUILayout.EndHorizontal();
                    // The loop stops after a removal because RemoveAt shifts later indices. The
                    // row's horizontal group is closed first so layout groups stay balanced.
                    break;
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndVertical();

            // Nothing more is drawn without a valid selection, including after a deletion empties
            // the list.
            if (decal < 0 || decal >= l.decals.Count) return;
            var cur = l.decals[decal];
            GUILayout.Space(10);
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Autocollant " + (decal + 1), Theme.H3);
            // The text field is limited to 24 characters, and null text is shown as empty.
            string nt = GUILayout.TextField(cur.text ?? "", 24, Theme.Field);
            if (nt != cur.text) { cur.text = nt; Changed(true); }
            int ns = Theme.Chips(cur.style, Livery.StyleNames);
            if (ns != cur.style) { cur.style = ns; Changed(true); }
            int nside = Theme.Chips(cur.side, Livery.SideNames);
            if (nside != cur.side) { cur.side = nside; Changed(true); }
            GUILayout.Label(cur.placed ? "Placé sur la coque. Clique ailleurs sur le bateau pour le déplacer." : "Clique sur la coque (à droite) pour le placer.", Theme.Small);

            float sz = Slider("Taille", cur.size, 0.1f, 1.5f);
            // Small thresholds ignore slider movements that change nothing visible; rotation is
            // stored rounded to whole degrees.
            if (Mathf.Abs(sz - cur.size) > 0.002f) { cur.size = sz; Changed(true); }
            float ro = Slider("Rotation  (" + Mathf.RoundToInt(cur.rot) + "°)", cur.rot, -180, 180);
            if (Mathf.Abs(ro - cur.rot) > 0.2f) { cur.rot = Mathf.Round(ro); Changed(true); }
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Remettre droit", Theme.BtnSmall)) { cur.rot = 0; Changed(true); }
            // Clearing placed returns the sticker to the unplaced state, which the label above
            // reports. The stored point and normal are left as they are.
            if (GUILayout.Button("Placement auto", Theme.BtnSmall)) { cur.placed = false; Changed(true); }
            GUILayout.EndHorizontal();

            GUILayout.Space(6);
            GUILayout.Label("Couleur du texte", Theme.H3);
            Color nc = ColorPicker(cur.color);
            if (nc != cur.color) { cur.color = nc; Changed(true); }
            GUILayout.Space(6);
            bool hb = Theme.Toggle(cur.hasBg, "Fond derrière le texte");
            if (hb != cur.hasBg) { cur.hasBg = hb; Changed(true); }
            if (cur.hasBg)
            {
                // The background picker shows only while the background is on. The stored bg
                // colour is kept when the background is switched off.
                Color nb = ColorPicker(cur.bg);
                if (nb != cur.bg) { cur.bg = nb; Changed(true); }
            }
            GUILayout.Space(6);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("Dupliquer", Theme.BtnSmall))
            {
                // The copy is appended to the end of the list and becomes the selection.
                l.decals.Add(cur.Clone());
                decal = l.decals.Count - 1; Changed(true);
            }
            if (GUILayout.Button("Supprimer", Theme.Danger))
            {
                l.decals.RemoveAt(decal);
                // Deleting from the detail card clears the selection completely, unlike the list's
                // X button, which keeps it on the same sticker.
                decal = -1; Changed(true);
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// A labelled slider row with a fixed 190-wide label; it returns the slider's new value.
        /// </summary>
        static float Slider(string label, float v, float min, float max)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label(label, Theme.Body, GUILayout.Width(190));
            float nv = Theme.Slider(v, min, max, GUILayout.ExpandWidth(true));
            GUILayout.EndHorizontal();
            return nv;
        }

        static void DrawWorkshop(MainMenu menu)
        {
            // The current hull type comes from whether the active scene's name contains "Vee":
            // chip 0 is the V hull, chip 1 the tunnel hull.
            bool vee = SceneManager.GetActiveScene().name.Contains("Vee");
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Type de coque", Theme.H3);
            int want = Theme.Chips(vee ? 0 : 1, new[] { "Coque en V", "Tunnel / catamaran" }, GUILayout.Height(40));
            if (want != (vee ? 0 : 1))
            {
                // Flag the type change so the base game spawns a boat of the picked type.
                GameManager.playerBoatTypeHasChanged = true;
                // Hides the menu for loading, then loads the designer scene for the chosen type
                // with a loading message.
                menu.HideForLoading();
                Plugin.Instance.LoadScene(want == 0
                    ? "HullDesignerVeeBottomOutboard" : "HullDesignerTunnelBoat",
                    "Préparation du garage…");
            }
            GUILayout.EndVertical();

            GUILayout.Space(10);
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Atelier de conception (forme, moteur, réglages)", Theme.H3);
            GUILayout.Label("L'atelier d'origine permet de modifier la forme de la coque, le moteur et tous les réglages techniques. Le bouton MENU en bas à gauche te ramène ici.", Theme.Body);
            GUILayout.Space(8);
            // Opening the workshop only hides the menu; the current scene stays loaded.
            if (GUILayout.Button("Ouvrir l'atelier", Theme.Primary, GUILayout.Height(50)))
                menu.Hide();
            GUILayout.EndVertical();

            GUILayout.Space(10);
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Bateaux enregistrés", Theme.H3);
            try
            {
                // The Boats folder sits next to the game's data folder. A missing folder throws
                // inside the scroll view, which the catch below closes before reporting it.
                string dir = Path.Combine(Path.GetDirectoryName(Application.dataPath), "Boats");
                boatsScroll = GUILayout.BeginScrollView(boatsScroll, GUILayout.Height(140));
                // Lists every file in the folder, whatever its type, as its name plus its
                // lowercased extension in a muted colour.
                foreach (var f in Directory.GetFiles(dir))
                    GUILayout.Label("•  " + Path.GetFileNameWithoutExtension(f)
                        + "   <color=#93A4BC>(" + Path.GetExtension(f).TrimStart('.').ToLower() + ")</color>", Theme.Body);
                GUILayout.EndScrollView();
                GUILayout.Label("Charge-les depuis l'atelier.", Theme.Small);
            }
            catch { GUILayout.EndScrollView(); GUILayout.Label("Dossier Boats introuvable.", Theme.Small); }
            GUILayout.EndVertical();
        }
    }
}
