// Stand-in for the device contexts and bitmaps of Windows' gdi32.dll (and user32's GetWindowDC and
// ReleaseDC) under Mono on Linux, as screenshots use them: a window DC is the screen at the window's
// place, a memory DC draws into the bitmap selected into it, and a bitmap's handle is the GpBitmap*
// of a real Bitmap, which is what Mono's Image.FromHbitmap reads. Any other HDC is the GpGraphics*
// that libgdiplus's Graphics.GetHdc gives: as a source it is the screen (Graphics.FromHwnd(0)), as a
// destination the pixels are drawn into it.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Win32Stub
{
    internal static class Gdi
    {
        private sealed class DC
        {
            public Point Origin;
            public bool Memory;
            public IntPtr Bitmap;
        }

        /// <summary>
        /// The bitmap that a new memory DC holds, as Windows' 1x1 stock bitmap.
        /// </summary>
        private static readonly IntPtr StockBitmap = new IntPtr(0x0185000F);

        private static readonly Dictionary<IntPtr, DC> DCs = new Dictionary<IntPtr, DC>();
        private static readonly Dictionary<IntPtr, Bitmap> Bitmaps = new Dictionary<IntPtr, Bitmap>();
        private static int _nextDC = 0x2000;
        private static readonly FieldInfo NativeObject = typeof(Image).GetField("nativeObject", BindingFlags.NonPublic | BindingFlags.Instance);

        [DllImport("gdiplus")]
        private static extern int GdipGetDC(IntPtr graphics, out IntPtr hdc);

        [DllImport("gdiplus")]
        private static extern int GdipReleaseDC(IntPtr graphics, IntPtr hdc);

        [DllImport("gdiplus")]
        private static extern int GdipDrawImageRectI(IntPtr graphics, IntPtr image, int x, int y, int width, int height);

        private static IntPtr NewDC(DC dc)
        {
            lock (DCs)
            {
                IntPtr hdc = (IntPtr)(_nextDC += 4);
                DCs[hdc] = dc;
                return hdc;
            }
        }

        private static DC DCOf(IntPtr hdc)
        {
            lock (DCs)
            {
                DC dc;
                return DCs.TryGetValue(hdc, out dc) ? dc : null;
            }
        }

        internal static IntPtr GetWindowDC(IntPtr hWnd)
        {
            Rectangle? rect = Windows.GetWindowRect(hWnd);
            return rect == null ? IntPtr.Zero : NewDC(new DC { Origin = rect.Value.Location });
        }

        internal static IntPtr CreateCompatibleDC()
        {
            return NewDC(new DC { Memory = true, Bitmap = StockBitmap });
        }

        internal static IntPtr CreateCompatibleBitmap(int width, int height)
        {
            Bitmap bitmap = new Bitmap(width, height);
            IntPtr handle = (IntPtr)NativeObject.GetValue(bitmap);
            lock (DCs)
            {
                Bitmaps[handle] = bitmap;
            }
            return handle;
        }

        /// <summary>
        /// Selects a bitmap into a memory DC; answers the one it held.
        /// </summary>
        internal static IntPtr SelectObject(IntPtr hdc, IntPtr bitmap)
        {
            DC dc = DCOf(hdc);
            if (dc == null || !dc.Memory)
            {
                return IntPtr.Zero;
            }
            IntPtr previous = dc.Bitmap;
            dc.Bitmap = bitmap;
            return previous;
        }

        /// <summary>
        /// Copies the screen pixels of the source rectangle to the destination.
        /// </summary>
        internal static bool BitBlt(IntPtr hdc, int x, int y, int width, int height, IntPtr hdcSrc, int xSrc, int ySrc)
        {
            DC source = DCOf(hdcSrc);
            DC destination = DCOf(hdc);
            if (source != null && source.Memory)
            {
                return false;
            }
            Point origin = source == null ? Point.Empty : source.Origin;
            Point from = new Point(origin.X + xSrc, origin.Y + ySrc);
            if (destination != null)
            {
                Bitmap bitmap;
                lock (DCs)
                {
                    Bitmaps.TryGetValue(destination.Bitmap, out bitmap);
                }
                if (bitmap == null)
                {
                    return false;
                }
                using (Graphics g = Graphics.FromImage(bitmap))
                {
                    g.CopyFromScreen(from, new Point(x, y), new Size(width, height));
                }
                return true;
            }
            using (Bitmap shot = new Bitmap(width, height))
            {
                using (Graphics g = Graphics.FromImage(shot))
                {
                    g.CopyFromScreen(from, Point.Empty, shot.Size);
                }
                IntPtr busy;
                GdipReleaseDC(hdc, hdc);
                GdipDrawImageRectI(hdc, (IntPtr)NativeObject.GetValue(shot), x, y, width, height);
                GdipGetDC(hdc, out busy);
            }
            return true;
        }

        internal static bool DeleteDC(IntPtr hdc)
        {
            lock (DCs)
            {
                return DCs.Remove(hdc);
            }
        }

        internal static bool DeleteObject(IntPtr handle)
        {
            Bitmap bitmap;
            lock (DCs)
            {
                if (!Bitmaps.TryGetValue(handle, out bitmap))
                {
                    return false;
                }
                Bitmaps.Remove(handle);
            }
            bitmap.Dispose();
            return true;
        }
    }
}
