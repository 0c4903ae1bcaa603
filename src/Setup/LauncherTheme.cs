using System.Drawing;
using System.Drawing.Text;

namespace Bbr.Setup
{
    /// <summary>
    /// The launcher's dark look: its accent colours and the header every window paints.
    /// </summary>
    internal static class LauncherTheme
    {
        internal static readonly Color Cyan = Color.FromArgb(42, 219, 255);
        internal static readonly Color Muted = Color.FromArgb(132, 146, 166);
        internal static readonly Color Pink = Color.FromArgb(255, 62, 165);

        /// <summary>
        /// Paints the header band above the first row (y 176 at the 960-pixel design width): the
        /// game's name, larger in the setup window (hero), the spaced caption under it, and a
        /// thin rule.
        /// </summary>
        internal static void Paint(Graphics graphics, Size clientSize, string caption, bool hero)
        {
            // Follows the window when FitTo shrinks it.
            float scale = clientSize.Width / 960F;
            graphics.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            using (var title = new Font("Segoe UI", (hero ? 30F : 22F) * scale, FontStyle.Bold))
            using (var white = new SolidBrush(Color.White))
            {
                graphics.DrawString("BOOM BOOM ROCKET", title, white, 82 * scale, (hero ? 44 : 36) * scale);
            }
            if (!string.IsNullOrEmpty(caption))
            {
                using (var small = new Font("Segoe UI", 10F * scale, FontStyle.Bold))
                using (var cyan = new SolidBrush(Cyan))
                {
                    graphics.DrawString(caption, small, cyan, 88 * scale, 90 * scale);
                }
            }
            using (var rule = new SolidBrush(Cyan))
            {
                graphics.FillRectangle(rule, 88 * scale, 150 * scale, clientSize.Width - 176 * scale, 2 * scale);
            }
        }
    }
}
