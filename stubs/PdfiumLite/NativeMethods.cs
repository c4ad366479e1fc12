// Stand-in for PdfiumLite (its maker's PDF engine, not to be had): the calls into the native
// pdfium that the stand-in hands its work on to.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace PdfiumLite
{
    internal static class NativeMethods
    {
        private const string Pdfium = "pdfium";

        private static bool _initialized;

        /// <summary>
        /// Loads pdfium.dll from the folder for the process's architecture, where the package put
        /// it beside a .NET Framework program, and initializes the library once. Elsewhere the
        /// system finds pdfium.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (_initialized) return;
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
                var folder = RuntimeInformation.ProcessArchitecture switch
                {
                    Architecture.X86 => "x86",
                    Architecture.X64 => "x64",
                    Architecture.Arm64 => "arm64",
                    _ => null,
                };
                var path = folder == null ? null : Path.Combine(AppContext.BaseDirectory, folder, "pdfium.dll");
                if (path != null && File.Exists(path)) LoadLibrary(path);
            }
            FPDF_InitLibrary();
            _initialized = true;
        }

        /// <summary>
        /// Reads a NUL-terminated string that pdfium writes into a caller's buffer, asking first
        /// for its length in bytes.
        /// </summary>
        public static string ReadString(Func<byte[], uint, uint> read)
        {
            var length = read(null, 0);
            if (length <= 1) return null;
            var buffer = new byte[length];
            read(buffer, length);
            return Encoding.UTF8.GetString(buffer, 0, (int)length - 1);
        }

        public static byte[] ToUtf8z(string value) => value == null ? null : Encoding.UTF8.GetBytes(value + "\0");

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern IntPtr LoadLibrary(string fileName);

        [DllImport(Pdfium)] private static extern void FPDF_InitLibrary();
        [DllImport(Pdfium)] public static extern IntPtr FPDF_LoadDocument(byte[] filePath, byte[] password);
        [DllImport(Pdfium)] public static extern uint FPDF_GetLastError();
        [DllImport(Pdfium)] public static extern int FPDF_GetPageCount(IntPtr document);
        [DllImport(Pdfium)] public static extern IntPtr FPDF_LoadPage(IntPtr document, int pageIndex);
        [DllImport(Pdfium)] public static extern double FPDF_GetPageWidth(IntPtr page);
        [DllImport(Pdfium)] public static extern double FPDF_GetPageHeight(IntPtr page);

        [DllImport(Pdfium)] public static extern void FPDF_RenderPage(SafeHandle dc, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport(Pdfium)] public static extern void FPDF_RenderPageBitmap(IntPtr bitmap, IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);
        [DllImport(Pdfium)] public static extern bool FPDF_PageToDevice(IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, double pageX, double pageY, out int deviceX, out int deviceY);
        [DllImport(Pdfium)] public static extern bool FPDF_DeviceToPage(IntPtr page, int startX, int startY, int sizeX, int sizeY, int rotate, int deviceX, int deviceY, out double pageX, out double pageY);

        [DllImport(Pdfium)] public static extern IntPtr FPDFBitmap_CreateEx(int width, int height, int format, IntPtr firstScan, int stride);
        [DllImport(Pdfium)] public static extern void FPDFBitmap_FillRect(IntPtr bitmap, int left, int top, int width, int height, uint color);
        [DllImport(Pdfium)] public static extern void FPDFBitmap_Destroy(IntPtr bitmap);

        [DllImport(Pdfium)] public static extern bool FPDFLink_Enumerate(IntPtr page, ref int startPos, out IntPtr link);
        [DllImport(Pdfium)] public static extern bool FPDFLink_GetAnnotRect(IntPtr link, out FS_RECTF rect);
        [DllImport(Pdfium)] public static extern IntPtr FPDFLink_GetAction(IntPtr link);
        [DllImport(Pdfium)] public static extern IntPtr FPDFLink_GetDest(IntPtr document, IntPtr link);
        [DllImport(Pdfium)] public static extern IntPtr FPDFLink_GetLinkAtPoint(IntPtr page, double x, double y);
        [DllImport(Pdfium)] public static extern uint FPDFAction_GetType(IntPtr action);
        [DllImport(Pdfium)] public static extern IntPtr FPDFAction_GetDest(IntPtr document, IntPtr action);
        [DllImport(Pdfium)] public static extern uint FPDFAction_GetURIPath(IntPtr document, IntPtr action, byte[] buffer, uint length);
        [DllImport(Pdfium)] public static extern uint FPDFAction_GetFilePath(IntPtr action, byte[] buffer, uint length);
        [DllImport(Pdfium)] public static extern int FPDFDest_GetDestPageIndex(IntPtr document, IntPtr dest);
        [DllImport(Pdfium)] public static extern bool FPDFDest_GetLocationInPage(IntPtr dest, out bool hasX, out bool hasY, out bool hasZoom, out float x, out float y, out float zoom);

        public const uint PDFACTION_GOTO = 1;
        public const uint PDFACTION_REMOTEGOTO = 2;
        public const uint PDFACTION_URI = 3;
        public const uint PDFACTION_LAUNCH = 4;

        [StructLayout(LayoutKind.Sequential)]
        public struct FS_RECTF
        {
            public float Left;
            public float Top;
            public float Right;
            public float Bottom;
        }
    }
}
