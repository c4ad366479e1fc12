/*
 * Hosts an inner pages control (_pagesControl) and exposes its settings as the viewer's own
 * dependency properties. Setting Document hands the document's Pages to that control as its
 * ItemsSource. ZoomMode and CustomZoomFactor are mirrored both ways. A change on the viewer is
 * pushed down and the matching changed event is raised on the viewer, while the inner control's
 * changed events are marked handled and their values copied back up. ActualCurrentPageIndex and
 * ActualZoomFactor are read-only here and are only copied up from the inner control. The copying
 * starts on Loaded, which first reads the current values and then subscribes.
 */
using System.Windows;

using PdfiumLite;


namespace PdfiumLiteWPFExtensions
{
    /// <summary>
    /// Логика взаимодействия для PdfViewer.xaml
    /// </summary>
    public partial class PdfViewer
    {
        #region Fields

        /// <summary>
        /// Changing the document only swaps the inner control's ItemsSource; page layout and page
        /// state follow from that control.
        /// </summary>
        public static readonly DependencyProperty DocumentProperty
            = DependencyProperty.Register("Document", typeof(PdfDocument), typeof(PdfViewer),
                                          new PropertyMetadata(null, DocumentPropertyChanged));

        #endregion Fields

        #region Methods

        public PdfViewer()
        {
            InitializeComponent();
            // Synchronization with _pagesControl waits for the Loaded handler; until then the
            // mirrored properties keep their registered defaults.
            Loaded += PdfViewer_Loaded;
        }

        private void PdfViewer_Loaded(object sender, RoutedEventArgs e)
        {
            // The four values are pulled once before subscribing, so the viewer starts in step
            // with the inner control even if nothing changes later. Copying ZoomMode and
            // CustomZoomFactor also runs their callbacks, which write the same values back down.
            // WPF reports no change for an unchanged value, so this round trip ends there.
            UpdateZoomMode();
            UpdateCustomZoomFactor();
            UpdateActualCurrentPageIndex();
            UpdateActualZoomFactor();

            // Subscribed only after the initial copy. Each handler below re-reads the whole value
            // from the inner control and ignores the event data.
            _pagesControl.ZoomModeChanged += PagesControl_ZoomModeChanged;
            _pagesControl.CustomZoomFactorChanged += PagesControl_CustomZoomFactorChanged;
            _pagesControl.ActualCurrentPageIndexChanged += PagesControl_ActualCurrentPageIndexChanged;
            _pagesControl.ActualZoomFactorChanged += PagesControl_ActualZoomFactorChanged;
        }

        private void UpdateZoomMode()
        {
            ZoomMode = _pagesControl.ZoomMode;
        }

        /// <summary>
        /// Marking the inner event handled means ordinary listeners higher in the tree get only the
        /// notification the viewer raises itself when its own property changes, not both.
        /// </summary>
        private void PagesControl_ZoomModeChanged(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            UpdateZoomMode();
        }

        private void UpdateCustomZoomFactor()
        {
            CustomZoomFactor = _pagesControl.CustomZoomFactor;
        }

        /// <summary>
        /// Same pattern as ZoomMode: the inner notification is handled here, the value is pulled
        /// up, and the viewer's own property callback raises the outward event.
        /// </summary>
        private void PagesControl_CustomZoomFactorChanged(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            UpdateCustomZoomFactor();
        }

        private void UpdateActualCurrentPageIndex()
        {
            ActualCurrentPageIndex = _pagesControl.ActualCurrentPageIndex;
        }

        /// <summary>
        /// Handled here; setting the viewer's read-only copy raises the viewer's own event through
        /// its property callback.
        /// </summary>
        private void PagesControl_ActualCurrentPageIndexChanged(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            UpdateActualCurrentPageIndex();
        }

        private void UpdateActualZoomFactor()
        {
            ActualZoomFactor = _pagesControl.ActualZoomFactor;
        }

        /// <summary>
        /// Same as the page index: handled, then copied, and the viewer's callback raises the
        /// outward event.
        /// </summary>
        private void PagesControl_ActualZoomFactorChanged(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
            UpdateActualZoomFactor();
        }

        #endregion Methods

        #region Properties

        public PdfDocument Document
        {
            get => (PdfDocument)GetValue(DocumentProperty);
            set => SetValue(DocumentProperty, value);
        }

        private static void DocumentPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (PdfViewer)d;
            var document = (PdfDocument)e.NewValue;

            // A null document clears the inner control's items; otherwise the document's Pages
            // become those items.
            viewer._pagesControl.ItemsSource = document?.Pages;
        }

        #endregion Properties

        #region Fields

        /// <summary>
        /// Settable only through the key, and the setter is private. It stays at -1 until the first
        /// value is copied from the inner control on Loaded.
        /// </summary>
        private static readonly DependencyPropertyKey ActualCurrentPageIndexPropertyKey
            = DependencyProperty.RegisterReadOnly("ActualCurrentPageIndex", typeof(int), typeof(PdfViewer),
                                                  new PropertyMetadata(-1, ActualCurrentPageIndexPropertyChanged));

        public static readonly DependencyProperty ActualCurrentPageIndexProperty = ActualCurrentPageIndexPropertyKey.DependencyProperty;

        /// <summary>
        /// This is the inner control's routed event with this type added as an owner, so handlers
        /// use one event identity. Because the inner raise is marked handled, ordinary handlers
        /// above the viewer get the one raised here.
        /// </summary>
        public static RoutedEvent ActualCurrentPageIndexChangedEvent
            = PdfPagesControl.ActualCurrentPageIndexChangedEvent.AddOwner(typeof(PdfViewer));

        #endregion Fields

        #region Properties

        public int ActualCurrentPageIndex
        {
            get => (int)GetValue(ActualCurrentPageIndexProperty);
            private set => SetValue(ActualCurrentPageIndexPropertyKey, value);
        }

        private static void ActualCurrentPageIndexPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (PdfViewer)d;
            viewer.OnActualCurrentPageIndexChanged();
        }

        public event RoutedEventHandler ActualCurrentPageIndexChanged
        {
            add { AddHandler(ActualCurrentPageIndexChangedEvent, value); }
            remove { RemoveHandler(ActualCurrentPageIndexChangedEvent, value); }
        }

        /// <summary>
        /// Runs from the property callback, which WPF calls only when the value actually changes,
        /// so copying an equal index raises nothing.
        /// </summary>
        protected virtual void OnActualCurrentPageIndexChanged()
        {
            RaiseEvent(new RoutedEventArgs(ActualCurrentPageIndexChangedEvent, this));
        }

        #endregion Properties

        #region Fields

        /// <summary>
        /// These three reuse the inner control's properties through AddOwner with no new metadata,
        /// so they keep that control's default values and metadata.
        /// </summary>
        public static readonly DependencyProperty PageBorderThicknessProperty
            = PdfPagesControl.PageBorderThicknessProperty.AddOwner(typeof(PdfViewer));

        public static readonly DependencyProperty PageBorderBrushProperty
            = PdfPagesControl.PageBorderBrushProperty.AddOwner(typeof(PdfViewer));

        public static readonly DependencyProperty PageBackgroundBrushProperty
            = PdfPagesControl.PageBackgroundBrushProperty.AddOwner(typeof(PdfViewer));

        #endregion Fields

        #region Properties

        public double PageBorderThickness
        {
            get => (double)GetValue(PageBorderThicknessProperty);
            set => SetValue(PageBorderThicknessProperty, value);
        }

        public System.Windows.Media.Brush PageBorderBrush
        {
            get => (System.Windows.Media.Brush)GetValue(PageBorderBrushProperty);
            set => SetValue(PageBorderBrushProperty, value);
        }

        public System.Windows.Media.Brush PageBackgroundBrush
        {
            get => (System.Windows.Media.Brush)GetValue(PageBackgroundBrushProperty);
            set => SetValue(PageBackgroundBrushProperty, value);
        }

        #endregion Properties

        #region Fields

        /// <summary>
        /// Reuses the inner control's ZoomMode property with its own callback, and keeps the inner
        /// default so both sides start equal.
        /// </summary>
        public static readonly DependencyProperty ZoomModeProperty
             = PdfPagesControl.ZoomModeProperty.AddOwner(typeof(PdfViewer),
                 new FrameworkPropertyMetadata(PdfPagesControl.ZoomModeProperty.DefaultMetadata.DefaultValue, ZoomModePropertyChanged));

        #endregion Fields

        #region Properties

        public PageViewerZoomMode ZoomMode
        {
            get => (PageViewerZoomMode)GetValue(ZoomModeProperty);
            set => SetValue(ZoomModeProperty, value);
        }

        private static void ZoomModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (PdfViewer)d;
            // Pushes the new mode down, then raises the inner control's ZoomModeChanged event from
            // the viewer itself, because PagesControl_ZoomModeChanged marks the inner control's
            // own notification handled.
            viewer._pagesControl.ZoomMode = (PageViewerZoomMode)e.NewValue;
            viewer.RaiseEvent(new RoutedEventArgs(PdfPagesControl.ZoomModeChangedEvent, viewer));
        }

        #endregion Properties

        #region Fields

        public static readonly DependencyProperty MinCustomZoomFactorProperty
            = PdfPagesControl.MinCustomZoomFactorProperty.AddOwner(typeof(PdfViewer));

        public static readonly DependencyProperty MaxCustomZoomFactorProperty
            = PdfPagesControl.MaxCustomZoomFactorProperty.AddOwner(typeof(PdfViewer));

        /// <summary>
        /// Like ZoomMode: it is the same property with its own callback, and the inner default is
        /// kept.
        /// </summary>
        public static readonly DependencyProperty CustomZoomFactorProperty
            = PdfPagesControl.CustomZoomFactorProperty.AddOwner(typeof(PdfViewer),
                new PropertyMetadata(PdfPagesControl.CustomZoomFactorProperty.DefaultMetadata.DefaultValue, CustomZoomFactorPropertyChanged));

        #endregion Fields

        #region Properties

        public double MinCustomZoomFactor
        {
            get => (double)GetValue(MinCustomZoomFactorProperty);
            set => SetValue(MinCustomZoomFactorProperty, value);
        }

        public double MaxCustomZoomFactor
        {
            get => (double)GetValue(MaxCustomZoomFactorProperty);
            set => SetValue(MaxCustomZoomFactorProperty, value);
        }

        public double CustomZoomFactor
        {
            get => (double)GetValue(CustomZoomFactorProperty);
            set => SetValue(CustomZoomFactorProperty, value);
        }

        private static void CustomZoomFactorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (PdfViewer)d;
            // Same two steps as for ZoomMode: the value is pushed down, then the inner control's
            // changed event is raised from the viewer.
            viewer._pagesControl.CustomZoomFactor = (double)e.NewValue;
            viewer.RaiseEvent(new RoutedEventArgs(PdfPagesControl.CustomZoomFactorChangedEvent, viewer));
        }

        #endregion Properties

        #region Fields

        /// <summary>
        /// Read-only and copied only from the inner control; 1.0 is the value until the first copy.
        /// </summary>
        private static readonly DependencyPropertyKey ActualZoomFactorPropertyKey
            = DependencyProperty.RegisterReadOnly("ActualZoomFactor", typeof(double), typeof(PdfViewer),
                new PropertyMetadata(1.0, ActualZoomFactorPropertyChanged));

        public static readonly DependencyProperty ActualZoomFactorProperty = ActualZoomFactorPropertyKey.DependencyProperty;

        /// <summary>
        /// Shares the inner control's routed event, as with the page index, so both raises use one
        /// event identity.
        /// </summary>
        public static RoutedEvent ActualZoomFactorChangedEvent
            = PdfPagesControl.ActualZoomFactorChangedEvent.AddOwner(typeof(PdfViewer));

        #endregion Fields

        #region Properties

        public double ActualZoomFactor
        {
            get => (double)GetValue(ActualZoomFactorProperty);
            private set => SetValue(ActualZoomFactorPropertyKey, value);
        }

        private static void ActualZoomFactorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var viewer = (PdfViewer)d;
            viewer.OnActualZoomFactorChanged();
        }

        public event RoutedEventHandler ActualZoomFactorChanged
        {
            add { AddHandler(ActualZoomFactorChangedEvent, value); }
            remove { RemoveHandler(ActualZoomFactorChangedEvent, value); }
        }

        /// <summary>
        /// Reached only when the copied factor differs from the previous one.
        /// </summary>
        protected virtual void OnActualZoomFactorChanged()
        {
            RaiseEvent(new RoutedEventArgs(ActualZoomFactorChangedEvent, this));
        }

        #endregion Properties

        #region Fields

        public static readonly DependencyProperty PageOrientationProperty
            = PdfPagesControl.PageOrientationProperty.AddOwner(typeof(PdfViewer));

        #endregion Fields

        #region Properties

        public PageOrientation PageOrientation
        {
            get => (PageOrientation)GetValue(PageOrientationProperty);
            set => SetValue(PageOrientationProperty, value);
        }

        #endregion Properties

        #region Methods

        /// <summary>
        /// Rotation and scrolling are passed straight to the inner control; the viewer keeps no
        /// state for them.
        /// </summary>
        public void PagesRotateRight()
        {
            _pagesControl.PagesRotateRight();
        }

        public void PagesRotateLeft()
        {
            _pagesControl.PagesRotateLeft();
        }

        public void BringItemIntoView(int itemIndex)
        {
            // itemIndex is passed through unchanged, and the inner control deals with its range.
            _pagesControl.BringItemIntoView(itemIndex);
        }

        #endregion Methods
    }
}
