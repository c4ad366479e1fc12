/*
 * Routed event data carrying a new viewport size; the constructor sets no routed event.
 */
using System.Windows;

namespace PdfiumLiteWPFExtensions
{
    public class ViewportPreparedEventArgs : RoutedEventArgs
    {
        public ViewportPreparedEventArgs(Size newSize)
        {
            NewSize = newSize;
        }

        public Size NewSize { get; }
    }
}
