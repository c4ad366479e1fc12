/*
 * Hosts a PdfViewer with toolbar buttons that open, rotate and print a document. A path given as
 * the first command-line argument opens at start-up, and the Open dialog opens others later.
 * OpenDocument is where every document is loaded, and it records the file name that Print uses as
 * the print job's name. The page-number text follows the viewer's current page. Link clicks that
 * reach the window open URI links through the shell.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using Microsoft.Win32;
using PdfiumLite;
using PdfiumLiteWPFExtensions;
using PdfiumLiteWPFExtensions.Controls;

namespace PdfViewerExample
{
    /// <summary>
    /// A PdfViewer with a tool bar over its own surface; opens the PDF named on the command line.
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Set only after a document opens without error, so Print names the job after the file
        /// actually shown.
        /// </summary>
        private string _fileName;

        public MainWindow()
        {
            InitializeComponent();
            _zoomMode.ItemsSource = Enum.GetValues(typeof(PageViewerZoomMode));
            // A negative index means there is no current page and shows as empty text; otherwise
            // the zero-based index is shown one-based, so index 0 reads "Page 1".
            _viewer.ActualCurrentPageIndexChanged += (s, e) =>
                _currentPage.Text = _viewer.ActualCurrentPageIndex < 0 ? "" : $"Page {_viewer.ActualCurrentPageIndex + 1}";
            // Links to a page of the document are handled inside the viewer; the rest bubble here.
            _viewer.AddHandler(PdfPageLinkControl.LinkClickedEvent, new LinkClickedEventHandler(Viewer_LinkClicked));

            // The first element is the program itself, so a file name can only start at args[1].
            var args = Environment.GetCommandLineArgs();
            if (args.Length > 1) OpenDocument(args[1]);
        }

        private void OpenDocument(string fileName)
        {
            try
            {
                // If opening throws, the assignment never happens, so the viewer, _fileName and
                // Title keep the previous document; only IOException is caught and shown, and any
                // other exception propagates.
                _viewer.Document = PdfDocument.OpenPdfDocument(fileName, null, PdfCacheOption.DefaultSub);
                _fileName = fileName;
                Title = Path.GetFileName(fileName);
            }
            catch (IOException ex)
            {
                MessageBox.Show(this, ex.Message, Title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void Open_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = "PDF files (*.pdf)|*.pdf" };
            // ShowDialog returns a nullable bool, and only an explicit true (OK) opens the chosen
            // file.
            if (dialog.ShowDialog(this) == true) OpenDocument(dialog.FileName);
        }

        private void RotateLeft_Click(object sender, RoutedEventArgs e) => _viewer.PagesRotateLeft();

        private void RotateRight_Click(object sender, RoutedEventArgs e) => _viewer.PagesRotateRight();

        private void Print_Click(object sender, RoutedEventArgs e)
        {
            if (_viewer.Document == null) return;
            new PdfPrintableDocument(_viewer.Document).Print(Path.GetFileName(_fileName));
        }

        private void Viewer_LinkClicked(object sender, LinkClickedEventArgs e)
        {
            // Only URI actions are acted on here; clicks on links with other actions, or none, do
            // nothing.
            if (e.Link.Action is PdfUriAction uriAction)
            {
                // UseShellExecute lets the shell open the URI with its registered handler instead
                // of treating it as an executable path.
                Process.Start(new ProcessStartInfo(uriAction.Uri) { UseShellExecute = true });
            }
        }
    }
}
