namespace PdfiumLiteWPFExtensions
{
	/// <summary>
	/// Handler for ChildrenChangedEventArgs.
	/// </summary>
	public delegate void ChildrenChangedEventHandler(object sender, ChildrenChangedEventArgs e);
}
