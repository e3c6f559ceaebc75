/*
 * Takes a screenshot in three stages. Start waits for the calling menu to close and copies the
 * whole virtual screen into a bitmap; ScreenshotOverlay shows that bitmap over all screens and
 * lets the user drag a region; ScreenshotWindow shows the region in place with a toolbar for
 * marking it up and sending it to a note, the clipboard, a file or the OCR program. Each stage
 * disposes what it was given: the overlay disposes the frozen screen on close, and the window
 * disposes its region image, its rendered copy and its toolbar. Recognize runs the external OCR
 * program on a temporary PNG, and ShowText displays the text it returns.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace VelleTix.utils
{
    internal static partial class ScreenshotHelper
    {
        /// <summary>Freezes the whole virtual screen and lets the user drag a region of it.</summary>
        internal static void Start()
        {
            // The menu that started it is still on screen, so the screen is frozen once it is gone.
            var later = new Timer { Interval = 200 };
            // The timer fires once, because it disposes itself in its first tick.
            later.Tick += (s, e) =>
            {
                later.Dispose();
                // The virtual screen spans every monitor and can start at negative coordinates, so
                // its Location is passed on as the overlay's origin.
                Rectangle screen = SystemInformation.VirtualScreen;
                var frozen = new Bitmap(screen.Width, screen.Height, PixelFormat.Format32bppArgb);
                // Copies from the virtual screen's origin to the bitmap's 0,0, so bitmap pixels
                // are offset from screen coordinates by screen.Location.
                using (var g = Graphics.FromImage(frozen)) g.CopyFromScreen(screen.Location, Point.Empty, screen.Size);
                Start(frozen);
            };
            later.Start();
        }

        /// <summary>Shows the frozen image over the virtual screen; the overlay owns and disposes it.</summary>
        internal static Form Start(Bitmap frozen)
        {
            // Placed at the virtual screen's origin, so each bitmap pixel lies over the screen
            // pixel it was copied from.
            var overlay = new ScreenshotOverlay(frozen, SystemInformation.VirtualScreen.Location);
            overlay.Show();
            overlay.Activate();
            return overlay;
        }

        /// <summary>The text of the image through the OCR program of the ocrEngine setting; throws Win32Exception when it is missing.</summary>
        internal static string Recognize(Bitmap image)
        {
            // A GUID name keeps recognitions that run at the same time from sharing a file.
            string file = Path.Combine(Path.GetTempPath(), "velletix-ocr-" + Guid.NewGuid().ToString("N") + ".png");
            // Screen text is small for the engine, so it reads a copy at twice the size.
            using (var large = new Bitmap(image.Width * 2, image.Height * 2))
            {
                using (var g = Graphics.FromImage(large))
                {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(image, 0, 0, large.Width, large.Height);
                }
                // The scaled copy is saved and disposed before the process starts, so the file is
                // complete and closed when the program opens it.
                large.Save(file, ImageFormat.Png);
            }
            // The temporary file is deleted in the finally whether the program runs, fails or
            // cannot be started.
            try
            {
                // The program path comes from the ocrEngine setting. It gets the image path in
                // quotes so spaces survive, then stdout and the language arguments, and its
                // standard output is read as UTF-8.
                var info = new ProcessStartInfo(InitConfig.GetConfigValue("ocrEngine"), "\"" + file + "\" stdout -l chi_sim+eng")
                {
                    UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true, StandardOutputEncoding = Encoding.UTF8
                };
                using (var process = Process.Start(info))
                {
                    // Its progress messages are drained so a full stderr pipe cannot stall it.
                    process.ErrorDataReceived += (s, e) => { };
                    process.BeginErrorReadLine();
                    // Reading standard output to the end before WaitForExit keeps a full output
                    // pipe from blocking both processes.
                    string text = process.StandardOutput.ReadToEnd();
                    process.WaitForExit();
                    // The engine separates Chinese characters with spaces that the text does not have.
                    return Regex.Replace(text, @"(?<=[\u4e00-\u9fff]) +(?=[\u4e00-\u9fff])", "").Trim();
                }
            }
            finally { File.Delete(file); }
        }

        internal static void ShowText(string text)
        {
            // Each result gets its own window, which FormClosed disposes.
            var form = new AppWindow { Text = "识别结果", BackColor = Color.White, StartPosition = FormStartPosition.CenterScreen, Icon = FormChrome.AppIcon, TopMost = true };
            FormChrome.Apply(form, form.Text, false, null, Color.White, Color.FromArgb(43, 47, 54));
            // Line endings become CRLF, which a multiline TextBox needs to show breaks. Existing
            // CRLF pairs are first reduced to LF so they are not doubled.
            var box = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = Color.White, Text = text.Replace("\r\n", "\n").Replace("\n", "\r\n") };
            var copy = new Button { Dock = DockStyle.Bottom, Height = 32, Text = "复制" };
            copy.Click += (s, e) => Clipboard.SetText(box.Text);
            form.Controls.Add(copy);
            form.Controls.Add(box);
            // Brought to the front so the filling text box docks after the button and does not
            // cover it.
            box.BringToFront();
            form.ClientSize = new Size(420, 260);
            form.FormClosed += (s, e) => form.Dispose();
            form.Show();
        }

        /// <summary>Dims the frozen screen outside the region being dragged; releasing the mouse opens the region, Esc cancels.</summary>
        private sealed class ScreenshotOverlay : Form
        {
            /// <summary>
            /// Owned by the overlay and disposed in OnFormClosed, including when the user cancels.
            /// </summary>
            private readonly Bitmap frozen;
            private Point start;
            /// <summary>
            /// In client coordinates, which equal bitmap coordinates because the overlay covers
            /// exactly the frozen image.
            /// </summary>
            private Rectangle region;
            private bool dragging;

            internal ScreenshotOverlay(Bitmap frozen, Point origin)
            {
                this.frozen = frozen;
                FormBorderStyle = FormBorderStyle.None;
                StartPosition = FormStartPosition.Manual;
                Bounds = new Rectangle(origin, frozen.Size);
                TopMost = true;
                ShowInTaskbar = false;
                DoubleBuffered = true;
                Cursor = Cursors.Cross;
            }

            protected override void OnPaint(PaintEventArgs e)
            {
                // The region starts empty, so before any drag the whole screen is shaded.
                e.Graphics.DrawImageUnscaled(frozen, 0, 0);
                using (var shade = new SolidBrush(Color.FromArgb(100, 0, 0, 0)))
                using (var outside = new Region(ClientRectangle))
                {
                    outside.Exclude(region);
                    e.Graphics.FillRegion(shade, outside);
                }
                if (region.Width > 0 && region.Height > 0)
                    using (var pen = new Pen(Color.FromArgb(74, 127, 193), 1))
                    {
                        // Width - 1 and Height - 1 keep the one-pixel border inside the region.
                        // The size label sits 18 pixels above it, clamped to the top edge.
                        e.Graphics.DrawRectangle(pen, region.X, region.Y, region.Width - 1, region.Height - 1);
                        e.Graphics.DrawString(region.Width + " × " + region.Height, Font, Brushes.White, region.X, Math.Max(0, region.Y - 18));
                    }
            }

            protected override void OnMouseDown(MouseEventArgs e)
            {
                base.OnMouseDown(e);
                if (e.Button != MouseButtons.Left) return;
                dragging = true;
                start = e.Location;
                // Resetting the region clears any earlier outline as soon as a new drag starts.
                region = Rectangle.Empty;
            }

            protected override void OnMouseMove(MouseEventArgs e)
            {
                base.OnMouseMove(e);
                if (!dragging) return;
                // Box normalizes a drag in any direction, and the intersection keeps it on the
                // image. Example: from (100,50) to (40,80) gives X 40, Y 50, 60 wide and 30 high.
                region = Rectangle.Intersect(Box(start, e.Location), ClientRectangle);
                Invalidate();
            }

            protected override void OnMouseUp(MouseEventArgs e)
            {
                base.OnMouseUp(e);
                if (!dragging) return;
                dragging = false;
                region = Rectangle.Intersect(Box(start, e.Location), ClientRectangle);
                // A click without a drag selects nothing; the user drags again.
                if (region.Width < 2 || region.Height < 2) { Invalidate(); return; }
                // The clone gives the window its own image, which outlives the frozen bitmap
                // disposed when this overlay closes. Its screen position is the overlay's corner
                // plus the region offset, so the cut-out appears where it was taken.
                var window = new ScreenshotWindow(frozen.Clone(region, PixelFormat.Format32bppArgb), new Point(Left + region.X, Top + region.Y));
                Close();
                window.Show();
            }

            protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
            {
                // ProcessCmdKey sees Escape before any other handling, so it cancels at any point.
                if (keyData == Keys.Escape) { Close(); return true; }
                return base.ProcessCmdKey(ref msg, keyData);
            }

            protected override void OnFormClosed(FormClosedEventArgs e)
            {
                base.OnFormClosed(e);
                frozen.Dispose();
                Dispose();
            }
        }

        /// <summary>
        /// Builds the rectangle between two corners whichever way they lie; the overlay and the
        /// marks both use it. Equal points give an empty rectangle.
        /// </summary>
        internal static Rectangle Box(Point a, Point b)
        {
            return Rectangle.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y));
        }
    }

    /// <summary>The captured region on screen, where the toolbar's annotations are drawn and from where it is exported.</summary>
    internal sealed class ScreenshotWindow : AppWindow
    {
        /// <summary>
        /// One annotation. Kind is a tool id, From and To are the drag ends in client coordinates,
        /// and Text is used only by text marks, whose From and To are the same point.
        /// </summary>
        private sealed class Mark
        {
            internal string Kind, Text;
            internal Point From, To;
        }

        private static readonly Color Ink = Color.FromArgb(230, 45, 45);
        /// <summary>
        /// The tool buttons that stay selected. Choose highlights one of them, and Run treats any
        /// id it does not handle itself as a tool.
        /// </summary>
        private static readonly string[] ToolIds = { "rect", "arrow", "mosaic", "text", "eyedropper" };
        private readonly Bitmap image;
        /// <summary>
        /// Kept in drawing order. Undo removes the last mark and redraws the rest onto a fresh copy
        /// of image.
        /// </summary>
        private readonly List<Mark> marks = new List<Mark>();
        private readonly Font textFont = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold);
        internal readonly ScreenshotToolbarForm Toolbar;
        // The image with every mark drawn in, kept so painting and exports need not redraw them.
        private Bitmap rendered;
        /// <summary>
        /// The mark being dragged. OnPaint draws it over rendered until the mouse is released.
        /// </summary>
        private Mark drawing;
        /// <summary>
        /// Null means no tool, in which case a drag moves the window.
        /// </summary>
        private string tool;
        private Point grab;
        private bool moving;
        /// <summary>
        /// The text box of a text mark being typed, null otherwise.
        /// </summary>
        private TextBox typing;

        protected override bool KeepPixelLayout => false;

        internal ScreenshotWindow(Bitmap image, Point location)
        {
            this.image = image;
            // rendered starts as a copy, so marks never touch image and undo can start over from
            // it.
            rendered = new Bitmap(image);
            Text = "截图";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            TopMost = true;
            Cursor = Cursors.SizeAll;
            Location = location;
            ClientSize = image.Size;
            // The toolbar calls Run with the id of the clicked button.
            Toolbar = new ScreenshotToolbarForm(Run);
            // The toolbar is placed and shown only once the window is on screen, and then follows
            // every move.
            Shown += (s, e) => { Toolbar.Follow(this); Toolbar.Show(); };
            Move += (s, e) => Toolbar.Follow(this);
            // Closing the window closes the toolbar, and Dispose then releases both.
            FormClosed += (s, e) => { Toolbar.Close(); Dispose(); };
        }

        /// <summary>A copy of the image with its annotations, which every export uses.</summary>
        internal Bitmap Annotated()
        {
            // The caller owns the returned copy.
            return new Bitmap(rendered);
        }

        private void Run(string id)
        {
            // Any text still being typed becomes a mark first, so every command includes it.
            CommitText();
            switch (id)
            {
                case "undo":
                    if (marks.Count == 0) return;
                    marks.RemoveAt(marks.Count - 1);
                    rendered.Dispose();
                    // Undo rebuilds rendered from the clean image, because a drawn mark cannot be
                    // erased from it. Mosaic marks read from this rebuilt copy, so they pixelate
                    // what earlier marks left.
                    rendered = new Bitmap(image);
                    using (var g = Graphics.FromImage(rendered)) foreach (var mark in marks) Draw(g, rendered, mark);
                    Toolbar.Tools.Buttons["undo"].Enabled = marks.Count > 0;
                    Invalidate();
                    break;
                case "ocr": Ocr(); break;
                case "notes":
                    // Pastes into note.LastActive, or into a new note when that is null.
                    var target = note.LastActive ?? Quick.Open(Quick.NewNotePath());
                    // The clipboard keeps the bitmap it is given, so it is not disposed here.
                    Clipboard.SetImage(Annotated());
                    target.PasteContent();
                    target.Activate();
                    Close();
                    break;
                case "save": Save(); break;
                case "copy": Clipboard.SetImage(Annotated()); Close(); break;
                case "close": Close(); break;
                case "check":
                    Clipboard.SetImage(Annotated());
                    // Pinned: the image stays on top where the region was.
                    using (var shot = Annotated())
                    {
                        var pin = ScreenshotHelper.PreviewImage(shot);
                        pin.TopMost = true;
                        // The pin takes the window's location, so it covers the same place on
                        // screen.
                        pin.Location = Location;
                    }
                    Close();
                    break;
                // Any other id is a tool, and choosing the active tool again turns it off.
                default: Choose(tool == id ? null : id); break;
            }
        }

        private void Choose(string id)
        {
            tool = id;
            Cursor = tool == null ? Cursors.SizeAll : tool == "text" ? Cursors.IBeam : Cursors.Cross;
            // Only the chosen tool's button is highlighted; the others are reset to white.
            foreach (string each in ToolIds) Toolbar.Tools.Buttons[each].BackColor = each == tool ? Color.FromArgb(222, 234, 248) : Color.White;
            Toolbar.Tools.Invalidate(true);
        }

        private void Save()
        {
            // Suggests a file name with the current time to the second.
            using (var dialog = new SaveFileDialog { Filter = "PNG 图片|*.png", DefaultExt = "png", FileName = "截图-" + DateTime.Now.ToString("yyyyMMdd-HHmmss") + ".png" })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                try
                {
                    // GDI+ save failures arrive as ExternalException. Those and file errors show a
                    // warning and keep the window open.
                    using (var shot = Annotated()) shot.Save(dialog.FileName, ImageFormat.Png);
                }
                catch (Exception ex) when (ex is IOException || ex is ExternalException || ex is UnauthorizedAccessException)
                {
                    MessageBox.Show(this, "图片未能保存：" + ex.Message, "小羊便签", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }
            }
            // Only a successful save closes the window; cancelling the dialog returns before this.
            Close();
        }

        private void Ocr()
        {
            // The copy is taken on the UI thread and disposed by the background task once
            // Recognize is done with it.
            var shot = Annotated();
            // Read here so the error message can name the program.
            string engine = InitConfig.GetConfigValue("ocrEngine");
            Toolbar.Tools.SetHint("ocr", "正在识别文字…");
            // The engine takes a second or more, so it runs off the UI thread.
            Task.Run(() => { using (shot) return ScreenshotHelper.Recognize(shot); }).ContinueWith(done =>
            {
                // This continuation runs on the UI thread through the captured synchronization
                // context. The toolbar may already be gone, which the check covers.
                if (!Toolbar.IsDisposed) Toolbar.Tools.SetHint("ocr", "识别文字 OCR");
                // A disposed window cannot own a message box, so the message then shows without an
                // owner.
                IWin32Window owner = IsDisposed ? null : this;
                // Task exceptions arrive wrapped, so the inner exception decides the message; a
                // Win32Exception means the program could not be started.
                if (done.Exception != null)
                    MessageBox.Show(owner, done.Exception.InnerException is Win32Exception ? "未找到文字识别程序 " + engine + "（设置 ocrEngine）。" : "文字识别失败：" + done.Exception.InnerException.Message, "小羊便签", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                else if (done.Result.Length == 0)
                    MessageBox.Show(owner, "图片中没有识别到文字。", "小羊便签", MessageBoxButtons.OK, MessageBoxIcon.Information);
                else
                    ScreenshotHelper.ShowText(done.Result);
            }, TaskScheduler.FromCurrentSynchronizationContext());
        }

        private void PickColor(Point point)
        {
            // Clamped to the last column and row, so a click on the right or bottom edge stays
            // inside the image.
            Color color = rendered.GetPixel(Math.Min(point.X, rendered.Width - 1), Math.Min(point.Y, rendered.Height - 1));
            // Example: red 230, green 45 and blue 45 give #E62D2D.
            string hex = "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
            Clipboard.SetText(hex);
            Toolbar.Tools.SetHint("eyedropper", "已复制颜色 " + hex);
            // The eyedropper acts once and then returns to no tool.
            Choose(null);
        }

        private void Add(Mark mark)
        {
            marks.Add(mark);
            // Only the new mark is drawn onto rendered; earlier marks are already in it.
            using (var g = Graphics.FromImage(rendered)) Draw(g, rendered, mark);
            Toolbar.Tools.Buttons["undo"].Enabled = true;
            Invalidate();
        }

        private void Draw(Graphics g, Bitmap source, Mark mark)
        {
            Rectangle box = ScreenshotHelper.Box(mark.From, mark.To);
            switch (mark.Kind)
            {
                case "rect":
                    using (var pen = new Pen(Ink, 2)) g.DrawRectangle(pen, box);
                    break;
                case "arrow":
                    // The shaft stops 16 pixels short of the tip along the drag direction. The
                    // head is a triangle from the tip to two points 7 pixels either side of that
                    // stop, at right angles to it. Example: a drag to the right has angle 0, cos 1
                    // and sin 0, so back is 16 pixels left of the tip and the base points are 7
                    // above and 7 below it.
                    double angle = Math.Atan2(mark.To.Y - mark.From.Y, mark.To.X - mark.From.X), c = Math.Cos(angle), s = Math.Sin(angle);
                    var tip = new PointF(mark.To.X, mark.To.Y);
                    var back = new PointF((float)(tip.X - 16 * c), (float)(tip.Y - 16 * s));
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var pen = new Pen(Ink, 3)) g.DrawLine(pen, mark.From, back);
                    using (var brush = new SolidBrush(Ink))
                        g.FillPolygon(brush, new[] { tip, new PointF((float)(back.X - 7 * s), (float)(back.Y + 7 * c)), new PointF((float)(back.X + 7 * s), (float)(back.Y - 7 * c)) });
                    // Antialiasing is switched off again because the same Graphics draws the marks
                    // that follow.
                    g.SmoothingMode = SmoothingMode.None;
                    break;
                case "mosaic":
                    // Each 10-pixel block inside the rectangle takes the colour of its first pixel.
                    box.Intersect(new Rectangle(Point.Empty, source.Size));
                    const int cell = 10;
                    for (int y = box.Top; y < box.Bottom; y += cell)
                        for (int x = box.Left; x < box.Right; x += cell)
                            using (var brush = new SolidBrush(source.GetPixel(x, y)))
                                g.FillRectangle(brush, x, y, Math.Min(cell, box.Right - x), Math.Min(cell, box.Bottom - y));
                    break;
                case "text":
                    g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
                    using (var brush = new SolidBrush(Ink)) g.DrawString(mark.Text, textFont, brush, mark.From);
                    break;
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // The mark being dragged is drawn only on screen; it reaches rendered through Add when
            // the mouse is released.
            e.Graphics.DrawImageUnscaled(rendered, 0, 0);
            if (drawing != null) Draw(e.Graphics, rendered, drawing);
            using (var pen = new Pen(Color.FromArgb(74, 127, 193))) e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            base.OnMouseDown(e);
            if (e.Button != MouseButtons.Left) return;
            CommitText();
            if (tool == "eyedropper") PickColor(e.Location);
            else if (tool == "text") BeginText(e.Location);
            else if (tool == null) { moving = true; grab = e.Location; }
            else drawing = new Mark { Kind = tool, From = e.Location, To = e.Location };
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            if (drawing != null) { drawing.To = e.Location; Invalidate(); }
            // Without a tool a drag moves the window, and the toolbar follows through Move.
            else if (moving) Location = new Point(Left + e.X - grab.X, Top + e.Y - grab.Y);
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            // Moving ends on any button release.
            moving = false;
            if (drawing == null) return;
            drawing.To = e.Location;
            var mark = drawing;
            drawing = null;
            // A press without movement leaves no mark and only clears the preview.
            if (mark.From != mark.To) Add(mark); else Invalidate();
        }

        private void BeginText(Point point)
        {
            // At least 80 pixels wide; otherwise it reaches to 4 pixels before the right edge.
            typing = new TextBox { Location = point, Width = Math.Max(80, ClientSize.Width - point.X - 4), Font = textFont, ForeColor = Ink, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(typing);
            typing.Focus();
        }

        /// <summary>Turns the text being typed into a mark; an empty box leaves nothing.</summary>
        private void CommitText()
        {
            if (typing == null) return;
            var box = typing;
            typing = null;
            Controls.Remove(box);
            // The box had the keyboard; the window takes it back so Ctrl+Z and Esc reach it.
            Focus();
            // The mark is placed at the box's location, which is the point that was pressed.
            if (box.Text.Length > 0) Add(new Mark { Kind = "text", Text = box.Text, From = box.Location, To = box.Location });
            box.Dispose();
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (typing != null && (keyData == Keys.Enter || keyData == Keys.Escape))
            {
                // Escape empties the box, so CommitText adds nothing.
                if (keyData == Keys.Escape) typing.Text = "";
                CommitText();
                return true;
            }
            // With no text box open, Escape closes the window.
            if (keyData == Keys.Escape) { Close(); return true; }
            if (keyData == (Keys.Control | Keys.Z)) { Run("undo"); return true; }
            return base.ProcessCmdKey(ref msg, keyData);
        }

        protected override void Dispose(bool disposing)
        {
            // Disposes the toolbar, both bitmaps and the font. The region image is disposed here
            // and not by the overlay that cut it.
            if (disposing) { Toolbar.Dispose(); rendered.Dispose(); image.Dispose(); textFont.Dispose(); }
            base.Dispose(disposing);
        }
    }
}
