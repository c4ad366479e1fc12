/*
 * Presents a PdfDocument as a WPF paginated document for printing. Each GetPage call binds one
 * shared PdfPageControl to the requested PdfPage and lays it out. It then rasterises the control
 * into a bitmap at the system DPI and places the bitmap in one shared Image sized to PageSize.
 * Because the control and Image are reused and the previous DocumentPage is disposed on each call,
 * only one page is meant to be live at a time. Print starts the dialog in landscape, sets PageSize
 * to the chosen printable area, then prints.
 */
using PdfiumLite;
using System.Collections.Generic;
using System.Security;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;


namespace PdfiumLiteWPFExtensions.Controls
{
	public class PdfPrintableDocument : IDocumentPaginatorSource
	{
		private readonly PdfDocument _document;
		private readonly PdfDocumentPaginator _paginator;

		public PdfPrintableDocument(PdfDocument document)
		{
			_document = document;
			// The paginator reads the page list and count back through this wrapper.
			_paginator = new(this);
		}

		public PdfPrintableDocument(string filename, SecureString? password = null)
		{
			_document = PdfDocument.OpenPdfDocument(filename, password, PdfCacheOption.DefaultSub);
			_paginator = new(this);
		}

		public int PagesCount => _document.PagesCount;
		public IReadOnlyList<PdfPage> Pages => _document.Pages;
		public DocumentPaginator DocumentPaginator => _paginator;

		public void Print(string description)
		{
			 var dialog = new PrintDialog()
			 {
				PrintTicket =
				{
					PageOrientation = System.Printing.PageOrientation.Landscape
				}
			};
			 // ShowDialog returns a nullable bool, so both a cancel and a null result skip
			 // printing.
			 if (dialog.ShowDialog() == true)
			 {
				// This must happen before printing, because GetPage measures the image against
				// PageSize and uses it for the page size and content box.
				_paginator.PageSize = new Size(dialog.PrintableAreaWidth, dialog.PrintableAreaHeight);
				dialog.PrintDocument(this.DocumentPaginator, description);
			 }
		}

		private class PdfDocumentPaginator : DocumentPaginator
		{
			private readonly PdfPrintableDocument _document;
			private readonly PdfPageControl _page;
			private readonly Image _image;
			/// <summary>
			/// Holds only the most recently returned page, which is disposed when the next page is
			/// requested.
			/// </summary>
			private DocumentPage? _lastDocumentPage;

			public PdfDocumentPaginator(PdfPrintableDocument document)
			{
				_document = document;
				_page = new(true);
				_image = new();
				// This default applies until Print replaces it with the printer's printable area.
				PageSize = new Size(2480, 3508);
			}

			public override DocumentPage GetPage(int pageNumber)
			{
				_lastDocumentPage?.Dispose();
				var page = _document.Pages[pageNumber];
				_page.DataContext = page;
				var sizeDip = new Size(2480, 3508);
				_page.Measure(sizeDip);
				// Arranging at the desired size makes ActualWidth and ActualHeight reflect the
				// laid-out page that the bitmap is sized from.
				_page.Arrange(new Rect(_page.DesiredSize));

				var (dpiX, dpiY) = Utility.VisualTreeUtils.GetDPI();
				// Sized in pixels from the layout result at the system DPI, so the bitmap covers the
				// whole page and gets denser as the DPI rises.
				var rtb = new RenderTargetBitmap(Utility.Convert.DipToPixel(_page.ActualWidth, dpiX), Utility.Convert.DipToPixel(_page.ActualHeight, dpiY), dpiX, dpiY, PixelFormats.Pbgra32);
				rtb.Render(_page);

				_image.Source = rtb;
				// Image stretches uniformly by default, so the bitmap is scaled to fit PageSize
				// and keeps its aspect ratio.
				_image.Measure(PageSize);
				_image.Arrange(new Rect(new Point(0, 0), _image.DesiredSize));

				// Rect.Empty gives no bleed box, and the content box covers the whole PageSize.
				_lastDocumentPage = new DocumentPage(_image, PageSize, Rect.Empty, new Rect(PageSize));
				return _lastDocumentPage;
			}

			/// <summary>
			/// The page count comes straight from the document, so it is valid before any page is
			/// produced.
			/// </summary>
			public override bool IsPageCountValid => true;
			public override int PageCount => _document.PagesCount;

			public override Size PageSize { get; set; }
			public override IDocumentPaginatorSource Source => _document;
		}
	}
}
