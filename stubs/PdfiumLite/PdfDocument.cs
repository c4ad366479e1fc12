// Stand-in for PdfiumLite (its maker's PDF engine, not to be had): the members that
// PdfiumLiteWPFExtensions calls, doing their work through the native pdfium.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security;
using static PdfiumLite.NativeMethods;

namespace PdfiumLite
{
    public enum PdfCacheOption
    {
        DefaultSub,
    }

    public sealed class PdfDocument
    {
        private readonly PdfPage[] _pages;

        private PdfDocument(IntPtr handle)
        {
            Handle = handle;
            _pages = new PdfPage[FPDF_GetPageCount(handle)];
            Pages = new PageList(this);
        }

        internal IntPtr Handle { get; }

        /// <summary>
        /// Throws an IOException that says why when pdfium refuses the file.
        /// </summary>
        public static PdfDocument OpenPdfDocument(string fileName, SecureString password, PdfCacheOption option)
        {
            EnsureInitialized();
            string plainPassword = null;
            if (password != null)
            {
                var buffer = Marshal.SecureStringToGlobalAllocUnicode(password);
                try { plainPassword = Marshal.PtrToStringUni(buffer); }
                finally { Marshal.ZeroFreeGlobalAllocUnicode(buffer); }
            }
            var handle = FPDF_LoadDocument(ToUtf8z(fileName), ToUtf8z(plainPassword));
            if (handle == IntPtr.Zero)
            {
                var reason = FPDF_GetLastError() switch
                {
                    2 => "the file was not found or could not be opened",
                    3 => "the file is not a PDF or is damaged",
                    4 => "a password is needed or the password is wrong",
                    5 => "its security scheme is not supported",
                    _ => "unknown error",
                };
                throw new IOException($"Cannot open '{fileName}': {reason}.");
            }
            return new PdfDocument(handle);
        }

        public int PagesCount => _pages.Length;

        /// <summary>
        /// A page is loaded when first asked for and stays loaded.
        /// </summary>
        public IReadOnlyList<PdfPage> Pages { get; }

        private sealed class PageList : IReadOnlyList<PdfPage>
        {
            private readonly PdfDocument _document;

            public PageList(PdfDocument document) => _document = document;

            public PdfPage this[int index] => _document._pages[index] ??= new PdfPage(_document, index);

            public int Count => _document._pages.Length;

            public IEnumerator<PdfPage> GetEnumerator()
            {
                for (var i = 0; i < Count; i++) yield return this[i];
            }

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }

    public enum PdfPageOrientation
    {
        Normal = 0,
    }

    [Flags]
    public enum PdfRenderFlags
    {
        ANNOT = 0x01,
        LCD_TEXT = 0x02,
        ReversedByteOrder = 0x10,
    }

    public sealed class PdfPage
    {
        private IReadOnlyList<PdfLink> _links;

        internal PdfPage(PdfDocument document, int index)
        {
            Document = document;
            Handle = FPDF_LoadPage(document.Handle, index);
            if (Handle == IntPtr.Zero) throw new IOException($"Cannot load page {index}: error {FPDF_GetLastError()}.");
            PointWidth = FPDF_GetPageWidth(Handle);
            PointHeight = FPDF_GetPageHeight(Handle);
        }

        internal PdfDocument Document { get; }
        internal IntPtr Handle { get; }

        public double PointWidth { get; }
        public double PointHeight { get; }

        public IReadOnlyList<PdfLink> Links => _links ??= ReadLinks();

        private IReadOnlyList<PdfLink> ReadLinks()
        {
            var links = new List<PdfLink>();
            var position = 0;
            while (FPDFLink_Enumerate(Handle, ref position, out var link))
            {
                links.Add(new PdfLink(this, link));
            }
            return links;
        }

        /// <summary>
        /// Draws the page into a Windows device context.
        /// </summary>
        public void Render(SafeHandle hdc, int startX, int startY, int sizeX, int sizeY, PdfPageOrientation orientation, PdfRenderFlags flags)
        {
            FPDF_RenderPage(hdc, Handle, startX, startY, sizeX, sizeY, (int)orientation, (int)flags);
        }

        /// <summary>
        /// Fills the whole bitmap with the background, then draws the page over it.
        /// </summary>
        public void Render(PdfBitmap bitmap, PdfPageOrientation orientation, PdfRenderFlags flags, Color background)
        {
            FPDFBitmap_FillRect(bitmap.Handle, 0, 0, bitmap.Width, bitmap.Height, background.Argb);
            FPDF_RenderPageBitmap(bitmap.Handle, Handle, 0, 0, bitmap.Width, bitmap.Height, (int)orientation, (int)flags);
        }

        public (int x, int y) TranslateToDevice(int startX, int startY, int sizeX, int sizeY, PdfPageOrientation orientation, double pageX, double pageY)
        {
            FPDF_PageToDevice(Handle, startX, startY, sizeX, sizeY, (int)orientation, pageX, pageY, out var x, out var y);
            return (x, y);
        }

        public (double x, double y) TranslateToPage(int startX, int startY, int sizeX, int sizeY, PdfPageOrientation orientation, int deviceX, int deviceY)
        {
            FPDF_DeviceToPage(Handle, startX, startY, sizeX, sizeY, (int)orientation, deviceX, deviceY, out var x, out var y);
            return (x, y);
        }
    }

    /// <summary>
    /// A rectangle in page points, from its lower left corner.
    /// </summary>
    public readonly struct PdfPageRectangle
    {
        public PdfPageRectangle(double x, double y, double width, double height)
        {
            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        public double X { get; }
        public double Y { get; }
        public double Width { get; }
        public double Height { get; }
    }

    public abstract class PdfPageElement
    {
        public PdfPageRectangle BoundsInPageCoord { get; protected set; }
    }

    public sealed class PdfLink : PdfPageElement
    {
        private readonly Lazy<PdfDestination> _destination;

        internal PdfLink(PdfPage page, IntPtr handle)
        {
            Handle = handle;
            FPDFLink_GetAnnotRect(handle, out var rect);
            BoundsInPageCoord = new PdfPageRectangle(rect.Left, rect.Bottom, rect.Right - rect.Left, rect.Top - rect.Bottom);

            var document = page.Document;
            var action = FPDFLink_GetAction(handle);
            var actionType = action == IntPtr.Zero ? 0 : FPDFAction_GetType(action);
            Action = action == IntPtr.Zero ? null : actionType switch
            {
                PDFACTION_URI => new PdfUriAction(ReadString((buffer, length) => FPDFAction_GetURIPath(document.Handle, action, buffer, length))),
                PDFACTION_REMOTEGOTO or PDFACTION_LAUNCH => new PdfFilePathAction(ReadString((buffer, length) => FPDFAction_GetFilePath(action, buffer, length))),
                _ => new PdfAction(),
            };

            // Worked out when first asked, so links that lead to each other do not recurse.
            _destination = new Lazy<PdfDestination>(() =>
            {
                // Only the link's own /Dest or a GoTo action; pdfium would also hand back a GoToR's /D, a page of another file.
                var dest = action == IntPtr.Zero ? FPDFLink_GetDest(document.Handle, handle)
                    : actionType == PDFACTION_GOTO ? FPDFAction_GetDest(document.Handle, action) : IntPtr.Zero;
                if (dest == IntPtr.Zero) return null;
                var pageIndex = FPDFDest_GetDestPageIndex(document.Handle, dest);
                return pageIndex < 0 ? null : new PdfDestination(document, pageIndex, dest);
            });
        }

        internal IntPtr Handle { get; }

        /// <summary>
        /// Null where the link has no action.
        /// </summary>
        public PdfAction Action { get; }

        /// <summary>
        /// Null unless the link leads to a place in this document.
        /// </summary>
        public PdfDestination Destination => _destination.Value;
    }

    public sealed class PdfDestination
    {
        private readonly Lazy<PdfLink> _link;

        internal PdfDestination(PdfDocument document, int pageIndex, IntPtr handle)
        {
            PageIndex = pageIndex;
            _link = new Lazy<PdfLink>(() =>
            {
                if (!FPDFDest_GetLocationInPage(handle, out var hasX, out var hasY, out _, out var x, out var y, out _) || !hasX || !hasY) return null;
                var page = document.Pages[pageIndex];
                var link = FPDFLink_GetLinkAtPoint(page.Handle, x, y);
                return link == IntPtr.Zero ? null : page.Links.FirstOrDefault(l => l.Handle == link);
            });
        }

        public int PageIndex { get; }

        /// <summary>
        /// The link that stands at the destination's point, or null.
        /// </summary>
        public PdfLink Link => _link.Value;
    }

    public class PdfAction
    {
        internal PdfAction() { }
    }

    public sealed class PdfUriAction : PdfAction
    {
        internal PdfUriAction(string uri) => Uri = uri;

        public string Uri { get; }
    }

    public sealed class PdfFilePathAction : PdfAction
    {
        internal PdfFilePathAction(string filePath) => FilePath = filePath;

        public string FilePath { get; }
    }

    /// <summary>
    /// Numbered as pdfium's FPDFBitmap_Gray, BGR, BGRx and BGRA.
    /// </summary>
    public enum PdfBitmapFormat
    {
        BitmapGrayFormat = 1,
        Bitmap24BitBGRFormat = 2,
        Bitmap32BitBGRRFormat = 3,
        Bitmap32BitBGRAFormat = 4,
    }

    /// <summary>
    /// A pdfium bitmap over a buffer that the caller owns and keeps alive.
    /// </summary>
    public sealed class PdfBitmap : IDisposable
    {
        public PdfBitmap(int width, int height, PdfBitmapFormat format, IntPtr firstScan, int stride)
        {
            EnsureInitialized();
            Width = width;
            Height = height;
            Handle = FPDFBitmap_CreateEx(width, height, (int)format, firstScan, stride);
        }

        internal IntPtr Handle { get; private set; }
        internal int Width { get; }
        internal int Height { get; }

        public void Dispose()
        {
            if (Handle == IntPtr.Zero) return;
            FPDFBitmap_Destroy(Handle);
            Handle = IntPtr.Zero;
        }
    }

    /// <summary>
    /// A fill colour as pdfium takes it: 0xAARRGGBB.
    /// </summary>
    public readonly struct Color
    {
        internal Color(uint argb) => Argb = argb;

        internal uint Argb { get; }
    }

    public static class Colors
    {
        public static Color White { get; } = new Color(0xFFFFFFFF);
        public static Color Transparent { get; } = new Color(0x00FFFFFF);
    }
}
