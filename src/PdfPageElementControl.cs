/*
 * Base for controls placed on a page at a client-coordinate Location, which PdfPageControl
 * arranges.
 */
using System.Windows;
using System.Windows.Controls;
using PdfiumLite;

namespace PdfiumLiteWPFExtensions
{
    public abstract class PdfPageElementControl : Control
    {
        public abstract Point Location { get; }
    }
}
