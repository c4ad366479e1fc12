/*
 * Contract for reading a width, a height or a whole Size out of an arbitrary object.
 */
using System.Windows;

namespace PdfiumLiteWPFExtensions
{
	public interface ISizeGetter
	{
		public double GetWidth(object value);
		public double GetHeight(object value);
		public Size GetSize(object value);
	}
}
