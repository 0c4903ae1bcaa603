/*
 * Draws a check box entirely by hand: a square box at the left, filled when checked, and beside it
 * two text rows, a title in the upper half and a smaller detail line in the lower half. The Detail
 * and DetailAccent setters store their value and invalidate, so each change leads to one repaint
 * through OnPaint. OnPaint rebuilds the whole picture each time from Text, Checked, Enabled and
 * the two fields.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Bbr.Setup
{
    /// <summary>
    /// A check box drawn as the launcher's extras: its box, the title in white and under it a
    /// detail line, muted or, when DetailAccent is set, in the accent.
    /// </summary>
    internal sealed class ExtraToggle : CheckBox
    {
        private string detail;
        private bool detailAccent;

        internal ExtraToggle(string title, string detail)
        {
            Text = title;
            this.detail = detail;
            // UserPaint hands all drawing to OnPaint, and the double buffering keeps the full
            // clear-and-redraw from flickering.
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer,
                true);
            Cursor = Cursors.Hand;
        }

        internal string Detail
        {
            get { return detail; }
            set
            {
                detail = value;
                Invalidate();
            }
        }

        internal bool DetailAccent
        {
            get { return detailAccent; }
            set
            {
                detailAccent = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Clearing with the parent's color makes the control's background match whatever it
            // sits on.
            e.Graphics.Clear(Parent != null ? Parent.BackColor : BackColor);
            // Sizes follow the design height of 38, so the toggle shrinks with the window.
            float scale = Height / 38F;
            int size = (int)(16 * scale);
            // At height 19 the scale is 0.5, so the box is 8 pixels square at y 1 and the text
            // starts at x 14.
            Rectangle box = new Rectangle(0, (int)(3 * scale), size, size);
            Color edge = Enabled ? LauncherTheme.Cyan : LauncherTheme.Muted;
            using (Pen pen = new Pen(edge))
            {
                e.Graphics.DrawRectangle(pen, box);
            }
            if (Checked)
            {
                using (SolidBrush fill = new SolidBrush(edge))
                {
                    // The fill is inset by a fixed 3 pixels on each side, whatever the scale.
                    e.Graphics.FillRectangle(fill, Rectangle.Inflate(box, -3, -3));
                }
            }
            int left = size + (int)(12 * scale);
            TextRenderer.DrawText(
                e.Graphics,
                Text,
                Font,
                new Rectangle(left, 0, Width - left, Height / 2),
                Enabled ? Color.White : LauncherTheme.Muted,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis
                    | TextFormatFlags.NoPrefix);
            using (Font small = new Font(Font.FontFamily, Font.SizeInPoints * 0.85F, FontStyle.Regular))
            {
                // The bottom row takes Height - Height / 2 so an odd height loses no pixel row;
                // PathEllipsis trims characters inside the text rather than at its end.
                TextRenderer.DrawText(
                    e.Graphics,
                    detail,
                    small,
                    new Rectangle(left, Height / 2, Width - left, Height - Height / 2),
                    detailAccent ? LauncherTheme.Cyan : LauncherTheme.Muted,
                    TextFormatFlags.Left | TextFormatFlags.VerticalCenter
                        | TextFormatFlags.PathEllipsis | TextFormatFlags.NoPrefix);
            }
        }
    }
}
