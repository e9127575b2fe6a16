/*
 * Builds the overlay's look once and exposes it as public static styles and procedurally drawn
 * textures, plus immediate-mode painting helpers that draw with them. Init must run inside OnGUI
 * before anything else here is used, because it copies GUI.skin and fills the public White,
 * Circle, Glow and style fields that the painters and widgets read. Later calls to Init only
 * re-apply the scroll and cursor settings to the live skin, unless the textures were destroyed, in
 * which case everything is rebuilt. The painters change GUI.color, and Line also changes
 * GUI.matrix; each restores what it changed before returning, so callers keep their own tint and
 * transform. The switch widgets keep their slide position in a dictionary keyed by IMGUI control
 * ID, and corner masks are cached per radius.
 */
using System.Collections.Generic;
using UnityEngine;

namespace CircuitCreator
{
    // Shared visual language for the overlay: a dark backdrop, glass cards and a
    // cyan -> violet -> magenta -> orange spectrum.  The HUD runs on a small set
    // of GUIStyles + painterly primitives (rounded SDF textures, gradient buttons,
    // soft glows, lines) so it reads as designed rather than placeholder IMGUI.
    // Textures are HideFlags.DontSave so they survive scene swaps untouched.
    public static class Theme
    {
        // ---------------------------------------------------------------- palette
        public static readonly Color Bg        = Hex(0x060b16);
        public static readonly Color Bg2       = Hex(0x0b1a2e);
        /// <summary>
        /// Alpha below 1 on the panel and card colours lets the backdrop or whatever was drawn
        /// underneath show through the rounded textures built from them.
        /// </summary>
        public static readonly Color Panel     = Hex(0x0f1828, 0.86f);
        public static readonly Color Card      = Hex(0x16233a, 0.78f);
        public static readonly Color CardHover = Hex(0x1f3150, 0.90f);
        /// <summary>
        /// White at 9% alpha, so it reads as a faint light stroke on any of the dark fills.
        /// </summary>
        public static readonly Color LineColor = new Color(1f, 1f, 1f, 0.09f);
        public static readonly Color Accent    = Hex(0x35d0ff);   // cyan
        public static readonly Color AccentDark= Hex(0x1b86b0);
        public static readonly Color Violet    = Hex(0x8b5cf6);
        public static readonly Color Magenta   = Hex(0xec4899);
        public static readonly Color Orange    = Hex(0xff9f1c);
        public static readonly Color Green     = Hex(0x34d399);
        public static readonly Color Red       = Hex(0xff5a6a);
        public static readonly Color Yellow    = Hex(0xffd23f);
        public static readonly Color Text      = Hex(0xf1f5fb);
        public static readonly Color Muted     = Hex(0x93a4bc);

        /// <summary>
        /// Walks four stops evenly spaced over 0..1. For example, t = 0.5 gives f = 1.5 and i = 1,
        /// so the result is halfway between Violet and Magenta. Mathf.Repeat wraps t, so 1.0 maps
        /// back to 0 and returns Accent, and 1.25 behaves like 0.25; the Min keeps i + 1 inside the
        /// four-entry array.
        /// </summary>
        public static Color Spectrum(float t)
        {
            t = Mathf.Repeat(t, 1f);
            var cols = new[] { Accent, Violet, Magenta, Orange };
            float f = t * (cols.Length - 1);
            int i = Mathf.Min(cols.Length - 2, (int)f);
            return Color.Lerp(cols[i], cols[i + 1], f - i);
        }

        /// <summary>
        /// Unpacks a 0xRRGGBB integer into 0..1 channels by shifting and masking each byte; for
        /// example, 0xff8000 gives (1, 0.502, 0) with the given alpha, and any bits above the low
        /// 24 are ignored.
        /// </summary>
        public static Color Hex(int rgb, float a = 1f) => new Color(((rgb >> 16) & 0xff) / 255f,
                                                                    ((rgb >> 8) & 0xff) / 255f,
                                                                    (rgb & 0xff) / 255f, a);

        /// <summary>
        /// Set on the first build; together with the liveness check on White it decides whether
        /// Init can skip rebuilding.
        /// </summary>
        static bool ready;
        /// <summary>
        /// Reads GUI.skin, so it has to be called from within OnGUI. It is cheap to call every
        /// frame once built.
        /// </summary>
        public static void Init()
        {
            // Once built (and the textures are still alive) only the shared skin values
            // are re-applied; otherwise every style and texture is rebuilt.
            if (ready && White)
            {
                ApplySkin();
                return;
            }
            ready = true;
            // Fonts: first installed OS font of each list wins
            try { TitleFont = Font.CreateDynamicFontFromOSFont(new[] { "Bahnschrift", "Segoe UI Semibold", "Segoe UI", "Arial" }, 32); }
            catch { }
            try { BodyFont = Font.CreateDynamicFontFromOSFont(new[] { "Segoe UI", "Arial" }, 16); } catch { }

            // Circle is a filled disc and Ring a hollow one, both 128 px square; the painters
            // scale them to any size with GUI.DrawTexture.
            White   = Solid(Color.white);
            Circle  = MakeCircle(128, false);
            Ring    = MakeCircle(128, true);
            // A 256 x 1 strip that varies only with u, so stretching it over any rect gives a
            // horizontal spectrum bar.
            SpectrumTex = MakeGradient(256, 1, (x, y) => Spectrum(x));
            // Menu backdrop: vertical dark gradient
            BgGrad  = MakeGradient(4, 256, (x, y) => Color.Lerp(Hex(0x03070f), Hex(0x0c2236), Mathf.Pow(y, 1.3f)));
            // Dividing by 0.707 (half the unit square's diagonal) puts the corners at d = 1. Up to
            // d = 0.35 the alpha is 0, so the centre stays clear; at the corners (d - 0.35) / 0.65
            // = 1 and the alpha reaches 0.75. SmoothStep clamps its input, so the negative values
            // near the centre give 0.
            Vignette= MakeGradient(128, 128, (x, y) => { float d = Vector2.Distance(new Vector2(x, y), new Vector2(0.5f, 0.5f)) / 0.707f;
                                                         return new Color(0, 0, 0, Mathf.SmoothStep(0f, 0.75f, (d - 0.35f) / 0.65f)); });
            // Doubling the distance puts the inscribed circle at d = 1. The alpha falls from 1 at
            // the centre as (1 - d)^2.2 and is 0 on and beyond that circle, so the corners of the
            // square never show.
            Glow    = MakeGradient(128, 128, (x, y) => { float d = Vector2.Distance(new Vector2(x, y), new Vector2(0.5f, 0.5f)) * 2f;
                                                         return new Color(1, 1, 1, Mathf.Pow(Mathf.Clamp01(1f - d), 2.2f)); });

            // Every label style comes from Lbl, which enables rich text and sets 2 px vertical
            // padding; only size, weight and colour differ between headings.
            H1 = Lbl(TitleFont, 38, FontStyle.Bold, Text);
            H2 = Lbl(TitleFont, 24, FontStyle.Bold, Text);
            H3 = Lbl(TitleFont, 17, FontStyle.Bold, Text);
            Display = Lbl(TitleFont, 64, FontStyle.Bold, Text);
            Kicker = Lbl(TitleFont, 12, FontStyle.Bold, Accent);
            Body = Lbl(BodyFont, 15, FontStyle.Normal, Text);     Body.wordWrap = true;
            MutedS = Lbl(BodyFont, 14, FontStyle.Normal, Muted);  MutedS.wordWrap = true;
            Small = Lbl(BodyFont, 12, FontStyle.Normal, Muted);   Small.wordWrap = true;
            Warn = Lbl(BodyFont, 14, FontStyle.Bold, Red);        Warn.wordWrap = true;
            Center = Lbl(TitleFont, 16, FontStyle.Bold, Text);    Center.alignment = TextAnchor.MiddleCenter;

            // Neutral glass buttons
            Btn = Button(Card, CardHover, Hex(0x2a4166), Text, 15, Hex(0xffffff, 0.10f));
            BtnSmall = Button(Card, CardHover, Hex(0x2a4166), Text, 13, Hex(0xffffff, 0.08f)); BtnSmall.padding = new RectOffset(10, 10, 6, 6);
            // No rim is passed, so the normal state is fully transparent and only the hover and
            // active tints show a shape.
            Ghost = Button(new Color(0, 0, 0, 0), new Color(1,1,1,0.06f), new Color(1,1,1,0.1f), Muted, 14);
            Ghost.hover.textColor = Text;
            // Primary uses the spectrum-gradient texture rather than a flat fill; ChipOn below
            // reuses the same builder at a smaller size.
            Primary = GradientButton(19);
            Danger = Button(Hex(0x3a1622, 0.85f), Hex(0x55202f), Red, Hex(0xff8a96), 14, Hex(0xff5a6a, 0.35f)); Danger.fontStyle = FontStyle.Bold;

            // Chips (single-select)
            Chip = Button(Hex(0xffffff, 0.04f), Hex(0xffffff, 0.09f), Hex(0xffffff, 0.14f), Hex(0xc8d3e3), 14, Hex(0xffffff, 0.10f));
            // Chips swaps a button between Chip and ChipOn by index, so these two styles should
            // keep matching padding and size to stop the row from shifting when the selection
            // changes.
            ChipOn = GradientButton(14); ChipOn.padding = new RectOffset(12, 12, 8, 8);

            // Nav column entries (icon area left, title)
            Nav = Button(new Color(0,0,0,0), new Color(1,1,1,0.05f), new Color(1,1,1,0.08f), Muted, 16);
            // The 56 px left padding leaves room at the left of the button, so the title starts
            // after it.
            Nav.alignment = TextAnchor.MiddleLeft; Nav.padding = new RectOffset(56, 10, 12, 12); Nav.hover.textColor = Text;
            NavOn = Button(new Color(1,1,1,0.07f), new Color(1,1,1,0.09f), new Color(1,1,1,0.10f), Text, 16);
            NavOn.alignment = TextAnchor.MiddleLeft; NavOn.padding = new RectOffset(56, 10, 12, 12); NavOn.fontStyle = FontStyle.Bold;
            // When TitleFont is null this assigns null, which makes these two styles use the
            // skin's default font.
            Nav.font = NavOn.font = TitleFont;

            CardS = new GUIStyle();
            // The 9-slice border of 16 is larger than the 14 px corner radius, so the rounded
            // corners are drawn unscaled and only the straight middle of the texture stretches.
            CardS.normal.background = Rounded(Card, 14, Hex(0xffffff, 0.07f));
            CardS.border = new RectOffset(16, 16, 16, 16); CardS.padding = new RectOffset(18, 18, 16, 16); CardS.margin = new RectOffset(0, 0, 0, 0);

            PanelS = new GUIStyle();
            PanelS.normal.background = Rounded(Panel, 18, Hex(0xffffff, 0.08f));
            PanelS.border = new RectOffset(20, 20, 20, 20); PanelS.padding = new RectOffset(22, 22, 20, 20);

            // Cloned from the skin's text field so editing behaviour comes from the skin; only the
            // three state backgrounds, font and padding are replaced, with the focused state
            // rimmed in Accent.
            Field = new GUIStyle(GUI.skin.textField);
            Field.normal.background = Rounded(Hex(0x050a14, 0.8f), 10, Hex(0xffffff, 0.12f));
            Field.focused.background = Rounded(Hex(0x050a14, 0.9f), 10, Accent);
            Field.hover.background = Rounded(Hex(0x050a14, 0.85f), 10, Hex(0xffffff, 0.22f));
            Field.border = new RectOffset(12, 12, 12, 12); Field.padding = new RectOffset(12, 12, 9, 9);
            Field.font = BodyFont; Field.fontSize = 16;
            Field.normal.textColor = Field.focused.textColor = Field.hover.textColor = Text;

            Toast = new GUIStyle();
            Toast.normal.background = Rounded(Hex(0x0b1424, 0.94f), 14, Hex(0xffffff, 0.12f));
            Toast.border = new RectOffset(16, 16, 16, 16); Toast.padding = new RectOffset(22, 18, 12, 12);
            Toast.font = BodyFont; Toast.fontSize = 16; Toast.alignment = TextAnchor.MiddleCenter; Toast.wordWrap = true;
            Toast.normal.textColor = Text;

            // HUD panel
            Hud = new GUIStyle(Toast);
            Hud.normal.background = Rounded(Hex(0x060c18, 0.72f), 14, Hex(0xffffff, 0.10f));
            Hud.font = TitleFont; Hud.fontStyle = FontStyle.Bold; Hud.fontSize = 16;

            // Map-picker badge label (dark numeral sits on a colourful tile)
            MapNum = Lbl(TitleFont, 12, FontStyle.Bold, Color.black); MapNum.alignment = TextAnchor.MiddleCenter;
            MapLabel = Lbl(TitleFont, 12, FontStyle.Bold, Color.white); MapLabel.alignment = TextAnchor.MiddleLeft;

            // Slider: rounded track + white thumb with an accent ring
            SliderS = new GUIStyle();
            SliderS.normal.background = Rounded(Hex(0xffffff, 0.14f), 3);
            // The track is fixed at 6 px tall; the 12 px vertical margin gives the 18 px thumb
            // room above and below inside the layout.
            SliderS.border = new RectOffset(4, 4, 4, 4); SliderS.fixedHeight = 6; SliderS.margin = new RectOffset(4, 4, 12, 12);
            SliderS.overflow = new RectOffset(0, 0, 0, 0); // don't inflate the slider's reserved rect
            ThumbS = new GUIStyle();
            ThumbS.normal.background = MakeCircle(48, false, Color.white, Accent);
            ThumbS.hover.background = ThumbS.active.background = MakeCircle(48, false, Color.white, Hex(0x7fe3ff));
            // Overflow draws the thumb background 6 px beyond its rect at the top and bottom
            // without changing the layout rect.
            ThumbS.fixedWidth = ThumbS.fixedHeight = 18; ThumbS.overflow = new RectOffset(0, 0, 6, 6);

            // Runs on the first build as well as on the early-out path, so the skin tweaks are
            // applied in both cases.
            ApplySkin();
        }

        /// <summary>
        /// Created lazily on the first ApplySkin and reused after that, so repeated Init calls do
        /// not allocate new scroll textures.
        /// </summary>
        static Texture2D scrollTrack, scrollThumb;
        // GUI.skin is a shared runtime object: we only ever set VALUES on it (never
        // replace the object).
        static void ApplySkin()
        {
            // Checked through Unity's object liveness, so destroyed textures are recreated instead
            // of leaving the scrollbar without a background.
            if (!scrollTrack) { scrollTrack = Rounded(Hex(0xffffff, 0.04f), 4); scrollThumb = Rounded(Hex(0xffffff, 0.22f), 4); }
            var sk = GUI.skin;
            sk.verticalScrollbar.normal.background = scrollTrack;
            sk.verticalScrollbar.border = new RectOffset(4, 4, 4, 4);
            sk.verticalScrollbar.fixedWidth = 8; sk.verticalScrollbar.margin = new RectOffset(6, 2, 2, 2);
            sk.verticalScrollbarThumb.normal.background = scrollThumb;
            sk.verticalScrollbarThumb.border = new RectOffset(4, 4, 4, 4);
            sk.verticalScrollbarThumb.fixedWidth = 8;
            sk.settings.cursorColor = Accent;
            sk.settings.selectionColor = Hex(0x35d0ff, 0.35f);
        }

        /// <summary>
        /// Clones the skin's label so unset properties such as alignment and clipping come from the
        /// skin. A null font is skipped, so the skin font stays in place.
        /// </summary>
        static GUIStyle Lbl(Font f, int size, FontStyle fs, Color c)
        {
            var s = new GUIStyle(GUI.skin.label) { fontSize = size, fontStyle = fs };
            if (f) s.font = f;
            s.normal.textColor = c; s.padding = new RectOffset(0, 0, 2, 2); s.richText = true;
            return s;
        }

        /// <summary>
        /// Builds 10 px rounded textures for normal, hover and active. With no border the rims are
        /// omitted. The hover rim is always white, at double the given alpha capped at 1: 0.10
        /// becomes 0.20 and 0.35 becomes 0.70, so a tinted rim such as Danger's turns white on
        /// hover.
        /// </summary>
        static GUIStyle Button(Color normal, Color hover, Color active, Color text, int size, Color? border = null)
        {
            var s = new GUIStyle(GUI.skin.button) { fontSize = size, alignment = TextAnchor.MiddleCenter };
            if (BodyFont) s.font = BodyFont;
            s.normal.background = Rounded(normal, 10, border);
            s.hover.background = Rounded(hover, 10, border.HasValue ? new Color(1, 1, 1, Mathf.Min(1f, border.Value.a * 2f)) : (Color?)null);
            s.active.background = Rounded(active, 10, border);
            // The focused and "on" states share the normal, hover and active textures, so a
            // focused or toggled button never falls back to the skin's own textures.
            s.focused.background = s.normal.background; s.onNormal.background = s.normal.background;
            s.onHover.background = s.hover.background; s.onActive.background = s.active.background;
            s.normal.textColor = s.focused.textColor = s.onNormal.textColor = text;
            // Text turns white on hover and active whatever the base text colour was.
            s.hover.textColor = s.onHover.textColor = s.active.textColor = s.onActive.textColor = Color.white;
            // A 12 px 9-slice border covers the 10 px corner radius, so the corners do not stretch
            // as the button grows.
            s.border = new RectOffset(12, 12, 12, 12); s.padding = new RectOffset(14, 14, 10, 10); s.margin = new RectOffset(3, 3, 3, 3);
            return s;
        }

        /// <summary>
        /// The normal state spans spectrum positions 0 to 0.55. Hover shifts the span to 0.10–0.70
        /// and brightens it by 1.12, and pressed keeps the span but dims it to 0.82, so the
        /// gradient visibly reacts to each state.
        /// </summary>
        static GUIStyle GradientButton(int size)
        {
            var s = new GUIStyle(GUI.skin.button) { fontSize = size, alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            if (TitleFont) s.font = TitleFont;
            s.normal.background = RoundedGradient(0.0f, 0.55f, 1f, 12);
            s.hover.background = RoundedGradient(0.10f, 0.70f, 1.12f, 12);
            s.active.background = RoundedGradient(0.0f, 0.55f, 0.82f, 12);
            s.focused.background = s.normal.background; s.onNormal.background = s.normal.background;
            s.onHover.background = s.hover.background; s.onActive.background = s.active.background;
            s.normal.textColor = s.hover.textColor = s.active.textColor = s.focused.textColor = s.onNormal.textColor = s.onHover.textColor = Color.white;
            s.border = new RectOffset(14, 14, 14, 14); s.padding = new RectOffset(16, 16, 10, 10); s.margin = new RectOffset(3, 3, 3, 3);
            return s;
        }

        // ---------------------------------------------------------------- textures

        public static Texture2D Solid(Color c)
        {
            // A 1 x 1 texture; tinting it through GUI.color lets one texture fill rectangles of
            // any colour.
            var t = new Texture2D(1, 1); t.SetPixel(0, 0, c); t.Apply(); Keep(t); return t;
        }

        // textures survive scene swaps.
        static void Keep(Texture2D t) => t.hideFlags = HideFlags.DontSave;

        // Texture filled per pixel from f(u, v), sampled at pixel centres.
        static Texture2D MakeGradient(int w, int h, System.Func<float, float, Color> f)
        {
            var t = new Texture2D(w, h, TextureFormat.ARGB32, false) { wrapMode = TextureWrapMode.Clamp };
            var px = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    px[y * w + x] = f((x + 0.5f) / w, (y + 0.5f) / h);
            t.SetPixels(px); t.Apply(); Keep(t); return t;
        }

        static Texture2D MakeCircle(int s, bool ring, Color? fill = null, Color? edge = null)
        {
            var t = new Texture2D(s, s, TextureFormat.ARGB32, false) { wrapMode = TextureWrapMode.Clamp };
            // The centre is at s / 2 and the outer radius equals it, so the disc touches all four
            // sides of the texture.
            float c = s / 2f;
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c));
                    // Coverage is 1 inside the circle and falls to 0 over one pixel at the rim,
                    // which gives an anti-aliased edge.
                    float cov = Mathf.Clamp01(c - d);
                    // For a ring the coverage is also faded in from an inner radius 8% of s inside
                    // the rim; for s = 128 that inner radius is 64 - 10.24 = 53.76, so the ring is
                    // about 10 px thick.
                    if (ring) cov *= Mathf.Clamp01(d - (c - s * 0.08f));
                    Color col = fill ?? Color.white;
                    // Pixels in the outer 16% of s take the edge colour; for the 48 px slider
                    // thumb that is every pixel more than 24 - 7.68 = 16.32 px from the centre,
                    // which gives the coloured ring around a white centre.
                    if (edge != null && d > c - s * 0.16f) col = edge.Value;
                    // Multiplying rather than replacing the alpha keeps a translucent fill or edge
                    // colour translucent.
                    col.a *= cov;
                    t.SetPixel(x, y, col);
                }
            t.Apply(); Keep(t); return t;
        }

        // Soft-edged rounded rect, used as a 9-slice background.
        public static Texture2D Rounded(Color fill, int radius, Color? border = null)
        {
            // The radius is clamped to 2..28 so both corners fit across the 64 px texture (2 x 28
            // = 56) with a straight strip between them.
            radius = Mathf.Clamp(radius, 2, 28);
            const int S = 64;
            var t = new Texture2D(S, S, TextureFormat.ARGB32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < S; y++)
                for (int x = 0; x < S; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    // Clamping the pixel into the inner rectangle means dist is 0 inside it, the
                    // plain distance back to it along the straight edges, and the distance to the
                    // corner's centre in the corner squares. So only the corners round off; for
                    // radius 10, pixel (0.5, 0.5) has dist 13.4 and coverage 0, while (3.5, 3.5)
                    // has dist 9.2 and is fully covered.
                    float cx = Mathf.Clamp(px, radius, S - radius), cy = Mathf.Clamp(py, radius, S - radius);
                    float dist = Vector2.Distance(new Vector2(px, py), new Vector2(cx, cy));
                    float cov = Mathf.Clamp01(radius - dist + 0.5f);
                    Color col = fill;
                    if (border != null)
                    {
                        // border band hugging the rim (inner edge falls off over ~2px)
                        float inner = (px < radius || py < radius || px > S - radius || py > S - radius)
                            ? (radius - dist) : Mathf.Min(Mathf.Min(px, py), Mathf.Min(S - px, S - py));
                        // The band is 1 for the outermost pixel centre (inner 0.5), 0.5 at inner
                        // 1.0, and 0 from inner 1.5 on, so the rim is roughly one to one and a
                        // half pixels wide.
                        float band = Mathf.Clamp01(1.5f - inner);
                        // The blend weight is the rim's alpha relative to the stronger of the two
                        // alphas. For the card (fill alpha 0.78, white rim alpha 0.10) the weight
                        // is 0.10 / 0.78 ≈ 0.13 at full band, so the rim only lightens the fill
                        // slightly.
                        col = Color.Lerp(fill, new Color(border.Value.r, border.Value.g, border.Value.b, Mathf.Max(fill.a, border.Value.a)), band * border.Value.a / Mathf.Max(0.01f, Mathf.Max(fill.a, border.Value.a)));
                        // Alpha never drops below the fill's alpha on the rim, so a faint border
                        // cannot make the edge more transparent than the body.
                        if (band > 0) col.a = Mathf.Max(fill.a, border.Value.a * band + fill.a * (1 - band));
                    }
                    // Corner coverage is applied last, so the rim colour and the corner cut-out
                    // combine.
                    col.a *= cov;
                    t.SetPixel(x, y, col);
                }
            t.Apply(); Keep(t); return t;
        }

        /// <summary>
        /// A wider 128 x 48 texture keeps the horizontal gradient smooth when stretched across a
        /// button; the radius is not clamped here, so it has to stay within half of 48.
        /// </summary>
        static Texture2D RoundedGradient(float t0, float t1, float bright, int radius)
        {
            const int W = 128, H = 48;
            var t = new Texture2D(W, H, TextureFormat.ARGB32, false) { wrapMode = TextureWrapMode.Clamp };
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    float px = x + 0.5f, py = y + 0.5f;
                    float cx = Mathf.Clamp(px, radius, W - radius), cy = Mathf.Clamp(py, radius, H - radius);
                    float dist = Vector2.Distance(new Vector2(px, py), new Vector2(cx, cy));
                    // Multiplying a Color by a float also scales its alpha, but the alpha is
                    // overwritten with coverage two lines below, so only RGB is brightened or
                    // dimmed.
                    Color col = Spectrum(Mathf.Lerp(t0, t1, px / W)) * bright;
                    // Rows count up from the bottom, so only the upper 45% gets the white
                    // highlight; at the top row (py = 47.5) it reaches (0.99 - 0.55) x 2 x 0.18 ≈
                    // 0.16.
                    float hi = Mathf.Clamp01((py / H - 0.55f) * 2f) * 0.18f;   // top highlight
                    col = Color.Lerp(col, Color.white, hi);
                    col.a = Mathf.Clamp01(radius - dist + 0.5f);
                    t.SetPixel(x, y, col);
                }
            t.Apply(); Keep(t); return t;
        }

        // ---------------------------------------------------------------- composite widgets

        // Segmented single-select: returns the chosen index.
        public static int Chips(int selected, string[] options, params GUILayoutOption[] opts)
        {
            // Returns the clicked index on the event that saw the click and otherwise the index it
            // was given. An out-of-range selected value just leaves every chip unhighlighted. The
            // layout options apply to each chip.
            GUILayout.BeginHorizontal();
            for (int i = 0; i < options.Length; i++)
                if (GUILayout.Button(options[i], i == selected ? ChipOn : Chip, opts)) selected = i;
            GUILayout.EndHorizontal();
            return selected;
        }

        // Luminous toggle switch replacing GUILayout.Toggle checkboxes.
        public static bool Toggle(bool value, string label)
        {
            // The label expands to take the free width, and GetRect reserves a fixed 52 x 28 slot
            // at the right edge for the switch, which SwitchAt then draws into.
            GUILayout.BeginHorizontal(GUILayout.Height(34));
            GUILayout.Label(label, Body, GUILayout.ExpandWidth(true));
            var r = GUILayoutUtility.GetRect(52, 28, GUILayout.Width(52), GUILayout.Height(28));
            GUILayout.EndHorizontal();
            return SwitchAt(r, value);
        }

        // Absolute-position variant: switch on the left, clickable label to its right.
        public static bool ToggleAt(Rect r, bool value, string label)
        {
            // The label is placed 62 px right of the switch and nudged down 4 px to line up with
            // the 24 px track.
            GUI.Label(new Rect(r.x + 62, r.y + 4, r.width - 62, r.height), label, Body);
            bool nv = SwitchAt(new Rect(r.x, r.y, 52, 28), value);
            // An invisible button over the label area also flips the value, computed from the
            // incoming value so it cannot cancel a flip from the switch itself.
            if (GUI.Button(new Rect(r.x + 60, r.y, r.width - 60, r.height), "", GUIStyle.none)) nv = !value; // label hit area
            return nv;
        }

        /// <summary>
        /// Draws a track whose gradient fades in with the animation value, plus a knob that slides
        /// between the ends, and returns the toggled value on click; the caller must store the
        /// result for the switch to stay changed.
        /// </summary>
        static bool SwitchAt(Rect r, bool value)
        {
            // Control IDs are stable only while the same controls are requested in the same order
            // on every event, so the stored animation entry follows a switch by call order.
            int id = GUIUtility.GetControlID(FocusType.Passive, r);
            float tt;
            // With no stored position the switch starts at its current value, so it does not
            // animate on the first frame it appears.
            if (!anim.TryGetValue(id, out tt)) tt = value ? 1 : 0;
            // The switch moves 8 units per second of unscaled time, once a frame on Repaint, so a
            // full slide takes 0.125s and still runs while the game is paused.
            tt = Mathf.MoveTowards(tt, value ? 1 : 0, Event.current.type == EventType.Repaint ? Time.unscaledDeltaTime * 8f : 0f);
            // Written back on every event type, although the position only moves on Repaint.
            anim[id] = tt;
            var track = new Rect(r.x, r.y + 4, 48, 24);
            GUI.DrawTexture(track, TrackTex(false));
            // The "on" gradient is drawn over the "off" track with alpha tt, scaled by the
            // caller's alpha, so the two cross-fade as the knob moves.
            var oc = GUI.color; GUI.color = new Color(1, 1, 1, tt * oc.a);
            GUI.DrawTexture(track, TrackTex(true));
            GUI.color = oc;
            // With a 48 px track the knob's x runs from 3 to 27 px past the track's left edge,
            // leaving a 3 px gap at both ends for the 18 px knob; SmoothStep eases the motion at
            // both ends.
            GUI.DrawTexture(new Rect(Mathf.Lerp(track.x + 3, track.xMax - 21, Mathf.SmoothStep(0, 1, tt)),
                                    track.y + 3, 18, 18), Circle);
            // The hit area is 4 px wider on each side and 4 px taller than the slot, making the
            // small switch easier to hit.
            if (GUI.Button(new Rect(r.x - 4, r.y, r.width + 8, r.height + 4), "", GUIStyle.none)) value = !value;
            return value;
        }
        static Texture2D trackOff, trackOn;
        static Texture2D TrackTex(bool on)
        {
            // Both track textures are built on first use and shared by every switch.
            if (!trackOff) { trackOff = Rounded(Hex(0xffffff, 0.16f), 12); trackOn = RoundedGradient(0f, 0.45f, 1.0f, 12); }
            return on ? trackOn : trackOff;
        }
        /// <summary>
        /// One entry per control ID that SwitchAt has seen; entries are kept across frames so the
        /// slide can continue.
        /// </summary>
        static readonly Dictionary<int, float> anim = new Dictionary<int, float>();

        public static float Slider(float v, float min, float max, params GUILayoutOption[] o)
        {
            // Uses the themed track and thumb styles, so Init must have run first.
            return GUILayout.HorizontalSlider(v, min, max, SliderS, ThumbS, o);
        }

        // ---------------------------------------------------------------- painter primitives

        public static void Fill(Rect r, Color c)
        {
            // Tints the shared 1 px White texture, so a colour's alpha gives translucent fills;
            // the previous GUI.color is restored afterwards.
            var o = GUI.color; GUI.color = c; GUI.DrawTexture(r, White); GUI.color = o;
        }
        public static void Tex(Rect r, Texture t, Color c)
        {
            var o = GUI.color; GUI.color = c; GUI.DrawTexture(r, t); GUI.color = o;
        }
        public static void SpectrumBar(Rect r, float alpha = 1f)
        {
            // Replaces GUI.color instead of multiplying it, so the caller's tint and alpha do not
            // apply to the bar.
            var o = GUI.color; GUI.color = new Color(1, 1, 1, alpha);
            GUI.DrawTexture(r, SpectrumTex); GUI.color = o;
        }

        // Line via rotated 1px texture (GUI.matrix handles the rotate).
        public static void Line(Vector2 a, Vector2 b, Color col, float w)
        {
            // Segments shorter than 0.3 px are skipped, because there is nothing to draw and the
            // direction would be meaningless.
            Vector2 d = b - a; float len = d.magnitude; if (len < 0.3f) return;
            var m = GUI.matrix; var oc = GUI.color; GUI.color = col;
            // The rect is laid out horizontally from a with length len and centred on the stroke
            // width, then rotated about a by the segment's angle, so it ends at b.
            GUIUtility.RotateAroundPivot(Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg, a);
            GUI.DrawTexture(new Rect(a.x, a.y - w * 0.5f, len, w), White);
            // Restores the matrix as well as the colour, since RotateAroundPivot changes
            // GUI.matrix and would otherwise rotate everything drawn after this.
            GUI.matrix = m; GUI.color = oc;
        }

        // Arc approximated with short segments; angles in degrees, y-down.
        public static void Arc(Vector2 c, float r, float a0, float a1, Color col, float w, int seg = 24)
        {
            // Sine is negated because screen y grows downward, so angles increase
            // counter-clockwise on screen: 0° is to the right of the centre and 90° is directly
            // above it.
            Vector2 prev = c + new Vector2(Mathf.Cos(a0 * Mathf.Deg2Rad), -Mathf.Sin(a0 * Mathf.Deg2Rad)) * r;
            // Draws seg chords; for a 0–360 sweep the last point coincides with the first, which
            // closes the circle.
            for (int i = 1; i <= seg; i++)
            {
                float a = Mathf.Lerp(a0, a1, i / (float)seg) * Mathf.Deg2Rad;
                Vector2 p = c + new Vector2(Mathf.Cos(a), -Mathf.Sin(a)) * r;
                Line(prev, p, col, w); prev = p;
            }
        }

        public static void Dot(Vector2 p, float size, Color col, bool outline = true)
        {
            var oc = GUI.color;
            // The outline is a black disc at 70% alpha, 2 px larger on each side, drawn behind the
            // dot.
            if (outline) { GUI.color = new Color(0, 0, 0, 0.7f); GUI.DrawTexture(new Rect(p.x - size / 2 - 2, p.y - size / 2 - 2, size + 4, size + 4), Circle); }
            GUI.color = col;
            GUI.DrawTexture(new Rect(p.x - size / 2, p.y - size / 2, size, size), Circle);
            GUI.color = oc;
        }

        // Menu backdrop: dark gradient + three drifting soft glows + five rolling
        // wave bands in spectrum colours, framed by a vignette.
        public static void Backdrop(Rect r, float alpha = 1f)
        {
            // Uses real time since startup, so the glows and waves keep moving when time scale is
            // 0.
            float t = Time.realtimeSinceStartup;
            var o = GUI.color;
            // Layers in this order: gradient, three glows, waves, vignette, so the vignette
            // darkens the edges of everything beneath it.
            GUI.color = new Color(1, 1, 1, alpha);
            GUI.DrawTexture(r, BgGrad);                     // background gradient
            // soft glows
            GUI.color = new Color(Accent.r, Accent.g, Accent.b, 0.10f * alpha);
            // The first two glows drift sideways by up to 60 and 80 px on slow sine and cosine
            // cycles; the third stays fixed.
            GUI.DrawTexture(new Rect(r.x - r.width * 0.20f + Mathf.Sin(t * 0.07f) * 60, r.y + r.height * 0.35f, r.width * 0.9f, r.height * 0.9f), Glow);
            GUI.color = new Color(Violet.r, Violet.g, Violet.b, 0.09f * alpha);
            GUI.DrawTexture(new Rect(r.x + r.width * 0.45f + Mathf.Cos(t * 0.05f) * 80, r.y - r.height * 0.25f, r.width * 0.8f, r.height * 0.8f), Glow);
            GUI.color = new Color(Magenta.r, Magenta.g, Magenta.b, 0.05f * alpha);
            GUI.DrawTexture(new Rect(r.x + r.width * 0.6f, r.y + r.height * 0.55f, r.width * 0.6f, r.height * 0.6f), Glow);
            // stacked wave bands
            GUI.color = o;
            for (int band = 0; band < 5; band++)
            {
                // The five bands start 62% down the rect and are spaced 7.5% apart, ending at 92%.
                // Each one is larger, slower in space and faster in time than the previous one.
                float baseY = r.y + r.height * (0.62f + band * 0.075f);
                float amp = 10 + band * 5;
                float freq = 0.006f - band * 0.0006f;
                float speed = 0.35f + band * 0.12f;
                Color c = Spectrum(0.10f + band * 0.18f);
                // Band alpha falls by 0.012 per band, from 0.10 for band 0 to 0.052 for band 4,
                // times the backdrop alpha.
                c.a = (0.10f - band * 0.012f) * alpha;
                Vector2 prev = Vector2.zero;
                const int SEG = 48;
                for (int i = 0; i <= SEG; i++)
                {
                    float x = r.x + r.width * (i / (float)SEG);
                    // Two sines are added: the main wave plus one at 2.3x the spatial frequency
                    // moving the other way at 0.7x speed and 35% amplitude. Band 0 can therefore
                    // swing up to 10 + 3.5 = 13.5 px from its base line.
                    float y = baseY + Mathf.Sin(x * freq + t * speed + band) * amp + Mathf.Sin(x * freq * 2.3f - t * speed * 0.7f) * (amp * 0.35f);
                    Vector2 p = new Vector2(x, y);
                    if (i > 0) Line(prev, p, c, 2);
                    prev = p;
                }
            }
            GUI.color = new Color(1, 1, 1, alpha);          // dark vignette frame
            GUI.DrawTexture(r, Vignette);
            GUI.color = o;
        }

        // "WAKE" title with an animated spectrum wave underneath
        public static void Logo(Rect r, float reveal = 1f, float size = 1f)
        {
            // A new style is built on each call so the size can be scaled without changing H1.
            var big = new GUIStyle(H1) { fontSize = Mathf.RoundToInt(44 * size), alignment = TextAnchor.MiddleLeft };
            // The text fades in 1.5 times faster than reveal and is fully opaque from reveal ≈
            // 0.67, while the underline keeps growing until reveal reaches 1.
            var oc = GUI.color; GUI.color = new Color(1, 1, 1, Mathf.Clamp01(reveal * 1.5f));
            GUI.Label(new Rect(r.x, r.y, r.width, 54 * size), "WAKE", big);
            GUI.color = oc;
            float w = 118 * size * Mathf.Clamp01(reveal);
            Vector2 prev = Vector2.zero; const int SEG = 30;
            float t = Time.realtimeSinceStartup;
            for (int i = 0; i <= SEG; i++)
            {
                float m = i / (float)SEG;
                // The underline sits 56 px below the top (scaled by size), spans 2.2 half-turns of
                // a sine wave drifting with time, and bobs by 3.5 px; its colour runs along the
                // spectrum up to position 0.95.
                float x = r.x + 2 + w * m, y = r.y + 56 * size + Mathf.Sin(m * Mathf.PI * 2.2f + t * 2) * 3.5f * size;
                Vector2 p = new Vector2(x, y);
                if (i > 0) Line(prev, p, Spectrum(m * 0.95f), 3.2f * size);
                prev = p;
            }
        }

        // -- Geometric icons ------------------------------------------------

        public static void DrawIcon(Icon ic, Rect r, Color c)
        {
            Vector2 ctr = r.center;
            // R is half the shorter side and the stroke is 16% of R with a floor of 1.6 px; a 32 x
            // 32 rect gives R = 16 and a 2.56 px stroke. Every shape is built from R and the
            // centre, so icons scale with the rect.
            float R = Mathf.Min(r.width, r.height) * 0.5f;
            float w = Mathf.Max(1.6f, R * 0.16f);
            switch (ic)
            {
                // The spokes point left, right and down; because y grows downward, +R on y means
                // below the hub.
                case Icon.Drive:   // wheel rim with centre hub + three spokes
                    Arc(ctr, R * 0.85f, 0, 360, c, w, 20);
                    Dot(ctr, R * 0.45f, c, false);
                    Line(ctr, ctr + new Vector2(-R * 0.8f, 0), c, w);
                    Line(ctr, ctr + new Vector2(R * 0.8f, 0), c, w);
                    Line(ctr, ctr + new Vector2(0, R * 0.8f), c, w);
                    break;
                case Icon.People:  // two heads, shoulders
                    Arc(ctr + new Vector2(-R * 0.32f, -R * 0.32f), R * 0.30f, 0, 360, c, w, 14);
                    // The shoulder arcs span 20–160°, which with y-down lies above their centres.
                    // The centres are placed below the heads, so each arc curves up like a
                    // shoulder line.
                    Arc(ctr + new Vector2(-R * 0.32f, R * 0.75f), R * 0.55f, 20, 160, c, w, 12);
                    Arc(ctr + new Vector2(R * 0.42f, -R * 0.22f), R * 0.26f, 0, 360, c, w, 12);
                    Arc(ctr + new Vector2(R * 0.42f, R * 0.75f), R * 0.45f, 20, 120, c, w, 10);
                    break;
                case Icon.Globe:   // meridian lines + equator
                    Arc(ctr, R * 0.85f, 0, 360, c, w, 20);
                    Line(ctr + new Vector2(-R * 0.85f, 0), ctr + new Vector2(R * 0.85f, 0), c, w * 0.8f);
                    // The first pass draws the right half of an ellipse, 0.42 R wide, from top to
                    // bottom. The second pass has no bulge: it draws one short segment, breaks
                    // out, and then adds a straight vertical line through the centre as the
                    // central meridian.
                    for (int m = 0; m < 2; m++)
                    {
                        float bulge = m == 0 ? 0.42f : 0.0f;
                        Vector2 prev = ctr + new Vector2(0, -R * 0.85f);
                        for (int i = 1; i <= 12; i++)
                        {
                            float a = Mathf.PI * i / 12f;
                            Vector2 p = ctr + new Vector2(Mathf.Sin(a) * R * bulge, -Mathf.Cos(a) * R * 0.85f);
                            Line(prev, p, c, w * 0.8f); prev = p;
                            if (m == 1 && bulge == 0) break;
                        }
                        if (bulge == 0) Line(ctr + new Vector2(0, -R * 0.85f), ctr + new Vector2(0, R * 0.85f), c, w * 0.8f);
                    }
                    break;
                case Icon.Boat:    // hull + cabin
                    // p1..p4 form a trapezoid hull whose bottom edge is narrower than the deck;
                    // the three lines after it draw a cabin standing on the deck line.
                    Vector2 p1 = ctr + new Vector2(-R * 0.9f, R * 0.1f), p2 = ctr + new Vector2(R * 0.95f, R * 0.1f);
                    Vector2 p3 = ctr + new Vector2(R * 0.55f, R * 0.6f), p4 = ctr + new Vector2(-R * 0.6f, R * 0.6f);
                    Line(p1, p2, c, w); Line(p2, p3, c, w); Line(p3, p4, c, w); Line(p4, p1, c, w);
                    Line(ctr + new Vector2(-R * 0.3f, R * 0.1f), ctr + new Vector2(-R * 0.1f, -R * 0.45f), c, w);
                    Line(ctr + new Vector2(-R * 0.1f, -R * 0.45f), ctr + new Vector2(R * 0.35f, -R * 0.45f), c, w);
                    Line(ctr + new Vector2(R * 0.35f, -R * 0.45f), ctr + new Vector2(R * 0.5f, R * 0.1f), c, w);
                    break;
                case Icon.Flag:    // pole + checkered pennant
                    Line(ctr + new Vector2(-R * 0.7f, -R * 0.9f), ctr + new Vector2(-R * 0.7f, R * 0.9f), c, w);
                    // Only cells where i + j is even are filled, so 5 of the 9 cells form the
                    // checker.
                    for (int j = 0; j < 3; j++) for (int i = 0; i < 3; i++) if ((i + j) % 2 == 0)
                        Fill(new Rect(ctr.x - R * 0.6f + i * R * 0.42f, ctr.y - R * 0.85f + j * R * 0.36f, R * 0.42f, R * 0.36f), c);
                    break;
                case Icon.Gear:    // ring + 8 teeth + hub
                    Arc(ctr, R * 0.55f, 0, 360, c, w, 16);
                    for (int i = 0; i < 8; i++)
                    {
                        // Eight teeth at 45° steps, each a stroke 1.6 times as thick running from
                        // the ring out to 0.9 R.
                        float a = i * Mathf.PI / 4f;
                        Vector2 dir = new Vector2(Mathf.Cos(a), Mathf.Sin(a));
                        Line(ctr + dir * R * 0.55f, ctr + dir * R * 0.9f, c, w * 1.6f);
                    }
                    Dot(ctr, R * 0.35f, c, false);
                    break;
                case Icon.Power:   // open ring + stem
                    // A sweep from 120° to 420° covers 300° and leaves the 60–120° span open,
                    // which is the top of the icon on screen; the stem is drawn through that gap.
                    Arc(ctr, R * 0.75f, 120, 420, c, w, 20);
                    Line(ctr + new Vector2(0, -R * 0.95f), ctr + new Vector2(0, -R * 0.1f), c, w);
                    break;
                case Icon.Map:     // folded map: zig-zag top and bottom edges + fold lines
                    // Four points alternate between 0.6 R and 0.85 R above the centre to make the
                    // zig-zag top edge. The bottom edge repeats it 1.45 R lower, and four vertical
                    // lines join each pair.
                    Vector2[] folds = { ctr + new Vector2(-R*0.9f,-R*0.6f), ctr + new Vector2(-R*0.3f,-R*0.85f),
                                        ctr + new Vector2(R*0.3f,-R*0.6f), ctr + new Vector2(R*0.9f,-R*0.85f) };
                    for (int i = 0; i < 3; i++) { Line(folds[i], folds[i + 1], c, w);
                        Line(folds[i] + new Vector2(0, R*1.45f), folds[i + 1] + new Vector2(0, R*1.45f), c, w); }
                    for (int i = 0; i < 4; i++) Line(folds[i], folds[i] + new Vector2(0, R*1.45f), c, w);
                    break;
                case Icon.Play:    // right-pointing triangle
                    // Three strokes outline the triangle with its point 0.7 R right of centre.
                    Line(ctr + new Vector2(-R*0.4f,-R*0.7f), ctr + new Vector2(R*0.7f, 0), c, w);
                    Line(ctr + new Vector2(R*0.7f, 0), ctr + new Vector2(-R*0.4f, R*0.7f), c, w);
                    Line(ctr + new Vector2(-R*0.4f, R*0.7f), ctr + new Vector2(-R*0.4f, -R*0.7f), c, w);
                    break;
                case Icon.Pause:   // two bars
                    // Two filled bars, each 0.32 R wide and 1.4 R tall, with a 0.36 R gap between
                    // them.
                    Fill(new Rect(ctr.x - R * 0.5f, ctr.y - R * 0.7f, R * 0.32f, R * 1.4f), c);
                    Fill(new Rect(ctr.x + R * 0.18f, ctr.y - R * 0.7f, R * 0.32f, R * 1.4f), c);
                    break;
                case Icon.Back:    // chevron
                    // Two strokes meet 0.4 R left of the centre to form a left-pointing chevron.
                    Line(ctr + new Vector2(R*0.3f,-R*0.7f), ctr + new Vector2(-R*0.4f, 0), c, w);
                    Line(ctr + new Vector2(-R*0.4f, 0), ctr + new Vector2(R*0.3f, R*0.7f), c, w);
                    break;
            }
        }

        // -------------------------------------------- level-select helpers

        // Fill a rect with a sprite, keeping the sprite rect's aspect (UV crop)
        public static void DrawSpriteCover(Rect r, Sprite s, float alpha = 1f)
        {
            // textureRect is in pixels within the sprite's texture, which can be an atlas, so it
            // is divided by the texture size to get UVs for just this sprite; the aspect comes
            // from the sprite's own rect.
            if (s == null || s.texture == null) return;
            var tr = s.textureRect; var tex = s.texture;
            var uv = new Rect(tr.x / tex.width, tr.y / tex.height, tr.width / tex.width, tr.height / tex.height);
            DrawTexCover(r, tex, uv, tr.width / tr.height, alpha);
        }

        // UV-crop an arbitrary texture region to fill a rect without stretching
        public static void DrawTexCover(Rect r, Texture t, Rect uv, float texAspect, float alpha = 1f)
        {
            // Keeps the centre of the UV region and trims the overflowing axis so the texture
            // covers the rect. For example, a 16:9 image (1.778) in a square rect keeps 1 / 1.778
            // = 0.5625 of the width, starting 0.219 in, so the middle is shown.
            float rectAspect = r.width / r.height;
            if (texAspect > rectAspect)
            {   // crop UV horizontally
                float keep = rectAspect / texAspect;
                uv = new Rect(uv.x + uv.width * (1 - keep) / 2, uv.y, uv.width * keep, uv.height);
            }
            else
            {   // crop UV vertically
                float keep = texAspect / rectAspect;
                uv = new Rect(uv.x, uv.y + uv.height * (1 - keep) / 2, uv.width, uv.height * keep);
            }
            var oc = GUI.color;
            // Unlike SpectrumBar, this multiplies the requested alpha by the caller's current
            // alpha, so nested fades combine.
            GUI.color = new Color(1, 1, 1, alpha * oc.a);
            GUI.DrawTextureWithTexCoords(r, t, uv);
            GUI.color = oc;
        }

        // Rounded corners for a rect already painted: four corner quads tinted `bg`
        // cover whatever plain fill peeks past the rounded cap (mask textures are
        // cached per radius).
        public static void RoundCorners(Rect r, Color bg, int radius)
        {
            // The mask is opaque outside a circle and clear inside. Each quarter of it is drawn
            // over one corner in the background colour, which hides the square corner of the
            // content beneath. UV v counts up from the bottom, so the top corners take the upper
            // half (v from 0.5).
            var mask = CornerMask(radius);
            var oc = GUI.color;
            GUI.color = bg;
            GUI.DrawTextureWithTexCoords(new Rect(r.x, r.y, radius, radius), mask, new Rect(0f, 0.5f, 0.5f, 0.5f));
            GUI.DrawTextureWithTexCoords(new Rect(r.xMax - radius, r.y, radius, radius), mask, new Rect(0.5f, 0.5f, 0.5f, 0.5f));
            GUI.DrawTextureWithTexCoords(new Rect(r.x, r.yMax - radius, radius, radius), mask, new Rect(0f, 0f, 0.5f, 0.5f));
            GUI.DrawTextureWithTexCoords(new Rect(r.xMax - radius, r.yMax - radius, radius, radius), mask, new Rect(0.5f, 0f, 0.5f, 0.5f));
            GUI.color = oc;
        }

        static Texture2D CornerMask(int radius)
        {
            Texture2D cached;
            // A cached mask is reused only if it is still alive; a destroyed one is rebuilt and
            // replaces the stale entry.
            if (corners.TryGetValue(radius, out cached) && cached) return cached;
            // The mask is 2 x radius wide so each quarter is radius pixels, matching the corner
            // quads drawn one pixel per texel.
            int s = radius * 2;
            var t = new Texture2D(s, s, TextureFormat.ARGB32, false);
            for (int y = 0; y < s; y++)
                for (int x = 0; x < s; x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(radius, radius));
                    // Alpha is 0 inside the circle and 1 outside, ramping over one pixel at the
                    // edge; the straight-edged quarters cover exactly the region outside the arc.
                    t.SetPixel(x, y, new Color(1, 1, 1, Mathf.Clamp01(d - radius + 0.5f)));
                }
            t.Apply(); Keep(t); corners[radius] = t;
            return t;
        }
        static readonly Dictionary<int, Texture2D> corners = new Dictionary<int, Texture2D>();

        /// <summary>
        /// These stay null until Init runs; every painter above draws with at least one of them.
        /// </summary>
        public static Texture2D White, Circle, Ring, SpectrumTex, BgGrad, Vignette, Glow;
        public static Font TitleFont, BodyFont;

        /// <summary>
        /// Filled by Init; any style used before then is null.
        /// </summary>
        public static GUIStyle H1, H2, H3, Body, MutedS, Small, Warn, Btn, BtnSmall, Primary, Danger,
                               Chip, ChipOn, Nav, NavOn, CardS, PanelS, Field, Toast, Hud, MapNum, MapLabel,
                               Center, Display, Kicker, SliderS, ThumbS, Ghost;

        public static string FormatTime(float s)
        {
            if (s <= 0) return "--:--.--";
            // For example, 75.5 gives "1:15.50". The minutes are not zero-padded. Rounding to
            // hundredths first lets 59.996 carry into "1:00.00".
            s = Mathf.Round(s * 100f) / 100f;
            // Minutes are truncated from the rounded total and the rest is formatted as two-digit
            // seconds with hundredths, so 125 gives "2:05.00".
            int m = (int)(s / 60); return m + ":" + (s - m * 60).ToString("00.00");
        }

        public static string LakeName(string scene)
        {
            // Matches by substring in order, so a scene name containing both keys takes the first
            // label. Any other scene name is returned unchanged, and null gives "?".
            if (scene == null) return "?";
            if (scene.Contains("Glen")) return "Glen Canyon";
            if (scene.Contains("Lotus")) return "Lotus Lake";
            return scene;
        }
    }

    /// <summary>
    /// Each value has its own case in DrawIcon's switch, which has no default, so a new value
    /// without a matching case draws nothing.
    /// </summary>
    public enum Icon { Drive, People, Globe, Boat, Flag, Gear, Power, Map, Play, Pause, Back }
}
