using System;
using System.Drawing;

namespace VelleTix.utils
{
    /// <summary>Scale factors against 96 DPI, for the screen and for one window.</summary>
    internal static class UiDpi
    {
        private static float? factor;

        internal static float Factor { get { return factor ?? (factor = FactorFor(IntPtr.Zero)).Value; } }

        internal static float FactorFor(IntPtr window)
        {
            try { using (Graphics g = Graphics.FromHwnd(window)) return Math.Max(1f, g.DpiX / 96f); }
            catch (Exception) { return 1f; }
        }
    }
}
