using System.Drawing;
using System.Windows.Forms;

namespace Bbr.Setup
{
    /// <summary>
    /// A flat button drawn in its accent: a border and text, or, when primary, filled with the
    /// accent under dark text. A disabled one is drawn dimmed.
    /// </summary>
    internal sealed class LauncherButton : Button
    {
        private readonly Color accent;
        private readonly bool primary;

        internal LauncherButton(Color accent, bool primary)
        {
            this.accent = accent;
            this.primary = primary;
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer,
                true);
            Cursor = Cursors.Hand;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Color back = Parent != null ? Parent.BackColor : BackColor;
            // A disabled button keeps a third of its accent over the background.
            Color color = Enabled
                ? accent
                : Color.FromArgb(
                    (accent.R + back.R * 2) / 3,
                    (accent.G + back.G * 2) / 3,
                    (accent.B + back.B * 2) / 3);
            e.Graphics.Clear(back);
            Rectangle box = new Rectangle(0, 0, Width - 1, Height - 1);
            if (primary)
            {
                using (SolidBrush fill = new SolidBrush(color))
                {
                    e.Graphics.FillRectangle(fill, box);
                }
            }
            else
            {
                using (Pen border = new Pen(color, Focused ? 2F : 1F))
                {
                    e.Graphics.DrawRectangle(border, box);
                }
            }
            TextRenderer.DrawText(
                e.Graphics,
                Text,
                Font,
                ClientRectangle,
                primary ? back : color,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter
                    | TextFormatFlags.EndEllipsis);
        }
    }
}
