/*
 * Gives VelleTix forms a first show that is fully painted before it appears and, while
 * KeepPixelLayout is true, a window whose pixel size ignores DPI changes. SetVisibleCore
 * intercepts the first show. It keeps the window composited and unactivated through
 * PrepareInitialFrame and a forced redraw, then sets presented so CreateParams drops the
 * composited style and activation resumes. Every child control is tracked recursively through
 * FixedPixelChild, which swallows per-child DPI messages, while WndProc answers the top-level
 * ones. OnDpiChanged queues at most one deferred PrepareDpiFrame and redraw at a time.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using VelleTix.utils;

namespace VelleTix
{
    /// <summary>Base form for VelleTix that prepares visible content without a blank first frame.</summary>
    public class AppWindow : Form
    {
        /// <summary>
        /// Set once the first show has finished its forced paint; after that CreateParams omits the
        /// composited style and ShowWithoutActivation is false.
        /// </summary>
        private bool presented;
        /// <summary>
        /// True only inside SetVisibleCore's first-show path, so visibility changes made from
        /// within it go straight to the base.
        /// </summary>
        private bool presenting;
        /// <summary>
        /// Limits OnDpiChanged to one pending refresh; every exit of the deferred chain clears it,
        /// including failed BeginInvoke calls.
        /// </summary>
        private bool dpiRefreshQueued;
        /// <summary>
        /// True from WM_MOVING until WM_EXITSIZEMOVE, and also cleared when the handle is
        /// destroyed.
        /// </summary>
        private bool movingWindow;

        [DllImport("user32.dll")]
        private static extern bool RedrawWindow(IntPtr window, IntPtr rectangle, IntPtr region, uint flags);

        protected bool IsMovingWindow
        {
            get { return movingWindow; }
        }

        protected virtual bool KeepPixelLayout
        {
            get { return true; }
        }

        protected bool IsPixelLayoutLocked
        {
            // Before the handle exists, no DPI message is intercepted, even on pixel-layout forms.
            get { return KeepPixelLayout && IsHandleCreated; }
        }

        internal bool UsesFixedPixelLayout
        {
            get { return KeepPixelLayout; }
        }

        /// <summary>
        /// Maps each tracked control, at any depth, to its hook; entries leave on control disposal
        /// or form disposal.
        /// </summary>
        private readonly Dictionary<Control, FixedPixelChild> pixelChildren = new Dictionary<Control, FixedPixelChild>();

        public AppWindow()
        {
            DoubleBuffered = true;
            ShowInTaskbar = InitConfig.ShowTaskbarIcons;
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (KeepPixelLayout)
            {
                foreach (Control control in Controls)
                {
                    WatchPixelChild(control);
                }
            }
        }

        protected override void OnControlAdded(ControlEventArgs e)
        {
            base.OnControlAdded(e);
            if (KeepPixelLayout)
            {
                WatchPixelChild(e.Control);
            }
        }

        private void WatchPixelChild(Control control)
        {
            // A control reached both through OnControlAdded and through a parent's recursion still
            // gets only one hook.
            if (control.IsDisposed || pixelChildren.ContainsKey(control))
            {
                return;
            }
            pixelChildren.Add(control, new FixedPixelChild(this, control));
            // Existing descendants are walked now; later ones arrive through the hook's
            // ControlAdded handler.
            foreach (Control child in control.Controls)
            {
                WatchPixelChild(child);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Detach unhooks events and releases each subclassed handle before base.Dispose
                // disposes the children, so ControlDisposed cannot run against the cleared
                // dictionary.
                foreach (FixedPixelChild child in pixelChildren.Values)
                {
                    child.Detach();
                }
                pixelChildren.Clear();
            }
            base.Dispose(disposing);
        }

        protected override CreateParams CreateParams
        {
            get
            {
                var createParams = base.CreateParams;
                if (!presented)
                {
                    // UpdateStyles in SetVisibleCore rereads these params after presented is set,
                    // so only the first show gets this style.
                    createParams.ExStyle |= 0x02000000; // WS_EX_COMPOSITED
                }
                return createParams;
            }
        }

        protected override bool ShowWithoutActivation
        {
            // The first show appears without taking focus; once presented is set, SetVisibleCore
            // activates non-modal forms itself.
            get { return !presented && !Modal; }
        }

        protected virtual void PrepareInitialFrame()
        {
            PerformLayout();
        }

        protected virtual void PrepareDpiFrame()
        {
            PerformLayout();
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0216) // WM_MOVING
            {
                movingWindow = true;
            }
            if (m.Msg == 0x0232) // WM_EXITSIZEMOVE
            {
                movingWindow = false;
            }

            if (IsPixelLayoutLocked)
            {
                // Writing the current Width and Height into the size at LParam and returning 1
                // keeps the window's pixel size at the new DPI.
                if (m.Msg == 0x02E4 && m.LParam != IntPtr.Zero) // WM_GETDPISCALEDSIZE
                {
                    Marshal.WriteInt32(m.LParam, 0, Width);
                    Marshal.WriteInt32(m.LParam, 4, Height);
                    m.Result = new IntPtr(1);
                    return;
                }
                if (m.Msg == 0x02E0) // WM_DPICHANGED
                {
                    // Returning before base.WndProc keeps the framework from resizing or rescaling
                    // the form.
                    m.Result = IntPtr.Zero;
                    return;
                }
            }

            base.WndProc(ref m);
        }

        protected override void OnHandleDestroyed(EventArgs e)
        {
            movingWindow = false;
            base.OnHandleDestroyed(e);
        }
        
        /// <summary>
        /// Subclasses one control's handle so its DPI notifications can be dropped, and keeps the
        /// hook across handle recreation and on controls added beneath it.
        /// </summary>
        private sealed class FixedPixelChild : NativeWindow
        {
            private readonly AppWindow owner;
            private readonly Control control;

            internal FixedPixelChild(AppWindow owner, Control control)
            {
                this.owner = owner;
                this.control = control;
                control.HandleCreated += HandleCreated;
                control.ControlAdded += ControlAdded;
                control.Disposed += ControlDisposed;
                if (control.IsHandleCreated)
                {
                    // An existing handle is subclassed now; otherwise HandleCreated does it later.
                    AssignHandle(control.Handle);
                }
            }

            private void HandleCreated(object sender, EventArgs e)
            {
                AssignHandle(control.Handle);
            }

            private void ControlAdded(object sender, ControlEventArgs e)
            {
                owner.WatchPixelChild(e.Control);
            }

            private void ControlDisposed(object sender, EventArgs e)
            {
                Detach();
                owner.pixelChildren.Remove(control);
            }

            internal void Detach()
            {
                control.HandleCreated -= HandleCreated;
                control.ControlAdded -= ControlAdded;
                control.Disposed -= ControlDisposed;
                ReleaseHandle();
            }

            protected override void WndProc(ref Message m)
            {
                // These notifications are dropped only while the owner is locked; otherwise they
                // pass through unchanged.
                if (owner.IsPixelLayoutLocked &&
                    (m.Msg == 0x02E2 || m.Msg == 0x02E3)) // WM_DPICHANGED_BEFOREPARENT, WM_DPICHANGED_AFTERPARENT
                {
                    m.Result = IntPtr.Zero;
                    return;
                }

                base.WndProc(ref m);
            }
        }

        protected override void OnDpiChanged(DpiChangedEventArgs e)
        {
            base.OnDpiChanged(e);
            // An already queued refresh absorbs further DPI changes.
            if (dpiRefreshQueued || IsDisposed || Disposing || !IsHandleCreated)
            {
                return;
            }

            dpiRefreshQueued = true;
            try
            {
                // The two nested BeginInvoke calls run the refresh two message-loop turns after
                // the DPI change.
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed || Disposing || !IsHandleCreated)
                    {
                        dpiRefreshQueued = false;
                        return;
                    }

                    try
                    {
                        BeginInvoke(new Action(() =>
                        {
                            // Cleared before the checks so a later DPI change can queue again even
                            // when this refresh is skipped.
                            dpiRefreshQueued = false;
                            if (IsDisposed || Disposing || !IsHandleCreated || !Visible)
                            {
                                return;
                            }
                            PrepareDpiFrame();
                            RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0004 | 0x0080 | 0x0100);
                        }));
                    }
                    catch (InvalidOperationException)
                    {
                        dpiRefreshQueued = false;
                    }
                }));
            }
            catch (InvalidOperationException)
            {
                // BeginInvoke throws when the handle cannot take the call; clearing the flag lets
                // later changes queue again.
                dpiRefreshQueued = false;
            }
        }

        protected override void SetVisibleCore(bool value)
        {
            // Hides, repeat shows and calls made during the first show take the plain path.
            if (!value || presented || presenting)
            {
                base.SetVisibleCore(value);
                return;
            }

            presenting = true;
            try
            {
                base.SetVisibleCore(true);
                if (IsDisposed || Disposing || !Visible)
                {
                    return;
                }

                // Paint every child control before the desktop composites the popup.
                // This prevents slow monitors from briefly exposing an empty panel.
                PrepareInitialFrame();
                if (IsDisposed || Disposing || !IsHandleCreated)
                {
                    return;
                }
                // Lays out again so any changes from PrepareInitialFrame apply before the forced
                // redraw.
                PerformLayout();
                RedrawWindow(Handle, IntPtr.Zero, IntPtr.Zero, 0x0001 | 0x0004 | 0x0080 | 0x0100);
                // Set before UpdateStyles so the reread CreateParams leaves out the composited
                // style.
                presented = true;

                // Windows forms have native/GDI regions, so WS_EX_COMPOSITED is useful only for the
                // very first paint. Clearing it lets normal mouse/text updates stay cheap afterward.
                UpdateStyles();

                // Here presented is true, so ShowWithoutActivation is false and this activates
                // only non-modal forms.
                if (!Modal && !ShowWithoutActivation)
                {
                    Activate();
                }
            }
            finally
            {
                // Cleared even after an early return or exception; presented then stays false, so
                // the next show retries this path.
                presenting = false;
            }
        }
    }
}
