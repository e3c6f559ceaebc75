/*
 * Tests for the screenshot feature, run on frozen bitmaps instead of the real screen. Capture
 * starts the selection overlay on a bitmap, drags out a region through the form's protected mouse
 * handlers, and returns the annotation window that opens. The tests then click toolbar buttons,
 * drag on that window, and compare its Annotated output pixel by pixel against the source, using
 * AssertSame with a rectangle left out of the check. Two tests call ScreenshotToolbarPanel.Place
 * and Arrange directly to check layout, and the last one checks that ScreenshotHelper.Recognize
 * reads rendered text.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using VelleTix.utils;
using Xunit;

namespace VelleTix.Tests
{
    public class ScreenshotTests : DataFolderTest
    {
        /// <summary>
        /// The colour the annotation tools draw with; the tests look for it on the edges of a drawn
        /// rectangle.
        /// </summary>
        private static readonly Color Ink = Color.FromArgb(230, 45, 45);

        /// <summary>Every pixel a different colour, so a wrong crop or a stray change shows.</summary>
        private static Bitmap Pattern(int width, int height)
        {
            var image = new Bitmap(width, height);
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    image.SetPixel(x, y, Color.FromArgb(x * 7 % 256, y * 13 % 256, (x * 3 + y * 5) % 256));
            return image;
        }

        /// <summary>Sends a left-button drag to the form as its mouse handlers receive it.</summary>
        private static void Drag(Form form, Point from, Point to)
        {
            // Reflection reaches the protected handlers. There is one move, straight to the end
            // point, so a tool sees only the start and end of the drag.
            foreach (var (name, at) in new[] { ("OnMouseDown", from), ("OnMouseMove", to), ("OnMouseUp", to) })
                typeof(Control).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { new MouseEventArgs(MouseButtons.Left, 1, at.X, at.Y, 0) });
        }

        private static ScreenshotWindow Capture(Bitmap frozen, Rectangle region)
        {
            var overlay = ScreenshotHelper.Start(frozen);
            Drag(overlay, region.Location, new Point(region.Right, region.Bottom));
            // Finishing the selection drag disposes the overlay and opens exactly one
            // ScreenshotWindow; Single fails if none or several are open.
            Assert.True(overlay.IsDisposed);
            return Application.OpenForms.OfType<ScreenshotWindow>().Single();
        }

        private static void AssertSame(Bitmap expected, Bitmap actual, Rectangle except)
        {
            // Compares every pixel outside the excepted rectangle. Passing Rectangle.Empty
            // compares the whole image.
            for (int y = 0; y < expected.Height; y++)
                for (int x = 0; x < expected.Width; x++)
                    if (!except.Contains(x, y)) Assert.Equal(expected.GetPixel(x, y).ToArgb(), actual.GetPixel(x, y).ToArgb());
        }

        [Fact]
        public void AnnotatedRegionIsCopiedToTheClipboard()
        {
            OnUi(async () =>
            {
                using (var source = Pattern(400, 300))
                {
                    // A copy of the source is handed over, so the original stays untouched as the
                    // reference for later comparisons.
                    var window = Capture(new Bitmap(source), new Rectangle(50, 40, 100, 80));
                    await Pump(200);
                    // The window's client area lands on screen exactly where the region was
                    // selected.
                    Assert.Equal(new Rectangle(50, 40, 100, 80), window.RectangleToScreen(window.ClientRectangle));
                    Assert.True(window.Toolbar.Visible);
                    // The toolbar sits 8 pixels below the window.
                    Assert.Equal(window.Bottom + 8, window.Toolbar.Top);
                    window.Toolbar.Tools.Buttons["rect"].PerformClick();
                    Drag(window, new Point(10, 10), new Point(60, 50));
                    // Mono's clipboard answers ContainsImage but hands no image back in-process, so
                    // the pixels are read from the image the copy puts there.
                    using (var copied = window.Annotated())
                    {
                        Assert.Equal(new Size(100, 80), copied.Size);
                        // (10,30) lies on the left edge of the rectangle drawn from (10,10) to
                        // (60,50), and (35,50) lies on its bottom edge.
                        Assert.Equal(Ink.ToArgb(), copied.GetPixel(10, 30).ToArgb());
                        Assert.Equal(Ink.ToArgb(), copied.GetPixel(35, 50).ToArgb());
                        using (var region = source.Clone(new Rectangle(50, 40, 100, 80), source.PixelFormat))
                            AssertSame(region, copied, new Rectangle(8, 8, 55, 45));
                        // The inside of the rectangle is not filled: (30,30) in the window is
                        // (80,70) in the source, because the region starts at (50,40).
                        Assert.Equal(source.GetPixel(80, 70).ToArgb(), copied.GetPixel(30, 30).ToArgb());
                    }
                    // Clearing the clipboard first means ContainsImage afterwards can only be true
                    // because of the copy.
                    Clipboard.Clear();
                    window.Toolbar.Tools.Buttons["copy"].PerformClick();
                    // Copying also closes the window.
                    Assert.True(window.IsDisposed);
                    Assert.True(Clipboard.ContainsImage());
                }
            });
        }

        [Fact]
        public void ToolbarFitsItsBudgetAndStaysBesideTheTargetInsideTheWorkArea()
        {
            var work = new Rectangle(0, 0, 1000, 700);
            var bar = new Size(327, 36);
            // With a 1000x700 work area, a 327x36 bar and a gap of 8, the bar's x is 73 (target
            // right 400 minus 327) and its y is 308 (target bottom 300 plus 8).
            Assert.Equal(new Point(73, 308), ScreenshotToolbarPanel.Place(new Rectangle(100, 100, 300, 200), bar, work, 8));
            // Below the target would reach past 700, so the bar goes above it instead: 400 − 8 −
            // 36 = 356.
            Assert.Equal(new Point(73, 356), ScreenshotToolbarPanel.Place(new Rectangle(100, 400, 300, 280), bar, work, 8));
            // A target that fills the whole height has no room above or below it, and its right
            // edge minus the bar width is negative, so both coordinates clamp to 0.
            Assert.Equal(new Point(0, 0), ScreenshotToolbarPanel.Place(new Rectangle(0, 0, 100, 700), bar, work, 8));
            // A target outside the work area pulls the bar to the work area's corner: 1000 − 327 =
            // 673 and 700 − 36 = 664.
            Assert.Equal(new Point(673, 664), ScreenshotToolbarPanel.Place(new Rectangle(900, 720, 200, 20), bar, work, 8));
            OnUi(() =>
            {
                using (var panel = new ScreenshotToolbarPanel(id => { }))
                {
                    // With a budget of 1000, the bar takes its natural size of 327x36, with a
                    // 6-pixel margin around 24-pixel buttons.
                    panel.Arrange(1, 1000);
                    Assert.Equal(new Size(327, 36), panel.Size);
                    Assert.Equal(new Rectangle(6, 6, 24, 24), panel.Buttons["rect"].Bounds);
                    Assert.True(panel.Buttons["check"].Right <= panel.Width - 6);
                    foreach (int budget in new[] { 200, 100, 20 })
                    {
                        panel.Arrange(1, budget);
                        // Small budgets shrink the bar, but its width can still reach 60 when the
                        // budget is below that, as with the budget of 20.
                        Assert.InRange(panel.Width, 1, Math.Max(60, budget));
                        Assert.True(panel.Buttons["check"].Right < panel.Width);
                        // Whatever the budget, the check button stays inside the bar, and copy
                        // never overlaps close.
                        Assert.True(panel.Buttons["copy"].Right <= panel.Buttons["close"].Left);
                    }
                }
                return System.Threading.Tasks.Task.CompletedTask;
            });
        }

        [Fact]
        public void UndoRestoresThePixelsAndTheButtonAndMosaicStaysInsideItsRectangle()
        {
            OnUi(async () =>
            {
                using (var source = Pattern(200, 150))
                {
                    var window = Capture(new Bitmap(source), new Rectangle(0, 0, 200, 150));
                    await Pump(100);
                    var undo = window.Toolbar.Tools.Buttons["undo"];
                    // Undo starts disabled and turns on with the first annotation.
                    Assert.False(undo.Enabled);
                    window.Toolbar.Tools.Buttons["arrow"].PerformClick();
                    Drag(window, new Point(20, 20), new Point(120, 90));
                    Assert.True(undo.Enabled);
                    window.Toolbar.Tools.Buttons["mosaic"].PerformClick();
                    // The mosaic is dragged from bottom-right to top-left, which gives the
                    // rectangle (30,25,65,40) that is checked below.
                    Drag(window, new Point(95, 65), new Point(30, 25));
                    using (var both = window.Annotated())
                    using (var arrowOnly = Undo(window))
                    {
                        Assert.True(undo.Enabled);
                        var inside = new Rectangle(30, 25, 65, 40);
                        // Undoing the mosaic changes pixels only inside its rectangle.
                        AssertSame(arrowOnly, both, inside);
                        // (41,36) lies inside the mosaic, so its pixel differs from the same point
                        // with the arrow alone.
                        Assert.NotEqual(arrowOnly.GetPixel(41, 36), both.GetPixel(41, 36));
                        // (30,25) and (39,34) are the corners of a 10-pixel square starting at the
                        // mosaic's origin, and they come out the same colour.
                        Assert.Equal(both.GetPixel(30, 25), both.GetPixel(39, 34));
                    }
                    // A second undo removes the arrow as well, which restores the source exactly
                    // and disables undo again.
                    using (var none = Undo(window)) AssertSame(source, none, Rectangle.Empty);
                    Assert.False(undo.Enabled);
                }
            });
        }

        /// <summary>
        /// Clicks undo and returns a fresh annotated bitmap, which the caller must dispose.
        /// </summary>
        private static Bitmap Undo(ScreenshotWindow window)
        {
            window.Toolbar.Tools.Buttons["undo"].PerformClick();
            return window.Annotated();
        }

        [Fact]
        public void OcrReadsARenderedLineOfText()
        {
            using (var image = new Bitmap(360, 80))
            using (var g = Graphics.FromImage(image))
            using (var font = new Font(FontFamily.GenericSansSerif, 32))
            {
                g.Clear(Color.White);
                g.DrawString("Hello 123", font, Brushes.Black, 10, 10);
                // Dark text on a white background must come back as the exact string, with its
                // space.
                Assert.Equal("Hello 123", ScreenshotHelper.Recognize(image));
            }
        }
    }
}
