/*
 * Shows one PDF page, set as DataContext, with a child PdfPageLinkControl for each link on it. A
 * new DataContext stores the page and its DIP size and rebuilds the children. MeasureOverride fits
 * that size into the available space and keeps the ratio as a zoom factor, which it passes to the
 * children as a shared ScaleTransform. ArrangeOverride places each child at its Location, which
 * maps page coordinates through TranslateToClient with the same zoom. OnRender draws either the
 * visible part through the viewport memory manager or, when allowed, a full-page bitmap.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PdfiumLite;
using static PdfiumLiteWPFExtensions.Utility.VisualTreeUtils;
using static PdfiumLiteWPFExtensions.Utility.ColorConvert;
using PdfiumLiteWPFExtensions.AttachedProperties;
using PdfiumLiteWPFExtensions.Utility;
using PdfiumLiteWPFExtensions.RenderMemorySections;
using VELBELIO.Shared.Win32;
using System.Windows.Media.Imaging;
using PdfiumLiteWPFExtensions.Behaviors;
using System.Globalization;

namespace PdfiumLiteWPFExtensions
{
    public partial class PdfPageControl : FrameworkElement
    {
        /// <summary>
        /// Scale from page DIPs to the measured size. MeasureOverride sets it, to 0 when there is
        /// no page, and OnRender and both Translate methods read it; it stays 1 until the first
        /// measure.
        /// </summary>
        private double _zoomFactor = 1;
        /// <summary>
        /// When true, OnRender falls back to a full-page bitmap if no memory manager is attached;
        /// the parameterless constructor leaves it false, so such a control draws nothing without a
        /// manager.
        /// </summary>
        private readonly bool _allowRenderWithoutMemoryManager;

        public PdfPageControl() : this(false)
        { }

        public PdfPageControl(bool allowRenderWithoutMemoryManager)
        {
            _allowRenderWithoutMemoryManager = allowRenderWithoutMemoryManager;
            // Link controls are children of this control, so their bubbling LinkClicked events
            // pass through here.
            AddHandler(PdfPageLinkControl.LinkClickedEvent, new LinkClickedEventHandler(LinkClickedHandler));
        }

        /// <summary>
        /// A link to a page of this document brings that page into view; any other link goes on
        /// bubbling to the application.
        /// </summary>
        private void LinkClickedHandler(object sender, LinkClickedEventArgs e)
        {
            var destination = e.Link.Destination;
            if (destination == null) return;

            var pagesControl = FindVisualParent<PdfPagesControl>(this);
            if (pagesControl == null) return;

            pagesControl.BringItemIntoView(destination.PageIndex);
            e.Handled = true;
        }


        #region Children

        /// <summary>
        /// Created on first use. Passing this as both visual and logical parent makes each link
        /// control's Parent this control, which PdfPageLinkControl.Location relies on.
        /// </summary>
        private UIElementCollection _children;

        private static void DataContextPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)

        {
            // Any non-null value that is not a PdfPage is ignored completely, so Page, the
            // children and PageSizeDip keep their previous values.
            if (e.NewValue != null && !(e.NewValue is PdfPage))
            {
                return;
            }

            var self = (PdfPageControl)d;

            var page = (PdfPage)e.NewValue;
            self.Page = page;

            // Old link controls are removed before a new page's links are added, so links never
            // pile up across pages.
            self.Children.Clear();

            if (page == null)
            {
                // A zero size makes MeasureOverride report 0 x 0 and set the zoom to 0, which
                // switches rendering off.
                self.PageSizeDip = new Size(0, 0);
                return;
            }

            self.PageSizeDip = PdfPageSizeGetter.Instance.GetSize(page);

            self.ParsePageToChildren();
        }

        private UIElementCollection Children
        {
            get
            {
                return _children ?? (_children = new UIElementCollection(this, this));
            }
        }

        /// <summary>
        /// Only the link controls are visual children; the page image itself is drawn in OnRender.
        /// </summary>
        protected override int VisualChildrenCount => Children.Count;

        protected override Visual GetVisualChild(int index)
        {
            return Children[index];
        }

        #endregion

        #region Children parser

        /// <summary>
        /// The last PdfPage or null set as DataContext; other values leave it as it is.
        /// </summary>
        private PdfPage Page { get; set; }

        /// <summary>
        /// Needs Page to be set. Each link becomes its own control with the link as DataContext,
        /// and that DataContext supplies the control's bounds.
        /// </summary>
        private void ParsePageToChildren()
        {
            foreach (var link in Page.Links)
            {
                Children.Add(new PdfPageLinkControl
                {
                    DataContext = link
                });
            }
        }

        #endregion

        #region Control props

        public double PageBorderThickness
        {
            get { return (double)GetValue(PageBorderThicknessProperty); }
            set { SetValue(PageBorderThicknessProperty, value); }
        }

        public Brush PageBorderBrush
        {
            get { return (Brush)GetValue(PageBorderBrushProperty); }
            set { SetValue(PageBorderBrushProperty, value); }
        }

        public Brush PageBackgroundBrush
        {
            get { return (Brush)GetValue(PageBackgroundBrushProperty); }
            set { SetValue(PageBackgroundBrushProperty, value); }
        }

        public ViewportRenderMemorySectionsManagerSupportBehavior ViewportRenderMemorySectionsManagerSupportBehavior
        {
            get { return (ViewportRenderMemorySectionsManagerSupportBehavior)GetValue(ViewportRenderMemorySectionsManagerSupportBehaviorProperty); }
            set { SetValue(ViewportRenderMemorySectionsManagerSupportBehaviorProperty, value); }
        }

        /// <summary>
        /// AffectsRender on the border and background properties means a change repaints the page
        /// without a new layout pass.
        /// </summary>
        public static readonly DependencyProperty PageBorderThicknessProperty =
            DependencyProperty.Register(nameof(PageBorderThickness), typeof(double), typeof(PdfPageControl),
                new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PageBorderBrushProperty =
            DependencyProperty.Register(nameof(PageBorderBrush), typeof(Brush), typeof(PdfPageControl),
                new FrameworkPropertyMetadata(Brushes.Black, FrameworkPropertyMetadataOptions.AffectsRender));

        public static readonly DependencyProperty PageBackgroundBrushProperty =
            DependencyProperty.Register(nameof(PageBackgroundBrush), typeof(Brush), typeof(PdfPageControl),
                new FrameworkPropertyMetadata(Brushes.White, FrameworkPropertyMetadataOptions.AffectsRender)
                );

        /// <summary>
        /// With no metadata, a change triggers no layout or repaint by itself; OnRender reads the
        /// manager from this property on each pass.
        /// </summary>
        public static readonly DependencyProperty ViewportRenderMemorySectionsManagerSupportBehaviorProperty =
            DependencyProperty.Register(nameof(ViewportRenderMemorySectionsManagerSupportBehavior),
                typeof(ViewportRenderMemorySectionsManagerSupportBehavior), typeof(PdfPageControl)
                );

        public Size PageSizeDip { get; private set; }
        #endregion

        static PdfPageControl()
        {
            // The coerce callback replaces any margin with zero, so the page always fills its
            // layout slot exactly.
            MarginProperty.OverrideMetadata(typeof(PdfPageControl),
                new FrameworkPropertyMetadata(MarginProperty.DefaultMetadata.DefaultValue,
                    null, (s, v) => new Thickness()));

            LayoutTransformProperty.OverrideMetadata(
              typeof(PdfPageControl),
              new FrameworkPropertyMetadata(LayoutTransformProperty.DefaultMetadata.DefaultValue,
                                            FrameworkPropertyMetadataOptions.AffectsMeasure |
                                            FrameworkPropertyMetadataOptions.AffectsRender));

            // The change callback loads the page, and the flags make a new page remeasure,
            // rearrange and repaint.
            DataContextProperty.OverrideMetadata(
              typeof(PdfPageControl),
              new FrameworkPropertyMetadata(DataContextProperty.DefaultMetadata.DefaultValue,
                                            FrameworkPropertyMetadataOptions.AffectsMeasure |
                                            FrameworkPropertyMetadataOptions.AffectsArrange |
                                            FrameworkPropertyMetadataOptions.AffectsRender, DataContextPropertyChanged));

            // VisibleRect is inherited from ancestors and repaints this control when it changes,
            // which keeps the rendered section in step with the visible area; the default
            // Rect.Empty means nothing is drawn on the manager path.
            FrameworkElementExtensions.VisibleRectProperty.OverrideMetadata(typeof(PdfPageControl),
                new FrameworkPropertyMetadata(Rect.Empty, FrameworkPropertyMetadataOptions.AffectsRender | FrameworkPropertyMetadataOptions.Inherits));            
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Without a page there is nothing to scale or render.
            if (PageSizeDip.Width == 0 || PageSizeDip.Height == 0)
            {
                _zoomFactor = 0;
                return new Size(0, 0);
            }

            Size newSize;
            // The aspect ratio is kept: a finite side fixes the scale and an infinite side follows
            // it. For a 600 x 800 DIP page, width 300 with infinite height gives k = 0.5 and a
            // size of 300 x 400.
            if (!double.IsPositiveInfinity(availableSize.Width) && double.IsPositiveInfinity(availableSize.Height))
            {
                var k = availableSize.Width / PageSizeDip.Width;
                newSize = new Size( availableSize.Width, PageSizeDip.Height*k);
            }
            else if (!double.IsPositiveInfinity(availableSize.Height) && double.IsPositiveInfinity(availableSize.Width))
            {
                var k = availableSize.Height / PageSizeDip.Height;
                newSize = new Size(PageSizeDip.Width*k, availableSize.Height);
            }
            else if (double.IsPositiveInfinity(availableSize.Width) && double.IsPositiveInfinity(availableSize.Height))
            {                
                // With no bound at all the page keeps its natural size, and the zoom below becomes
                // 1.
                newSize = PageSizeDip;
            }
            else
            {
                // Both sides are bounded, so the smaller ratio fits the whole page. Fitting 600 x
                // 800 into 300 x 300 gives k = min(0.5, 0.375) = 0.375 and a size of 225 x 300.
                var k = Math.Min(availableSize.Width/PageSizeDip.Width, availableSize.Height/PageSizeDip.Height);
                newSize = new Size(PageSizeDip.Width*k, PageSizeDip.Height*k);
            }                                    

            // Recomputing from newSize yields the same k in every branch, and 1 in the unbounded
            // case.
            _zoomFactor = Math.Min(newSize.Width / PageSizeDip.Width, newSize.Height / PageSizeDip.Height);
            // One frozen transform is shared by all children. Their own sizes are unscaled DIPs
            // and the LayoutTransform brings them to the page zoom, while measuring with infinite
            // space lets them take their full size.
            var st = new ScaleTransform(_zoomFactor, _zoomFactor);
            st.Freeze();
            foreach (var child in Children.OfType<PdfPageElementControl>())
            {
                child.LayoutTransform = st;
                child.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            }

            return newSize;
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            foreach (var child in Children.OfType<PdfPageElementControl>())
            {
                // Location is already in zoomed client DIPs, and DesiredSize includes the scaling
                // from the LayoutTransform.
                child.Arrange(new Rect(child.Location, child.DesiredSize));
            }            

            return finalSize;
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var pdfRenderFlags = PdfRenderFlags.LCD_TEXT | PdfRenderFlags.ANNOT;

            var manager = ViewportRenderMemorySectionsManagerSupportBehavior?.Manager;

            // The manager path runs whenever a manager is set. The fallback runs only when there
            // is none and the constructor allowed it, and a zoom of 0 draws nothing.
            if (_zoomFactor > 0 && manager != null)
            {                
                var dpi = GetDPI();

                var visibleRect = FrameworkElementExtensions.GetVisibleRect(this);

                if (visibleRect.IsEmpty) return;

                var visibleRectPixels = (
                    x: Utility.Convert.DipToPixel(visibleRect.Left, dpi.dpix),
                    y: Utility.Convert.DipToPixel(visibleRect.Top, dpi.dpiy),
                    width: Utility.Convert.DipToPixel(visibleRect.Width, dpi.dpix),
                    height: Utility.Convert.DipToPixel(visibleRect.Height, dpi.dpiy));

                // A visible area that converts to zero pixels on either side has nothing to
                // render.
                if (visibleRectPixels.width == 0 || visibleRectPixels.height == 0) return;
                
                RenderMemorySection renderSection = null;
                try
                {
                    // The section is only as large as the visible part in device pixels, not the
                    // whole page.
                    renderSection = manager.Alloc(visibleRectPixels.width, visibleRectPixels.height);
                }
                catch (InsufficientMemoryException)
                {                    
                    // On failure, a localized message scaled with the zoom is centered inside a
                    // thin frame in place of the page. renderSection stays null, so the drawing
                    // below is skipped.
                    var formattedText = new FormattedText(Properties.Resources.InsufficientMemoryToRenderPage, CultureInfo.CurrentUICulture,
                        CultureInfo.CurrentUICulture.TextInfo.IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight, new Typeface("Arial"), 24 * _zoomFactor,
                        Brushes.Black)
                    {
                        MaxTextWidth = RenderSize.Width
                    };

                    // Math.Max keeps the text at the top or left edge when it is larger than the
                    // control.
                    var left = Math.Max(0,(RenderSize.Width- formattedText.WidthIncludingTrailingWhitespace)/2);
                    var top = Math.Max(0,(RenderSize.Height - formattedText.Extent)/2);
                    drawingContext.DrawRectangle(Brushes.Transparent, new Pen(Brushes.Black, 0.1), new Rect(0, 0, RenderSize.Width, RenderSize.Height));
                    drawingContext.DrawText(formattedText, new Point(left,top));
                }
                if (renderSection != null)
                {
                    BitmapSource bitmapSource = renderSection.Render(dc =>
                    {
                        // The section is filled white first; PageBackgroundBrush is not used on
                        // this path.
                        var rect = new RECT(0, 0, visibleRectPixels.width, visibleRectPixels.height);

                        using (SafeBrush brush = SafeNativeMethods.CreateSolidBrush(System.Windows.Media.Colors.White.ToWin32()))
                        {
                            SafeNativeMethods.FillRect(dc, ref rect, brush);
                        }

                        // Selecting the region into the device context clips drawing to the
                        // section's size.
                        using (SafeRegion rgn = SafeNativeMethods.CreateRectRgn(rect.Left, rect.Top, rect.Right, rect.Bottom))
                        {
                            SafeNativeMethods.SelectObject(dc, rgn);
                            var pageSizeDip = Utility.Convert.PointsToDips(Page.PointWidth, Page.PointHeight);
                            // kx is the scale from page DIPs to RenderSize, taking the smaller
                            // ratio as MeasureOverride does; a 600 x 800 DIP page shown at 300 x
                            // 400 gives kx = 0.5.
                            var kx = Math.Min(RenderSize.Width / pageSizeDip.width, RenderSize.Height / pageSizeDip.height);

                            var renderWidth = Utility.Convert.PointToPixel(Page.PointWidth, dpi.dpix) * kx;
                            var renderHeight = Utility.Convert.PointToPixel(Page.PointHeight, dpi.dpiy) * kx;

                            renderWidth = Math.Max((int)renderWidth, 1);
                            renderHeight = Math.Max((int)renderHeight, 1);

                            // The whole page is rendered at its displayed pixel size, shifted by
                            // minus the visible rectangle's pixel origin. That puts the visible
                            // part at the section's 0,0, and the clip cuts off the rest.
                            Page.Render(dc, -visibleRectPixels.x, -visibleRectPixels.y, (int)renderWidth, (int)renderHeight, PdfPageOrientation.Normal, pdfRenderFlags);
                        }
                    });

                    var imgRect = new Rect(0, 0, RenderSize.Width, RenderSize.Height);
                    // The section is placed at visibleRect, and the border frames the whole page.
                    drawingContext.DrawImage(bitmapSource, visibleRect);
                    drawingContext.DrawRectangle(null, new Pen(PageBorderBrush, PageBorderThickness), imgRect);
                }
            }
            else if (_zoomFactor > 0 && _allowRenderWithoutMemoryManager)
            {
                var pageSizeDip = Utility.Convert.PointsToDips(Page.PointWidth, Page.PointHeight);
                var kx = Math.Min(RenderSize.Width / pageSizeDip.width, RenderSize.Height / pageSizeDip.height);
                var dpi = GetDPI();
                BitmapSource bitmapSource = Page.Render(dpi.dpix, dpi.dpiy, kx, PdfPageOrientation.Normal, pdfRenderFlags | PdfRenderFlags.ReversedByteOrder, PageBackgroundBrush);

                // BitmapSource.Width and Height are in DIPs, so the image and its border match the
                // rendered page size.
                var rect = new Rect(0, 0, bitmapSource.Width, bitmapSource.Height);
                drawingContext.DrawImage(bitmapSource, rect);
                drawingContext.DrawRectangle(null, new Pen(PageBorderBrush, PageBorderThickness), rect);
            }
        }

        /// <summary>
        /// Maps a page-coordinate point to client DIPs. It describes the displayed page as a device
        /// rectangle at 0,0 with its pixel size, then converts the device result back, using the
        /// zoom from the last measure.
        /// </summary>
        public Point TranslateToClient(Point pagePoint)
        {
            var dpi = GetDPI();
            var w = PageSizeDip.Width * _zoomFactor;
            var h = PageSizeDip.Height * _zoomFactor;

            (int x, int y) = Page.TranslateToDevice(0, 0,
                Utility.Convert.DipToPixel(w, dpi.dpix),
                Utility.Convert.DipToPixel(h, dpi.dpiy),
                PdfPageOrientation.Normal, pagePoint.X, pagePoint.Y);

            // The device result is whole pixels, so the returned point is only as precise as one
            // pixel.
            return new Point(Utility.Convert.PixelToDip(x, dpi.dpix), Utility.Convert.PixelToDip(y, dpi.dpiy));
        }

        /// <summary>
        /// Client DIPs are converted to whole device pixels, the unit of the size arguments, so
        /// precision is at most one pixel.
        /// </summary>
        public Point TranslateToPage(Point clientPoint)
        {
            var dpi = GetDPI();
            // The same device rectangle as TranslateToClient is built here, from the zoom of the
            // last measure.
            var w = PageSizeDip.Width * _zoomFactor;
            var h = PageSizeDip.Height * _zoomFactor;

            (double x, double y) = Page.TranslateToPage(0, 0,
                Utility.Convert.DipToPixel(w, dpi.dpix),
                Utility.Convert.DipToPixel(h, dpi.dpiy),
                PdfPageOrientation.Normal,
                Utility.Convert.DipToPixel(clientPoint.X, dpi.dpix),
                Utility.Convert.DipToPixel(clientPoint.Y, dpi.dpiy));

            return new Point(x, y);
        }
    }
}
