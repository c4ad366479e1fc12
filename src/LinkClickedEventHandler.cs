/*
 * Delegate signature for handlers that receive LinkClickedEventArgs.
 */
namespace PdfiumLiteWPFExtensions
{
	public delegate void LinkClickedEventHandler(object sender, LinkClickedEventArgs e);
}
