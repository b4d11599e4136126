/*
 * The app's own button and drop-down list. UiButton is a Button that draws itself as a rounded
 * pill for its UiButtonKind; UiPicker is a drop-down list drawn in the same colours. With
 * FlatBackground a button's corners show the parent's flat colour, otherwise the form's backdrop.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace SkinClubGiveawayDesktop
{
    public class UiButton : Button
    {
        public UiButtonKind Kind { get; set; }
        public bool FlatBackground { get; set; }
        bool hover;

        public static UiButton Create(string text, UiButtonKind kind, int width = 120)
        {
            return new UiButton { Text = text, Kind = kind, Size = new Size(width, 36) };
        }

        public UiButton()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
                     ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
            FlatStyle = FlatStyle.Flat;
            FlatAppearance.BorderSize = 0;
            Font = Ui.BoldFont(9f);
            Cursor = Cursors.Hand;
        }

        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }

        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            // The corners outside the pill show the parent's flat colour or the backdrop.
            if (FlatBackground && Parent != null) g.Clear(Parent.BackColor);
            else Ui.PaintBackdrop(this, g, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            Rectangle r = new Rectangle(0, 0, Width - 1, Height - 1);
            Color text = Enabled ? Ui.Text : Ui.Muted;
            using (GraphicsPath path = Ui.RoundPath(r, 8))
            {
                if (Kind == UiButtonKind.Primary)
                {
                    Color from = Enabled ? Ui.Pink : Ui.Mix(Ui.Pink, Ui.Surface2, 0.6);
                    Color to = Enabled ? Ui.Violet : Ui.Mix(Ui.Violet, Ui.Surface2, 0.6);
                    if (hover) { from = Ui.Mix(from, Color.White, 0.12); to = Ui.Mix(to, Color.White, 0.12); }
                    using (LinearGradientBrush fill = new LinearGradientBrush(r, from, to, 0f))
                        g.FillPath(fill, path);
                }
                else
                {
                    Color back = Kind == UiButtonKind.Tab ? Ui.Surface : Ui.Surface2;
                    using (SolidBrush fill = new SolidBrush(hover ? Ui.Mix(back, Ui.Violet, 0.25) : back))
                        g.FillPath(fill, path);
                    using (Pen border = new Pen(hover ? Ui.Violet : Ui.Line, 1f))
                        g.DrawPath(border, path);
                }
            }
            TextRenderer.DrawText(g, Text, Font, r, text,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
    }

    public class UiPicker : ComboBox
    {
        // The picker paints no backdrop of its own, so it looks the same either way.
        public bool FlatBackground { get; set; }

        public UiPicker()
        {
            DropDownStyle = ComboBoxStyle.DropDownList;
            FlatStyle = FlatStyle.Flat;
            DrawMode = DrawMode.OwnerDrawFixed;
            ItemHeight = 24;
            BackColor = Ui.Surface2;
            ForeColor = Ui.Text;
            Font = new Font("Segoe UI", 9.5f);
        }

        protected override void OnDrawItem(DrawItemEventArgs e)
        {
            if (e.Index < 0) return;
            bool edit = (e.State & DrawItemState.ComboBoxEdit) != 0;
            bool selected = !edit && (e.State & DrawItemState.Selected) != 0;
            using (SolidBrush fill = new SolidBrush(selected ? Ui.Mix(Ui.Surface2, Ui.Pink, 0.35) : Ui.Surface2))
                e.Graphics.FillRectangle(fill, e.Bounds);
            TextRenderer.DrawText(e.Graphics, Convert.ToString(Items[e.Index]), Font, e.Bounds, Ui.Text,
                TextFormatFlags.VerticalCenter | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
        }
    }
}
