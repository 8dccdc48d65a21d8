using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;

namespace garviRa
{
    /// <summary>
    /// Picture helpers shared by the spectrum and profile pages.
    /// </summary>
    public class GmdCommon
    {
        /// <summary>
        /// Draws the control and then each visible child at its place, back to front, because
        /// some platforms leave the children out of DrawToBitmap.
        /// </summary>
        public static Bitmap GetBitmap(Control control, Color background)
        {
            var bitmap = new Bitmap(control.Width, control.Height);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.Clear(background);
            }
            DrawControl(control, bitmap, new Rectangle(0, 0, control.Width, control.Height));
            return bitmap;
        }

        private static void DrawControl(Control control, Bitmap bitmap, Rectangle bounds)
        {
            control.DrawToBitmap(bitmap, bounds);
            // Controls are listed front to back.
            for (int i = control.Controls.Count - 1; i >= 0; i--)
            {
                Control child = control.Controls[i];
                if (child.Visible)
                {
                    DrawControl(child, bitmap, new Rectangle(bounds.X + child.Left, bounds.Y + child.Top, child.Width, child.Height));
                }
            }
        }

        public static Bitmap Resize(Image image, int width, int height)
        {
            var result = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(result))
            {
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                g.DrawImage(image, 0, 0, width, height);
            }
            return result;
        }

        public static byte[] GetImageBytes(Image image)
        {
            using (var stream = new MemoryStream())
            {
                image.Save(stream, ImageFormat.Png);
                return stream.ToArray();
            }
        }
    }
}
