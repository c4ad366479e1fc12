/*
 * Page rotation in quarter turns, valued 0 to 3 for 0 to 270 degrees.
 */
namespace PdfiumLiteWPFExtensions
{
	public enum PageOrientation
	{
		Normal = 0,
		Rotate90 = 1,
		Rotate180 = 2,
		Rotate270 = 3,
	}
}
