/*
 * Lays out the pages of the owning ItemsControl in one vertical column. Each page's size comes
 * from the page-size getter, scaled by the actual zoom and adjusted for orientation, with
 * SpaceBetweenPages between pages; a page narrower than the panel is centred. The panel implements
 * scrolling itself: the extent is the union of all page rectangles, the viewport is the available
 * size, and offsets are stored as ratios of the scrollable range, so they keep their relative
 * position when the extent changes. GetVisibleRange picks the pages that intersect the viewport,
 * and ArrangeOverride places the realized children and tells each which part of it is on screen.
 * The page union and the largest page size are cached and cleared on measure and on item changes.
 */
using PdfiumLiteWPFExtensions.AttachedProperties;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

namespace PdfiumLiteWPFExtensions
{
    public class VirtualizingPagesStackPanel : VirtualizingPagesPanel, System.Windows.Controls.Primitives.IScrollInfo
    {
        /// <summary>
        /// Bounding box of all page rectangles, where null means stale; it is cleared at every
        /// measure.
        /// </summary>
        private Rect? _allPagesRectsUnion;
        /// <summary>
        /// Largest unzoomed page width and height, where null means the items changed since it was
        /// computed.
        /// </summary>
        private PagesSizeInfo _pagesSizeInfo;
        //ScrollInfo
        private double _extentWidth = 0;
        private double _extentHeight = 0;
        private double _viewportWidth = 0;
        private double _viewportHeight = 0;
        /// <summary>
        /// The two offsets are fractions from 0 to 1 of extent minus viewport, not DIPs;
        /// HorizontalOffset and VerticalOffset derive the DIP values from them.
        /// </summary>
        private double _horizontalOffsetRatio = 0;
        private double _verticalOffsetRatio = 0;

        #region VirtualizingPagesPanel

        /// <summary>
        /// BestFit takes the smaller of the two ratios, so the largest page fits both ways.
        /// Example: 800×600 available and a largest page of 400×500 give min(2, 1.2) = 1.2. An
        /// infinite side, as in an unconstrained measure, gives 1.0. The maxima used here have
        /// already been adjusted for orientation.
        /// </summary>
        protected override double CalculatePageZoomFactor(Size panelAvailableSize, PageViewerZoomMode zoomMode, double customZoomFactor)
        {
            switch (zoomMode)
            {
                case PageViewerZoomMode.Custom:
                    {
                        return customZoomFactor;
                    }
                case PageViewerZoomMode.BestFit:
                    {
                        if (double.IsPositiveInfinity(panelAvailableSize.Width) ||
                            double.IsPositiveInfinity(panelAvailableSize.Height))
                        {
                            return 1.0;
                        }
                        var pagesSize = this.GetPagesSizeInfo();
                        return Math.Min(panelAvailableSize.Width / pagesSize.MaxWidth, panelAvailableSize.Height / pagesSize.MaxHeight);
                    }
                case PageViewerZoomMode.FitWidth:
                    {
                        if (double.IsPositiveInfinity(panelAvailableSize.Width))
                        {
                            return 1.0;
                        }
                        return panelAvailableSize.Width / this.GetPagesSizeInfo().MaxWidth;
                    }
                case PageViewerZoomMode.FitHeight:
                    {
                        if (double.IsPositiveInfinity(panelAvailableSize.Height))
                        {
                            return 1.0;
                        }
                        return panelAvailableSize.Height / this.GetPagesSizeInfo().MaxHeight;
                    }
                default:
                    {
                        throw new IndexOutOfRangeException("Invalid ZoomMode value!");
                    }
            }
        }

        /// <summary>
        /// Page rectangles are walked top to bottom. Pages above the viewport are skipped, each
        /// intersecting page is collected, and the walk stops at the first miss after a hit, since
        /// pages are stacked in order. The most visible page has the tallest overlap, and the
        /// strict comparison keeps the earlier page on a tie. Example: with a viewport from y=900
        /// to 1500 and pages spanning 0–1000 and 1010–2010, the overlaps are 100 and 490, so page 0
        /// is first and page 1 is most visible. With no overlap, both indices stay -1.
        /// </summary>
        protected override void GetVisibleRange(out int firstVisiblePageIndex, out int mostVisiblePageIndex, out System.Collections.Generic.IReadOnlyList<Rect> visiblePagesRects)
        {
            firstVisiblePageIndex = -1;
            mostVisiblePageIndex = -1;
            var visiblePagesRectsTmp = new List<Rect>();
            var pagesRects = this.GetPageRects();
            if (pagesRects.Any())
            {
                var viewportRect = new Rect(this.HorizontalOffset, this.VerticalOffset, this.ViewportWidth, this.ViewportHeight);
                //Maximum height of overlapped the page area.
                var intersectionHeightMax = 0.0;
                var pageIndex = 0;

                foreach (var pageRect in pagesRects)
                {
                    var intersectionRect = Rect.Intersect(pageRect, viewportRect);
                    if (intersectionRect.IsEmpty)
                    {
                        if (firstVisiblePageIndex == -1)
                        {
                            pageIndex++;
                            continue;
                        }
                        else break;
                    }

                    if (firstVisiblePageIndex == -1) firstVisiblePageIndex = pageIndex;

                    visiblePagesRectsTmp.Add(pageRect);
                    if (intersectionRect.Height > intersectionHeightMax)
                    {
                        mostVisiblePageIndex = pageIndex;
                        intersectionHeightMax = intersectionRect.Height;
                    }
                    pageIndex++;
                }
            }
            visiblePagesRects = visiblePagesRectsTmp;
        }

        /// <summary>
        /// The sequence is lazy: every enumeration reads ItemsSource and each page's size again.
        /// Each page's top is the previous page's bottom plus the spacing, passed along through the
        /// out parameter.
        /// </summary>
        private System.Collections.Generic.IEnumerable<Rect> GetPageRects()
        {
            var itemsHost = System.Windows.Controls.ItemsControl.GetItemsOwner(this);
            if (itemsHost?.ItemsSource != null)
            {
                var pageOffsetY = 0.0;
                foreach (var pageSource in itemsHost.ItemsSource)
                {
                    //Get the original page size.
                    var pageSizeDip = this.GetPageSizeGetterOrThrowException().GetSize(pageSource);
                    yield return this.GetPageRect(pageSizeDip, pageOffsetY, out pageOffsetY);
                }
            }
        }

        /// <summary>
        /// Example: a 600×800 DIP page at zoom 1.5, with an orientation that leaves sizes
        /// unchanged, spacing 10 and top 0, gives Rect(0, 0, 900, 1200), and the next page starts
        /// at 1210.
        /// </summary>
        private Rect GetPageRect(Size pageSizeDip, double pageOffsetYDip, out double nextPageOffsetYDip)
        {
            //Set the width and height by Zoom applied.
            var pageWidthDip = pageSizeDip.Width * this.ActualZoomFactor;
            var pageHeightDip = pageSizeDip.Height * this.ActualZoomFactor;
            ApplyOrientation(this.PageOrientation, ref pageWidthDip, ref pageHeightDip);
            nextPageOffsetYDip = pageOffsetYDip + pageHeightDip + this.SpaceBetweenPages;
            return new Rect(0.0, pageOffsetYDip, pageWidthDip, pageHeightDip);
        }

        /// <summary>
        /// The union's size becomes the scroll extent. It is computed once and reused until
        /// MeasureOverride clears it; with no pages it is Rect.Empty.
        /// </summary>
        private Rect GetAllPagesRectsUnion()
        {
            if (!this._allPagesRectsUnion.HasValue)
            {
                var allPagesRects = this.GetPageRects();
                this._allPagesRectsUnion = allPagesRects.Any() ? allPagesRects.Aggregate((r1, r2) => Rect.Union(r1, r2)) : Rect.Empty;
            }
            return this._allPagesRectsUnion.Value;
        }

        private void InvalidateAllPagesRectsUnion()
        {
            this._allPagesRectsUnion = null;
        }

        /// <summary>
        /// Clearing the cache before the base measure makes any extent read during this pass use
        /// current zoom, orientation and items.
        /// </summary>
        protected override System.Windows.Size MeasureOverride(System.Windows.Size availableSize)
        {
            //It must be invalidated as long as this element measured.
            this.InvalidateAllPagesRectsUnion();
            return base.MeasureOverride(availableSize);
        }

        /// <summary>
        /// Extent and viewport are updated from the final size first, so the offsets used below
        /// match the size being arranged; then ViewportPrepared is raised with the viewport size.
        /// Each realized child is then arranged at its page rectangle, shifted by the scroll
        /// offsets.
        /// </summary>
        protected override Size ArrangeOverride(Size finalSize)
        {
            // Reading the property makes the panel create its item container generator.
            _ = this.ItemContainerGenerator;
            this.UpdateScrollInfo(finalSize);
            this.RaiseViewportPreparedEvent(new Size(this.ViewportWidth, this.ViewportHeight));

            for (var virtualizedPageIndex = 0; virtualizedPageIndex < this.Children.Count; virtualizedPageIndex++)
            {

                var pageElement = this.Children[virtualizedPageIndex];

                // Children[i] is taken to be the page for VisiblePagesRects[i], the i-th visible
                // page.
                var pageRect = this.VisiblePagesRects[virtualizedPageIndex];
                var viewportRect = new Rect(this.HorizontalOffset, this.VerticalOffset, this.ViewportWidth, this.ViewportHeight);

                var itemVisibleRect = Rect.Intersect(pageRect, viewportRect);
                if (!itemVisibleRect.IsEmpty)
                {
                    // Moves the visible part into page-local coordinates, with the origin at the
                    // page's top-left.
                    itemVisibleRect.Offset(-pageRect.Left, -pageRect.Top);
                    // A turned page draws in its own unturned coordinates, so the part is turned
                    // back through the page's LayoutTransform, as laid out from its bounds.
                    var layoutTransform = ((FrameworkElement)pageElement).LayoutTransform;
                    var pageSize = pageRect.Size;
                    ApplyOrientation(this.PageOrientation, ref pageSize);
                    var turnedPageBounds = layoutTransform.TransformBounds(new Rect(pageSize));
                    itemVisibleRect.Offset(turnedPageBounds.Left, turnedPageBounds.Top);
                    itemVisibleRect = layoutTransform.Inverse.TransformBounds(itemVisibleRect);
                }
                //update Page's visible rectangle
                pageElement.SetVisibleRect(itemVisibleRect);
                // Example: in a 1000-wide panel, a 600-wide page at offset 0 starts at x = 200; a
                // page wider than the panel starts at minus HorizontalOffset.
                var rect = Rect.Offset(pageRect, -this.HorizontalOffset + Math.Max(0, (finalSize.Width - pageRect.Width) / 2), -this.VerticalOffset);
                pageElement.Arrange(rect);
            }
            return finalSize;
        }

        private void RaiseViewportPreparedEvent(Size viewportSize)
        {
            var args = new ViewportPreparedEventArgs(viewportSize);
            args.RoutedEvent = VirtualizingPagesPanel.ViewportPreparedEvent;
            args.Source = this;

            this.RaiseEvent(args);
        }

        protected override void OnItemsChanged(object sender, System.Windows.Controls.Primitives.ItemsChangedEventArgs args)
        {
            base.OnItemsChanged(sender, args);
            switch (args.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Add:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    {
                        // Additions, removals and replacements can change the largest page size
                        // that the fit zooms use.
                        this.InvalidatePagesSizeInfo();
                        // A Reset may replace the whole source, so the scroll state returns to
                        // zero, which puts the view at the top, and the scroll owner is told.
                        // Other changes keep the current offsets.
                        if (args.Action == System.Collections.Specialized.NotifyCollectionChangedAction.Reset)
                        {
                            this._extentWidth = this._extentHeight = this._viewportWidth = this._viewportHeight = this._horizontalOffsetRatio = this._verticalOffsetRatio = 0;
                            this.ScrollOwner?.InvalidateScrollInfo();
                        }
                    }
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Calling ApplyOrientation again on a freshly built cache is harmless, because
        /// PagesSizeInfo starts from its unrotated values each time.
        /// </summary>
        protected override void OnPageOrientationChanged()
        {
            base.OnPageOrientationChanged();
            this.GetPagesSizeInfo().ApplyOrientation(this.PageOrientation);
        }

        private void InvalidatePagesSizeInfo()
        {
            this._pagesSizeInfo = null;
        }

        /// <summary>
        /// The largest width and the largest height are taken independently, so they can come from
        /// different pages. A missing or empty source gives 0 × 0.
        /// </summary>
        private PagesSizeInfo GetPagesSizeInfo()
        {
            if (this._pagesSizeInfo == null)
            {
                var maxWidth = 0.0;
                var maxHeight = 0.0;
                var itemsControl = System.Windows.Controls.ItemsControl.GetItemsOwner(this);
                if (itemsControl?.ItemsSource != null)
                {
                    foreach (var item in itemsControl.ItemsSource)
                    {
                        var pageSize = this.GetPageSizeGetterOrThrowException().GetSize(item);
                        maxWidth = Math.Max(maxWidth, pageSize.Width);
                        maxHeight = Math.Max(maxHeight, pageSize.Height);
                    }
                }
                _pagesSizeInfo = new PagesSizeInfo(maxWidth, maxHeight);
                _pagesSizeInfo.ApplyOrientation(this.PageOrientation);
            }
            return _pagesSizeInfo;
        }

        /// <summary>
        /// Rectangles are enumerated up to and including index, and the last one is the target
        /// page. SetVerticalOffset clamps its top, so pages near the end may stop short of the
        /// viewport top.
        /// </summary>
        protected override void BringIndexIntoView(int index)
        {
            var pageRect = this.GetPageRects().Take(index + 1).LastOrDefault();
            if (pageRect.IsEmpty) throw new ArgumentOutOfRangeException(nameof(index));
            this.SetVerticalOffset(pageRect.Top);
        }

        /// <summary>
        /// The extent is rounded to whole pixels under layout rounding and is left as it was when
        /// there are no pages. An infinite available size makes the viewport equal the extent, so
        /// nothing scrolls on that axis. The scroll owner is notified only when a value changed.
        /// </summary>
        protected override void UpdateScrollInfo(Size availableSize)
        {
            var isScrollInfoInvalid = false;
            //ExtentWidth and ExtentHeight
            var allPagesRectsUnion = this.GetAllPagesRectsUnion();
            if (!allPagesRectsUnion.IsEmpty && (allPagesRectsUnion.Width != this._extentWidth || allPagesRectsUnion.Height != this._extentHeight))
            {
                var extentWidth = allPagesRectsUnion.Width;
                var extentHeight = allPagesRectsUnion.Height;
                if (this.UseLayoutRounding)
                {
                    extentWidth = Math.Round(allPagesRectsUnion.Width);
                    extentHeight = Math.Round(allPagesRectsUnion.Height);
                }
                if (this._extentWidth != extentWidth || this._extentHeight != extentHeight)
                {
                    this._extentWidth = extentWidth;
                    this._extentHeight = extentHeight;
                    isScrollInfoInvalid = true;
                }
            }
            //ViewportWidth and ViewportHeight
            var viewportWidthToSet = double.IsInfinity(availableSize.Width) ? this._extentWidth : availableSize.Width;
            var viewportHeightToSet = double.IsInfinity(availableSize.Height) ? this._extentHeight : availableSize.Height;
            if (viewportWidthToSet != this._viewportWidth || viewportHeightToSet != this._viewportHeight)
            {
                this._viewportWidth = viewportWidthToSet;
                this._viewportHeight = viewportHeightToSet;
                isScrollInfoInvalid = true;
            }
            if (isScrollInfoInvalid) this.ScrollOwner?.InvalidateScrollInfo();
        }

        #endregion
        #region ScrollInfo

        public override bool CanVerticallyScroll { get; set; }

        public override bool CanHorizontallyScroll { get; set; }

        public sealed override double ExtentWidth => this._extentWidth;

        public sealed override double ExtentHeight => this._extentHeight;

        public sealed override double ViewportWidth => this._viewportWidth;

        public sealed override double ViewportHeight => this._viewportHeight;

        /// <summary>
        /// Example: ratio 0.5, extent 3000 and viewport 1000 give an offset of 1000. When the
        /// viewport is at least the extent, the ratio is 0, so the offset is 0.
        /// </summary>
        public sealed override double HorizontalOffset => this._horizontalOffsetRatio * (this.ExtentWidth - this.ViewportWidth);

        public sealed override double VerticalOffset => this._verticalOffsetRatio * (this.ExtentHeight - this.ViewportHeight);

        public override System.Windows.Controls.ScrollViewer ScrollOwner { get; set; }

        /// <summary>
        /// A line scroll moves 16 DIPs. A wheel notch moves WheelScrollLines of those steps
        /// vertically and 3 steps horizontally.
        /// </summary>
        private double VerticalScrollStep { get => 16; }

        private double HorizontalScrollStep { get => 16; }

        public sealed override void LineUp()
        {
            this.SetVerticalOffset(this.VerticalOffset - this.VerticalScrollStep);
        }

        public sealed override void LineDown()
        {
            this.SetVerticalOffset(this.VerticalOffset + this.VerticalScrollStep);
        }

        public sealed override void LineLeft()
        {
            this.SetHorizontalOffset(this.HorizontalOffset - this.HorizontalScrollStep);
        }

        public sealed override void LineRight()
        {
            this.SetHorizontalOffset(this.HorizontalOffset + this.HorizontalScrollStep);
        }

        public sealed override Rect MakeVisible(System.Windows.Media.Visual visual, Rect rectangle)
        {
            return new Rect();
        }

        public sealed override void MouseWheelUp()
        {
            this.SetVerticalOffset(this.VerticalOffset - SystemParameters.WheelScrollLines * this.VerticalScrollStep);
        }

        public sealed override void MouseWheelDown()
        {
            this.SetVerticalOffset(this.VerticalOffset + SystemParameters.WheelScrollLines * this.VerticalScrollStep);
        }

        public sealed override void MouseWheelLeft()
        {
            this.SetHorizontalOffset(this.HorizontalOffset - 3 * this.HorizontalScrollStep);
        }

        public sealed override void MouseWheelRight()
        {
            this.SetHorizontalOffset(this.HorizontalOffset + 3 * this.HorizontalScrollStep);
        }

        public sealed override void PageUp()
        {
            this.SetVerticalOffset(this.VerticalOffset - this.ViewportHeight);
        }

        public sealed override void PageDown()
        {
            this.SetVerticalOffset(this.VerticalOffset + this.ViewportHeight);
        }

        public sealed override void PageLeft()
        {
            this.SetHorizontalOffset(this.HorizontalOffset - this.ViewportWidth);
        }

        public sealed override void PageRight()
        {
            this.SetHorizontalOffset(this.HorizontalOffset + this.ViewportWidth);
        }

        /// <summary>
        /// The offset is clamped to [0, extent − viewport] and stored as a ratio; a zero scroll
        /// range stores 0 instead of dividing by zero. Example: extent 2000, viewport 800 and a
        /// request of 1500 clamp to 1200, ratio 1.0.
        /// </summary>
        public sealed override void SetHorizontalOffset(double offset)
        {
            offset = Math.Max(0, Math.Min(offset, this.ExtentWidth - this.ViewportWidth));
            if (offset != this.HorizontalOffset)
            {
                var extentWidthMinusViewportWidth = this.ExtentWidth - this.ViewportWidth;
                this._horizontalOffsetRatio = extentWidthMinusViewportWidth != 0 ? offset / extentWidthMinusViewportWidth : 0;
                this.ScrollOwner?.InvalidateScrollInfo();
                InvalidateArrange();
            }
        }

        public sealed override void SetVerticalOffset(double offset)
        {
            offset = Math.Max(0, Math.Min(offset, this.ExtentHeight - this.ViewportHeight));
            if (offset != this.VerticalOffset)
            {
                var extentHeightMinusViewportHeight = this.ExtentHeight - this.ViewportHeight;
                this._verticalOffsetRatio = extentHeightMinusViewportHeight != 0 ? offset / extentHeightMinusViewportHeight : 0;
                this.ScrollOwner?.InvalidateScrollInfo();
                // Unlike the horizontal setter, this invalidates measure rather than arrange, so a
                // full measure pass runs for the new vertical position.
                this.InvalidateMeasure();
            }
        }

        #endregion

        /// <summary>
        /// Keeps the unrotated maxima, so ApplyOrientation can be called any number of times with
        /// any orientation without compounding earlier adjustments.
        /// </summary>
        private sealed class PagesSizeInfo
        {
            public PagesSizeInfo(double originMaxWidth, double originMaxHeight)
            {
                this._maxWidth = this._originMaxWidth = originMaxWidth;
                this._maxHeight = this._originMaxHeight = originMaxHeight;
            }

            public double MaxWidth { get => this._maxWidth; }
            public double MaxHeight { get => this._maxHeight; }

            public void ApplyOrientation(PageOrientation orientation)
            {
                this._maxWidth = this._originMaxWidth;
                this._maxHeight = this._originMaxHeight;
                VirtualizingPagesPanel.ApplyOrientation(orientation, ref this._maxWidth, ref this._maxHeight);
            }

            private double _maxWidth;
            private double _maxHeight;
            private readonly double _originMaxWidth;
            private readonly double _originMaxHeight;
        }

    }
}
