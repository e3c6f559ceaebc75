using System;
using System.Runtime.InteropServices;

namespace VelleTix.utils
{
    /// <summary>The user32 calls behind dragging a borderless window by its header.</summary>
    internal static class Win32ApiHelper
    {
        [DllImport("user32.dll")]
        internal static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        internal static extern IntPtr SendMessage(IntPtr window, int message, int wParam, int lParam);
    }
}
