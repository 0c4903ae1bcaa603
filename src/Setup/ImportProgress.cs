/*
 * Paints a flat progress bar whose accent fill covers Value percent of the width from the left,
 * repainting whenever Value changes or the control is resized.
 */
using System.Drawing;
using System.Windows.Forms;

namespace Bbr.Setup
{
    /// <summary>
    /// A thin progress bar: an accent fill on a dark track, for Value 0 to 100.
    /// </summary>
    internal sealed class ImportProgress : Control
    {
        private int value;

        internal ImportProgress()
        {
            SetStyle(
                ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
                    | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw,
                true);
        }

        internal int Value
        {
            get { return value; }
            set
            {
                this.value = value;
                Invalidate();
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            e.Graphics.Clear(Color.FromArgb(28, 38, 52));
            using (SolidBrush fill = new SolidBrush(LauncherTheme.Cyan))
            {
                // Integer arithmetic truncates: Width 250 and Value 45 give a fill 112 pixels
                // wide.
                e.Graphics.FillRectangle(fill, 0, 0, Width * value / 100, Height);
            }
        }
    }
}
