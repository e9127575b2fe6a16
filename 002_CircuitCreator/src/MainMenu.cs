/*
 * Runs the full-screen IMGUI main menu shown over the hull designer scenes. While the menu is
 * visible it hides the scene's own root canvases and its mouse drag and camera orbit behaviours,
 * and it re-enables the ones it turned off when hidden. Draw runs on each GUI pass and picks what
 * to draw from the current page, using local methods or LiveryUI, MultiUI, SettingsUI and the
 * world picker. The driving page reads the game's stored lake, mode and indices, lets the player
 * change them, and Launch writes them back before LaunchScene passes any chosen circuit to the
 * plugin and loads the lake scene. World circuits go through PlayWorld, which starts a WorldGen
 * run or reuses one; Update launches once generation reports Ready.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace CircuitCreator
{
    public class MainMenu
    {
        /// <summary>
        /// Current navigation page; its default value is Piloter, so the driving page opens first.
        /// </summary>
        private Page page;
        private LocationAndCourseManager lcm;
        private ActiveScene lake;
        /// <summary>
        /// 0 = free ride, 1 = official course, 2 = one of the player's own circuits.
        /// ReadGameSelection only ever sets 0 or 1 from the game's state; 2 is reached only through
        /// the chips on the driving page.
        /// </summary>
        private int mode;
        private int freeStart;
        private int courseIdx;
        /// <summary>
        /// Name of the selected own circuit for the current lake; null means "pick the first
        /// listed" on the next draw.
        /// </summary>
        private string myCircuit;
        private Vector2 driveScroll;
        private Vector2 listScroll;
        /// <summary>
        /// Key "scene/name" of the circuit row waiting for a second click to delete; null when no
        /// delete is armed.
        /// </summary>
        private string confirmDel;
        private bool confirmQuit;
        /// <summary>
        /// Circuit held until WorldGen finishes, then passed to LaunchScene by Update.
        /// </summary>
        private CircuitData pendingWorldCircuit;
        /// <summary>
        /// Stops Update from launching the world scene again on each frame while the load is under
        /// way; cleared by OnSceneChanged and PlayWorld.
        /// </summary>
        private bool worldLaunching;
        /// <summary>
        /// Intro animation progress from 0 to 1; the page only draws once it reaches 1.
        /// </summary>
        private float introT;
        private SharePack importPack;
        private string importErr;

        /// <summary>
        /// Root canvases this menu disabled, so Hide and RestoreUnderlying can turn back on only
        /// those and not canvases that were already off.
        /// </summary>
        private readonly List<Canvas> hiddenCanvases = new List<Canvas>();
        /// <summary>
        /// Drag and orbit behaviours this menu disabled, restored by RestoreUnderlying just like
        /// the canvases.
        /// </summary>
        private readonly List<Behaviour> disabledInputs = new List<Behaviour>();
        private readonly WorldPicker picker = new WorldPicker();
        /// <summary>
        /// Realtime at which Update should call Show; any value of zero or less means nothing is
        /// scheduled.
        /// </summary>
        private float showAt = -1f;
        /// <summary>
        /// Page fade-in progress from 0 to 1; setting it to 0 replays the slide and fade for the
        /// page.
        /// </summary>
        private float pageT = 1f;
        /// <summary>
        /// Backdrop opacity; it eases toward 0 on the boat page so the live scene shows through.
        /// </summary>
        private float bgAlpha = 0.94f;

        /// <summary>
        /// Static cache keyed by source texture; it holds the contrast-stretched copy made by
        /// Bright, or the source itself when no stretch was applied or it failed.
        /// </summary>
        private static readonly Dictionary<Texture, Texture> brightCache = new Dictionary<Texture, Texture>();

        private enum Page
        {
            Piloter = 0,
            Monde = 1,
            Bateau = 2,
            Circuits = 3,
            Multi = 4,
            Reglages = 5,
            Quitter = 6,
        }

        public bool Visible { get; private set; }
        public bool InDesignerScene { get; private set; }

        /// <summary>
        /// Any value other than GlenCanyon maps to the Lotus Lake scene name, so world launches,
        /// which use LotusLake, load that scene too.
        /// </summary>
        public static string LakeScene(ActiveScene s)
        {
            if (s != ActiveScene.GlenCanyon)
                return "DriveItLotusLake";
            return "DriveItGlenCanyon";
        }

        /// <summary>
        /// Runs on every scene change. It first restores what the menu had hidden, since those
        /// objects belong to the old scene, and drops the cached manager for the same reason.
        /// </summary>
        public void OnSceneChanged(string scene)
        {
            RestoreUnderlying();
            Visible = false;
            InDesignerScene = scene != null && scene.StartsWith("HullDesigner");
            lcm = null;
            worldLaunching = false;
            // The menu opens right away in a designer scene; showAt is reset afterward so a
            // delayed Show that was pending doesn't open it a second time.
            if (InDesignerScene && Plugin.Instance.NewMenuEnabled)
            {
                Show();
                showAt = -1f;
            }
        }

        public void Update()
        {
            // All per-frame work, including the world launch below, happens only while a hull
            // designer scene is loaded.
            if (!InDesignerScene)
                return;
            if (showAt > 0f && Time.realtimeSinceStartup >= showAt)
            {
                // Cleared before Show so the scheduled opening fires once.
                showAt = -1f;
                Show();
            }
            picker.Update();
            // This is how PlayWorld completes: PlayWorld sets ApplyOnNextLake and stores the
            // circuit, and once generation reports Ready the lake is loaded here with world =
            // true.
            if (WorldGen.Status == WorldGen.State.Ready && WorldGen.ApplyOnNextLake && !worldLaunching)
            {
                worldLaunching = true;
                CircuitData circuit = pendingWorldCircuit;
                pendingWorldCircuit = null;
                LaunchScene(ActiveScene.LotusLake, circuit, true);
            }
            // The cursor is forced free on each frame because the scene may lock or hide it. Root
            // canvases enabled after Show are hidden again and recorded, so Hide also restores
            // them; canvases already hidden are disabled and are not added twice.
            if (Visible)
            {
                Cursor.visible = true;
                Cursor.lockState = CursorLockMode.None;
                foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
                {
                    if (canvas.enabled && canvas.isRootCanvas)
                    {
                        canvas.enabled = false;
                        hiddenCanvases.Add(canvas);
                    }
                }
            }
        }

        /// <summary>
        /// Has no effect outside designer scenes. The menu state is refreshed from the game's
        /// stored selection on each opening, so choices made in the game's own UI show up here.
        /// </summary>
        public void Show()
        {
            if (!InDesignerScene)
                return;
            ReadGameSelection();
            // The lists are cleared before the scan, so anything recorded earlier and not restored
            // is lost. Only canvases and inputs that are enabled at this moment are recorded.
            hiddenCanvases.Clear();
            foreach (Canvas canvas in UnityEngine.Object.FindObjectsOfType<Canvas>())
            {
                if (canvas.enabled && canvas.isRootCanvas)
                {
                    canvas.enabled = false;
                    hiddenCanvases.Add(canvas);
                }
            }
            disabledInputs.Clear();
            foreach (Behaviour drag in UnityEngine.Object.FindObjectsOfType<MouseDragObject>())
            {
                if (drag.enabled)
                {
                    drag.enabled = false;
                    disabledInputs.Add(drag);
                }
            }
            foreach (Behaviour orbit in UnityEngine.Object.FindObjectsOfType<CameraMouseOrbit>())
            {
                if (orbit.enabled)
                {
                    orbit.enabled = false;
                    disabledInputs.Add(orbit);
                }
            }
            Visible = true;
            confirmQuit = false;
            // Reapplies the saved livery to the player boat. Any failure is swallowed so that
            // opening the menu can't be stopped by it.
            try
            {
                if (CourseBuilder.PlayerBoat != null)
                    Livery.Apply(CourseBuilder.PlayerBoat, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Unlike Hide, this leaves the canvases and inputs disabled during the load;
        /// OnSceneChanged restores them once the new scene is in.
        /// </summary>
        public void HideForLoading()
        {
            Visible = false;
        }

        public void Hide()
        {
            RestoreUnderlying();
            Visible = false;
        }

        private void RestoreUnderlying()
        {
            foreach (Canvas canvas in hiddenCanvases)
            {
                if (canvas != null)
                    canvas.enabled = true;
            }
            hiddenCanvases.Clear();
            foreach (Behaviour input in disabledInputs)
            {
                if (input != null)
                    input.enabled = true;
            }
            disabledInputs.Clear();
        }

        /// <summary>
        /// Lazily finds and caches the game's course manager. Resources.FindObjectsOfTypeAll also
        /// returns assets that are not in any scene, so only an object whose scene is valid is
        /// accepted. The first match found wins, and the getter returns null when none exists.
        /// </summary>
        private LocationAndCourseManager Lcm
        {
            get
            {
                if (lcm != null)
                    return lcm;
                foreach (LocationAndCourseManager candidate in Resources.FindObjectsOfTypeAll<LocationAndCourseManager>())
                {
                    if (candidate != null && candidate.gameObject.scene.IsValid())
                    {
                        lcm = candidate;
                        break;
                    }
                }
                return lcm;
            }
        }

        private void ReadGameSelection()
        {
            // Only the lake's own free-start and course indices are read; the other lake's are
            // read again by ReadIndicesForLake when the player switches lake.
            lake = LocationAndCourseAbstract.activeScene;
            mode = LocationAndCourseAbstract.courseMode == CourseMode.Course ? 1 : 0;
            freeStart = lake == ActiveScene.GlenCanyon ? LocationAndCourseAbstract.glenFreeStartIndex : LocationAndCourseAbstract.lotusFreeStartIndex;
            courseIdx = lake == ActiveScene.GlenCanyon ? LocationAndCourseAbstract.glenCourseIndex : LocationAndCourseAbstract.lotusCourseIndex;
        }

        /// <summary>
        /// Returns the course toggles of the game's own selection UI for the lake. When the manager
        /// or its array is missing it returns an empty array, so callers can loop and check Length
        /// without null checks.
        /// </summary>
        private Toggle[] CourseToggles(ActiveScene s)
        {
            LocationAndCourseManager manager = Lcm;
            if (manager == null)
                return new Toggle[0];
            Toggle[] toggles = s == ActiveScene.GlenCanyon ? manager.toggleSelectCourseGlenCanyon : manager.toggleSelectCourseLotusLake;
            if (toggles == null)
                toggles = new Toggle[0];
            return toggles;
        }

        /// <summary>
        /// Same contract as CourseToggles, for the free-ride start positions.
        /// </summary>
        private Toggle[] StartToggles(ActiveScene s)
        {
            LocationAndCourseManager manager = Lcm;
            if (manager == null)
                return new Toggle[0];
            Toggle[] toggles = s == ActiveScene.GlenCanyon ? manager.toggleStartPositionsGlenCanyon : manager.toggleStartPositionsLotusLake;
            if (toggles == null)
                toggles = new Toggle[0];
            return toggles;
        }

        /// <summary>
        /// Uses the first Text under the toggle, inactive ones included. Whitespace is trimmed and
        /// newlines become spaces, so a label such as "Bay\nNorth" shows as "Bay North"; a missing
        /// or blank label gives the fallback.
        /// </summary>
        private static string ToggleLabel(Toggle t, string fallback)
        {
            if (t == null)
                return fallback;
            Text text = t.GetComponentInChildren<Text>(true);
            if (text != null && !string.IsNullOrEmpty(text.text.Trim()))
                return text.text.Trim().Replace("\n", " ");
            return fallback;
        }

        /// <summary>
        /// Returns an empty string when the toggle or its GUICourseType is missing, which tells
        /// DrawDrive to leave out the type suffix. Any course type other than Loop or PointToPoint
        /// is shown as the top-speed label.
        /// </summary>
        private static string CourseTypeName(Toggle t)
        {
            if (t == null)
                return "";
            GUICourseType courseType = t.GetComponent<GUICourseType>();
            if (courseType == null)
                return "";
            switch (courseType.courseMode)
            {
                case Course.CourseType.Loop:
                    return "Boucle";
                case Course.CourseType.PointToPoint:
                    return "Point à point";
                default:
                    return "Vitesse de pointe";
            }
        }

        /// <summary>
        /// Only loop courses get the lap counter on the driving page.
        /// </summary>
        private static bool IsLoop(Toggle t)
        {
            GUICourseType courseType = t != null ? t.GetComponent<GUICourseType>() : null;
            return courseType != null && courseType.courseMode == Course.CourseType.Loop;
        }

        /// <summary>
        /// Course mode (m == 1) with an index in range returns that course's image object. Any
        /// other mode, a missing array or an index out of range falls back to the lake's free-ride
        /// image.
        /// </summary>
        private GameObject PreviewObject(ActiveScene s, int m, int idx)
        {
            LocationAndCourseManager manager = Lcm;
            if (manager == null)
                return null;
            if (m == 1)
            {
                GameObject[] images = s == ActiveScene.GlenCanyon ? manager.gameObjectsImagesCoursesGlenCanyon : manager.gameObjectsImagesCoursesLotusLake;
                if (images != null && idx >= 0 && idx < images.Length)
                    return images[idx];
            }
            if (s != ActiveScene.GlenCanyon)
                return manager.gameObjectsImagesFreeLotusLake;
            return manager.gameObjectsImagesFreeGlenCanyon;
        }

        /// <summary>
        /// Draws the game's own preview images found under go, inactive children included, and
        /// returns false when nothing was drawn, so callers can fall back to a label or sprite.
        /// </summary>
        private static bool DrawGamePreview(Rect r, GameObject go)
        {
            if (go == null)
                return false;
            bool drawn = false;
            foreach (Graphic graphic in go.GetComponentsInChildren<Graphic>(true))
            {
                Texture tex = null;
                Rect uv = new Rect(0f, 0f, 1f, 1f);
                float aspect = 1f;
                Image image = graphic as Image;
                RawImage rawImage = graphic as RawImage;
                // A sprite may be a region of an atlas, so its pixel rect is turned into
                // normalized UVs. For example, a 512×256 region at x = 256 of a 1024×1024 texture
                // gives uv (0.25, y, 0.5, 0.25) and aspect 2.
                if (image != null && image.sprite != null)
                {
                    tex = image.sprite.texture;
                    Rect texRect = image.sprite.textureRect;
                    uv = new Rect(texRect.x / tex.width, texRect.y / tex.height, texRect.width / tex.width, texRect.height / tex.height);
                    aspect = texRect.width / texRect.height;
                }
                else if (rawImage != null && rawImage.texture != null)
                {
                    tex = rawImage.texture;
                    uv = rawImage.uvRect;
                    aspect = (float)tex.width / (float)tex.height;
                }
                // Textures narrower than 128 pixels, such as icons or frames, are skipped.
                if (tex != null && tex.width >= 128)
                {
                    Color tint = graphic.color;
                    // The first usable image is always drawn. Later ones are layered on top only
                    // when their tint is not dark, which means r+g+b of at least 1.2, so
                    // dark-tinted overlay images don't cover the picture.
                    if (!drawn || !(tint.r + tint.g + tint.b < 1.2f))
                    {
                        Theme.DrawTexCover(r, Bright(tex), uv, aspect, 1f);
                        drawn = true;
                    }
                }
            }
            return drawn;
        }

        /// <summary>
        /// Returns a contrast-stretched copy of src. A cached entry is reused unless the stored
        /// texture has since been destroyed, in which case Unity's null check fails and the copy is
        /// built again.
        /// </summary>
        private static Texture Bright(Texture src)
        {
            Texture cached;
            if (brightCache.TryGetValue(src, out cached) && cached != null)
                return cached;
            try
            {
                int width, height;
                // Reads the pixels through WorldMap.ReadTexture, which also reports the width and
                // height used to build the result.
                Color32[] pixels = WorldMap.ReadTexture(src, 1024, out width, out height, true);
                int[] histogram = new int[256];
                int count = 0;
                foreach (Color32 p in pixels)
                {
                    if (p.a > 128)
                    {
                        // Integer luma with weights 0.3, 0.6 and 0.1; the maximum (255·10)/10 =
                        // 255 keeps the index inside the 256-bucket histogram. Only pixels with
                        // alpha above 128 are counted.
                        histogram[(p.r * 3 + p.g * 6 + p.b) / 10]++;
                        count++;
                    }
                }
                // With fewer than 100 counted pixels the histogram isn't worth stretching, and the
                // source is cached as its own result.
                if (count < 100)
                {
                    brightCache[src] = src;
                    return src;
                }
                int low = 0;
                int high = 255;
                int sum = 0;
                // low is the first level at which the running count passes 1% of the counted
                // pixels, so a few very dark outliers don't set the black point.
                for (int v = 0; v < 256; v++)
                {
                    sum += histogram[v];
                    if (sum > count * 0.01f)
                    {
                        low = v;
                        break;
                    }
                }
                sum = 0;
                // high is found the same way from the bright end, ignoring the top 1%.
                for (int v = 255; v >= 0; v--)
                {
                    sum += histogram[v];
                    if (sum > count * 0.01f)
                    {
                        high = v;
                        break;
                    }
                }
                // A luma range under 30 levels would be amplified too much, so such images are
                // kept as they are.
                if (high - low < 30)
                {
                    brightCache[src] = src;
                    return src;
                }
                byte[] lut = new byte[256];
                // Maps low to 0 and high to 255, clamps outside that range, and brightens midtones
                // with exponent 0.85. With low = 20 and high = 220, level 120 gives 0.5^0.85 ≈
                // 0.555, which becomes 141 after truncation to byte.
                for (int v = 0; v < 256; v++)
                    lut[v] = (byte)(Mathf.Pow(Mathf.Clamp01((float)(v - low) / (float)(high - low)), 0.85f) * 255f);
                for (int i = 0; i < pixels.Length; i++)
                {
                    Color32 p = pixels[i];
                    // The same table is applied to each colour channel, and alpha is kept
                    // unchanged.
                    pixels[i] = new Color32(lut[p.r], lut[p.g], lut[p.b], p.a);
                }
                Texture2D result = new Texture2D(width, height, TextureFormat.RGBA32, false);
                result.SetPixels32(pixels);
                // No mipmaps are built and the CPU copy is released, since the texture is only
                // drawn.
                result.Apply(false, true);
                result.hideFlags = HideFlags.DontSave;
                brightCache[src] = result;
                return result;
            }
            catch
            {
                // On any failure the source is cached as its own result, so a texture that fails
                // is not read again on each GUI pass.
                brightCache[src] = src;
                return src;
            }
        }

        /// <summary>
        /// Linear search over every loaded sprite on each call; the first sprite with the exact
        /// name is returned, or null.
        /// </summary>
        private static Sprite FindSprite(string name)
        {
            foreach (Sprite sprite in Resources.FindObjectsOfTypeAll<Sprite>())
            {
                if (sprite != null && sprite.name == name)
                    return sprite;
            }
            return null;
        }

        /// <summary>
        /// Called on each GUI event while the menu is visible. The negative depth draws it above
        /// other OnGUI layers.
        /// </summary>
        public void Draw()
        {
            if (!Visible)
                return;
            GUI.depth = -900;
            float w = Screen.width;
            float h = Screen.height;
            if (introT < 1f)
            {
                // The intro takes 2.2 seconds of unscaled time. The logo reaches full opacity at
                // introT ≈ 0.625 (1/1.6), and the caption starts fading in at introT 0.4 and is
                // fully shown at 0.9.
                introT = Mathf.Min(1f, introT + Time.unscaledDeltaTime / 2.2f);
                Theme.Backdrop(new Rect(0f, 0f, w, h), 1f);
                float logoFade = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(introT * 1.6f));
                float logoScale = 2.2f;
                Theme.Logo(new Rect(w / 2f - 130f * logoScale / 2f, h / 2f - 70f, 400f, 160f), logoFade, logoScale);
                Color prevColor = GUI.color;
                GUI.color = new Color(1f, 1f, 1f, Mathf.Clamp01(introT * 2f - 0.8f));
                GUI.Label(new Rect(0f, h / 2f + 70f, w, 24f), "<b>LORBENEX</b>  ·  pour Design it, Drive it : Speedboats", new GUIStyle(Theme.MutedS) { alignment = TextAnchor.MiddleCenter, wordWrap = false });
                GUI.color = prevColor;
                // Any click or key press skips the rest of the intro.
                if (Event.current.type == EventType.MouseDown || Event.current.type == EventType.KeyDown)
                    introT = 1f;
                if (introT < 1f)
                    return;
                // The intro has just ended, so the first page is animated in from the start.
                pageT = 0f;
            }
            // At 3 units per second the backdrop fades from 0.94 to 0 in about 0.31 s when the
            // boat page opens.
            float targetAlpha = page == Page.Bateau ? 0f : 0.94f;
            bgAlpha = Mathf.MoveTowards(bgAlpha, targetAlpha, Time.unscaledDeltaTime * 3f);
            Theme.Backdrop(new Rect(0f, 0f, w, h), bgAlpha);
            if (page == Page.Bateau)
            {
                // Shade width matches the livery panel: sidebar 300 + panel width + 60. At 1920 px
                // that is 300 + 560 + 60 = 920, followed by a 120 px gradient of 20 strips that
                // fade out.
                float shadeW = 300f + Mathf.Min(560f, w - 360f) + 60f;
                Theme.Fill(new Rect(0f, 0f, shadeW, h), new Color(0.02f, 0.04f, 0.08f, 0.88f));
                for (int i = 0; i < 20; i++)
                    Theme.Fill(new Rect(shadeW + i * 6f, 0f, 6f, h), new Color(0.02f, 0.04f, 0.08f, 0.88f * (1f - i / 20f)));
                GUI.Label(new Rect(shadeW + 40f, h - 92f, w - shadeW - 60f, 20f), "APERÇU EN DIRECT", Theme.Kicker);
            }
            Rect side = new Rect(18f, 18f, 264f, h - 36f);
            GUI.Box(side, "", Theme.PanelS);
            // Content width is capped at 1000 and otherwise fills the space right of the sidebar;
            // at 1280 px wide it is 1280 − 360 = 920.
            float contentW = Mathf.Min(1000f, w - 300f - 60f);
            Rect content = new Rect(324f, 34f, contentW, h - 68f);
            Theme.Logo(new Rect(side.x + 26f, side.y + 22f, 200f, 80f), 1f, 1f);
            GUI.Label(new Rect(side.x + 28f, side.y + 90f, 220f, 20f), "DESIGN IT, DRIVE IT : SPEEDBOATS", Theme.Kicker);
            Theme.Fill(new Rect(side.x + 24f, side.y + 124f, side.width - 48f, 1f), Theme.LineColor);
            GUILayout.BeginArea(new Rect(side.x, side.y + 136f, side.width, side.height - 136f));
            NavItem(Page.Piloter, "Piloter", Icon.Drive);
            NavItem(Page.Monde, "Partout dans le monde", Icon.Globe);
            NavItem(Page.Bateau, "Mon bateau", Icon.Boat);
            NavItem(Page.Circuits, "Mes circuits", Icon.Flag);
            // In a lobby the label also shows the player count, with + 1 for the local player.
            NavItem(Page.Multi, Net.InLobby ? "Multijoueur  ·  " + (Net.Players.Count + 1) : "Multijoueur", Icon.People);
            NavItem(Page.Reglages, "Réglages", Icon.Gear);
            GUILayout.FlexibleSpace();
            NavItem(Page.Quitter, "Quitter", Icon.Power);
            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            GUILayout.Space(28f);
            GUILayout.Label("WAKE 1.1.0\n<b>LorbeNex</b>", Theme.Small);
            GUILayout.EndHorizontal();
            GUILayout.Space(14f);
            GUILayout.EndArea();
            // The page fade finishes in 0.2 s (rate 5 per second), and the content slides up from
            // 12 px lower as it fades in.
            pageT = Mathf.Min(1f, pageT + Time.unscaledDeltaTime * 5f);
            Color savedColor = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, Mathf.SmoothStep(0f, 1f, pageT));
            content.y += (1f - pageT) * 12f;
            GUILayout.BeginArea(content);
            // Only these three pages lay out inside the GUILayout area. The others draw with
            // explicit rects after EndArea, but still under the fade colour set above.
            switch (page)
            {
                case Page.Piloter:
                    DrawDrive(content);
                    break;
                case Page.Circuits:
                    DrawCircuits();
                    break;
                case Page.Quitter:
                    DrawQuit();
                    break;
            }
            GUILayout.EndArea();
            if (page == Page.Bateau)
            {
                float panelW = Mathf.Min(560f, w - 300f - 60f);
                LiveryUI.Draw(new Rect(324f, 34f, panelW, h - 68f), this);
                float previewX = 324f + panelW + 60f;
                LiveryUI.HandlePreview(new Rect(previewX, 0f, w - previewX, h), this);
            }
            if (page == Page.Multi)
                MultiUI.Draw(new Rect(324f, 34f, contentW, h - 68f));
            if (page == Page.Reglages)
                SettingsUI.Draw(new Rect(330f, 30f, Mathf.Min(980f, w - 300f - 60f), h - 60f), false);
            if (page == Page.Monde)
            {
                Rect pickerRect = new Rect(330f, 30f, w - 300f - 60f, h - 60f);
                picker.Draw(pickerRect, this);
            }
            // GUI.color is restored before the world progress bar so the bar isn't faded with the
            // page.
            GUI.color = savedColor;
            // On the world page the picker shows progress itself; on other pages this bar keeps a
            // running generation visible.
            if (page != Page.Monde && WorldGen.Busy)
            {
                Rect bar = new Rect(330f, h - 70f, Mathf.Min(600f, w - 300f - 60f), 50f);
                GUI.Box(bar, "", Theme.CardS);
                GUI.Label(new Rect(bar.x + 14f, bar.y + 6f, bar.width - 28f, 20f), "Monde : " + WorldGen.Message, Theme.Body);
                Theme.Fill(new Rect(bar.x + 14f, bar.y + 32f, bar.width - 28f, 8f), Theme.Card);
                Theme.Fill(new Rect(bar.x + 14f, bar.y + 32f, (bar.width - 28f) * WorldGen.Progress, 8f), Theme.Accent);
            }
        }

        /// <summary>
        /// Reserves a 52 px layout row and draws a button inset 12 px on each side.
        /// </summary>
        private void NavItem(Page p, string label, Icon icon)
        {
            Rect r = GUILayoutUtility.GetRect(new GUIContent(label), Theme.Nav, GUILayout.Height(52f), GUILayout.ExpandWidth(true));
            r.x += 12f;
            r.width -= 24f;
            bool selected = page == p;
            bool hovered = r.Contains(Event.current.mousePosition);
            // Changing page replays the fade only when the page actually changes, and it drops any
            // armed quit or delete confirmation.
            if (GUI.Button(r, label, selected ? Theme.NavOn : Theme.Nav))
            {
                if (page != p)
                    pageT = 0f;
                page = p;
                confirmQuit = false;
                confirmDel = null;
            }
            // Selected items draw their icon in the accent colour through the argument below;
            // others use the text colour when hovered and the muted colour otherwise.
            Color iconColor = selected ? Color.white : hovered ? Theme.Text : Theme.Muted;
            if (selected)
            {
                Theme.SpectrumBar(new Rect(r.x, r.y + 12f, 3f, r.height - 24f), 1f);
                Theme.Tex(new Rect(r.x - 30f, r.y - 20f, 120f, r.height + 40f), Theme.Glow, new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.18f));
            }
            Theme.DrawIcon(icon, new Rect(r.x + 18f, r.y + r.height / 2f - 10f, 20f, 20f), selected ? Theme.Accent : iconColor);
        }

        /// <summary>
        /// Standard page heading: the kicker in upper case, the title, a 60×3 spectrum bar, an
        /// optional subtitle, then a 14 px gap.
        /// </summary>
        private static void Header(string kicker, string title, string subtitle)
        {
            GUILayout.Label(kicker.ToUpper(), Theme.Kicker);
            GUILayout.Label(title, Theme.H1);
            Theme.SpectrumBar(GUILayoutUtility.GetRect(60f, 3f, GUILayout.Width(60f), GUILayout.Height(3f)), 1f);
            if (!string.IsNullOrEmpty(subtitle))
            {
                GUILayout.Space(6f);
                GUILayout.Label(subtitle, Theme.MutedS);
            }
            GUILayout.Space(14f);
        }

        /// <summary>
        /// Builds the driving page from the fields lake, mode, freeStart, courseIdx and myCircuit.
        /// Nothing is written to the game until Launch runs. canLaunch turns off the start button
        /// when the chosen mode has nothing to start.
        /// </summary>
        private void DrawDrive(Rect content)
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            Header("Piloter", "Où veux-tu naviguer ?", null);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("N'importe où sur Terre  →", Theme.Btn, GUILayout.Height(42f)))
            {
                page = Page.Monde;
                pageT = 0f;
            }
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            LakeCard(ActiveScene.LotusLake, "Lotus Lake", "Lac résidentiel boisé", content.width);
            GUILayout.Space(16f);
            LakeCard(ActiveScene.GlenCanyon, "Glen Canyon", "Canyons du lac Powell", content.width);
            GUILayout.EndHorizontal();
            GUILayout.Space(16f);
            int newMode = Theme.Chips(mode, new[] { "Balade libre", "Course officielle", "Mon circuit" }, GUILayout.Height(38f));
            if (newMode != mode)
                mode = newMode;
            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical(Theme.CardS, GUILayout.Width(content.width * 0.48f), GUILayout.Height(270f));
            driveScroll = GUILayout.BeginScrollView(driveScroll, GUIStyle.none, GUI.skin.verticalScrollbar);
            bool canLaunch = true;
            if (mode == 0)
            {
                GUILayout.Label("Point de départ", Theme.H3);
                Toggle[] starts = StartToggles(lake);
                // At least one start button is always shown, labelled "Départ 1" when the game has
                // no start toggles, and freeStart is then clamped into the shown range.
                int startCount = Mathf.Max(1, starts.Length);
                for (int i = 0; i < startCount; i++)
                {
                    if (GUILayout.Button(ToggleLabel(i < starts.Length ? starts[i] : null, "Départ " + (i + 1)), i == freeStart ? Theme.ChipOn : Theme.Chip))
                        freeStart = i;
                }
                freeStart = Mathf.Clamp(freeStart, 0, startCount - 1);
            }
            else if (mode == 1)
            {
                GUILayout.Label("Course", Theme.H3);
                Toggle[] courses = CourseToggles(lake);
                if (courses.Length == 0)
                {
                    GUILayout.Label("Courses indisponibles.", Theme.MutedS);
                    canLaunch = false;
                }
                for (int i = 0; i < courses.Length; i++)
                {
                    string courseLabel = ToggleLabel(courses[i], "Course " + (i + 1));
                    string typeName = CourseTypeName(courses[i]);
                    if (GUILayout.Button(courseLabel + (typeName != "" ? "   ·   " + typeName : ""), i == courseIdx ? Theme.ChipOn : Theme.Chip))
                        courseIdx = i;
                }
                // With no courses the index clamps to 0. The bounds check below then keeps
                // courses[0] from being read.
                courseIdx = Mathf.Clamp(courseIdx, 0, Mathf.Max(0, courses.Length - 1));
                if (courseIdx < courses.Length && IsLoop(courses[courseIdx]))
                {
                    GUILayout.Space(8f);
                    GUILayout.BeginHorizontal();
                    GUILayout.Label("Tours", Theme.Body, GUILayout.Width(70f));
                    if (GUILayout.Button("-", Theme.Btn, GUILayout.Width(40f)))
                        LocationAndCourseAbstract.numberOfLapsToRun = Mathf.Max(1, LocationAndCourseAbstract.numberOfLapsToRun - 1);
                    GUILayout.Label(LocationAndCourseAbstract.numberOfLapsToRun.ToString(), Theme.Center, GUILayout.Width(40f));
                    if (GUILayout.Button("+", Theme.Btn, GUILayout.Width(40f)))
                        LocationAndCourseAbstract.numberOfLapsToRun = Mathf.Min(50, LocationAndCourseAbstract.numberOfLapsToRun + 1);
                    GUILayout.EndHorizontal();
                }
                GUILayout.Label("Les temps sont envoyés au classement Steam.", Theme.Small);
            }
            else
            {
                GUILayout.Label("Mes circuits sur " + (lake == ActiveScene.GlenCanyon ? "Glen Canyon" : "Lotus Lake"), Theme.H3);
                List<string> circuits = SafeList(LakeScene(lake));
                if (circuits.Count == 0)
                {
                    GUILayout.Label("Aucun circuit pour ce lac. Lance une balade libre puis appuie sur " + Plugin.Instance.KeyMap + " pour en dessiner un.", Theme.MutedS);
                    canLaunch = false;
                }
                else
                {
                    // Falls back to the first circuit when nothing is chosen or the chosen name is
                    // no longer listed, for example after a delete or a lake switch.
                    if (myCircuit == null || !circuits.Contains(myCircuit))
                        myCircuit = circuits[0];
                    foreach (string name in circuits)
                    {
                        if (GUILayout.Button(name, name == myCircuit ? Theme.ChipOn : Theme.Chip))
                            myCircuit = name;
                    }
                }
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
            GUILayout.Space(16f);
            GUILayout.BeginVertical(GUILayout.Width(content.width * 0.48f));
            Rect previewBox = GUILayoutUtility.GetRect(10f, 270f, GUILayout.ExpandWidth(true));
            GUI.Box(previewBox, "", Theme.CardS);
            Rect inner = new Rect(previewBox.x + 6f, previewBox.y + 6f, previewBox.width - 12f, previewBox.height - 12f);
            Theme.Fill(inner, Hex(0x0A0F18));
            GUI.BeginGroup(inner);
            Rect local = new Rect(0f, 0f, inner.width, inner.height);
            // Only course mode shows a course image; free ride and own circuits use the lake's
            // free image, and the lake name is the last fallback.
            if (!DrawGamePreview(local, PreviewObject(lake, mode == 1 ? 1 : 0, courseIdx)))
                GUI.Label(local, Theme.LakeName(LakeScene(lake)), Theme.Center);
            if (mode == 2 && myCircuit != null)
                DrawCircuitSummary(local);
            GUI.EndGroup();
            GUILayout.EndVertical();
            GUILayout.EndHorizontal();
            // AI opponents apply only to course and own-circuit modes. The count is kept to 0–7,
            // and the level chips are greyed out when there are no bots.
            if (mode != 0)
            {
                GUILayout.Space(12f);
                GUILayout.BeginHorizontal(Theme.CardS);
                GUILayout.Label("Adversaires IA", Theme.H3, GUILayout.Width(150f));
                int bots = Theme.Chips(Mathf.Clamp(Settings.BotCount.Value, 0, 7), new[] { "0", "1", "2", "3", "4", "5", "6", "7" }, GUILayout.Width(38f));
                if (bots != Settings.BotCount.Value)
                    Settings.BotCount.Value = bots;
                GUILayout.Space(20f);
                GUI.enabled = Settings.BotCount.Value > 0;
                int level = Theme.Chips(Mathf.Clamp(Settings.BotLevel.Value, 0, 3), Settings.LevelNames);
                if (level != Settings.BotLevel.Value)
                    Settings.BotLevel.Value = level;
                GUI.enabled = true;
                GUILayout.EndHorizontal();
            }
            GUILayout.FlexibleSpace();
            GUILayout.BeginHorizontal();
            GUILayout.FlexibleSpace();
            // GUI.enabled is set back to true after the button so later controls are not greyed
            // out.
            GUI.enabled = canLaunch;
            if (GUILayout.Button("C'EST PARTI !", Theme.Primary, GUILayout.Width(340f), GUILayout.Height(62f)))
                Launch();
            // The play icon is drawn over the button just placed, 26 px from its left edge.
            Rect launchRect = GUILayoutUtility.GetLastRect();
            Theme.DrawIcon(Icon.Play, new Rect(launchRect.x + 26f, launchRect.y + launchRect.height / 2f - 10f, 20f, 20f), Color.white);
            GUI.enabled = true;
            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
        }

        /// <summary>
        /// Loads the circuit from storage on each GUI pass and draws a summary box at the bottom of
        /// the preview. Lengths from 1000 m show in km with two decimals (1234 → "1.23 km"),
        /// shorter ones in whole metres, and the lap record only when bestLap is above 0.
        /// </summary>
        private void DrawCircuitSummary(Rect local)
        {
            CircuitData circuit = CircuitStorage.Load(LakeScene(lake), myCircuit);
            if (circuit == null)
                return;
            float length = circuit.Length();
            string summary = circuit.name + "\n"
                + (circuit.IsLoop ? "Boucle · " + circuit.laps + " tours" : "Point à point")
                + " · " + circuit.gates.Count + " bouées · "
                + (length >= 1000f ? (length / 1000f).ToString("F2") + " km" : length.ToString("F0") + " m")
                + (circuit.bestLap > 0f ? "\nRecord tour : " + Theme.FormatTime(circuit.bestLap) : "");
            GUI.Box(new Rect(10f, local.height - 78f, local.width - 20f, 68f), summary, Theme.Hud);
        }

        private static Color Hex(int v)
        {
            return Theme.Hex(v, 1f);
        }

        /// <summary>
        /// Two cards share the width with a 16 px gap, so a total of 920 gives cards 452 px wide.
        /// </summary>
        private void LakeCard(ActiveScene s, string title, string sub, float totalW)
        {
            float cardW = (totalW - 16f) / 2f;
            Rect r = GUILayoutUtility.GetRect(cardW, 170f, GUILayout.Width(cardW), GUILayout.Height(170f));
            bool selected = lake == s;
            bool hovered = r.Contains(Event.current.mousePosition);
            if (selected)
                Theme.Tex(new Rect(r.x - 40f, r.y - 40f, r.width + 80f, r.height + 80f), Theme.Glow, new Color(Theme.Accent.r, Theme.Accent.g, Theme.Accent.b, 0.22f));
            GUI.BeginGroup(r);
            Rect local = new Rect(0f, 0f, r.width, r.height);
            Theme.Fill(local, Theme.Card);
            // Hovering grows the image by 4 px on each side inside the clipped group, which gives
            // a small zoom.
            float zoom = hovered ? 4f : 0f;
            Rect imageRect = new Rect(-zoom, -zoom, r.width + zoom * 2f, r.height + zoom * 2f);
            // Tries the game's free-ride preview first, then a loaded sprite looked up by its
            // fixed name.
            if (!DrawGamePreview(imageRect, PreviewObject(s, 0, 0)))
            {
                Sprite sprite = FindSprite(s == ActiveScene.GlenCanyon ? "Location Glen Canyon" : "Location Lotus Lake");
                if (sprite != null)
                    Theme.DrawSpriteCover(imageRect, sprite, 1f);
            }
            // Twelve 7.5 px strips darken the bottom 90 px, up to alpha 0.66, so the title can be
            // read.
            for (int i = 0; i < 12; i++)
                Theme.Fill(new Rect(0f, r.height - 90f + i * 7.5f, r.width, 7.5f), new Color(0.02f, 0.04f, 0.08f, 0.06f * i));
            GUI.Label(new Rect(16f, r.height - 60f, r.width - 20f, 34f), title, Theme.H2);
            GUI.Label(new Rect(16f, r.height - 30f, r.width - 20f, 24f), sub, Theme.MutedS);
            if (!selected)
                Theme.Fill(local, new Color(0.02f, 0.04f, 0.08f, hovered ? 0.12f : 0.32f));
            GUI.EndGroup();
            if (selected)
            {
                Theme.SpectrumBar(new Rect(r.x, r.y - 2f, r.width, 2f), 1f);
                Theme.SpectrumBar(new Rect(r.x, r.yMax, r.width, 2f), 1f);
                Theme.Fill(new Rect(r.x - 2f, r.y - 2f, 2f, r.height + 4f), Theme.Accent);
                Theme.Fill(new Rect(r.xMax, r.y - 2f, 2f, r.height + 4f), Theme.Orange);
                Theme.Dot(new Vector2(r.xMax - 20f, r.y + 20f), 18f, Theme.Accent, false);
                // These two line segments draw a check mark inside the accent dot.
                Theme.Line(new Vector2(r.xMax - 25f, r.y + 20f), new Vector2(r.xMax - 21f, r.y + 24f), Color.white, 2f);
                Theme.Line(new Vector2(r.xMax - 21f, r.y + 24f), new Vector2(r.xMax - 14f, r.y + 15f), Color.white, 2f);
            }
            else
            {
                Theme.Fill(new Rect(r.x, r.yMax - 1f, r.width, 1f), Theme.LineColor);
            }
            // An invisible button over the whole card takes the click. Choosing a lake reloads
            // that lake's indices.
            if (GUI.Button(r, "", GUIStyle.none))
            {
                lake = s;
                ReadIndicesForLake();
            }
        }

        /// <summary>
        /// Each lake keeps its own free-start and course indices in the game's statics. The
        /// own-circuit choice is cleared because circuit names differ per lake.
        /// </summary>
        private void ReadIndicesForLake()
        {
            freeStart = lake == ActiveScene.GlenCanyon ? LocationAndCourseAbstract.glenFreeStartIndex : LocationAndCourseAbstract.lotusFreeStartIndex;
            courseIdx = lake == ActiveScene.GlenCanyon ? LocationAndCourseAbstract.glenCourseIndex : LocationAndCourseAbstract.lotusCourseIndex;
            myCircuit = null;
        }

        /// <summary>
        /// Any storage error gives an empty list, so the menu keeps drawing and shows its "no
        /// circuits" messages.
        /// </summary>
        internal static List<string> SafeList(string scene)
        {
            try
            {
                return CircuitStorage.List(scene);
            }
            catch
            {
                return new List<string>();
            }
        }

        /// <summary>
        /// Writes the menu's choices back to the game's static selection. Modes 0 and 1 launch with
        /// no circuit; mode 2 loads the named circuit and runs it in free-ride mode.
        /// </summary>
        private void Launch()
        {
            LocationAndCourseAbstract.activeScene = lake;
            CircuitData circuit = null;
            if (mode == 1)
            {
                LocationAndCourseAbstract.courseMode = CourseMode.Course;
                if (lake == ActiveScene.GlenCanyon)
                    LocationAndCourseAbstract.glenCourseIndex = courseIdx;
                else
                    LocationAndCourseAbstract.lotusCourseIndex = courseIdx;
            }
            else
            {
                LocationAndCourseAbstract.courseMode = CourseMode.FreeRide;
                if (mode == 0)
                {
                    if (lake == ActiveScene.GlenCanyon)
                        LocationAndCourseAbstract.glenFreeStartIndex = freeStart;
                    else
                        LocationAndCourseAbstract.lotusFreeStartIndex = freeStart;
                }
                else
                {
                    circuit = CircuitStorage.Load(LakeScene(lake), myCircuit);
                }
            }
            LaunchScene(lake, circuit, false);
        }

        /// <summary>
        /// Shared launch path for lakes, circuit rows and world places. A non-world launch cancels
        /// any pending WorldGen application so the lake loads as the plain game lake.
        /// </summary>
        public void LaunchScene(ActiveScene s, CircuitData pending, bool world = false)
        {
            if (!world)
            {
                WorldGen.ApplyOnNextLake = false;
                WorldGen.StayActive = false;
            }
            LocationAndCourseAbstract.activeScene = s;
            // A custom circuit or a generated world always runs in free-ride mode, and world
            // launches reset the Lotus start index to 0.
            if (pending != null || world)
                LocationAndCourseAbstract.courseMode = CourseMode.FreeRide;
            if (world)
                LocationAndCourseAbstract.lotusFreeStartIndex = 0;
            string scene = LakeScene(s);
            GameManager.selectSceneWater = scene;
            try
            {
                // A failure to save the toggles is only logged, so the launch still goes ahead.
                GameManager.SaveTogglesToPlayerPrefs();
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning(e.Message);
            }
            // The circuit, or null, is handed over before the load starts.
            Plugin.Instance.SetPendingCircuit(pending);
            Visible = false;
            // World launches name the generated place in the loading message; lake launches use
            // the lake's display name.
            string placeName = world && WorldGen.Place != null ? WorldGen.Place.name : Theme.LakeName(scene);
            Plugin.Instance.LoadScene(scene, "Cap sur " + placeName + "…");
        }

        private void DrawBoat()
        {
            Header("Atelier", "Mon bateau", "Conçois la coque, le moteur et la peinture de ton bateau dans l'atelier.");
            bool isVee = Plugin.SceneName.Contains("Vee");
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Type de coque", Theme.H3);
            int hull = Theme.Chips(!isVee ? 1 : 0, new[] { "Coque en V (hors-bord)", "Tunnel / catamaran" }, GUILayout.Height(40f));
            if (hull != (!isVee ? 1 : 0))
            {
                GameManager.playerBoatTypeHasChanged = true;
                Visible = false;
                Plugin.Instance.LoadScene(hull == 0 ? "HullDesignerVeeBottomOutboard" : "HullDesignerTunnelBoat", "Préparation du garage…");
            }
            GUILayout.EndVertical();
            GUILayout.Space(12f);
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Atelier de conception", Theme.H3);
            GUILayout.Label("Ouvre l'atelier d'origine pour modifier chaque réglage de ton bateau. Le bouton MENU en bas à gauche te ramène ici.", Theme.Body);
            GUILayout.Space(8f);
            if (GUILayout.Button("Ouvrir l'atelier", Theme.Primary, GUILayout.Height(52f), GUILayout.Width(280f)))
                Hide();
            GUILayout.EndVertical();
            GUILayout.Space(12f);
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label("Bateaux enregistrés", Theme.H3);
            try
            {
                string[] boats = Directory.GetFiles(Path.Combine(Path.GetDirectoryName(Application.dataPath), "Boats"));
                listScroll = GUILayout.BeginScrollView(listScroll, GUILayout.Height(150f));
                foreach (string file in boats)
                    GUILayout.Label("•  " + Path.GetFileNameWithoutExtension(file) + "   (" + Path.GetExtension(file).TrimStart('.').ToLower() + ")", Theme.Body);
                GUILayout.EndScrollView();
                GUILayout.Label("Charge-les depuis l'atelier.", Theme.Small);
            }
            catch
            {
                GUILayout.Label("Dossier Boats introuvable.", Theme.Small);
            }
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Library page. It reads clipboard codes, then lists circuits of both lakes, and then the
        /// circuits of each saved world place. Every listed circuit is loaded from storage on each
        /// GUI pass, and entries that fail to load are skipped.
        /// </summary>
        private void DrawCircuits()
        {
            GUILayout.BeginHorizontal();
            GUILayout.BeginVertical();
            Header("Bibliothèque", "Mes circuits", "Pour créer un circuit : lance une balade libre, puis appuie sur " + Plugin.Instance.KeyMap + " pour ouvrir la carte.");
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Coller le code d'un ami", Theme.Btn, GUILayout.Height(42f)))
            {
                importErr = null;
                importPack = null;
                try
                {
                    // A code that can't be parsed leaves importPack null and shows the exception
                    // text with a hint in the error card.
                    importPack = Share.FromCode(Share.Clipboard);
                }
                catch (Exception e)
                {
                    importErr = "Code illisible : " + e.Message + ". Copie le code « WAKE-… » en entier puis réessaie.";
                }
            }
            GUILayout.EndHorizontal();
            DrawImport();
            listScroll = GUILayout.BeginScrollView(listScroll, GUIStyle.none, GUI.skin.verticalScrollbar);
            foreach (ActiveScene s in new[] { ActiveScene.LotusLake, ActiveScene.GlenCanyon })
            {
                string scene = LakeScene(s);
                List<string> names = SafeList(scene);
                GUILayout.Label(Theme.LakeName(scene) + "  (" + names.Count + ")", Theme.H2);
                if (names.Count == 0)
                    GUILayout.Label("Aucun circuit.", Theme.MutedS);
                foreach (string name in names)
                {
                    CircuitData circuit = CircuitStorage.Load(scene, name);
                    if (circuit == null)
                        continue;
                    GUILayout.BeginHorizontal(Theme.CardS);
                    GUILayout.BeginVertical();
                    GUILayout.Label(circuit.name, Theme.H3);
                    float length = circuit.Length();
                    GUILayout.Label((circuit.IsLoop ? "Boucle · " + circuit.laps + " tours" : "Point à point")
                        + "  ·  " + circuit.gates.Count + " bouées  ·  "
                        + (length >= 1000f ? (length / 1000f).ToString("F2") + " km" : length.ToString("F0") + " m")
                        + "  ·  record " + Theme.FormatTime(circuit.bestLap), Theme.MutedS);
                    GUILayout.EndVertical();
                    GUILayout.FlexibleSpace();
                    if (GUILayout.Button("Jouer", Theme.Primary, GUILayout.Width(110f), GUILayout.Height(40f)))
                        LaunchScene(s, circuit, false);
                    if (GUILayout.Button("Partager", Theme.Btn, GUILayout.Width(110f), GUILayout.Height(40f)))
                        ShareCircuit(circuit, false);
                    // The ghost share button appears only when a ghost exists for this circuit.
                    if (Ghosts.Has(circuit, false) && GUILayout.Button("+ Fantôme", Theme.Btn, GUILayout.Width(110f), GUILayout.Height(40f)))
                        ShareCircuit(circuit, true);
                    // The key includes the scene, so a circuit with the same name on another lake
                    // is not armed too. Only one row can be armed at a time.
                    string key = scene + "/" + name;
                    if (confirmDel == key)
                    {
                        if (GUILayout.Button("Confirmer", Theme.Danger, GUILayout.Width(110f), GUILayout.Height(40f)))
                        {
                            // The second click deletes the circuit and all of its ghosts.
                            CircuitStorage.Delete(scene, name);
                            Ghosts.DeleteAll(scene, name);
                            confirmDel = null;
                        }
                    }
                    else if (GUILayout.Button("Supprimer", Theme.Btn, GUILayout.Width(110f), GUILayout.Height(40f)))
                    {
                        confirmDel = key;
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.Space(6f);
                }
                GUILayout.Space(14f);
            }
            // World places without circuits get no heading at all, while lakes always show theirs.
            foreach (WorldPlace place in WorldPlace.AllSaved())
            {
                List<string> names = SafeList(place.Id);
                if (names.Count == 0)
                    continue;
                GUILayout.Label(place.name + "  (monde · " + names.Count + ")", Theme.H2);
                foreach (string name in names)
                {
                    CircuitData circuit = CircuitStorage.Load(place.Id, name);
                    if (circuit == null)
                        continue;
                    GUILayout.BeginHorizontal(Theme.CardS);
                    GUILayout.BeginVertical();
                    GUILayout.Label(circuit.name, Theme.H3);
                    float length = circuit.Length();
                    GUILayout.Label((circuit.IsLoop ? "Boucle · " + circuit.laps + " tours" : "Point à point")
                        + "  ·  " + circuit.gates.Count + " bouées  ·  "
                        + (length >= 1000f ? (length / 1000f).ToString("F2") + " km" : length.ToString("F0") + " m")
                        + "  ·  record " + Theme.FormatTime(circuit.bestLap), Theme.MutedS);
                    GUILayout.EndVertical();
                    GUILayout.FlexibleSpace();
                    // Play is disabled while a world is being generated.
                    GUI.enabled = !WorldGen.Busy;
                    if (GUILayout.Button("Jouer", Theme.Primary, GUILayout.Width(110f), GUILayout.Height(40f)))
                        PlayWorld(place, circuit);
                    GUI.enabled = true;
                    if (GUILayout.Button("Partager", Theme.Btn, GUILayout.Width(110f), GUILayout.Height(40f)))
                        ShareCircuit(circuit, false);
                    if (Ghosts.Has(circuit, false) && GUILayout.Button("+ Fantôme", Theme.Btn, GUILayout.Width(110f), GUILayout.Height(40f)))
                        ShareCircuit(circuit, true);
                    string key = place.Id + "/" + name;
                    if (confirmDel == key)
                    {
                        if (GUILayout.Button("Confirmer", Theme.Danger, GUILayout.Width(110f), GUILayout.Height(40f)))
                        {
                            CircuitStorage.Delete(place.Id, name);
                            Ghosts.DeleteAll(place.Id, name);
                            confirmDel = null;
                        }
                    }
                    else if (GUILayout.Button("Supprimer", Theme.Btn, GUILayout.Width(110f), GUILayout.Height(40f)))
                    {
                        confirmDel = key;
                    }
                    GUILayout.EndHorizontal();
                    GUILayout.Space(6f);
                }
                GUILayout.Space(14f);
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Stores the circuit and flags WorldGen to apply on the next lake load. If the place is
        /// already generated with the same id, size and water offset, no new run starts and Update
        /// launches on its next frame; otherwise a new generation starts and Update launches once
        /// it reports Ready.
        /// </summary>
        public void PlayWorld(WorldPlace wp, CircuitData c)
        {
            pendingWorldCircuit = c;
            WorldGen.ApplyOnNextLake = true;
            worldLaunching = false;
            if (WorldGen.Status == WorldGen.State.Ready && WorldGen.Place != null && WorldGen.Place.Id == wp.Id
                && WorldGen.Place.sizeKm == wp.sizeKm && WorldGen.Place.waterOffset == wp.waterOffset)
                return;
            WorldGen.Start(wp);
        }

        /// <summary>
        /// Copies a share code through Share.CopyCircuit; isLong chooses the toast that suggests
        /// sending long codes as a file. Any error is shown as a toast and not thrown.
        /// </summary>
        private void ShareCircuit(CircuitData c, bool withGhost)
        {
            try
            {
                bool isLong;
                string code = Share.CopyCircuit(c, withGhost, out isLong);
                Plugin.Instance.Toast(isLong
                    ? "Circuit + fantôme copiés (" + code.Length + " caractères). Code long : envoie-le en fichier texte ou par e-mail."
                    : "Code de « " + c.name + " » copié (" + code.Length + " caractères). Colle-le à ton ami : Discord, SMS, e-mail…", 5f);
            }
            catch (Exception e)
            {
                Plugin.Instance.Toast("Partage impossible : " + e.Message, 4f);
            }
        }

        /// <summary>
        /// Draws the import error card, which the OK button dismisses, and then the preview of a
        /// parsed code until it is added or cancelled.
        /// </summary>
        private void DrawImport()
        {
            if (importErr != null)
            {
                GUILayout.BeginHorizontal(Theme.CardS);
                GUILayout.Label(importErr, Theme.Warn);
                if (GUILayout.Button("OK", Theme.BtnSmall, GUILayout.Width(60f)))
                    importErr = null;
                GUILayout.EndHorizontal();
                GUILayout.Space(10f);
            }
            if (importPack == null)
                return;
            CircuitData circuit = importPack.circuit;
            GUILayout.BeginHorizontal(Theme.CardS);
            GUILayout.BeginVertical();
            GUILayout.Label("CODE REÇU", Theme.Kicker);
            GUILayout.Label("« " + circuit.name + " »  ·  " + Share.PlaceLabel(circuit, importPack.place), Theme.H3);
            float length = circuit.Length();
            // The obstacle count is added only when the circuit has obstacles.
            string details = (circuit.IsLoop ? "Boucle · " + circuit.laps + " tours" : "Point à point")
                + "  ·  " + circuit.gates.Count + " bouées  ·  "
                + (length >= 1000f ? (length / 1000f).ToString("F2") + " km" : length.ToString("F0") + " m")
                + (circuit.obstacles != null && circuit.obstacles.Count > 0 ? "  ·  " + circuit.obstacles.Count + " obstacles" : "");
            if (importPack.ghost != null)
                details = details + "\nAvec le fantôme de " + importPack.ghost.player + " (" + Theme.FormatTime(importPack.ghost.lapTime) + " au tour) : il roulera avec toi.";
            GUILayout.Label(details, Theme.MutedS);
            GUILayout.EndVertical();
            GUILayout.FlexibleSpace();
            if (GUILayout.Button("Ajouter", Theme.Primary, GUILayout.Width(130f), GUILayout.Height(44f)))
            {
                try
                {
                    string added = Share.Import(importPack);
                    Plugin.Instance.Toast("« " + added + " » ajouté à tes circuits" + (importPack.ghost != null ? " (avec le fantôme)" : "") + ".", 3.5f);
                    // Both success and failure clear the pack; on failure the message moves to the
                    // error card.
                    importPack = null;
                }
                catch (Exception e)
                {
                    importErr = "Import impossible : " + e.Message;
                    importPack = null;
                }
            }
            if (GUILayout.Button("Annuler", Theme.Btn, GUILayout.Width(110f), GUILayout.Height(44f)))
                importPack = null;
            GUILayout.EndHorizontal();
            GUILayout.Space(10f);
        }

        /// <summary>
        /// Two-step quit: the first click arms confirmQuit and changes the button label, and only
        /// the second click quits. Cancel goes back to the driving page.
        /// </summary>
        private void DrawQuit()
        {
            Header("À bientôt", "Quitter", null);
            GUILayout.BeginVertical(Theme.CardS, GUILayout.Width(460f));
            GUILayout.Label("Fermer le jeu et revenir au bureau ?", Theme.Body);
            GUILayout.Space(10f);
            GUILayout.BeginHorizontal();
            if (GUILayout.Button(confirmQuit ? "Oui, quitter" : "Quitter le jeu", Theme.Danger, GUILayout.Height(46f)))
            {
                if (confirmQuit)
                    Application.Quit();
                else
                    confirmQuit = true;
            }
            if (GUILayout.Button("Annuler", Theme.Btn, GUILayout.Height(46f)))
            {
                page = Page.Piloter;
                confirmQuit = false;
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// Shows the bottom-left MENU button only in a designer scene while the menu is hidden and
        /// the new menu is enabled; clicking it reopens the menu through Show.
        /// </summary>
        public void DrawReopenButton()
        {
            if (!InDesignerScene || Visible || !Plugin.Instance.NewMenuEnabled)
                return;
            if (GUI.Button(new Rect(16f, Screen.height - 62, 130f, 46f), "MENU", Theme.Primary))
                Show();
        }
    }
}
