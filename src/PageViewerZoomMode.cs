/*
 * Zoom choices for a page viewer: a custom factor, fit to width, fit to height, or best fit.
 */
namespace PdfiumLiteWPFExtensions
{
	public enum PageViewerZoomMode
	{
		Custom = 0,
		FitWidth = 1,
		FitHeight = 2,
		BestFit = 3,
	}
}
