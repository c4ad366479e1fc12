using System.Windows;
using System.Windows.Controls.Primitives;

namespace PdfiumLiteWPFExtensions
{
	/// <summary>
	/// Handler for ChildrenChangedEventArgs.
	/// </summary>
	public delegate void ChildrenChangedEventHandler(object sender, ChildrenChangedEventArgs e);
}
