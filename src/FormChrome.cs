/*
 * Builds the borderless header panel shared by the app's windows and lays out its icon, title and
 * buttons. The public Apply overloads fill in defaults and reach one private Apply. It sets the
 * form borderless and sizes everything either at fixed sizes or, for notes, scaled by a factor. It
 * also wires mouse presses, closing and an optional gear, and lays out again on each resize.
 * ApplyStandardHeader supplies the DPI factor and theme for note headers, and ApplyHeaderTheme
 * later recolors a header through the label kept in its Tag. HitTest maps a client point to a
 * border code.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelleTix.utils;

namespace VelleTix
{
    /// <summary>
    /// 所有窗口共用的无边框标题栏（图标与标题靠左，齿轮与关闭按钮靠右；About 没有齿轮）。
    /// </summary>
    public static class FormChrome
    {
        private const int HeaderHeight = 36;

        public static Icon AppIcon
        {
            // Extracted from the executable on first use and cached; later reads return the same
            // instance.
            get { return _appIcon ?? (_appIcon = Icon.ExtractAssociatedIcon(Application.ExecutablePath)); }
        }
        private static Icon _appIcon;
        /// <summary>
        /// A throwaway form's icon is the default reported by any form without its own, so Apply
        /// can compare by reference.
        /// </summary>
        private static readonly Icon FrameworkIcon = new Form().Icon;

        internal const int NoteHeaderHeight = 28;
        internal const int NoteHeaderButtonSize = 26;
        internal const int NoteHeaderLogoSize = 18;

        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int attrValue, int attrSize);

        internal static Bitmap CreateIconImage(Icon icon)
        {
            if (icon == null) return null;
            // Only the temporary wrapper is disposed here; the caller owns the returned bitmap.
            using (var extractedIcon = Icon.FromHandle(icon.Handle))
            {
                return extractedIcon.ToBitmap();
            }
        }

        public static CreateParams WithShadow(CreateParams cp) { cp.ClassStyle |= 0x20000; return cp; }

        /// <summary>Apply the standard caption used by Quick and the editor notes.</summary>
        internal static Panel ApplyStandardHeader(Form form, string title, NoteTheme theme, ToolIconButton extraButton = null)
        {
            float scale = UiDpi.Factor;
            var padding = form.Padding;
            // At factor 1.5 this is 7.5, which Math.Round takes to 8; the other padding sides keep
            // their values.
            int topPadding = (int)Math.Round(5.0f * scale);
            form.Padding = new Padding(padding.Left, topPadding, padding.Right, padding.Bottom);
            // Passing a scale selects note sizes: at 1.5 the header is 42, buttons 39 and the logo
            // 27 pixels.
            var chrome = Apply(form, title, false, null, theme.Chrome, theme.ChromeText, extraButton, true, scale);
            ApplyHeaderTheme(chrome, theme);
            return chrome;
        }

        internal static void ApplyHeaderTheme(Panel chrome, NoteTheme theme)
        {
            chrome.BackColor = theme.Chrome;
            // The label is found through the Tag that Apply sets; a panel without it only changes
            // its back color.
            if (chrome.Tag is Label title)
            {
                title.ForeColor = theme.ChromeText;
            }
            foreach (Control control in chrome.Controls)
            {
                if (control is ToolIconButton button)
                {
                    button.Theme = theme;
                    button.Invalidate();
                }
            }
        }

        public static Panel Apply(Form f, string title, bool showGear, EventHandler onGear, Color chromeColor, Color chromeTextColor)
        {
            return Apply(f, title, showGear, onGear, chromeColor, chromeTextColor, null);
        }

        public static Panel Apply(Form f, string title, bool showGear, EventHandler onGear, Color chromeColor, Color chromeTextColor, ToolIconButton extraButton)
        {
            return Apply(f, title, showGear, onGear, chromeColor, chromeTextColor, extraButton, true);
        }

        public static Panel Apply(Form f, string title, bool showGear, EventHandler onGear, Color chromeColor, Color chromeTextColor, ToolIconButton extraButton, bool showIcon)
        {
            return Apply(f, title, showGear, onGear, chromeColor, chromeTextColor, extraButton, showIcon, null);
        }

        private static Panel Apply(Form f, string title, bool showGear, EventHandler onGear, Color chromeColor, Color chromeTextColor, ToolIconButton extraButton, bool showIcon, float? noteScale)
        {
            f.FormBorderStyle = FormBorderStyle.None;
            float scale = noteScale ?? 1.0f;
            // Without a note scale, the header is 36, buttons 34 and the logo 18 pixels at any
            // DPI.
            int headerHeight = noteScale.HasValue ? (int)Math.Round(NoteHeaderHeight * scale) : HeaderHeight;
            int logoSize = (int)Math.Round(NoteHeaderLogoSize * scale);
            int buttonSize = noteScale.HasValue ? (int)Math.Round(NoteHeaderButtonSize * scale) : 34;
            var divider = noteScale.HasValue ? Color.FromArgb(227, 232, 239) : Color.FromArgb(232, 237, 243);
            var chrome = new Panel { Dock = DockStyle.Top, Height = headerHeight, BackColor = chromeColor};
            // Draws a one-pixel divider along the header's bottom row.
            chrome.Paint += (s, e) => { using (var p = new Pen(divider)) e.Graphics.DrawLine(p, 0, chrome.Height - 1, chrome.Width, chrome.Height - 1); };
            // Only left presses on the panel itself qualify; capture is released, then a message
            // is sent to the form's handle.
            chrome.MouseDown += (s, e) => { if (e.Button == MouseButtons.Left) { Win32ApiHelper.ReleaseCapture(); Win32ApiHelper.SendMessage(f.Handle, 0x00A1, 0x2, 0); } };

            PictureBox icon = null;
            if (showIcon)
            {
                icon = new PictureBox { Size = new Size(logoSize, logoSize), SizeMode = PictureBoxSizeMode.Zoom};
                // The form's own icon takes precedence over the shared app icon. Form.Icon is never
                // null: a form that set none reports the framework's shared default icon instead.
                var appIcon = ReferenceEquals(f.Icon, FrameworkIcon) ? AppIcon : f.Icon;
                if (appIcon != null)
                {
                    var iconImage = CreateIconImage(appIcon);
                    icon.Image = iconImage;
                    // The bitmap belongs to the header and is freed with the picture box, as the
                    // label's font is freed with the label.
                    icon.Disposed += (s, e) => iconImage.Dispose();
                }
            }
            var lbl = new Label { Text = title, AutoSize = true, ForeColor = chromeTextColor, Font = new Font("Microsoft YaHei UI", 9.5f)};
            var labelFont = lbl.Font;
            lbl.Disposed += (s, e) => labelFont.Dispose();
            var close = new ToolIconButton { IconId = "close", Size = new Size(buttonSize, buttonSize)};
            close.Click += (s, e) => f.Close();
            ToolIconButton gear = null;
            if (showGear)
            {
                gear = new ToolIconButton { IconId = "gear", Size = new Size(buttonSize, buttonSize)};
                if (onGear != null) gear.Click += onGear;
            }

            if (icon != null) chrome.Controls.Add(icon);
            chrome.Controls.Add(lbl);
            if (extraButton != null)
            {
                if (noteScale.HasValue)
                {
                    extraButton.Size = close.Size;
                }
                chrome.Controls.Add(extraButton);
            }
            if (gear != null) chrome.Controls.Add(gear);
            chrome.Controls.Add(close);
            // Lets ApplyHeaderTheme find and recolor the title later.
            chrome.Tag = lbl;

            Action relayout = () =>
            {
                int left = (int)(10.0f * scale);
                int right = (int)(6.0f * scale);
                if (noteScale.HasValue)
                {
                    // For notes, the insets grow by the difference between top and side padding:
                    // top 8 with side 0 moves the icon 8 pixels further in.
                    left += f.Padding.Top - f.Padding.Left;
                    right += f.Padding.Top - f.Padding.Right;
                }
                // Gaps are truncated, not rounded: at 1.5 the label gap is 10 and the button gap
                // 3.
                Layout(chrome, icon, lbl, extraButton, gear, close, left, right, (int)(7.0f * scale), (int)(2.0f * scale));
            };
            chrome.Resize += (s, e) => relayout();
            f.Controls.Add(chrome);
            // Positions the controls for the initial size; the Resize handler repositions them
            // whenever the docked width changes.
            relayout();

            // Runs once the handle exists at load; any exception from the call is swallowed so
            // loading continues.
            f.Load += (s, e) => { try { int cornerPreference = 2; DwmSetWindowAttribute(f.Handle, 33, ref cornerPreference, 4); } catch { } };
            return chrome;
        }

        /// <summary>左起靠边横排：图标|名字|(额外按钮)|齿轮|关闭. </summary>
        private static void Layout(Panel chrome, PictureBox icon, Label lbl, ToolIconButton extra, ToolIconButton gear, ToolIconButton close, int left, int right, int labelGap, int buttonGap)
        {
            // Buttons are placed right to left from the close button, all at its vertical offset.
            int cy = (chrome.Height - close.Height) / 2;
            close.Location = new Point(chrome.Width - right - close.Width, cy);
            int rightEdge = close.Left - buttonGap;
            // With width 300, right inset 6 and 34-pixel buttons, close sits at 260, the gear at
            // 224 and an extra button flush against the gear at 190.
            if (gear != null) { gear.Location = new Point(rightEdge - gear.Width, cy); rightEdge = gear.Left; }
            if (extra != null) { extra.Location = new Point(rightEdge - extra.Width, cy); }
            if (icon != null)
            {
                icon.Location = new Point(left, (chrome.Height - icon.Height) / 2);
                lbl.Location = new Point(icon.Right + labelGap, (chrome.Height - lbl.Height) / 2);
            }
            else
            {
                // Without an icon, the label starts at a fixed 15 pixels, unscaled and ignoring
                // the left inset.
                lbl.Location = new Point(15, (chrome.Height - lbl.Height) / 2);
            }
        }

        public static int HitTest(Form f, Point clientPt, int border)
        {
            // A point is on an edge when within border pixels of it; on a form narrower than twice
            // the border, both flags hold.
            bool left = clientPt.X <= border, right = clientPt.X >= f.ClientSize.Width - border;
            bool top = clientPt.Y <= border, bottom = clientPt.Y >= f.ClientSize.Height - border;
            // Corners are tested before single edges: with border 5 and a 300×200 client, point
            // (298, 2) returns 14.
            if (left && top) return 13; if (right && top) return 14;
            if (left && bottom) return 16; if (right && bottom) return 17;
            if (left) return 10; if (right) return 11; if (top) return 12; if (bottom) return 15;
            // 0 means the point lies in none of the border bands.
            return 0;
        }

    }
}
