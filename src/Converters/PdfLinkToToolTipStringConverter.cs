/*
 * Turns a PDF link into the text shown as its tooltip. It returns the link's own URI or file path;
 * failing that, the URI or file path of the link its destination points to; otherwise null. Only
 * one-way conversion is supported, and the constructor is protected, so callers use the shared
 * Instance.
 */
using System;
using System.Windows.Data;

namespace PdfiumLiteWPFExtensions.Converters
{
    public class PdfLinkToToolTipStringConverter : IValueConverter
    {
        protected PdfLinkToToolTipStringConverter() { }
        public object Convert(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            var pdfLink = (PdfiumLite.PdfLink)value;
            var path = this.GetActionPath(pdfLink);
            // Only a link with neither a URI nor a file-path action falls through to its
            // destination. A destination without a link keeps the result null.
            if(path == null)
            {
                if(pdfLink.Destination?.Link != null)
                {
                    path = this.GetActionPath(pdfLink.Destination.Link);
                }
            }
            return path;
        }
        /// <summary>
        /// Any other action type, or no action at all, yields null.
        /// </summary>
        private string GetActionPath(PdfiumLite.PdfLink link)
        {
            string path = null;
            if (link.Action is PdfiumLite.PdfUriAction uriAction)
            {
                path = uriAction.Uri;
            }
            else if (link.Action is PdfiumLite.PdfFilePathAction filePathAction)
            {
                path = filePathAction.FilePath;
            }
            return path;
        }
        public object ConvertBack(object value, Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotImplementedException(); 
        }
        public static PdfLinkToToolTipStringConverter Instance { get; } = new PdfLinkToToolTipStringConverter();
    }
}
