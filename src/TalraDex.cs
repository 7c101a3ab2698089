using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace TalraDex
{
    /// <summary>
    /// Progress bar that paints itself into an off-screen bitmap. The control is then drawn in a
    /// single step.
    /// </summary>
    public class NonFlashingProgressBar : ProgressBar
    {
        public NonFlashingProgressBar()
        {
            //Allow Us To Edit The Background
            //If Not Enabled, The EraseBackGround Sub Will Not Be Effective (OnPaintBackground)
            this.SetStyle(ControlStyles.UserPaint, true);

            //We'll Deal With Resizing Our Graphics On Paint, So We'll Force Redraw On Resize
            this.SetStyle(ControlStyles.ResizeRedraw, true);
        }

        protected override void OnPaintBackground(System.Windows.Forms.PaintEventArgs prevent)
        {
            //Always Prevent Default BackGround Paint (For Double Buffering)
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            //Always Prevent Default Paint

            int pWidth;

            //Find The Progress Position Relative To The Control
            pWidth = (int)Math.Round((Width - 2) * ((double)(Value - Minimum) / (double)(Maximum - Minimum)));

            //Create The Progress Effect
            using (Image image = new Bitmap(Width, Height))
            {
                using (Graphics gdi = Graphics.FromImage(image))
                {
                    Rectangle rect = new Rectangle(0, 0, Width, Height);
                    if (ProgressBarRenderer.IsSupported)
                    {
                        ProgressBarRenderer.DrawHorizontalBar(gdi, rect);
                    }
                    // After this the inner rectangle starts at x = 1, which the segment maths
                    // below relies on.
                    rect.Inflate(new Size(-1, -1));
                    rect.Width = pWidth;

                    // Fix when position is 0
                    Color comstarcol, comendcol;
                    // At zero progress the whole inner area gets a grey-to-control gradient
                    // instead of a zero-width ForeColor fill.
                    bool negforecolor = rect.Width == 0;
                    if (negforecolor)
                    {
                        rect.Width = this.Width - 2;
                        comstarcol = Color.FromArgb(200, 200, 200);
                        comendcol = System.Drawing.SystemColors.Control;
                    }
                    else
                    {
                        comstarcol = ForeColor;
                        comendcol = BackColor;
                    }

                    //Create a 'Blended' Gradient Brush
                    LinearGradientBrush br = new LinearGradientBrush(rect, comendcol, comstarcol, LinearGradientMode.Vertical);

                    gdi.FillRectangle(br, rect);
                    br.Dispose();

                    if (!negforecolor)
                    {
                        //Make The Resulted Progress 'Repetitive'
                        Int32 segwidth = (int)Math.Round(0.2 * (pWidth - rect.X));
                        if (segwidth > 0)
                        {
                            segwidth = Math.Min(segwidth, 20);
                            comstarcol = comendcol;
                            // Tag must convert to an int, which is read as the ARGB value of the
                            // segment edge colour.
                            comendcol = Color.FromArgb(Convert.ToInt32(Tag));

                            Rectangle rect1 = new Rectangle(rect.X, rect.Y, segwidth, rect.Height);
                            LinearGradientBrush br1 = new LinearGradientBrush(rect1, comstarcol, comendcol, LinearGradientMode.BackwardDiagonal);
                            gdi.FillRectangle(br1, rect1);
                            br1.Dispose();

                            // The extra pixel makes the right segment reach pWidth + 1, the end of
                            // a fill that starts at x = 1.
                            rect1 = new Rectangle(pWidth - segwidth, rect.Y, segwidth + 1, rect.Height);
                            br1 = new LinearGradientBrush(rect1, comstarcol, comendcol, LinearGradientMode.ForwardDiagonal);
                            gdi.FillRectangle(br1, rect1);
                            br1.Dispose();
                        }
                    }


                    //Draw The Results
                    e.Graphics.DrawImage(image, 0, 0);

                    //Dispose The Image To Free Memory
                    image.Dispose();
                }
            }
        }
    }
}
