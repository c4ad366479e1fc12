/*
 * Base panel that lays out PDF pages in a scrolling view and creates item containers only for the
 * pages currently visible. Each measure pass computes the zoom factor, lets the subclass refresh
 * its scroll state, asks it for the visible range and page rectangles, and realizes and measures
 * one container per visible page. It then discards every container outside that range. Subclasses
 * supply the range, the scroll bookkeeping and the whole IScrollInfo implementation, and may
 * override the zoom calculation, which here always yields 1. Page sizes come from the pluggable
 * PageSizeGetter, scaled by the zoom and turned by PageOrientation.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

using PdfiumLiteWPFExtensions.Utility;


namespace PdfiumLiteWPFExtensions
{
    /// <summary>
    /// Вертикально или горизонтально расположенные страницы.
    /// </summary>
    public abstract class VirtualizingPagesPanel : VirtualizingPanel, IScrollInfo
    {
        /// <summary>
        /// Frozen once per panel, so the same instances can serve as the LayoutTransform of every
        /// page container. The 180 degree turn keeps the slot size, while 90 and 270 swap it.
        /// </summary>
        private readonly Transform _rotateTransform90 = (Transform)new RotateTransform(90).GetAsFrozen();
        private readonly Transform _rotateTransform180 = (Transform)new RotateTransform(180).GetAsFrozen();
        private readonly Transform _rotateTransform270 = (Transform)new RotateTransform(270).GetAsFrozen();

        #region Protected Methods

        /// <summary>
        /// Subclasses return the first visible item index, the index reported as
        /// ActualCurrentPageIndex, and one rectangle per visible page in order. Rectangle i belongs
        /// to item firstVisiblePageIndex + i. An empty list means no containers are kept after the
        /// pass.
        /// </summary>
        protected abstract void GetVisibleRange(out int firstVisiblePageIndex, out int mostVisiblePageIndex,
                                                out IReadOnlyList<Rect> visiblePagesRects);

        /// <summary>
        /// Called in every measure after ActualZoomFactor is set for the pass and before
        /// GetVisibleRange, so the extent and offsets it computes are current when the visible
        /// pages are chosen.
        /// </summary>
        protected abstract void UpdateScrollInfo(Size availableSize);

        #endregion Protected Methods

        #region IScrollInfo members

        /// <summary>
        /// All scrolling is left to subclasses; a ScrollViewer drives these members through
        /// IScrollInfo.
        /// </summary>
        public abstract bool CanVerticallyScroll { get; set; }
        public abstract bool CanHorizontallyScroll { get; set; }

        public abstract double ExtentWidth { get; }
        public abstract double ExtentHeight { get; }

        public abstract double ViewportWidth { get; }
        public abstract double ViewportHeight { get; }

        public abstract double HorizontalOffset { get; }
        public abstract double VerticalOffset { get; }

        public abstract ScrollViewer ScrollOwner { get; set; }

        public abstract void LineUp();

        public abstract void LineDown();

        public abstract void LineLeft();

        public abstract void LineRight();

        public abstract Rect MakeVisible(System.Windows.Media.Visual visual, Rect rectangle);

        public abstract void MouseWheelUp();

        public abstract void MouseWheelDown();

        public abstract void MouseWheelLeft();

        public abstract void MouseWheelRight();

        public abstract void PageUp();

        public abstract void PageDown();

        public abstract void PageLeft();

        public abstract void PageRight();

        public abstract void SetHorizontalOffset(double offset);

        public abstract void SetVerticalOffset(double offset);

        #endregion IScrollInfo members

        #region Dependency Properties

        /// <summary>
        /// Defaults to the shared PdfPageSizeGetter instance. Replacing the getter re-runs measure,
        /// arrange and render.
        /// </summary>
        public static readonly DependencyProperty PageSizeGetterProperty
            = DependencyProperty.Register("PageSizeGetter", typeof(ISizeGetter), typeof(VirtualizingPagesPanel),
                                          new FrameworkPropertyMetadata(PdfPageSizeGetter.Instance,
                                                                        FrameworkPropertyMetadataOptions.AffectsMeasure |
                                                                        FrameworkPropertyMetadataOptions.AffectsArrange |
                                                                        FrameworkPropertyMetadataOptions.AffectsRender));

        #endregion Dependency Properties

        #region Properties

        public ISizeGetter PageSizeGetter
        {
            get => (ISizeGetter)GetValue(PageSizeGetterProperty);
            set => SetValue(PageSizeGetterProperty, value);
        }

        protected ISizeGetter GetPageSizeGetterOrThrowException()
        {
            // Throws only when the property has been set or bound to null, since the registered
            // default is not null.
            return PageSizeGetter ??
                   throw new System.InvalidOperationException("PageSizeGetter has null value. Set getter!");
        }

        #endregion Properties

        #region Fields

        /// <summary>
        /// Written only by MeasureOverride from the subclass's most visible page; it is -1 before
        /// the first measure.
        /// </summary>
        private static readonly DependencyPropertyKey ActualCurrentPageIndexPropertyKey
            = DependencyProperty.RegisterReadOnly("ActualCurrentPageIndex", typeof(int), typeof(VirtualizingPagesPanel),
                                                  new PropertyMetadata(-1, ActualCurrentPageIndexPropertyChanged));

        public static readonly DependencyProperty ActualCurrentPageIndexProperty = ActualCurrentPageIndexPropertyKey.DependencyProperty;

        /// <summary>
        /// Bubbling, so elements that contain the panel can listen for it from above.
        /// </summary>
        public static RoutedEvent ActualCurrentPageIndexChangedEvent
            = EventManager.RegisterRoutedEvent("ActualCurrentPageIndexChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(VirtualizingPagesPanel));

        #endregion Fields

        #region Properties

        public int ActualCurrentPageIndex
        {
            get => (int)GetValue(ActualCurrentPageIndexProperty);
            private set => SetValue(ActualCurrentPageIndexPropertyKey, value);
        }

        private static void ActualCurrentPageIndexPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = (VirtualizingPagesPanel)d;
            panel.OnActualCurrentPageIndexChanged();
        }

        public event RoutedEventHandler ActualCurrentPageIndexChanged
        {
            add { AddHandler(ActualCurrentPageIndexChangedEvent, value); }
            remove { RemoveHandler(ActualCurrentPageIndexChangedEvent, value); }
        }

        /// <summary>
        /// Called from the property callback, so it fires only when a measure pass picks a
        /// different page.
        /// </summary>
        protected virtual void OnActualCurrentPageIndexChanged()
        {
            RaiseEvent(new RoutedEventArgs(ActualCurrentPageIndexChangedEvent, this));
        }

        #endregion Properties

        #region Dependency Properties

        /// <summary>
        /// Defaults to 10 and is coerced to at least 0. Changes invalidate measure and render.
        /// </summary>
        public static readonly DependencyProperty SpaceBetweenPagesProperty
            = DependencyProperty.Register("SpaceBetweenPages", typeof(double), typeof(VirtualizingPagesPanel),
                                          new FrameworkPropertyMetadata(10.0,
                                                                        FrameworkPropertyMetadataOptions.AffectsMeasure |
                                                                        FrameworkPropertyMetadataOptions.AffectsRender,
                                                                        null, CoerceSpaceBetweenPagesValue));

        #endregion Dependency Properties

        #region Properties

        public double SpaceBetweenPages
        {
            get => (double)GetValue(SpaceBetweenPagesProperty);
            set => SetValue(SpaceBetweenPagesProperty, value);
        }

        #endregion Properties

        private static object CoerceSpaceBetweenPagesValue(DependencyObject d, object baseValue)
        {
            // Negative gaps become 0, so -5 gives 0, and positive values pass through unchanged.
            return System.Math.Max((double)baseValue, 0);
        }

        #region Fields

        /// <summary>
        /// Defaults to Custom, the only mode in which CustomZoomFactor changes trigger layout.
        /// </summary>
        public static readonly DependencyProperty ZoomModeProperty
            = DependencyProperty.Register("ZoomMode", typeof(PageViewerZoomMode), typeof(VirtualizingPagesPanel),
                                          new FrameworkPropertyMetadata(PageViewerZoomMode.Custom,
                                                                        FrameworkPropertyMetadataOptions.AffectsMeasure |
                                                                        FrameworkPropertyMetadataOptions.AffectsArrange |
                                                                        FrameworkPropertyMetadataOptions.AffectsRender));

        #endregion Fields

        #region Properties

        public PageViewerZoomMode ZoomMode
        {
            get => (PageViewerZoomMode)GetValue(ZoomModeProperty);
            set => SetValue(ZoomModeProperty, value);
        }

        #endregion Properties

        #region Fields

        /// <summary>
        /// Carries no AffectsMeasure flag; the callback decides whether layout has to rerun.
        /// </summary>
        public static readonly DependencyProperty CustomZoomFactorProperty
                    = DependencyProperty.Register("CustomZoomFactor", typeof(double), typeof(VirtualizingPagesPanel),
                                                  new FrameworkPropertyMetadata(1.0, CustomZoomFactorPropertyChanged, CoerceCustomZoomFactorValue));

        #endregion Fields

        #region Properties

        public double CustomZoomFactor
        {
            get => (double)GetValue(CustomZoomFactorProperty);
            set => SetValue(CustomZoomFactorProperty, value);
        }

        #endregion Properties

        private static object CoerceCustomZoomFactorValue(DependencyObject d, object baseValue)
        {
            // Only a lower bound is applied: 0.01 or any negative value becomes 0.05, while 3.0
            // stays 3.0.
            return System.Math.Max((double)baseValue, 0.05);
        }

        private static void CustomZoomFactorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = (VirtualizingPagesPanel)d;
            // In any other mode the new factor is only stored. It takes effect when ZoomMode
            // switches to Custom, since a ZoomMode change itself invalidates measure.
            if (panel.ZoomMode == PageViewerZoomMode.Custom)
            {
                panel.InvalidateMeasure();
                panel.InvalidateArrange();
            }
        }

        #region Fields

        /// <summary>
        /// Written at the start of each measure from CalculatePageZoomFactor; it is 1.0 until then.
        /// </summary>
        private static readonly DependencyPropertyKey ActualZoomFactorPropertyKey
            = DependencyProperty.RegisterReadOnly("ActualZoomFactor", typeof(double), typeof(VirtualizingPagesPanel),
                                                  new PropertyMetadata(1.0, ActualZoomFactorPropertyChanged));

        public static readonly DependencyProperty ActualZoomFactorProperty = ActualZoomFactorPropertyKey.DependencyProperty;

        public static RoutedEvent ActualZoomFactorChangedEvent
            = EventManager.RegisterRoutedEvent("ActualZoomFactorChanged", RoutingStrategy.Bubble, typeof(RoutedEventHandler), typeof(VirtualizingPagesPanel));

        #endregion Fields

        #region Properties

        public double ActualZoomFactor
        {
            get => (double)GetValue(ActualZoomFactorProperty);
            private set => SetValue(ActualZoomFactorPropertyKey, value);
        }

        /// <summary>
        /// Raises the bubbling event only when the computed factor really changes.
        /// </summary>
        private static void ActualZoomFactorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = (VirtualizingPagesPanel)d;
            panel.OnActualZoomFactorChanged();
        }

        public event RoutedEventHandler ActualZoomFactorChanged
        {
            add { AddHandler(ActualZoomFactorChangedEvent, value); }
            remove { RemoveHandler(ActualZoomFactorChangedEvent, value); }
        }

        protected virtual void OnActualZoomFactorChanged()
        {
            RaiseEvent(new RoutedEventArgs(ActualZoomFactorChangedEvent, this));
        }

        #endregion Properties

        #region Fields

        /// <summary>
        /// A new orientation invalidates this panel's measure and render and the parent's arrange,
        /// then calls OnPageOrientationChanged.
        /// </summary>
        public static readonly DependencyProperty PageOrientationProperty
            = DependencyProperty.Register("PageOrientation", typeof(PageOrientation), typeof(VirtualizingPagesPanel),
                                          new FrameworkPropertyMetadata(PageOrientation.Normal,
                                                                        FrameworkPropertyMetadataOptions.AffectsMeasure |
                                                            FrameworkPropertyMetadataOptions.AffectsParentArrange |
                                                            FrameworkPropertyMetadataOptions.AffectsRender,
                                                                        PageOrientationPropertyChanged));

        #endregion Fields

        #region Properties

        public PageOrientation PageOrientation
        {
            get => (PageOrientation)GetValue(PageOrientationProperty);
            set => SetValue(PageOrientationProperty, value);
        }

        #endregion Properties

        private static void PageOrientationPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var panel = (VirtualizingPagesPanel)d;
            panel.OnPageOrientationChanged();
        }

        /// <summary>
        /// Empty hook for subclasses, called after the new orientation is stored.
        /// </summary>
        protected virtual void OnPageOrientationChanged() { }

        /// <summary>
        /// Holds the rectangles from the latest GetVisibleRange call and is replaced on each
        /// measure. Index i matches item firstVisiblePageIndex + i of that pass, and the value is
        /// null before the first measure.
        /// </summary>
        protected IReadOnlyList<Rect> VisiblePagesRects { get; private set; }

        #region Public Methods

        /// <summary>
        /// See http://wpf.codeplex.com/workitem/6726
        /// This is a bug in the current implementation of VirtualizingPanel. It uses two generator positions for each container that it generates.
        /// One of those positions is always out of range. When it calls RemoveRange it is calling it with the two generator positions, which causes it to remove an extra container.
        /// Accessing InternalChildren before generating containers works around it.
        /// </summary>
        [System.Diagnostics.DebuggerStepThrough]
        private void FixGeneratorBug()
        {
            var _ = InternalChildren;
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // The zoom is fixed first, so UpdateScrollInfo and GetVisibleRange in this pass both
            // work with the new factor.
            ActualZoomFactor = CalculatePageZoomFactor(availableSize, ZoomMode, CustomZoomFactor);
            UpdateScrollInfo(availableSize);

            GetVisibleRange(out int firstVisiblePageIndex, out int actualPageIndex, out var visiblePagesRects);
            VisiblePagesRects = visiblePagesRects;

            // Has to run before GeneratorPositionFromIndex and StartAt below.
            FixGeneratorBug();
            var startPosition = ItemContainerGenerator.GeneratorPositionFromIndex(firstVisiblePageIndex);
            // An offset of 0 means the first visible item already has a container at child Index.
            // Otherwise a new container goes right after that realized neighbour: (-1, 3) with
            // nothing realized gives child 0, and (2, 1) gives child 3.
            int childIndex = (startPosition.Offset == 0) ? startPosition.Index : (startPosition.Index + 1);

            var pagesBounds = Rect.Empty;
            // Passing true lets generation begin at the first visible item even when its container
            // already exists, instead of skipping past it.
            using (ItemContainerGenerator.StartAt(startPosition, GeneratorDirection.Forward, true))
            {
                // Generates one container per visible rectangle. pageIndex walks item indexes, i
                // walks the rectangle list, and childIndex tracks the container's slot in
                // InternalChildren.
                for (int i = 0, pageIndex = firstVisiblePageIndex; pageIndex < firstVisiblePageIndex + VisiblePagesRects.Count;)
                {
                    bool newlyRealized;
                    var child = ItemContainerGenerator.GenerateNext(out newlyRealized) as ContentPresenter;

                    // Only new containers are inserted and prepared. Already realized ones already
                    // sit at childIndex and are just measured again.
                    if (newlyRealized)
                    {
                        if (childIndex >= InternalChildren.Count)
                        {
                            AddInternalChild(child);
                        }
                        else
                        {
                            InsertInternalChild(childIndex, child);
                        }
                        ItemContainerGenerator.PrepareItemContainer(child);
                    }

                    // Every visible container is remeasured, so a zoom or orientation change also
                    // reaches pages that were already realized.
                    MeasureChild(child, ActualZoomFactor, true);

                    // Rect.Empty united with the first rectangle gives that rectangle; later ones
                    // grow it to the bounding box of all visible pages.
                    pagesBounds.Union(visiblePagesRects[i]);

                    ++pageIndex;
                    ++childIndex;
                    ++i;
                }
            }

            // Everything outside first..first+Count-1 is dropped. With no visible pages the range
            // is inverted, so every container goes.
            CleanUpItems(firstVisiblePageIndex, firstVisiblePageIndex + VisiblePagesRects.Count - 1);
            // Set after cleanup, so handlers of the change event run once the containers of this
            // pass are settled.
            ActualCurrentPageIndex = actualPageIndex;

            if (!pagesBounds.IsEmpty)
            {
                // The desired size is the visible pages' bounding box clamped to the available
                // size; for example, bounds of 900x2500 in 1000x700 give 900x700.
                return new Size(System.Math.Min(availableSize.Width, pagesBounds.Width),
                                System.Math.Min(availableSize.Height, pagesBounds.Height));
            }
            else
            {
                // With no visible pages, the panel asks for no space.
                return new Size(0, 0);
            }
        }

        private void MeasureChild(ContentPresenter child, double zoomFactor, bool invalidateMeasure)
        {
            // The container's DataContext is the item for this page, and the getter maps it to its
            // unzoomed size.
            var originalSize = GetPageSizeGetterOrThrowException().GetSize(child.DataContext);
            // Page size times zoom, turned with the page; for example, 600x800 at 1.5 gives
            // 900x1200, or 1200x900 at a quarter turn, the size of the slot it is arranged in.
            var newSize = new Size(originalSize.Width * zoomFactor, originalSize.Height * zoomFactor);
            ApplyOrientation(PageOrientation, ref newSize);

            // The turn is applied as a LayoutTransform, so it takes part in layout and not only in
            // rendering.
            switch (PageOrientation)
            {
                case PageOrientation.Normal:
                    child.LayoutTransform = Transform.Identity;
                    break;
                case PageOrientation.Rotate90:
                    child.LayoutTransform = _rotateTransform90;
                    break;
                case PageOrientation.Rotate180:
                    child.LayoutTransform = _rotateTransform180;
                    break;
                case PageOrientation.Rotate270:
                    child.LayoutTransform = _rotateTransform270;
                    break;
            }

            // WPF skips Measure when the constraint is unchanged and nothing is invalid.
            // Invalidating first makes the page content measure again at the same size.
            if (invalidateMeasure)
            {
                child.InvalidateMeasure();
            }

            child.Measure(newSize);
        }

        /// <summary>
        /// Returns 1 whatever the mode or available size; derived panels override it to compute
        /// other factors.
        /// </summary>
        protected virtual double CalculatePageZoomFactor(Size panelAvailableSize, PageViewerZoomMode zoomMode,
                                                         double customZoomFactor)
        {
            return 1;
        }

        private void CleanUpItems(int minGeneratedItemIndex, int maxGeneratedItemIndex)
        {
            // Walks children from the end, so removing one does not shift those still to be
            // checked. Child i is read at generator position (i, 0), one realized container per
            // child.
            for (int i = InternalChildren.Count - 1; i >= 0; --i)
            {
                var position = new GeneratorPosition(i, 0);
                int itemIndex = ItemContainerGenerator.IndexFromGeneratorPosition(position);

                if (itemIndex < minGeneratedItemIndex || itemIndex > maxGeneratedItemIndex)
                {
                    // The generator entry is removed together with its visual child, so the two
                    // lists stay aligned.
                    ItemContainerGenerator.Remove(position, 1);
                    RemoveInternalChildRange(i, 1);
                }
            }
        }

        protected override void OnItemsChanged(object sender, ItemsChangedEventArgs args)
        {
            base.OnItemsChanged(sender, args);

            // After the base handling, the visual children of removed, replaced or moved
            // containers are taken out at the generator's index, and a reset clears them all. Adds
            // need nothing here, because the next measure realizes whatever is visible.
            switch (args.Action)
            {
                case System.Collections.Specialized.NotifyCollectionChangedAction.Remove:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Replace:
                case System.Collections.Specialized.NotifyCollectionChangedAction.Move:
                    RemoveInternalChildRange(args.Position.Index, args.ItemUICount);
                    break;

                case System.Collections.Specialized.NotifyCollectionChangedAction.Reset:
                    RemoveInternalChildRange(0, InternalChildren.Count);
                    break;
            }
        }

        #endregion Public Methods

        #region Protected Methods

        /// <summary>
        /// Quarter turns swap width and height, so 600x800 becomes 800x600. Normal and Rotate180
        /// leave the size unchanged.
        /// </summary>
        protected static void ApplyOrientation(PageOrientation orientation, ref Size size)
        {
            if (orientation == PageOrientation.Rotate90 || orientation == PageOrientation.Rotate270)
            {
                size = new Size(size.Height, size.Width);
            }
        }

        /// <summary>
        /// Same rule for a width and height held in separate variables.
        /// </summary>
        protected static void ApplyOrientation(PageOrientation orientation, ref double width, ref double height)
        {
            if (orientation == PageOrientation.Rotate90 || orientation == PageOrientation.Rotate270)
            {
                Utils.Swap(ref width, ref height);
            }
        }

        #endregion Protected Methods

        #region Fields

        /// <summary>
        /// Bubbling routed event with a ViewportPreparedHandler signature; listeners attach through
        /// the accessors below.
        /// </summary>
        public static readonly RoutedEvent ViewportPreparedEvent
            = EventManager.RegisterRoutedEvent("ViewportPrepared", RoutingStrategy.Bubble, typeof(ViewportPreparedHandler), typeof(VirtualizingPagesPanel));

        #endregion Fields

        #region Events

        public event ViewportPreparedHandler ViewportPrepared
        {
            add { AddHandler(ViewportPreparedEvent, value); }
            remove { RemoveHandler(ViewportPreparedEvent, value); }
        }

        #endregion Events
    }
}
