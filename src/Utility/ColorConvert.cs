/*
 * Packs a WPF Color into a Win32 0x00BBGGRR value, dropping alpha.
 */
using System.Windows.Media;

namespace PdfiumLiteWPFExtensions.Utility
{
    public static class ColorConvert
    {
        public static uint ToWin32(this Color color)
        {
            return color.R | ((uint)color.G << 8) | ((uint)color.B << 16);
        }
    }
}
