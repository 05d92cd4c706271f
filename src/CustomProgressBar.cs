/*
 * Paints the bar itself: setting Value invalidates the control, and OnPaint recomputes the
 * percentage from Value within Minimum and Maximum before drawing fill, border and text.
 */
using System.Drawing;
using System.Windows.Forms;

namespace CustomProgressBar
{
    /// <summary>
    /// A flat progress bar: a border, a bar filled to Value in ProgressBarColor and, with
    /// PercentageVisible, the percentage written over it.
    /// </summary>
    public class CustomProgressBar : Control
    {
        int value;

        public CustomProgressBar()
        {
            // UserPaint with AllPaintingInWmPaint and double buffering lets OnPaint draw
            // everything without flicker; ResizeRedraw repaints on each resize so the fill follows
            // the new width.
            SetStyle(ControlStyles.SupportsTransparentBackColor | ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.ResizeRedraw, true);
            Maximum = 100;
            ProgressBarColor = Color.Green;
            ProgressBarBorderColor = Color.Transparent;
            // Takes the font the control has now; a later change to Font does not change
            // ProgressFont.
            ProgressFont = Font;
        }

        public int Minimum { get; set; }
        public int Maximum { get; set; }
        public Color ProgressBarColor { get; set; }
        public Color ProgressBarBorderColor { get; set; }
        public Font ProgressFont { get; set; }
        public bool PercentageVisible { get; set; }

        public int Value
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
            base.OnPaint(e);
            // Integer division truncates: Minimum 0, Maximum 3 and Value 2 give 200 / 3 = 66, and
            // a 150-pixel bar then fills 150 * 66 / 100 = 99 pixels. When Maximum is not above
            // Minimum the percentage is 0, which avoids dividing by zero.
            int percent = Maximum > Minimum ? (Value - Minimum) * 100 / (Maximum - Minimum) : 0;
            using (SolidBrush bar = new SolidBrush(ProgressBarColor))
            {
                e.Graphics.FillRectangle(bar, 0, 0, Width * percent / 100, Height);
            }
            using (Pen border = new Pen(ProgressBarBorderColor))
            {
                // One less than Width and Height keeps the one-pixel border's right and bottom
                // edges inside the control.
                e.Graphics.DrawRectangle(border, 0, 0, Width - 1, Height - 1);
            }
            if (PercentageVisible)
            {
                TextRenderer.DrawText(e.Graphics, percent + "%", ProgressFont, ClientRectangle, ForeColor,
                    TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }
    }
}
