/*
 * Shows a borderless, always-on-top update notice for one version at a time in the lower-right
 * corner of the work area. The static ShowForVersion entry point and the shared current field keep
 * at most one live toast. Checkbox changes and the download button are passed to caller-supplied
 * callbacks. A one-second timer closes the toast after 30 idle seconds. Rounded corners come
 * either from the window manager or from a clipping Region and a painted border, chosen once by OS
 * build.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace VelleTix {
    internal sealed class UpdateToast : Form {
        /// <summary>
        /// The live toast, if any; Dispose clears it only while it still points to the form being
        /// disposed.
        /// </summary>
        private static UpdateToast current;
        private readonly string version;
        private readonly Action<bool> skipChanged;
        private readonly Action openDownload;
        private readonly Label appName, title, description;
        private readonly CheckBox skip;
        private readonly Button download, dismiss;
        private readonly Timer lifetime;
        /// <summary>
        /// Counts consecutive timer ticks in which the toast had neither focus nor the cursor
        /// inside its bounds.
        /// </summary>
        private int idleSeconds;
        /// <summary>
        /// Set while the checkbox is being reverted, so the revert does not call skipChanged again.
        /// </summary>
        private bool restoring;
        /// <summary>
        /// Evaluated once per process and read by CreateParams, OnHandleCreated, WndProc,
        /// LayoutToast and OnPaint, so both corner strategies stay consistent.
        /// </summary>
        private static readonly bool NativeRoundedCorners = Environment.OSVersion.Version.Build >= 22000;

        [DllImport("dwmapi.dll", EntryPoint = "DwmSetWindowAttribute")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        [DllImport("user32.dll", EntryPoint = "DefWindowProc", CharSet = CharSet.Unicode)]
        private static extern IntPtr DefWindowProc(IntPtr hwnd, int message, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// A live toast for the same version is activated and false is returned with nothing
        /// created; a toast for another version is closed first. Otherwise this returns the new
        /// toast's Visible state after Show.
        /// </summary>
        internal static bool ShowForVersion(string version, bool initiallySkipped, Action<bool> skipChanged, Action openDownload) {
            if (current != null && !current.IsDisposed) {
                if (current.version == version) { current.Activate(); return false; }
                current.Close();
            }
            UpdateToast toast = new UpdateToast(version, initiallySkipped, skipChanged, openDownload);
            current = toast;
            // If Show throws, the half-built toast is dropped from current and disposed before the
            // exception is rethrown.
            try { toast.Show(); return toast.Visible; }
            catch { current = null; toast.Dispose(); throw; }
        }

        internal static void CloseCurrent() { if (current != null && !current.IsDisposed) current.Close(); }

        private Action showSaveError = delegate {
            MessageBox.Show("无法保存选择，请重试。", "小羊便签", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        };

        private UpdateToast(string version, bool initiallySkipped, Action<bool> skipChanged, Action openDownload) {
            this.version = version;
            // Both callbacks are required, but version is not checked.
            this.skipChanged = skipChanged ?? throw new ArgumentNullException(nameof(skipChanged));
            this.openDownload = openDownload ?? throw new ArgumentNullException(nameof(openDownload));
            Text = "小羊便签更新提醒";
            AccessibleName = Text;
            // Automatic scaling is off because LayoutToast scales every size and position itself
            // from DeviceDpi.
            AutoScaleMode = AutoScaleMode.None;
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.White;
            ForeColor = Color.FromArgb(42, 54, 68);
            Font = SystemFonts.MessageBoxFont;
            TopMost = true;
            // Key preview lets the form's KeyDown see Escape even when a child control has focus.
            KeyPreview = true;

            appName = new Label { Text = "小羊便签", AutoEllipsis = true, ForeColor = Color.FromArgb(104, 121, 140) };
            title = new Label {
                Text = "发现新版本 v" + version, AutoEllipsis = true,
                Font = new Font(Font.FontFamily, Font.Size + 1, FontStyle.Bold), AccessibleName = "发现新版本 " + version
            };
            description = new Label { Text = "前往官网下载新版本。", AutoEllipsis = true, ForeColor = Color.FromArgb(104, 121, 140) };
            skip = new CheckBox { Text = "跳过此版本", Checked = initiallySkipped, AutoSize = false, AccessibleName = "跳过此版本" };
            skip.CheckedChanged += OnSkipChanged;
            download = new Button {
                Text = "前往官网下载", FlatStyle = FlatStyle.Flat, BackColor = Color.FromArgb(76, 128, 194), ForeColor = Color.White, AccessibleName = "前往官网下载"
            };
            download.FlatAppearance.BorderSize = 0;
            download.Click += delegate { openDownload(); Close(); };
            dismiss = new CloseButton {
                FlatStyle = FlatStyle.Flat, BackColor = Color.White, ForeColor = Color.FromArgb(104, 121, 140),
                AccessibleName = "关闭更新提醒", TabStop = true
            };
            dismiss.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            dismiss.FlatAppearance.BorderSize = 0;
            dismiss.Click += delegate { Close(); };
            Controls.AddRange(new Control[] { appName, title, description, skip, download, dismiss });
            KeyDown += delegate(object s, KeyEventArgs e) { if (e.KeyCode == Keys.Escape) { e.Handled = true; Close(); } };
            // Started in OnShown, so idle time counts only once the toast is on screen.
            lifetime = new Timer { Interval = 1000 };
            lifetime.Tick += delegate {
                // Hovering over or focusing the toast resets the count; for example, 29 idle ticks
                // followed by a hover start again from zero.
                if (ContainsFocus || Bounds.Contains(Cursor.Position)) idleSeconds = 0;
                else if (++idleSeconds >= 30) Close();
            };
        }

        /// <summary>
        /// The toast appears without taking focus; ShowForVersion calls Activate explicitly only
        /// for a repeated version.
        /// </summary>
        protected override bool ShowWithoutActivation { get { return true; } }
        protected override CreateParams CreateParams {
            get {
                CreateParams p = base.CreateParams;
                // The extra window style bit is added only on the native-corner path, which
                // WndProc also adjusts.
                if (NativeRoundedCorners) p.Style |= 0x40000;
                return p;
            }
        }
        protected override void OnHandleCreated(EventArgs e) {
            base.OnHandleCreated(e);
            if (NativeRoundedCorners) {
                // A missing DLL or entry point is ignored, so the window keeps its default corners
                // instead of failing to open.
                int value = 2;
                try { DwmSetWindowAttribute(Handle, 33, ref value, 4); }
                catch (DllNotFoundException) { } catch (EntryPointNotFoundException) { }
            }
        }
        protected override void WndProc(ref Message m) {
            if (NativeRoundedCorners) {
                // On the native path these two non-client messages are answered directly and do
                // not reach base processing.
                if (m.Msg == 0x0083) { m.Result = IntPtr.Zero; return; }
                if (m.Msg == 0x0086) { m.Result = DefWindowProc(m.HWnd, m.Msg, m.WParam, new IntPtr(-1)); return; }
            }
            base.WndProc(ref m);
            // After base processing, hit-test results from 10 through 17 are rewritten to 1.
            if (NativeRoundedCorners && m.Msg == 0x0084 && m.Result.ToInt32() >= 10 && m.Result.ToInt32() <= 17)
                m.Result = new IntPtr(1);
        }
        /// <summary>
        /// Layout runs before base.OnLoad, so size and position are set before the first show.
        /// </summary>
        protected override void OnLoad(EventArgs e) { LayoutToast(); base.OnLoad(e); }
        protected override void OnShown(EventArgs e) { base.OnShown(e); lifetime.Start(); }
        protected override void OnDpiChanged(DpiChangedEventArgs e) { base.OnDpiChanged(e); LayoutToast(); }
        private void LayoutToast() {
            // At 144 DPI the scale is 1.5, so the client area becomes 504 by 246.
            float scale = DeviceDpi / 96f; Func<int,int> scaled = v => (int)Math.Round(v * scale);
            ClientSize = new Size(scaled(336), scaled(164));
            appName.SetBounds(scaled(18), scaled(12), scaled(260), scaled(22));
            title.SetBounds(scaled(18), scaled(38), scaled(290), scaled(25));
            description.SetBounds(scaled(18), scaled(69), scaled(290), scaled(23));
            skip.SetBounds(scaled(18), scaled(117), scaled(140), scaled(28));
            download.SetBounds(scaled(174), scaled(115), scaled(144), scaled(32));
            // The close button is placed from the right edge: at 96 DPI x = 336 - 34 = 302,
            // leaving 6 pixels past its 28-pixel width.
            dismiss.SetBounds(ClientSize.Width - scaled(34), scaled(9), scaled(28), scaled(28));
            if (!NativeRoundedCorners) {
                using (GraphicsPath path = RoundedBorder(Width, Height, scaled(12))) {
                    // The old Region is disposed only after the new one has replaced it.
                    Region old = Region; Region = new Region(path); if (old != null) old.Dispose();
                }
            }
            // Uses the primary screen's work area, or the one under the cursor if there is no
            // primary screen. The Max calls keep the toast from moving above or left of that area
            // when it is larger than the area.
            Rectangle area = (Screen.PrimaryScreen ?? Screen.FromPoint(Cursor.Position)).WorkingArea;
            Location = new Point(Math.Max(area.Left, area.Right - Width - scaled(12)),
                Math.Max(area.Top, area.Bottom - Height - scaled(12)));
        }
        private void OnSkipChanged(object sender, EventArgs e) {
            if (restoring) return;
            // If saving fails, the checkbox is flipped back under the restoring flag and the error
            // box is shown, so the visible state matches the last saved choice.
            try { skipChanged(skip.Checked); } catch { restoring = true; skip.Checked = !skip.Checked; restoring = false; showSaveError(); }
        }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (!NativeRoundedCorners) {
                e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                // The path is built one pixel smaller so the pen's right and bottom edges fall
                // inside the window.
                using (Pen pen = new Pen(Color.FromArgb(216, 226, 238))) using (GraphicsPath path = RoundedBorder(Width - 1, Height - 1, (int)Math.Round(12 * DeviceDpi / 96f))) e.Graphics.DrawPath(pen, path);
            }
        }
        private static GraphicsPath RoundedBorder(int width, int height, int radius) {
            GraphicsPath path = new GraphicsPath();
            // The arc diameter is twice the radius, capped at the smaller side and never below 2;
            // radius 12 on 336 by 164 gives 24.
            int d = Math.Max(2, Math.Min(radius * 2, Math.Min(width, height)));
            path.AddArc(0,0,d,d,180,90); path.AddArc(width-d,0,d,d,270,90);
            path.AddArc(width-d,height-d,d,d,0,90); path.AddArc(0,height-d,d,d,90,90); path.CloseFigure(); return path;
        }
        protected override void Dispose(bool disposing) {
            // Frees the timer and the bold font created for the title label.
            if (disposing) { lifetime?.Dispose(); title?.Font.Dispose(); if (current == this) current = null; }
            base.Dispose(disposing);
        }
        /// <summary>
        /// A button that paints its own cross, with a light circle behind it while the mouse is
        /// over it.
        /// </summary>
        private sealed class CloseButton : Button {
            private bool hovered;
            protected override void OnMouseEnter(EventArgs e){ base.OnMouseEnter(e); hovered=true; Invalidate(); }
            protected override void OnMouseLeave(EventArgs e){ base.OnMouseLeave(e); hovered=false; Invalidate(); }
            protected override void OnPaint(PaintEventArgs e) {
                e.Graphics.Clear(BackColor); e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                if (hovered) using (SolidBrush fill=new SolidBrush(Color.FromArgb(242,246,250))) e.Graphics.FillEllipse(fill,1,1,ClientSize.Width-2,ClientSize.Height-2);
                // Each arm reaches 0.28 of the smaller side from the center, so a 28-pixel button
                // gets a cross about 15.7 pixels wide.
                float radius=Math.Min(ClientSize.Width,ClientSize.Height)*0.28f, centerX=ClientSize.Width/2f, centerY=ClientSize.Height/2f;
                // The pen width scales with DPI (1.5 at 96 DPI) but is never less than 1.3.
                using (Pen pen=new Pen(ForeColor,Math.Max(1.3f,DeviceDpi/96f*1.5f))) { pen.StartCap=pen.EndCap=LineCap.Round;
                    e.Graphics.DrawLine(pen,centerX-radius,centerY-radius,centerX+radius,centerY+radius);
                    e.Graphics.DrawLine(pen,centerX+radius,centerY-radius,centerX-radius,centerY+radius); }
                // A focus rectangle is drawn only when the button has focus and keyboard cues are
                // enabled.
                if (Focused && ShowFocusCues) ControlPaint.DrawFocusRectangle(e.Graphics, ClientRectangle);
            }
        }
    }
}
