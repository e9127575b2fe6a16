using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace WakeSetup
{
    // Bouton arrondi peint avec Palette : le dégradé pour l'action principale, du verre pour les autres.
    internal class PrismButton : Button
    {
        private bool primary, hover;

        public bool Primary { get { return primary; } set { primary = value; Invalidate(); } }

        public PrismButton()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.UserPaint | ControlStyles.OptimizedDoubleBuffer, true);
            FlatStyle = FlatStyle.Flat;
            ForeColor = Palette.Text;
            Font = Palette.Body(10.5f, FontStyle.Bold);
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { hover = true; Invalidate(); base.OnMouseEnter(e); }

        protected override void OnMouseLeave(EventArgs e) { hover = false; Invalidate(); base.OnMouseLeave(e); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Les coins hors de l'arrondi montrent le fond peint de la fenêtre.
            g.Clear(Palette.Bg1);
            if (Parent != null)
            {
                g.TranslateTransform(-Left, -Top);
                InvokePaint(Parent, new PaintEventArgs(g, Bounds));
                g.ResetTransform();
            }
            RectangleF r = new RectangleF(0.5f, 0.5f, Width - 1.5f, Height - 1.5f);
            // Désactivé, le bouton s'efface à moitié.
            int a = Enabled ? 255 : 90;
            using (GraphicsPath p = Palette.Round(r, 10))
            {
                if (primary)
                    using (LinearGradientBrush b = Palette.Spectrum(r))
                    {
                        ColorBlend cb = b.InterpolationColors;
                        for (int i = 0; i < cb.Colors.Length; i++) cb.Colors[i] = Color.FromArgb(hover ? a : a * 9 / 10, cb.Colors[i]);
                        b.InterpolationColors = cb;
                        g.FillPath(b, p);
                    }
                else
                    using (SolidBrush b = new SolidBrush(Color.FromArgb(hover && Enabled ? 36 : 18, 255, 255, 255)))
                        g.FillPath(b, p);
                using (Pen pen = new Pen(primary ? Color.FromArgb(60, 255, 255, 255) : Palette.Line))
                    g.DrawPath(pen, p);
            }
            TextRenderer.DrawText(g, Text, Font, Rectangle.Round(r), Enabled ? Palette.Text : Palette.Muted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine);
        }
    }
}
