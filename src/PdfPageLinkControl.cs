/*
 * Shows one PDF link as a control over its area of the page and reports clicks on it. A PdfLink
 * set as DataContext supplies bounds in page coordinates. MeasureOverride turns their size into
 * DIPs, the parent PdfPageControl scales that by its zoom, and the parent places the control at
 * Location, which maps the corners through its TranslateToClient. A left-button release raises a
 * bubbling LinkClicked event carrying the link.
 */
using System;
using System.Windows;
using System.Windows.Input;
using PdfiumLite;

namespace PdfiumLiteWPFExtensions
{
    /// <summary>
    /// Link holds the control's link at the time of the click and is null if it has no DataContext.
    /// </summary>
    public class LinkClickedEventArgs : RoutedEventArgs
    {
        public LinkClickedEventArgs(RoutedEvent routedEvent, object source, PdfLink link) : base(routedEvent, source)
        {
            Link = link;
        }

        public PdfLink Link { get; }
    }

    public class PdfPageLinkControl : PdfPageElementControl
    {
        #region Page link events

        /// <returns>
        /// The handle identifier of the <see cref="E:PdfiumLiteWPFExtensions.PdfPageLinkControl.LinkClicked" /> routed event.
        /// </returns>
        public static RoutedEvent LinkClickedEvent;

        /// <summary>Adds or removes a handler for the <see cref="E:PdfiumLiteWPFExtensions.PdfPageLinkControl.LinkClicked" /> attached event.</summary>
        public event LinkClickedEventHandler LinkClicked
        {
            add => AddHandler(LinkClickedEvent, value);
            remove => RemoveHandler(LinkClickedEvent, value);
        }

        #endregion

        /// <summary>
        /// Registering the event here makes it available before any instance or handler exists; the
        /// style key override points the control at its own default style.
        /// </summary>
        static PdfPageLinkControl()
        {
            LinkClickedEvent = EventManager.RegisterRoutedEvent(
                "LinkClicked",
                RoutingStrategy.Bubble,
                typeof(LinkClickedEventHandler),
                typeof(PdfPageLinkControl));

            DefaultStyleKeyProperty.OverrideMetadata(typeof(PdfPageLinkControl),
                new FrameworkPropertyMetadata(typeof(PdfPageLinkControl)));

            DataContextProperty.OverrideMetadata(
                typeof(PdfPageLinkControl), new FrameworkPropertyMetadata(DataContextProperty.DefaultMetadata.DefaultValue,
                    FrameworkPropertyMetadataOptions.AffectsMeasure |
                    FrameworkPropertyMetadataOptions.AffectsArrange |
                    FrameworkPropertyMetadataOptions.AffectsRender, DataContextPropertyChanged));
        }

        private static void DataContextPropertyChanged(DependencyObject d,
            DependencyPropertyChangedEventArgs e)
        {
            var self = (PdfPageLinkControl)d;

            // A null DataContext leaves empty bounds, and a value that is not a PdfLink reaches
            // the ArgumentException below.
            self._linkPdfPageBounds = (e.NewValue as PdfPageElement)?.BoundsInPageCoord ?? default;

            if (e.NewValue != null && !(e.NewValue is PdfLink))
            {
                throw new ArgumentException("Value for DataContext should has PdfLink type");
            }
        }

        private PdfLink Link => (PdfLink)DataContext;

        /// <summary>
        /// Bounds in page coordinates, or the default value when there is no link. Location and
        /// MeasureOverride do not assume a positive width or height.
        /// </summary>
        PdfPageRectangle _linkPdfPageBounds;

        /// <summary>
        /// Both corners are translated and the smaller value of each coordinate is taken, so the
        /// result is the top-left corner whichever way the translation orients the axes. The cast
        /// needs the parent to be a PdfPageControl, as it is for controls that class adds.
        /// </summary>
        public override Point Location
        {
            get
            {
                var leftTop = ((PdfPageControl)Parent).TranslateToClient(new Point(_linkPdfPageBounds.X, _linkPdfPageBounds.Y));
                var rightBottom = ((PdfPageControl)Parent).TranslateToClient(new Point(_linkPdfPageBounds.X + _linkPdfPageBounds.Width, _linkPdfPageBounds.Y + _linkPdfPageBounds.Height));

                return new Point(Math.Min(leftTop.X, rightBottom.X), Math.Min(leftTop.Y, rightBottom.Y));
            }
        }

        protected override Size MeasureOverride(Size constraint)
        {
            if (Link == null)
            {
                return new Size(0, 0);
            }

            // The size is unscaled; the parent's ScaleTransform brings it to the page zoom, so a
            // zoom of 0.5 halves it on screen.
            var size = Utility.Convert.PointsToDips(Math.Abs(_linkPdfPageBounds.Width), Math.Abs(_linkPdfPageBounds.Height));

            return new Size(size.width, size.height);
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
            // PdfPageControl, a parent on the route, marks the event handled only for links with a
            // destination page, so other links bubble on.
            RaiseEvent(new LinkClickedEventArgs(LinkClickedEvent, this, Link));
        }
    }
}
