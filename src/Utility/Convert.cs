/*
 * Converts lengths between PDF points (72 per inch), WPF DIPs (96 per inch) and device pixels at a
 * given DPI by going through inches. Every result passing through an int cast is truncated toward
 * zero, which drops fractional units; only the pixel-to-DIP direction keeps fractions.
 */
using System;

namespace PdfiumLiteWPFExtensions.Utility
{
	// https://github.com/SixLabors/Fonts/blob/94f61908a16d1c6f0a0c6ff2c21428b15326ff95/src/SixLabors.Fonts/Units.cs#L11
	/// <summary>
	/// PDF point, WPF DIP(Device Independent Pixel), Screen pixel converter
	/// </summary>
	internal static class Convert
	{
		public static int PointToPixel(double pt, double dpi) => (int)(pt / 72 * dpi);
		public static (int pixelX, int pixelY) PointsToPixels(double x, double y, double dpiX, double dpiY) => (PointToPixel(x, dpiX), PointToPixel(y, dpiY));
		/// <summary>
		/// Routing through PointToPixel at 96 DPI truncates the result, so 10 pt gives 13.33 and
		/// returns 13.
		/// </summary>
		public static double PointToDip(double pt) => PointToPixel(pt, 96);
		/// <summary>
		/// The returned pair holds whole DIPs because PointsToPixels truncates each axis.
		/// </summary>
		public static (double width, double height) PointsToDips(double x, double y) => PointsToPixels(x, y, 96, 96);

		public static int DipToPoint(double v) => (int)(v / 96 * 72);
		public static (int ptX, int ptY) DipToPoints(double x, double y) => (DipToPoint(x), DipToPoint(y));
		/// <summary>
		/// Example: 100 DIP at 144 DPI is 150 px, while 101 DIP gives 151.5, which truncates to
		/// 151.
		/// </summary>
		public static int DipToPixel(double v, double dpi) => (int)(v / 96 * dpi);
		public static (int pixelX, int pixelY) DipToPixels(double x, double y, double dpiX, double dpiY) => (DipToPixel(x, dpiX), DipToPixel(y, dpiY));

		/// <summary>
		/// No truncation here: 151 px at 144 DPI gives about 100.67 DIP.
		/// </summary>
		public static double PixelToDip(int px, double dpi) => px * 96 / dpi;
		public static (double X, double Y) PixelsToDips(int x, int y, double dpiX, double dpiY) => (PixelToDip(x, dpiX), PixelToDip(y, dpiY));
	}
}
