/*
 * Builds a borderless, topmost, non-activating strip of icon buttons for screenshot annotation,
 * where each button click passes its tool id to the callback supplied by the caller. The panel
 * creates the buttons and separators, lays them out in one row from a DPI factor and a width
 * limit, and clips itself to a rounded shape. The form hosts the panel. Its Follow method must
 * call Arrange before it reads the panel's Size and Region, then sizes the window to match and
 * places it next to the owner's bounds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace VelleTix.utils;

internal sealed class ScreenshotToolbarPanel : Panel
{
    private readonly Action<string> invoke;
    internal readonly Dictionary<string, ToolIconButton> Buttons = new();
    private readonly ToolTip tips = new();
    /// <summary>
    /// Holds buttons and separators in the order they were created, which is the order they are
    /// laid out. Buttons is keyed by id, so adding the same id twice throws.
    /// </summary>
    private readonly List<Control> items = new();
    private int cornerRadius = 8;

    internal ScreenshotToolbarPanel(Action<string> invoke)
    {
        this.invoke = invoke;
        DoubleBuffered = true;
        BackColor = Color.White;
        Cursor = Cursors.Default;
        Add("rect", "矩形标注");
        Add("arrow", "箭头标注");
        Add("mosaic", "马赛克");
        Add("text", "文字标注");
        Separator();
        Add("ocr", "识别文字 OCR");
        Add("eyedropper", "拾色");
        Add("notes", "插入最近打开的便签");
        Add("undo", "撤销标注 (Ctrl+Z)");
        Add("save", "另存图片");
        Add("copy", "复制图片");
        Separator();
        Add("close", "取消 / 关闭");
        Add("check", "复制并贴图");
        Buttons["close"].GlyphColor = Color.FromArgb(218, 85, 91);
        Buttons["check"].GlyphColor = Color.FromArgb(25, 171, 120);
        Buttons["undo"].Enabled = false;
    }

    private void Add(string id, string label)
    {
        var b = new ToolIconButton { IconId = id, IconSize = 18, AccessibleName = label, BackColor = Color.White };
        b.Click += (_, _) => invoke(id);
        tips.SetToolTip(b, label);
        Buttons.Add(id, b);
        items.Add(b);
        Controls.Add(b);
    }

    private void Separator()
    {
        var separator = new Panel { BackColor = Color.FromArgb(231, 235, 240), Tag = "separator" };
        items.Add(separator);
        Controls.Add(separator);
    }

    /// <summary>
    /// Throws KeyNotFoundException for an id that was never added.
    /// </summary>
    internal void SetHint(string id, string text)
    {
        Buttons[id].AccessibleName = text;
        tips.SetToolTip(Buttons[id], text);
    }

    internal void Arrange(float scale, int maximumWidth)
    {
        var budget = Math.Max(60, maximumWidth);
        // The factor follows scale unless the width limit is small. For example, scale 1.5 with a
        // limit of 200 gives 200/327, about 0.61.
        float factor = Math.Min(scale, budget / 327f);
        int padding = Math.Max(2, (int)Math.Round(6 * factor));
        int separatorWidth = Math.Max(1, (int)Math.Round(factor));
        int separatorMargin = Math.Max(2, (int)Math.Round(8 * factor));
        // Buttons shrink further if the row would not fit. At factor 1 with a limit of 1000, this
        // gives min(24, (1000-12-16-12)/13 = 73) = 24.
        int button = Math.Max(1, Math.Min((int)Math.Round(24 * factor), (budget - padding * 2 - separatorMargin * 2 - (Buttons.Count - 1) * separatorWidth) / Buttons.Count));
        // Buttons.Count counts only the 13 buttons. The two separator margins match the two
        // Separator calls. At factor 1, width = 12 + 312 + 12 + 16 = 352.
        int width = padding * 2 + Buttons.Count * button + (Buttons.Count - 1) * separatorWidth + separatorMargin * 2;
        int x = padding, y = padding;
        SuspendLayout();
        foreach (Control item in items)
        {
            bool separator = item.Tag as string == "separator";
            if (item is ToolIconButton icon) icon.IconScaleOverride = button / 24f;
            item.Visible = true;
            // A separator is a thin vertical line covering the middle three fifths of the button
            // height.
            item.Bounds = separator
                ? new Rectangle(x + separatorMargin / 2, y + button / 5, Math.Max(1, (int)factor), button * 3 / 5)
                : new Rectangle(x, y, button, button);
            // A separator moves x by its margin only. A button moves x by its size plus the
            // one-separator-width gap.
            x += separator ? separatorMargin : button + separatorWidth;
        }
        Size = new Size(width, y + button + padding);
        // The radius is kept between 2 and half the height, so the ends never round past a
        // semicircle.
        cornerRadius = Math.Max(2, Math.Min(Height / 2, (int)(8 * factor)));
        using var path = ToolIconButton.RoundedPath(new Rectangle(0, 0, Width, Height), cornerRadius);
        // Replacing the Region leaves the previous one undisposed, so it is released here.
        var old = Region; Region = new Region(path); old?.Dispose();
        ResumeLayout();
        Invalidate();
    }

    /// <summary>
    /// Right-aligns the toolbar with the target's right edge and clamps it into the work area
    /// horizontally. It then goes below the target, or flips above if it would overflow. For
    /// example, with bottom 1000, gap 8, height 36 and work bottom 1040, 1044 exceeds 1040, so y
    /// becomes 1000's target top minus 44, and the final clamp still applies.
    /// </summary>
    internal static Point Place(Rectangle target, Size toolbar, Rectangle workArea, int gap)
    {
        int x = target.Right - toolbar.Width;
        x = Math.Max(workArea.Left, Math.Min(x, workArea.Right - toolbar.Width));
        int y = target.Bottom + gap;
        if (y + toolbar.Height > workArea.Bottom) y = target.Top - gap - toolbar.Height;
        y = Math.Max(workArea.Top, Math.Min(y, workArea.Bottom - toolbar.Height));
        return new Point(x, y);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // Shrinking by one pixel keeps the outline stroke inside the client area.
        using var path = ToolIconButton.RoundedPath(new Rectangle(0, 0, Width - 1, Height - 1), cornerRadius);
        using var pen = new Pen(Color.FromArgb(210, 218, 227));
        e.Graphics.DrawPath(pen, path);
    }

    protected override void Dispose(bool disposing) { if (disposing) tips.Dispose(); base.Dispose(disposing); }
}

// 截图工具框: 承载标注工具的纯图标工具条。
// 不激活、置顶、无边框且不自动缩放, 保证截图选区仍接收输入。
internal sealed class ScreenshotToolbarForm : AppWindow
{
    internal readonly ScreenshotToolbarPanel Tools;
    protected override bool KeepPixelLayout => false;
    internal ScreenshotToolbarForm(Action<string> invoke)
    {
        FormBorderStyle = FormBorderStyle.None;
        ShowInTaskbar = false;
        TopMost = true;
        AutoScaleMode = AutoScaleMode.None;
        StartPosition = FormStartPosition.Manual;
        BackColor = Color.White;
        Tools = new ScreenshotToolbarPanel(invoke);
        Controls.Add(Tools);
    }
    protected override bool ShowWithoutActivation => true;
    /// <summary>
    /// Adds WS_EX_NOACTIVATE so clicks do not take focus, and CS_DROPSHADOW for the window shadow.
    /// </summary>
    protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x08000000; p.ClassStyle |= 0x00020000; return p; } }
    internal void Follow(Form owner)
    {
        if (IsDisposed || owner.IsDisposed) return;
        Rectangle bounds = owner.Bounds, work = Screen.FromRectangle(bounds).WorkingArea;
        // The window first jumps to the owner's screen when it has no handle yet or sits on
        // another monitor.
        if (!IsHandleCreated || Screen.FromControl(this).DeviceName != Screen.FromRectangle(bounds).DeviceName)
            Location = new Point(work.Left + 4, work.Top + 4);
        // Reading Handle forces the window handle to be created before layout.
        _ = Handle;
        float factor = UiDpi.FactorFor(owner.Handle);
        Tools.Arrange(factor, work.Width - 8);
        ClientSize = Tools.Size;
        // The region is cloned so the form and the panel each own and dispose their own copy.
        var oldRegion = Region; Region = Tools.Region.Clone(); oldRegion?.Dispose();
        Location = ScreenshotToolbarPanel.Place(bounds, Size, work, (int)(8 * factor));
    }
}
