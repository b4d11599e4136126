/*
 * Paints the QR code of a text into a square bitmap. QRCoder does the encoding; its module matrix
 * already holds the quiet zone, so every module is painted as it comes.
 */
using System;
using System.Drawing;
using QRCoder;

namespace SkinClubGiveawayDesktop
{
    internal static class QrEncoder
    {
        public static Bitmap RenderBitmap(string text, int size, Color dark, Color light)
        {
            using (QRCodeGenerator generator = new QRCodeGenerator())
            using (QRCodeData code = generator.CreateQrCode(text, QRCodeGenerator.ECCLevel.M))
            {
                int modules = code.ModuleMatrix.Count;
                float cell = size / (float)modules;
                Bitmap bitmap = new Bitmap(size, size);
                using (Graphics g = Graphics.FromImage(bitmap))
                using (SolidBrush ink = new SolidBrush(dark))
                {
                    g.Clear(light);
                    for (int y = 0; y < modules; y++)
                        for (int x = 0; x < modules; x++)
                            if (code.ModuleMatrix[y][x])
                                // Edges are rounded to whole pixels so neighbouring modules meet without seams.
                                g.FillRectangle(ink, (int)Math.Round(x * cell), (int)Math.Round(y * cell),
                                    (int)Math.Round((x + 1) * cell) - (int)Math.Round(x * cell),
                                    (int)Math.Round((y + 1) * cell) - (int)Math.Round(y * cell));
                }
                return bitmap;
            }
        }
    }
}
