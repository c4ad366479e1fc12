using System.Windows;
using System.Windows.Controls.Primitives;

namespace PdfiumLiteWPFExtensions
{
	/// <summary>
	/// Handler for ChildenChangedEventArgs; the name is used exactly as declared.
	/// </summary>
	public delegate void ChildenChangedEventHandler(object sender, ChildenChangedEventArgs e);
}
