using System;
using System.Drawing;
using System.Windows.Forms;

namespace FreeStyle.Launcher
{
    /// <summary>
    /// A flat progress bar in the launcher's colours. Value runs from 0 to 100; anything outside is
    /// held at the nearer end.
    /// </summary>
    public sealed class UpdateProgressBar : Control
    {
        private int value;
        public UpdateProgressBar()
        {
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.ResizeRedraw, true);
            BackColor = Color.FromArgb(45, 53, 61);
            ForeColor = Color.FromArgb(246, 183, 45);
        }
        public int Value
        {
            get { return value; }
            set { this.value = Math.Max(0, Math.Min(100, value)); Invalidate(); }
        }
        protected override void OnPaint(PaintEventArgs e)
        {
            using (var back = new SolidBrush(BackColor)) e.Graphics.FillRectangle(back, ClientRectangle);
            using (var fill = new SolidBrush(ForeColor)) e.Graphics.FillRectangle(fill, 0, 0, ClientSize.Width * value / 100, ClientSize.Height);
        }
    }
}
