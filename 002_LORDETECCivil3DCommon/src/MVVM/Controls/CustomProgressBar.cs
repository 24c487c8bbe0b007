/*
 * Draws a Windows Forms progress bar itself instead of using the native look. The constructor
 * turns on user painting, double buffering and redraw on resize, so OnPaint runs on every repaint
 * and resize. OnPaint fills the whole client area with the channel color, then draws a
 * left-aligned bar in the slider color for the filled share. Setting either color invalidates the
 * control so the next paint picks it up.
 */
using LORDETEC.Civil3D.Common.Theme;
using System.Drawing;
using System.Windows.Media;
using Color = System.Drawing.Color;

namespace LORDETEC.Civil3D.Common.MVVM.Controls
{
    public class CustomProgressBar : System.Windows.Forms.ProgressBar
    {
        private Color channelColor = AppColors.ProgressBar.Channel;
        private Color sliderColor = AppColors.Primary;

        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public Color ChannelColor
        {
            get => channelColor;
            set
            {
                channelColor = value;
                Invalidate();
            }
        }

        [System.ComponentModel.DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]
        public Color SliderColor
        {
            get => sliderColor;
            set
            {
                sliderColor = value;
                Invalidate();
            }
        }

        public CustomProgressBar()
        {
            // With UserPaint on, the native bar is not drawn and OnPaint below does all the
            // drawing; ResizeRedraw makes a resize repaint everything so the bar width is
            // recomputed.
            SetStyle(System.Windows.Forms.ControlStyles.UserPaint, true);
            SetStyle(System.Windows.Forms.ControlStyles.OptimizedDoubleBuffer, true);
            SetStyle(System.Windows.Forms.ControlStyles.ResizeRedraw, true);
            channelColor = AppColors.ProgressBar.Channel;
            sliderColor = AppColors.Primary;
            
            BackColor = AppColors.ProgressBar.Background;
        }

        protected override void OnPaint(System.Windows.Forms.PaintEventArgs e)
        {
            var rect = ClientRectangle;
            var graphics = e.Graphics;

            // Draw the channel
            using (var channelBrush = new SolidBrush(channelColor))
            {
                graphics.FillRectangle(channelBrush, rect);
            }

            // Draw the progress
            if (Value > 0)
            {
                // The bar width is the filled share of the client width, truncated by the int
                // cast: a 200-pixel-wide control with Value 30 and Maximum 100 gets a 60-pixel
                // bar, and Value 1 of 3 gets 66 pixels rather than 66.67.
                var progressRect = new Rectangle(
                    rect.X,
                    rect.Y,
                    (int)(rect.Width * ((double)Value / Maximum)),
                    rect.Height
                );

                using (var sliderBrush = new SolidBrush(sliderColor))
                {
                    graphics.FillRectangle(sliderBrush, progressRect);
                }
            }
        }
    }
}
