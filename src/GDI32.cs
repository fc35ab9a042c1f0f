/*
 * Declares the gdi32.dll calls for copying pixels from a device context into a bitmap, and the
 * BitBlt raster operation used with them. Under Win32, a capture creates a compatible memory DC
 * and bitmap, selects the bitmap into the DC, BitBlts into it, and then deletes both.
 */
using System;
using System.Runtime.InteropServices;

namespace UIRobotCore
{
    /// <summary>
    /// Windows' gdi32.dll: device contexts and bitmaps for screenshots.
    /// </summary>
    public static class GDI32
    {
        [DllImport("gdi32.dll")]
        public static extern bool BitBlt(IntPtr hdc, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, int dwRop);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        /// <summary>
        /// Win32 expects a bitmap to be selected out of its DC before DeleteObject frees it.
        /// </summary>
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);
    }

    /// <summary>
    /// The raster operations of BitBlt.
    /// </summary>
    public enum TernaryRasterOperations : uint
    {
        SRCCOPY = 0x00CC0020
    }
}
