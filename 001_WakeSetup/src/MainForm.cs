/*
 * Builds a borderless installer window that takes a game folder, checks it, and runs an install or
 * uninstall through Core on a background thread. It also paints its own header, progress bar and
 * close cross. The constructor picks the starting folder, lays out the controls and, in uninstall
 * mode, moves the uninstall button into the install slot. CheckFolder then sets the status text
 * and enables buttons to match the folder's state. Run disables input, starts a worker that
 * reports progress through BeginInvoke, and restores the controls in a completion callback on the
 * UI thread. OnPaint reads the shared progress field, where a negative value hides the bar.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace WakeSetup
{
    internal class MainForm : Form
    {
        /// <summary>
        /// Fixed at construction; it decides whether the install button is shown, the header
        /// subtitle, and whether the uninstall button stays off after a successful removal.
        /// </summary>
        private readonly bool uninstallMode;
        /// <summary>
        /// Current folder, kept in sync with the trimmed path box text and read by CheckFolder,
        /// Browse and Launch; Run copies it before the worker starts, and it may be null when no
        /// folder was found.
        /// </summary>
        private string gameDir;
        private TextBox pathBox;
        private PrismButton browse;
        private PrismButton install;
        private PrismButton uninstall;
        private PrismButton launch;
        private PrismButton close;
        private CheckBox keepData;
        private CheckBox removeLoader;
        private Label status;
        private Label step;
        private Image logo;
        /// <summary>
        /// Fill fraction of the progress bar from 0 to 1, written only on the UI thread; -1, both
        /// at start and after an error, makes OnPaint skip the bar entirely.
        /// </summary>
        private float progress = -1;
        /// <summary>
        /// Cursor position at mouse down, in client coordinates, used as the anchor while the
        /// window is dragged.
        /// </summary>
        private Point dragStart;
        private bool dragging;

        public MainForm(bool uninstallMode, string dir)
        {
            this.uninstallMode = uninstallMode;
            Text = "Installation de WAKE";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(860, 540);
            DoubleBuffered = true;
            BackColor = Palette.Bg1;

            // If either load fails, the default icon stays or logo stays null, and OnPaint skips
            // drawing a null logo.
            try { Icon = Icon.ExtractAssociatedIcon(Assembly.GetExecutingAssembly().Location); } catch { }
            try { logo = Image.FromStream(Assembly.GetExecutingAssembly().GetManifestResourceStream("logo.png")); } catch { }

            // A folder passed on the command line wins over Core.FolderFromRegistry; if
            // Core.IsGameFolder rejects the result, Core.FindGame is used instead, and its result,
            // possibly null, is shown as is.
            gameDir = dir ?? Core.FolderFromRegistry();
            if (!Core.IsGameFolder(gameDir)) gameDir = Core.FindGame();

            Label folderLabel = new Label
            {
                Text = "Dossier du jeu (Steam)",
                Font = Palette.Title(10.5f), ForeColor = Palette.Muted, BackColor = Color.Transparent,
                Location = new Point(44, 214), AutoSize = true
            };
            pathBox = new TextBox
            {
                Location = new Point(44, 240), Size = new Size(620, 30), Font = Palette.Body(11f, FontStyle.Regular),
                BackColor = Color.FromArgb(10, 18, 32), ForeColor = Palette.Text, BorderStyle = BorderStyle.FixedSingle,
                Text = gameDir ?? ""
            };
            // Every edit re-trims the path and refreshes status and buttons; a folder chosen in
            // Browse also arrives through this handler.
            pathBox.TextChanged += delegate { gameDir = pathBox.Text.Trim(); CheckFolder(); };
            browse = new PrismButton { Text = "Parcourir…", Location = new Point(676, 237), Size = new Size(140, 36) };
            browse.Click += delegate { Browse(); };

            status = new Label
            {
                Location = new Point(44, 282), Size = new Size(772, 24),
                Font = Palette.Body(10.5f, FontStyle.Bold), BackColor = Color.Transparent
            };

            keepData = new CheckBox
            {
                Text = "Garder mes circuits, livrées et réglages",
                Checked = true, Location = new Point(44, 318), AutoSize = true,
                ForeColor = Palette.Text, BackColor = Color.Transparent, Font = Palette.Body(10, FontStyle.Regular),
                FlatStyle = FlatStyle.Flat
            };
            removeLoader = new CheckBox
            {
                Text = "Retirer aussi le chargeur de mods BepInEx (si tu n'as pas d'autre mod)",
                Checked = true, Location = new Point(44, 344), AutoSize = true,
                ForeColor = Palette.Text, BackColor = Color.Transparent, Font = Palette.Body(10, FontStyle.Regular),
                FlatStyle = FlatStyle.Flat
            };

            step = new Label
            {
                Location = new Point(44, 400), Size = new Size(772, 22),
                Font = Palette.Body(10f, FontStyle.Regular), ForeColor = Palette.Muted, BackColor = Color.Transparent
            };

            install = new PrismButton
            {
                Primary = true, Text = "Installer WAKE", Location = new Point(44, 450), Size = new Size(280, 52),
                Font = Palette.Title(13f)
            };
            install.Click += delegate { Run(false); };

            uninstall = new PrismButton { Text = "Désinstaller", Location = new Point(336, 450), Size = new Size(170, 52) };
            uninstall.Click += delegate { Run(true); };

            // Sits in the same spot as the install button and stays hidden until an install
            // succeeds, when the two swap visibility.
            launch = new PrismButton
            {
                Primary = true, Text = "Lancer le jeu", Location = new Point(44, 450), Size = new Size(280, 52),
                Font = Palette.Title(13f), Visible = false
            };
            launch.Click += delegate { Launch(); };

            close = new PrismButton { Text = "Fermer", Location = new Point(676, 450), Size = new Size(140, 52) };
            close.Click += delegate { Close(); };

            Controls.AddRange(new Control[] { folderLabel, pathBox, browse, status, keepData, removeLoader, step, install, uninstall, launch, close });
            // In uninstall mode the uninstall button takes the install button's place, size, font
            // and primary style.
            if (uninstallMode)
            {
                install.Visible = false;
                uninstall.Location = install.Location;
                uninstall.Size = install.Size;
                uninstall.Primary = true;
                uninstall.Font = install.Font;
                uninstall.Text = "Désinstaller WAKE";
            }
            // The TextChanged handler was attached after pathBox got its initial Text, so it never
            // ran; this call sets the first status and button states.
            CheckFolder();
        }

        /// <summary>
        /// Maps the folder to one of three states: not a game folder (red, both buttons off), game
        /// without WAKE (install on, uninstall off) or game with an installed version (install
        /// relabelled as an update, uninstall on). The two checkboxes appear only in uninstall mode
        /// or when a version is installed.
        /// </summary>
        private void CheckFolder()
        {
            bool found = Core.IsGameFolder(gameDir);
            // The version is only asked for folders that pass the check, and null means nothing is
            // installed.
            string v = found ? Core.InstalledVersion(gameDir) : null;
            if (!found)
            {
                status.ForeColor = Palette.Red;
                status.Text = string.IsNullOrEmpty(gameDir)
                    ? "Jeu introuvable automatiquement : clique sur « Parcourir… » et choisis son dossier."
                    : "Ce dossier ne contient pas DIDIBoats.exe.";
            }
            else if (v != null)
            {
                status.ForeColor = Palette.Green;
                status.Text = "✓ Jeu trouvé · WAKE " + v + " est déjà installé";
            }
            else
            {
                status.ForeColor = Palette.Green;
                status.Text = "✓ Jeu trouvé : Design it, Drive it: Speedboats";
            }
            install.Enabled = found;
            uninstall.Enabled = found && v != null;
            install.Text = v != null ? "Mettre à jour WAKE" : "Installer WAKE";
            keepData.Visible = removeLoader.Visible = uninstallMode || (found && v != null);
            // In install mode the checkboxes only matter if the user clicks Désinstaller, so their
            // labels are prefixed to say so.
            if (!uninstallMode && v != null)
            {
                keepData.Text = "Désinstallation : garder mes circuits, livrées et réglages";
                removeLoader.Text = "Désinstallation : retirer aussi BepInEx (si aucun autre mod)";
            }
        }

        private void Browse()
        {
            using (FolderBrowserDialog d = new FolderBrowserDialog())
            {
                d.Description = "Choisis le dossier « Design it Drive it  Speedboats » (là où se trouve DIDIBoats.exe)";
                // The dialog opens on the current folder only when that folder is valid; choosing
                // a folder writes the path box, whose TextChanged handler updates gameDir and the
                // status.
                if (Core.IsGameFolder(gameDir)) d.SelectedPath = gameDir;
                if (d.ShowDialog(this) == DialogResult.OK) pathBox.Text = d.SelectedPath;
            }
        }

        /// <summary>
        /// Runs an install when remove is false and an uninstall when it is true, after checking
        /// that the game is not running and, for removal, asking for confirmation.
        /// </summary>
        private void Run(bool remove)
        {
            if (Core.GameRunning())
            {
                MessageBox.Show(this, "Le jeu est ouvert. Ferme-le puis recommence.", "WAKE",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            if (remove && MessageBox.Show(this, "Désinstaller WAKE de ce jeu ?", "WAKE", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                return;

            // The folder and checkbox values are read here on the UI thread and captured by the
            // worker, so the worker never reads the controls itself.
            string dir = gameDir;
            bool keep = keepData.Checked;
            bool loader = removeLoader.Checked;
            // Every action button and the path box are disabled before the worker starts so a
            // second click or an edited path cannot start another install or removal on the same
            // folder while this one runs; close, browse and the path box come back in the
            // completion callback, install and uninstall through CheckFolder.
            install.Enabled = uninstall.Enabled = browse.Enabled = close.Enabled = pathBox.Enabled = false;
            // A progress of 0 makes OnPaint show the empty track before the worker's first report
            // arrives.
            progress = 0;
            Invalidate();

            Thread t = new Thread(delegate ()
            {
                string error = null;
                try
                {
                    // Core reports fraction and label pairs from the worker thread; each is
                    // marshalled with BeginInvoke, so progress and the step label change only on
                    // the UI thread, and the worker does not wait for painting.
                    Action<float, string> say = delegate (float p, string label)
                    {
                        BeginInvoke(new Action(delegate { progress = p; step.Text = label; Invalidate(); }));
                    };
                    // Uninstall gets the loader and keep flags, while Install gets only the folder
                    // and the reporter.
                    if (remove) Core.Uninstall(dir, loader, keep, say);
                    else Core.Install(dir, say);
                }
                catch (UnauthorizedAccessException) { error = "Accès refusé : relance l'installateur en tant qu'administrateur."; }
                catch (Exception ex) { error = ex.Message; }

                // Any exception from Core ends up in error: access denial gets a hint to run as
                // administrator, and others show their own message. This callback is queued after
                // every progress update the worker already posted.
                BeginInvoke(new Action(delegate
                {
                    close.Enabled = browse.Enabled = pathBox.Enabled = true;
                    if (error != null)
                    {
                        step.ForeColor = Palette.Red;
                        step.Text = "Erreur : " + error;
                        // Setting progress back to -1 hides the bar, and CheckFolder re-enables the
                        // buttons that match the folder's current state.
                        progress = -1;
                        CheckFolder();
                        Invalidate();
                        return;
                    }
                    // On success the bar stays visible at the last reported progress, and only the
                    // step label turns green.
                    step.ForeColor = Palette.Green;
                    if (remove)
                    {
                        step.Text = "WAKE a été désinstallé. Le jeu redémarre avec ses menus d'origine.";
                        CheckFolder();
                        // In uninstall mode there is nothing left to remove once it has finished,
                        // so the button stays off even if CheckFolder enabled it.
                        if (uninstallMode) uninstall.Enabled = false;
                    }
                    else
                    {
                        step.Text = "WAKE 1.1.0 est installé ! Lance le jeu : le nouveau menu s'ouvre au démarrage.";
                        // After an install, the launch button takes over the install slot and
                        // uninstall is hidden, so the next action offered is starting the game.
                        install.Visible = false;
                        launch.Visible = true;
                        uninstall.Visible = false;
                    }
                    Invalidate();
                }));
            });
            // A background thread does not keep the process alive on its own; meanwhile the close
            // button and cross are disabled until the callback runs.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Starts the game through Steam when Core.SteamAppId returns an id, otherwise runs the
        /// executable in the game folder directly. The window closes only if starting did not
        /// throw, and any failure is shown in a message box.
        /// </summary>
        private void Launch()
        {
            try
            {
                string app = Core.SteamAppId(gameDir);
                if (app != null) Process.Start("steam://rungameid/" + app);
                else Process.Start(Path.Combine(gameDir, "DIDIBoats.exe"));
                Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(this, e.Message, "WAKE");
            }
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            // Only presses in the top 200 pixels, the header above the path controls, start a
            // drag.
            if (e.Y < 200) { dragging = true; dragStart = e.Location; }
            base.OnMouseDown(e);
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            // The window moves by how far the cursor has moved from the press point; because
            // client coordinates shift with the window, the press point stays under the cursor.
            // For example, pressed at (100, 50) and moved to (110, 45), the window shifts 10 right
            // and 5 up.
            if (dragging) Location = new Point(Location.X + e.X - dragStart.X, Location.Y + e.Y - dragStart.Y);
            base.OnMouseMove(e);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            dragging = false;
            base.OnMouseUp(e);
        }

        /// <summary>
        /// Paints everything the controls do not: gradient background, three soft glows, four wave
        /// lines, the border, logo, title and taglines, the progress bar when progress is not
        /// negative, the footer and the close cross.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;

            Rectangle b = ClientRectangle;
            using (LinearGradientBrush lg = new LinearGradientBrush(b, Palette.Bg2, Palette.Bg1, LinearGradientMode.Vertical))
                g.FillRectangle(lg, b);

            Glow(g, new RectangleF(-200, 220, 700, 500), Palette.Cyan, 40);
            Glow(g, new RectangleF(480, -260, 600, 520), Palette.Violet, 46);
            Glow(g, new RectangleF(600, 300, 400, 360), Palette.Magenta, 26);
            // Draws four sine waves of 60 points across the full width. Wave i sits 26 pixels
            // below the previous one, is shifted in phase by i and swings by 8 + 4i pixels; wave
            // 2, for example, centres on y 447 and swings 16 pixels.
            for (int i = 0; i < 4; i++)
            {
                PointF[] pts = new PointF[60];
                for (int k = 0; k < 60; k++)
                {
                    float x = k * (b.Width / 59f);
                    pts[k] = new PointF(x, 395 + i * 26 + (float)Math.Sin(x * 0.012 + i) * (8 + i * 4));
                }
                Color c = i == 0 ? Palette.Cyan : i == 1 ? Palette.Violet : i == 2 ? Palette.Magenta : Palette.Orange;
                using (Pen p = new Pen(Color.FromArgb(22, c), 2f)) g.DrawCurve(p, pts);
            }
            // Width - 1 and Height - 1 keep the one-pixel border inside the client area.
            using (Pen l = new Pen(Palette.Line)) g.DrawRectangle(l, 0, 0, b.Width - 1, b.Height - 1);

            if (logo != null) g.DrawImage(logo, new Rectangle(44, 40, 104, 104));

            using (Font f = Palette.Title(40f))
            using (SolidBrush br = new SolidBrush(Palette.Text))
                g.DrawString("WAKE", f, br, 164, 34);
            using (LinearGradientBrush lb = Palette.Spectrum(new RectangleF(170, 104, 120, 4)))
                g.FillRectangle(lb, 170, 104, 120, 4);
            using (Font f = Palette.Body(11.5f, FontStyle.Regular))
            using (SolidBrush br = new SolidBrush(Palette.Muted))
                g.DrawString(uninstallMode ? "Désinstallation" : "Extension gratuite pour Design it, Drive it : Speedboats", f, br, 168, 116);
            using (Font f = Palette.Body(9.5f, FontStyle.Regular))
            using (SolidBrush br = new SolidBrush(Color.FromArgb(200, Palette.Text)))
                g.DrawString("Multijoueur Steam  ·  Circuits & fantômes  ·  Partout dans le monde  ·  Bots  ·  Livrée & sponsors", f, br, 168, 146);
            using (Font f = Palette.Title(9f))
            using (SolidBrush br = new SolidBrush(Palette.Cyan))
                g.DrawString("ATELIER EXEMPLE · JEUX EXEMPLE", f, br, 46, 176);

            // progress bar
            if (progress >= 0)
            {
                RectangleF track = new RectangleF(44, 426, 772, 8);
                using (GraphicsPath gp = Palette.Round(track, 4))
                using (SolidBrush gb = new SolidBrush(Color.FromArgb(36, 255, 255, 255)))
                    g.FillPath(gb, gp);
                // At or below 1 percent only the track shows; above that the fill is at least 8
                // pixels, which fits both rounded ends of radius 4. At 0.5 it is 386 of the 772
                // pixels.
                if (progress > 0.01f)
                {
                    RectangleF fill = new RectangleF(track.X, track.Y, Math.Max(8, track.Width * progress), track.Height);
                    using (GraphicsPath gp = Palette.Round(fill, 4))
                    using (LinearGradientBrush lb = Palette.Spectrum(track))
                        g.FillPath(lb, gp);
                }
            }
            using (Font f = Palette.Body(8.5f, FontStyle.Regular))
            using (SolidBrush br = new SolidBrush(Color.FromArgb(150, Palette.Muted)))
                g.DrawString("v1.1.0 · Mod gratuit et non officiel, sans lien avec Performance Simulations · BepInEx (LGPL-2.1) inclus", f, br, 44, 514);

            using (Pen pn = new Pen(Palette.Muted, 2f))
            {
                // Two diagonals form a cross in a 12-pixel square; OnMouseClick treats the
                // top-right 44 by 50 area as its hit zone.
                g.DrawLine(pn, b.Width - 34, 22, b.Width - 22, 34);
                g.DrawLine(pn, b.Width - 22, 22, b.Width - 34, 34);
            }
        }

        protected override void OnMouseClick(MouseEventArgs e)
        {
            // Clicking the drawn cross closes the form, since the form has no system title bar;
            // like « Fermer », it waits while an install or uninstall runs.
            if (e.X > ClientSize.Width - 44 && e.Y < 50 && close.Enabled) Close();
            base.OnMouseClick(e);
        }

        /// <summary>
        /// Fills an ellipse with a radial gradient from the given alpha at its centre to fully
        /// transparent at its edge; parts of r outside the form are clipped.
        /// </summary>
        private static void Glow(Graphics g, RectangleF r, Color c, int alpha)
        {
            using (GraphicsPath p = new GraphicsPath())
            {
                p.AddEllipse(r);
                using (PathGradientBrush b = new PathGradientBrush(p))
                {
                    b.CenterColor = Color.FromArgb(alpha, c);
                    b.SurroundColors = new Color[] { Color.FromArgb(0, c) };
                    g.FillPath(b, p);
                }
            }
        }
    }
}
