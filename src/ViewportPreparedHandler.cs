/*
 * Delegate signature for ViewportPrepared handlers, whose event args carry the viewport's new
 * size.
 */
namespace PdfiumLiteWPFExtensions
{
	public delegate void ViewportPreparedHandler(object sender, ViewportPreparedEventArgs e);
}
