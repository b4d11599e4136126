/*
 * Draws the gift-box logo, and defines three controls: the logo control, the title-with-version
 * label and the dashboard stat card. Brand.DrawMark builds the tile from a gradient fill, a glow
 * clipped to the rounded shape, a gradient outline and the centred gift image. Each control paints
 * itself with double buffering through a PaintCache, passing a key string and a render callback.
 * Each render calls Ui.PaintBackdrop first and then draws its content, and moving a control forces
 * a repaint. StatCard keeps a value and a detail that callers change through SetValue.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SkinClubGiveawayDesktop
{
    // The gradient gift-box tile: the "wrapped gift" emoji artwork on a
    // gradient rounded tile with a gradient outline.
    internal static class Brand
    {
        // Draws the mark into `r`: just the artwork when `tile` is false,
        // the artwork on the full tile when `tile` is true.
        public static void DrawMark(Graphics g, Rectangle r, bool tile)
        {
            // These modes are set on the caller's Graphics and stay in effect after DrawMark
            // returns.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.HighQuality;

            // Icons.Original may return null. Both paths then skip the image, and the tile path
            // still draws the tile.
            Bitmap gift = Icons.Original("wrapped_gift");

            if (!tile)
            {
                if (gift != null) g.DrawImage(gift, r);
                return;
            }

            // The corner radius is 22% of the width, at least 3, and the outline is width/28, at
            // least 1. A 43-pixel rectangle gets a 9-pixel radius and a 1.54-pixel outline.
            int radius = Math.Max(3, r.Width * 22 / 100);
            float outlineWidth = Math.Max(1f, r.Width / 28f);
            // Insetting by half the outline width keeps the stroke, which is centred on the path,
            // inside r.
            RectangleF tileRect = new RectangleF(
                r.X + outlineWidth / 2f, r.Y + outlineWidth / 2f, r.Width - outlineWidth, r.Height - outlineWidth);

            using (GraphicsPath path = Ui.RoundPath(Rectangle.Round(tileRect), radius))
            {
                using (LinearGradientBrush brush = new LinearGradientBrush(
                    r, Color.FromArgb(58, 22, 104), Color.FromArgb(16, 13, 40), 60f))
                {
                    g.FillPath(brush, path);
                }

                // The glow is clipped to the rounded path, and the clip is restored afterwards so
                // the outline and gift are not clipped.
                GraphicsState state = g.Save();
                g.SetClip(path);
                BackdropArt.Glow(g, new PointF(r.X + r.Width * 0.50f, r.Y + r.Height * 0.62f),
                                 r.Width * 0.62f, Ui.Pink, 150);
                g.Restore(state);

                using (LinearGradientBrush strokeBrush = new LinearGradientBrush(r, Ui.Pink, Ui.Violet, 45f))
                using (Pen stroke = new Pen(strokeBrush, outlineWidth))
                {
                    g.DrawPath(stroke, path);
                }
            }

            if (gift != null)
            {
                // The gift is a square 74% of the width, centred. For 43 pixels that is about 31.8
                // pixels with roughly 5.6 pixels on each side. Its height also uses the width.
                float size = r.Width * 0.74f;
                g.DrawImage(gift, new RectangleF(
                    r.X + (r.Width - size) / 2f, r.Y + (r.Height - size) / 2f, size, size));
            }
        }
    }

    // Draws the gift-box tile on its own, with the backdrop artwork under it.
    public class BrandMark : Control
    {
        /// <summary>
        /// Owned by this control and released in Dispose.
        /// </summary>
        private readonly PaintCache cache = new PaintCache();

        public BrandMark()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Size = new Size(44, 44);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The same empty key is passed on every paint, because nothing the mark draws comes
            // from changing control state.
            cache.Paint(this, e.Graphics, "",
                g =>
                {
                    Ui.PaintBackdrop(this, g, ClientRectangle);
                    // One pixel is taken off each dimension so the outline's right and bottom
                    // edges fall inside the client area.
                    Brand.DrawMark(g, new Rectangle(0, 0, Width - 1, Height - 1), true);
                });
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            // Moving the control invalidates it so the backdrop behind the mark is painted again
            // at the new position.
            base.OnLocationChanged(e);
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) cache.Dispose();
            base.Dispose(disposing);
        }
    }

    // "SkinClub GW Finder vX" as one label: clean bold parts, the brand word's
    // accent, and the version in regular muted type baseline-aligned beside it.
    public class BrandTitle : Control
    {
        /// <summary>
        /// These flags are shared by every measuring and drawing call, so sizes and drawn text
        /// agree.
        /// </summary>
        private const TextFormatFlags Flags =
            TextFormatFlags.SingleLine | TextFormatFlags.NoPadding;

        private readonly string version;
        /// <summary>
        /// Both fonts belong to this instance and are released in Dispose.
        /// </summary>
        private readonly Font titleFont = Ui.BoldFont(16f);
        private readonly Font versionFont = new Font("Segoe UI", 9f);
        private readonly PaintCache cache = new PaintCache();

        public BrandTitle(string version)
        {
            this.version = version;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            Height = 44;
            // The width is fixed once, here, from measurements taken without a Graphics. It covers
            // the title, a 10-pixel gap, the version and 4 spare pixels. The version is read-only,
            // so these sizes never need updating.
            Size wordSize = TextRenderer.MeasureText(
                "SkinClub GW Finder", titleFont, new Size(1000, 60), Flags);
            Size versionSize = TextRenderer.MeasureText(
                version, versionFont, new Size(1000, 60), Flags);
            Width = wordSize.Width + 10 + versionSize.Width + 4;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            cache.Paint(this, e.Graphics, "", Render);
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            Invalidate();
        }

        private void Render(Graphics g)
        {
            Ui.PaintBackdrop(this, g, ClientRectangle);
            // Measured with the painting Graphics so the parts line up.
            Size skinSize = TextRenderer.MeasureText(
                g, "SkinClub ", titleFont, new Size(1000, 60), Flags);
            Size wordSize = TextRenderer.MeasureText(
                g, "SkinClub GW Finder", titleFont, new Size(1000, 60), Flags);
            Size versionSize = TextRenderer.MeasureText(
                g, version, versionFont, new Size(1000, 60), Flags);
            // Centres the title vertically. Max stops a short control from pushing it above the
            // top edge.
            int top = Math.Max(0, (Height - wordSize.Height) / 2);
            TextRenderer.DrawText(g, "SkinClub ", titleFont,
                                  new Point(0, top), Ui.Text, Flags);
            // The second part starts at the measured width of the first, which includes its
            // trailing space, so the two parts read as one line.
            TextRenderer.DrawText(g, "GW Finder", titleFont,
                                  new Point(skinSize.Width, top), Color.FromArgb(255, 79, 208), Flags);
            // Both baselines are estimated as a quarter of the line height above the bottom, so
            // the smaller version text sits on the title's line. With heights 30 and 15 and top 7,
            // the baseline is 30 and the version top is 30 - 12 = 18.
            int baseline = top + wordSize.Height - wordSize.Height / 4;
            int versionTop = baseline - (versionSize.Height - versionSize.Height / 4);
            TextRenderer.DrawText(g, version, versionFont,
                                  new Point(wordSize.Width + 10, versionTop), Ui.Muted, Flags);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the instance fonts are released here.
                titleFont.Dispose();
                versionFont.Dispose();
                cache.Dispose();
            }
            base.Dispose(disposing);
        }
    }

    // A dashboard metric: an accent dot and an uppercase label on top, the
    // value big, a tinted detail under it, and the emoji icon on the right.
    public class StatCard : Control
    {
        /// <summary>
        /// Sets the icon's drawn size and also the room taken out of the text width.
        /// </summary>
        private const int IconSize = 40;

        public string Title { get; set; }
        public Color Accent { get; set; }
        public string Icon { get; set; }

        private string value = "0";
        private string detail = "";
        private readonly PaintCache cache = new PaintCache();

        public StatCard(string title, Color accent, string icon)
        {
            Title = title;
            Accent = accent;
            Icon = icon;
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw |
                     ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        }

        /// <summary>
        /// An unchanged pair returns early without invalidating. Nulls are stored as empty strings.
        /// </summary>
        public void SetValue(string newValue, string newDetail)
        {
            if (newValue == value && newDetail == detail) return;
            value = newValue ?? "";
            detail = newDetail ?? "";
            Invalidate();
        }

        public string Value { get { return value; } }
        public string Detail { get { return detail; } }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The key joins every field the card draws, so any change to the displayed content
            // yields a different key.
            cache.Paint(this, e.Graphics, value + "|" + detail + "|" + Title + "|" + Accent.ToArgb() + "|" + Icon, Render);
        }

        protected override void OnLocationChanged(EventArgs e)
        {
            base.OnLocationChanged(e);
            Invalidate();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing) cache.Dispose();
            base.Dispose(disposing);
        }

        private void Render(Graphics g)
        {
            Ui.PaintBackdrop(this, g, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle bounds = new Rectangle(0, 0, Width - 1, Height - 1);

            // The icon centre sits 38 pixels from the right edge. With a 40-pixel icon, that
            // leaves its right edge 18 pixels in.
            float iconX = Width - 18 - 20f;
            float iconCenter = Height / 2f;

            using (GraphicsPath path = Ui.RoundPath(bounds, 12))
            {
                using (SolidBrush fill = new SolidBrush(Color.FromArgb(235, Ui.Mix(Ui.Surface, Accent, 0.05))))
                {
                    g.FillPath(fill, path);
                }
                using (Pen border = new Pen(Color.FromArgb(150, Ui.Line), 1f))
                {
                    g.DrawPath(border, path);
                }
            }

            Icons.DrawCentered(g, Icon, iconX, iconCenter, IconSize);

            // Text width is the card width minus the 18-pixel left margin, the icon and a 30-pixel
            // gap, and never less than 10. A 220-pixel card gives 132.
            int textWidth = Math.Max(10, Width - 18 - IconSize - 30);
            // Line heights come from sample characters measured with the painting Graphics, so the
            // layout follows the real fonts.
            int titleHeight = TextRenderer.MeasureText(g, "A", TitleFont, new Size(1000, IconSize),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis).Height;
            int valueHeight = TextRenderer.MeasureText(g, "0", ValueFont, new Size(1000, 60),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis).Height;
            int detailHeight = TextRenderer.MeasureText(g, "A", DetailFont, new Size(1000, IconSize),
                TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis).Height;
            // Centres the three lines plus a 2-pixel gap, with at least 4 pixels on top. Heights
            // 17, 35 and 19 in a 90-pixel card give (90 - 73) / 2 = 8.
            int textTop = Math.Max(4, (Height - (titleHeight + valueHeight + detailHeight + 2)) / 2);

            using (SolidBrush dot = new SolidBrush(Accent))
            {
                // The 6-pixel dot sits at the left margin, vertically centred on the title line.
                g.FillEllipse(dot, 18, textTop + titleHeight / 2 - 3, 6, 6);
            }

            // The title starts at x 30, past the dot, so its width is cut by 12 to keep its right
            // edge with the other lines.
            TextRenderer.DrawText(g, (Title ?? "").ToUpperInvariant(), TitleFont,
                new Rectangle(30, textTop, textWidth - 12, titleHeight),
                Ui.Muted, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            TextRenderer.DrawText(g, value, ValueFont,
                new Rectangle(17, textTop + titleHeight, textWidth, valueHeight),
                Ui.Text, TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);

            TextRenderer.DrawText(g, detail, DetailFont,
                new Rectangle(18, textTop + titleHeight + valueHeight + 2, textWidth, detailHeight),
                Ui.Mix(Accent, Ui.TextSoft, 0.45), TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPadding);
        }

        /// <summary>
        /// These fonts are static, shared by every card and created once, so the cards' Dispose
        /// leaves them alone.
        /// </summary>
        private static readonly Font TitleFont = Ui.DisplayFont(9.5f);
        private static readonly Font ValueFont = Ui.BoldFont(19f);
        private static readonly Font DetailFont = new Font("Segoe UI", 10f);
    }
}
