// Stand-in for VELBELIO.Shared.Win32 (its maker's library, not to be had): the GDI calls that
// PdfiumLiteWPFExtensions makes, as plain P/Invoke into gdi32 and user32 (Windows only).
using System;
using System.Runtime.InteropServices;

namespace VELBELIO.Shared.Win32
{
    public sealed class SafeDC : SafeHandle
    {
        private IntPtr _hwnd;
        private bool _fromGetDC;

        private SafeDC() : base(IntPtr.Zero, true) { }

        public override bool IsInvalid => handle == IntPtr.Zero;

        /// <summary>
        /// The device context of a window, or of the screen for IntPtr.Zero; released with ReleaseDC.
        /// </summary>
        public static SafeDC GetDC(IntPtr hwnd)
        {
            var dc = NativeMethods.GetDC(hwnd);
            dc._hwnd = hwnd;
            dc._fromGetDC = true;
            return dc;
        }

        /// <summary>
        /// A memory device context like the given one; deleted with DeleteDC.
        /// </summary>
        public static SafeDC CreateCompatibleDC(SafeDC dc) => NativeMethods.CreateCompatibleDC(dc);

        protected override bool ReleaseHandle()
        {
            return _fromGetDC ? NativeMethods.ReleaseDC(_hwnd, handle) != 0 : NativeMethods.DeleteDC(handle);
        }
    }

    /// <summary>
    /// A GDI object, deleted with DeleteObject.
    /// </summary>
    public abstract class SafeGdiObject : SafeHandle
    {
        protected SafeGdiObject() : base(IntPtr.Zero, true) { }

        public override bool IsInvalid => handle == IntPtr.Zero;

        protected override bool ReleaseHandle() => NativeMethods.DeleteObject(handle);
    }

    public sealed class SafeBitmap : SafeGdiObject { }

    public sealed class SafeBrush : SafeGdiObject { }

    public sealed class SafeRegion : SafeGdiObject { }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;

        public RECT(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }
    }

    public enum BI : uint
    {
        RGB = 0,
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFOHEADER
    {
        public int biSize;
        public int biWidth;
        public int biHeight;
        public short biPlanes;
        public short biBitCount;
        public BI biCompression;
        public uint biSizeImage;
        public int biXPelsPerMeter;
        public int biYPelsPerMeter;
        public uint biClrUsed;
        public uint biClrImportant;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct BITMAPINFO
    {
        public BITMAPINFOHEADER bmiHeader;
    }

    public static class SafeNativeMethods
    {
        [DllImport("gdi32.dll")]
        public static extern SafeBrush CreateSolidBrush(uint colorref);

        [DllImport("user32.dll")]
        public static extern int FillRect(SafeDC hdc, ref RECT rect, SafeBrush brush);

        [DllImport("gdi32.dll")]
        public static extern SafeRegion CreateRectRgn(int left, int top, int right, int bottom);

        [DllImport("gdi32.dll")]
        public static extern SafeBitmap CreateDIBSection(SafeDC hdc, ref BITMAPINFO bitmapInfo, uint usage, out IntPtr bits, IntPtr section, uint offset);

        /// <summary>
        /// Selects the object into the device context; disposing the result selects the object
        /// that was there before back into it.
        /// </summary>
        public static IDisposable SelectObject(SafeDC hdc, SafeHandle obj)
        {
            return new Selection(hdc, NativeMethods.SelectObject(hdc, obj));
        }

        private sealed class Selection : IDisposable
        {
            private readonly SafeDC _hdc;
            private IntPtr _previous;

            public Selection(SafeDC hdc, IntPtr previous)
            {
                _hdc = hdc;
                _previous = previous;
            }

            public void Dispose()
            {
                if (_previous == IntPtr.Zero) return;
                NativeMethods.SelectObject(_hdc, _previous);
                _previous = IntPtr.Zero;
            }
        }
    }

    internal static class NativeMethods
    {
        [DllImport("user32.dll")]
        public static extern SafeDC GetDC(IntPtr hwnd);

        [DllImport("user32.dll")]
        public static extern int ReleaseDC(IntPtr hwnd, IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern SafeDC CreateCompatibleDC(SafeDC hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteDC(IntPtr hdc);

        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr obj);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(SafeDC hdc, SafeHandle obj);

        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(SafeDC hdc, IntPtr obj);
    }
}
