/*
 * Paints the app's background into a new bitmap as a stack of layers, each blending over the ones
 * before it: a vertical gradient base, large radial glows, slanted beams, a grid of faded icons,
 * an optional hero cluster, and finally a darkening vignette. Glow, beam and vignette positions
 * come from the view size, while the bitmap and the icon grid use the bitmap size, so tiles cut
 * from one window share the same lighting. Every random choice uses a seed taken from its grid
 * cell, so the same inputs always give the same picture. Glow is public and is reused by the
 * gift-box tile.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace SkinClubGiveawayDesktop
{
    // The app's backdrop artwork. Renders a graphite base with luminous
    // magenta/cyan/violet light and a scattered constellation of tiny emoji.
    // Pure GDI+ (no bitmap resources).
    internal static class BackdropArt
    {
        // The little icons that drift behind the content.
        private static readonly string[] Scatter = new string[] {
            "coin", "money_bag", "dollar_banknote", "gem_stone", "dagger",
            "package", "wrapped_gift", "star", "trophy", "crown",
            "money_with_wings", "coin", "video_game", "gem_stone"
        };

        // Renders the artwork at `size` pixels, lighting it as if it were one
        // tile of a `view`-sized window.
        public static Bitmap Render(Size size, Size view, bool hero)
        {
            // Each dimension is clamped to at least 1, so the Bitmap constructor never receives a
            // zero or negative size and the light positions stay inside a real area.
            int w = Math.Max(1, size.Width);
            int h = Math.Max(1, size.Height);
            int vw = Math.Max(1, view.Width);
            int vh = Math.Max(1, view.Height);

            // The caller owns the returned bitmap and must dispose it. The premultiplied-alpha
            // format holds the many translucent layers drawn into it.
            Bitmap bitmap = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                // Graphite base, slightly lighter at the top.
                using (LinearGradientBrush baseBrush = new LinearGradientBrush(
                    new Rectangle(0, 0, w, h),
                    Color.FromArgb(24, 19, 52), Color.FromArgb(11, 9, 28), 90f))
                {
                    g.FillRectangle(baseBrush, 0, 0, w, h);
                }

                // Glow radii scale with the longer side of the view. A 1200x800 view gives a
                // 660-pixel magenta glow and a 744-pixel ultramarine one. Some centres sit outside
                // the view, so only their soft edges show.
                float major = Math.Max(vw, vh);
                Glow(g, new PointF(vw * 0.10f, -vh * 0.08f), major * 0.55f,
                     Color.FromArgb(255, 61, 143), hero ? 78 : 56);   // magenta, up-left
                Glow(g, new PointF(vw * 1.00f, vh * 1.05f), major * 0.62f,
                     Color.FromArgb(34, 3, 251), hero ? 105 : 80);    // ultramarine, lower-right
                Glow(g, new PointF(vw * 0.70f, vh * 0.12f), major * 0.22f,
                     Color.FromArgb(0, 200, 255), 26);                // cyan accent
                Glow(g, new PointF(vw * 0.30f, vh * 0.95f), major * 0.25f,
                     Color.FromArgb(255, 0, 94), 30);                 // rose accent

                // Soft slanted light beams.
                Beam(g, vw * 0.18f, vh, Color.FromArgb(255, 51, 200), 24);
                Beam(g, vw * 0.52f, vh, Color.FromArgb(0, 229, 255), 12);
                Beam(g, vw * 0.83f, vh, Color.FromArgb(255, 51, 200), 16);

                // The tiny emoji constellation.
                for (int row = -1; row * 150 < h + 150; row++)
                {
                    // Cells are 150 pixels apart. The loops start at -1 and run one cell past each
                    // edge, so icons jittered in from outside still cover the borders. A
                    // 300-pixel-tall bitmap gets rows -1 through 2.
                    for (int col = -1; col * 150 < w + 150; col++)
                    {
                        // The seed mixes column and row, and unchecked lets the products wrap
                        // instead of throwing, so each cell draws the same icon on every render.
                        // About 22% of cells are then left empty.
                        Random rng = new Random(unchecked(col * 73856093 ^ row * 19349663 ^ 23579));
                        if (rng.NextDouble() < 0.22) continue;

                        // Odd rows shift by half a cell to stagger the grid, and this includes row
                        // -1, since -1 % 2 is -1. The jitter on each axis is -26 to 25 pixels.
                        float x = col * 150 + (row % 2 == 0 ? 0 : 75) + rng.Next(-26, 26);
                        float y = row * 150 + rng.Next(-26, 26);
                        string emoji = Scatter[rng.Next(Scatter.Length)];
                        // Icon sizes run from 34 to 59 pixels. Opacity runs from 0.10 to 0.16, or
                        // 0.13 to 0.19 in hero mode. Rotation runs from -28 to 27 degrees.
                        int iconSize = 34 + rng.Next(26);
                        float opacity = (hero ? 0.13f : 0.10f) + (float)rng.NextDouble() * 0.06f;
                        Icons.DrawFaded(g, emoji, x, y, iconSize, rng.Next(-28, 28), opacity, 0.55f);
                    }
                }

                // Hero mode adds another glow plus a cluster of icons placed at fixed pixel
                // offsets around a point near the lower right of the view.
                if (hero)
                {
                    // A bloom of loot icons on the right.
                    PointF right = new PointF(vw * 0.87f, vh * 0.80f);
                    Glow(g, right, 240f, Color.FromArgb(255, 51, 200), 50);
                    Icons.DrawFaded(g, "wrapped_gift", right.X, right.Y, 150, -8f, 0.30f, 0.85f);
                    Icons.DrawFaded(g, "dagger", right.X - 60f, right.Y - 150f, 96, -20f, 0.26f, 0.80f);
                    Icons.DrawFaded(g, "coin", right.X - 170f, right.Y + 30f, 64, 12f, 0.30f, 0.85f);
                    Icons.DrawFaded(g, "coin", right.X - 125f, right.Y - 85f, 46, -16f, 0.26f, 0.85f);
                    Icons.DrawFaded(g, "gem_stone", right.X + 105f, right.Y - 155f, 58, 10f, 0.28f, 0.85f);

                    // A little loot bag on the left keeps it balanced.
                    Icons.DrawFaded(g, "money_bag", vw * 0.07f, vh * 0.86f, 92, 8f, 0.22f, 0.80f);
                }

                // Vignette: the edges darken.
                using (GraphicsPath ellipse = new GraphicsPath())
                {
                    // The ellipse overhangs the view by a quarter of its width on each side and by
                    // 35% of its height above and below, so the view's edges fall within its
                    // darkening band.
                    ellipse.AddEllipse(-vw * 0.25f, -vh * 0.35f, vw * 1.5f, vh * 1.7f);
                    using (PathGradientBrush vignette = new PathGradientBrush(ellipse))
                    {
                        vignette.CenterColor = Color.FromArgb(0, 0, 0, 0);
                        vignette.SurroundColors = new Color[] { Color.FromArgb(120, 5, 4, 14) };
                        // FocusScales keeps the inner 72% of the ellipse fully transparent, so the
                        // darkening happens only in the outer band.
                        vignette.FocusScales = new PointF(0.72f, 0.72f);

                        using (GraphicsPath rim = new GraphicsPath(FillMode.Alternate))
                        {
                            g.FillPath(vignette, ellipse);
                            // The rim is the bitmap minus the ellipse. Filling it with the brush's
                            // surround color keeps any corners outside the ellipse as dark as the
                            // ellipse edge. An alternate-filled path of both shapes leaves the
                            // ellipse out inside the bitmap; a Region would be turned into a
                            // bitmap mask by libgdiplus, which crashes past about two megapixels.
                            rim.AddRectangle(new Rectangle(0, 0, w, h));
                            rim.AddPath(ellipse, false);
                            using (SolidBrush corners = new SolidBrush(Color.FromArgb(120, 5, 4, 14)))
                            {
                                g.FillPath(corners, rim);
                            }
                        }
                    }
                }
            }

            return bitmap;
        }

        // A single soft light source: radial falloff, transparent at the edge.
        public static void Glow(Graphics g, PointF center, float radius, Color color, int alpha)
        {
            // A radius under 2 pixels draws nothing.
            if (radius < 2f) return;
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(center.X - radius, center.Y - radius, radius * 2f, radius * 2f);
                using (PathGradientBrush brush = new PathGradientBrush(path))
                {
                    brush.CenterPoint = center;
                    brush.CenterColor = Color.FromArgb(Math.Min(255, alpha), color);
                    brush.SurroundColors = new Color[] { Color.FromArgb(0, color) };
                    // Blend positions run from the ellipse edge (0) to the centre (1), and each
                    // factor is the share of the centre color. Alpha therefore climbs slowly: with
                    // alpha 80 it is about 18 at 35% inward and about 50 at 70%.
                    brush.Blend = new Blend
                    {
                        Positions = new float[] { 0f, 0.35f, 0.7f, 1f },
                        Factors = new float[] { 0f, 0.22f, 0.62f, 1f }
                    };
                    g.FillPath(brush, path);
                }
            }
        }

        private static void Beam(Graphics g, float x, float height, Color color, int alpha)
        {
            // Saving and restoring the state keeps this translation and rotation from reaching the
            // layers drawn after the beam.
            GraphicsState state = g.Save();
            // The origin moves to x at 45% of the view height, and the stripe is tilted 24 degrees
            // clockwise around that point.
            g.TranslateTransform(x, height * 0.45f);
            g.RotateTransform(24f);

            // The stripe is 60 pixels wide and runs from one view height above the origin to 1.2
            // heights below it, which is long enough to cross the view after the tilt.
            RectangleF stripe = new RectangleF(-30f, -height, 60f, height * 2.2f);
            using (LinearGradientBrush brush = new LinearGradientBrush(
                stripe, Color.FromArgb(0, color), Color.FromArgb(0, color),
                LinearGradientMode.Horizontal))
            {
                // The color blend replaces the constructor's two colors. The stripe is transparent
                // along both long edges and reaches the given alpha on its centre line.
                brush.InterpolationColors = new ColorBlend
                {
                    Colors = new Color[] {
                        Color.FromArgb(0, color),
                        Color.FromArgb(alpha, color),
                        Color.FromArgb(0, color)
                    },
                    Positions = new float[] { 0f, 0.5f, 1f }
                };
                g.FillRectangle(brush, stripe);
            }

            g.Restore(state);
        }
    }
}
