using System;
using System.Drawing;
using System.Windows.Forms;

namespace VelleTix.utils
{
    internal static partial class ScreenshotHelper
    {
        /// <summary>Shows a copy of the image in its own window, scaled down to fit the working area.</summary>
        internal static Form PreviewImage(Bitmap image)
        {
            var copy = new Bitmap(image);
            var form = new AppWindow { Text = "查看图片", BackColor = Color.White, StartPosition = FormStartPosition.CenterScreen, Icon = FormChrome.AppIcon };
            var chrome = FormChrome.Apply(form, form.Text, false, null, Color.White, Color.FromArgb(43, 47, 54));
            var view = new PictureBox { Dock = DockStyle.Fill, Image = copy, SizeMode = PictureBoxSizeMode.Zoom };
            form.Controls.Add(view);
            view.BringToFront();
            Rectangle area = Screen.FromPoint(Cursor.Position).WorkingArea;
            double scale = Math.Min(1.0, Math.Min((area.Width - 40) / (double)copy.Width, (area.Height - 40 - chrome.Height) / (double)copy.Height));
            form.ClientSize = new Size(Math.Max(160, (int)(copy.Width * scale)), Math.Max(80, (int)(copy.Height * scale)) + chrome.Height);
            form.FormClosed += (s, e) => { form.Dispose(); copy.Dispose(); };
            form.Show();
            return form;
        }
    }
}
