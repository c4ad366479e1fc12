/*
 * Gives a PdfPage's width and height in DIPs, converted from points, through one shared instance.
 * Each method casts its argument to PdfPage, so any other type throws InvalidCastException.
 */
using System.Windows;
using PdfiumLite;
using PdfiumLiteWPFExtensions.Utility;

namespace PdfiumLiteWPFExtensions
{
    public class PdfPageSizeGetter : ISizeGetter
    {
        public static PdfPageSizeGetter Instance { get; } = new PdfPageSizeGetter();

        protected PdfPageSizeGetter()
        {
        }

        public double GetWidth(object value)
        {
            return Convert.PointToDip(((PdfPage)value).PointWidth);
        }

        public double GetHeight(object value)
        {
            return Convert.PointToDip(((PdfPage)value).PointHeight);
        }

        public Size GetSize(object value)
        {
            var page = (PdfPage)value;
            return new Size(GetWidth(page), GetHeight(page));
        }
    }
}
