/*
 * Wraps one MemorySection as a GDI drawing surface. The constructor creates a memory device
 * context compatible with the screen and a top-down DIB section whose pixels sit at the section's
 * offset in the shared mapping, then selects the DIB into that context. Render lets a caller draw
 * into the context and then wraps the same memory as a WPF BitmapSource. On Dispose the allocating
 * RenderMemorySectionsManager is notified. The selection, the DIB and both device contexts are
 * disposed in reverse order of creation, on Dispose and also from the finalizer.
 */
using VELBELIO.Shared;
using VELBELIO.Shared.Win32;
using PdfiumLiteWPFExtensions.MemorySections;
using System;
using System.Runtime.InteropServices;
using System.Windows.Media.Imaging;

namespace PdfiumLiteWPFExtensions.RenderMemorySections
{
    /*For rendering in memory instantly. */
    //https://learn.microsoft.com/en-us/archive/msdn-magazine/2014/june/windows-with-c-writing-high-performance-image-viewer-for-net-windows-apps
    public class RenderMemorySection : IDisposable
    {
        internal RenderMemorySection(RenderMemorySectionsManager renderSectionsManager, int widthPixels, int heightPixels,  System.Windows.Media.PixelFormat pixelFormat, MemorySection memorySection)
        {
            this._renderSectionsManager = renderSectionsManager;
            this.WidthPixels = widthPixels;
            this.HeightPixels = heightPixels;
            this.PixelFormat = pixelFormat;
            this.MemorySection = memorySection;
            // GetDC with a zero window handle gets the screen DC, which serves here only as the
            // template for the compatible memory DC.
            this._dc = SafeDC.GetDC(IntPtr.Zero);
            this._memDC = SafeDC.CreateCompatibleDC(this._dc);
            // A negative biHeight makes the DIB top-down, with row 0 at the top, matching the row
            // order read back in Render. BI.RGB means uncompressed pixels, and biBitCount is taken
            // from the WPF pixel format.
            var info = new BITMAPINFO()
            {
                bmiHeader = new BITMAPINFOHEADER()
                {
                    biSize = Marshal.SizeOf<BITMAPINFOHEADER>(),
                    biWidth = widthPixels,
                    biHeight = -heightPixels,
                    biPlanes = 1,
                    biBitCount = (short)pixelFormat.BitsPerPixel,
                    biCompression = BI.RGB,
                    biSizeImage = 0,
                    biXPelsPerMeter = 0,
                    biYPelsPerMeter = 0,
                    biClrUsed = 0,
                    biClrImportant = 0
                }
            };
            // The bits are placed inside the mapping at the section's offset rather than in memory
            // GDI allocates. CreateDIBSection requires that offset to be a multiple of 4 bytes.
            this._dibSection = SafeNativeMethods.CreateDIBSection(this._memDC, ref info, 0, out _, this.MemorySection.Handle.DangerousGetHandle(), (uint)this.MemorySection.Offset);
            // Drawing on _memDC lands in the section's memory only while the DIB is selected. The
            // returned disposable is kept and disposed first, before the bitmap and the DCs.
            this._selectedDibSectionDisposable = SafeNativeMethods.SelectObject(this._memDC, this._dibSection);
        }

        /// <summary>
        /// The caller draws through the memory DC. The same bytes are then read as a BitmapSource,
        /// using the row stride computed from the width and bit depth, at the section's offset in
        /// the mapping.
        /// </summary>
        public BitmapSource Render(Action<SafeDC> render)
        {
            if (render == null) throw new ArgumentNullException(nameof(render));
            render(this._memDC);
            var stride = ImageUtils.GetStride(this.WidthPixels, this.PixelFormat.BitsPerPixel);
            var source = System.Windows.Interop.Imaging.CreateBitmapSourceFromMemorySection(
                this.MemorySection.Handle.DangerousGetHandle(),
                this.WidthPixels,
                this.HeightPixels,
                this.PixelFormat,
                stride,
                this.MemorySection.Offset);
            return source;
        }

        public int WidthPixels { get; }
        public int HeightPixels { get; }
        public System.Windows.Media.PixelFormat PixelFormat { get; }

        private void DetachFromManager()
        {
            this._renderSectionsManager = null;
        }

        #region Dispose Pattern

        internal MemorySection MemorySection { get; }

        /// <summary>
        /// When called from the finalizer (disposing false), the manager is not touched, because it
        /// may already have been finalized. The native GDI objects are released on both paths.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!this._disposedValue)
            {
                if (disposing)
                {
                    this._renderSectionsManager.Release(this);
                    this.DetachFromManager();
                }
                this._selectedDibSectionDisposable.Dispose();
                this._dibSection.Dispose();
                this._memDC.Dispose();
                this._dc.Dispose();

                this._disposedValue = true;
            }
        }

        ~RenderMemorySection()
        {
            this.Dispose(disposing: false);
        }

        public void Dispose()
        {
            this.Dispose(disposing: true);
            GC.SuppressFinalize(this);
        }

        #endregion

        private RenderMemorySectionsManager _renderSectionsManager;
        private SafeDC _dc;
        private SafeDC _memDC;
        private SafeBitmap _dibSection;
        private IDisposable _selectedDibSectionDisposable;
        private bool _disposedValue = false;
    }
}
