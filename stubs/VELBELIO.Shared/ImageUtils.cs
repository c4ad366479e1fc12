// Stand-in for VELBELIO.Shared (its maker's library, not to be had): only what
// PdfiumLiteWPFExtensions calls.
namespace VELBELIO.Shared
{
    public static class ImageUtils
    {
        /// <summary>
        /// Bytes of one row, padded to a whole DWORD as a DIB section lays it out.
        /// </summary>
        public static int GetStride(int widthPixels, int bitsPerPixel) => (widthPixels * bitsPerPixel + 31) / 32 * 4;
    }
}
