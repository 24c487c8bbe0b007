/*
 * Draws a flat progress bar itself instead of using the native style. A channel fills the whole
 * client area, and a slider covers the share given by Value over Maximum. Both colours start from
 * the app theme and can be changed at design time or at run time, and each change repaints the
 * control.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;


//#################################Custom Progress Bar ##########################################
namespace LORDETEC.Civil3D.Common.MVVM.Controls
{
    public class CustomProgressBar : ProgressBar
    {
        private Color channelColor = Theme.AppColors.ProgressBar.Channel;
        private Color sliderColor = Theme.AppColors.Primary;

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Color ChannelColor
        {
            get { return channelColor; }
            set { channelColor = value; Invalidate(); }
        }

        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        public Color SliderColor
        {
            get { return sliderColor; }
            set { sliderColor = value; Invalidate(); }
        }

        public CustomProgressBar()
        {
            // UserPaint makes WinForms call OnPaint below instead of the native renderer; the two
            // buffering flags draw off-screen in one pass so the bar does not flicker.
            SetStyle(ControlStyles.UserPaint, true);
            SetStyle(ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(ControlStyles.AllPaintingInWmPaint, true);

            channelColor = Theme.AppColors.ProgressBar.Channel;
            sliderColor = Theme.AppColors.Primary;
            BackColor = Theme.AppColors.ProgressBar.Background;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle rect = ClientRectangle;
            Graphics g = e.Graphics;

            // Draw channel
            using (SolidBrush brush = new SolidBrush(channelColor))
            {
                g.FillRectangle(brush, rect);
            }

            // Draw slider
            if (Value > 0)
            {
                // The slider width scales with Value/Maximum and is cast to int, so it truncates:
                // width 200, Value 30 and Maximum 100 give 60 px. ProgressBar keeps Value at or
                // below Maximum, so Value > 0 means the divisor is above zero.
                Rectangle sliderRect = new Rectangle(rect.X, rect.Y, (int)(rect.Width * ((double)Value / Maximum)), rect.Height);
                using (SolidBrush brush = new SolidBrush(sliderColor))
                {
                    g.FillRectangle(brush, sliderRect);
                }
            }
        }
    }
}
