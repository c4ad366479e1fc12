/*
 * Lets a PdfPage render straight into a WPF WriteableBitmap. UseAsPdfBitmap locks the bitmap and
 * wraps its back buffer, pixel size, stride and mapped format in a PdfBitmap; the returned holder
 * releases the lock on Dispose. Render builds on that. It sizes a new WriteableBitmap from the
 * page's point size, the DPI and the zoom, then renders the page into the locked buffer inside a
 * using block. Only after that block ends does it freeze the result, because the buffer stays
 * locked until the holder is disposed.
 */
using VELBELIO.Shared;
using VELBELIO.Shared.Win32;
using PdfiumLite;
using PdfiumLiteWPFExtensions.Utility;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace PdfiumLiteWPFExtensions
{
    public static class Extensions
    {
        /// <summary>
        /// Pairs a locked WriteableBitmap with the PdfBitmap over its back buffer. Disposing it is
        /// the step that marks the pixels as written and releases the lock, and a holder finalized
        /// without Dispose throws from its finalizer.
        /// </summary>
        public sealed class PdfBitmapFromWriteableBitmapHolder: IDisposable
        {
            private readonly WriteableBitmap _lockedSrcBitmap;
            internal PdfBitmapFromWriteableBitmapHolder(PdfBitmap pdfBitmap, WriteableBitmap lockedSrcBitmap)
            {
                Bitmap = pdfBitmap ?? throw new ArgumentNullException(nameof(pdfBitmap));
                _lockedSrcBitmap = lockedSrcBitmap ?? throw new ArgumentNullException(nameof(lockedSrcBitmap));
            }

            public PdfBitmap Bitmap { get; }

            /// <summary>
            /// Marks the whole bitmap as changed so WPF takes the new back buffer contents on
            /// unlock. WPF accepts AddDirtyRect only while the bitmap is locked, so this must run
            /// before Unlock.
            /// </summary>
            private void SetDirtyRect()
            {
                _lockedSrcBitmap.AddDirtyRect(
                    new Int32Rect(
                        0, 0,
                        _lockedSrcBitmap.PixelWidth,
                        _lockedSrcBitmap.PixelHeight));
            }

            private bool _disposedValue;
            private void Dispose(bool disposing)
            {
                // The flag makes repeated Dispose calls do nothing, so the bitmap is unlocked at
                // most once.
                if(!_disposedValue)
                {
                    if (disposing)
                    {
                        SetDirtyRect();
                        _lockedSrcBitmap.Unlock();                        
                        Bitmap.Dispose();
                    }
                    _disposedValue = true;
                }
            }

            ~PdfBitmapFromWriteableBitmapHolder()
            {
                if (!_disposedValue)
                {
                    throw new Exception("PdfBitmapFromWriteableBitmapHolder should be disposed after use!");
                }
            }
            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }
        }

        public static PdfBitmapFromWriteableBitmapHolder UseAsPdfBitmap(this WriteableBitmap bitmap)
        {
            // The lock is held until the returned holder is disposed, so callers wrap it in using
            // as Render does.
            bitmap.Lock();
            return new PdfBitmapFromWriteableBitmapHolder(new PdfBitmap(
                bitmap.PixelWidth,
                bitmap.PixelHeight,
                bitmap.Format.ToPdfBitmapFormat(),
                bitmap.BackBuffer,
                bitmap.BackBufferStride), bitmap);
        }

        /// <summary>
        /// Maps the four WPF pixel formats that have a matching PdfBitmapFormat; every other
        /// format, Pbgra32 included, throws NotSupportedException.
        /// </summary>
        private static PdfBitmapFormat ToPdfBitmapFormat(this PixelFormat format)
        {
            if (format == PixelFormats.Bgr24) return PdfBitmapFormat.Bitmap24BitBGRFormat;
            if (format == PixelFormats.Bgra32) return PdfBitmapFormat.Bitmap32BitBGRAFormat;
            if (format == PixelFormats.Bgr32) return PdfBitmapFormat.Bitmap32BitBGRRFormat;
            if (format == PixelFormats.Gray8) return PdfBitmapFormat.BitmapGrayFormat;
            throw new NotSupportedException($"Pixel format {format} is not supported!");
        }

        /// <summary>
        /// Convenience overload that always renders into Bgra32.
        /// </summary>
        public static BitmapSource Render(this PdfPage page, double dpiX, double dpiY, double zoomFactor = 1.0, PdfPageOrientation rotate = PdfPageOrientation.Normal, PdfRenderFlags flags = PdfRenderFlags.LCD_TEXT, Brush backgroundBrush = null)
        {
            return Render(page, dpiX, dpiY, zoomFactor, rotate, flags, PixelFormats.Bgra32, backgroundBrush);
        }

        public static BitmapSource Render(this PdfPage page, double dpiX, double dpiY, double zoomFactor, PdfPageOrientation rotate, PdfRenderFlags flags, PixelFormat pixelFormat, Brush backgroundBrush = null)
        {
            if (zoomFactor <= 0) throw new ArgumentOutOfRangeException(nameof(zoomFactor), "Zoom factor should be greater than zero!");

            // Only a brush that Equals Brushes.Transparent switches to a transparent background;
            // any other brush, whatever its color, still gives white.
            PdfiumLite.Color backgroundColor = PdfiumLite.Colors.White;

            if (backgroundBrush != null && backgroundBrush.Equals(Brushes.Transparent))
            {
                backgroundColor = PdfiumLite.Colors.Transparent;
            }            

            var xPixel = Utility.Convert.PointToPixel(page.PointWidth, dpiX);
            var yPixel = Utility.Convert.PointToPixel(page.PointHeight, dpiY);

            // Each side is truncated to whole pixels and raised to at least 1, because a
            // WriteableBitmap cannot have a zero size; for example 0.4 pixels becomes 1 and 612.9
            // becomes 612.
            var bitmap = new WriteableBitmap(
                Math.Max((int)(xPixel * zoomFactor), 1),
                Math.Max((int)(yPixel * zoomFactor), 1),
                dpiX,
                dpiY,
                pixelFormat,
                null);
            // Disposing the holder right after rendering marks the buffer dirty and unlocks it.
            // This must happen before Freeze, since a frozen bitmap can no longer be unlocked or
            // marked dirty.
            using (var bitmapAsPdf = bitmap.UseAsPdfBitmap())
            {
                page.Render(bitmapAsPdf.Bitmap, rotate, flags, backgroundColor);
            }

            // Freezing makes the returned bitmap read-only and usable from other threads; the
            // CanFreeze check skips bitmaps that cannot be frozen.
            if (!bitmap.IsFrozen && bitmap.CanFreeze)
            {
                bitmap.Freeze();
            }
                        
            return bitmap;
        }       
    }
}
