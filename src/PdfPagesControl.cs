/*
 * Hosts PDF pages in a VirtualizingPagesPanel found under the template's ItemsHostParent part, and
 * copies the panel's current page index and actual zoom into read-only dependency properties that
 * raise their own change events. Page size getter, zoom mode, custom zoom factor and orientation
 * reuse the panel's dependency property identities through AddOwner. MinCustomZoomFactor,
 * MaxCustomZoomFactor and CustomZoomFactor coerce one another so that Min ≤ Custom ≤ Max, all
 * inside [0.05, 100]. Ctrl+Plus, Ctrl+Minus and Ctrl+mouse wheel multiply the zoom by 1.3 or its
 * reciprocal and switch ZoomMode to Custom.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using PdfiumLiteWPFExtensions.Utility;

namespace PdfiumLiteWPFExtensions
{
    /// <summary>
    /// OnApplyTemplate casts the named element without a null check, so the template must provide
    /// an ItemsHostParent under this name.
    /// </summary>
    [TemplatePart(Name = PART_ItemsHostParent, Type = typeof(ItemsHostParent))]
    public class PdfPagesControl : ItemsControl
    {
        private const string PART_ItemsHostParent = "PART_ItemsHostParent";

        /// <summary>
        /// Null until ChildrenChanged reports exactly one child. It is assigned only through the
        /// Panel property, so the event subscriptions move with it.
        /// </summary>
        VirtualizingPagesPanel _panel;
        public static readonly DependencyProperty PageSizeGetterProperty =
            VirtualizingPagesPanel.PageSizeGetterProperty.AddOwner(typeof(PdfPagesControl));

        /// <summary>
        /// The default of -1 stays until the panel first reports an index. Writes go through this
        /// key from Panel_ActualCurrentPageIndexChanged only, so outside code cannot set the value.
        /// </summary>
        private static readonly DependencyPropertyKey ActualCurrentPageIndexPropertyKey =
            DependencyProperty.RegisterReadOnly("ActualCurrentPageIndex", typeof(int), typeof(PdfPagesControl),
                new PropertyMetadata(-1, ActualCurrentPageIndexPropertyChanged));
        public static readonly DependencyProperty ActualCurrentPageIndexProperty =
            ActualCurrentPageIndexPropertyKey.DependencyProperty;
        public static RoutedEvent ActualCurrentPageIndexChangedEvent =
            VirtualizingPagesPanel.ActualCurrentPageIndexChangedEvent.AddOwner(typeof(PdfPagesControl));

        

        public static readonly DependencyProperty PageBorderThicknessProperty =
            DependencyProperty.Register(nameof(PageBorderThickness), typeof(double), typeof(PdfPagesControl),
                new FrameworkPropertyMetadata(1.0));


        public static readonly DependencyProperty PageBorderBrushProperty =
            DependencyProperty.Register(nameof(PageBorderBrush), typeof(Brush), typeof(PdfPagesControl),
                new PropertyMetadata(Brushes.Black));


        public static readonly DependencyProperty PageBackgroundBrushProperty =
            DependencyProperty.Register(nameof(PageBackgroundBrush), typeof(Brush), typeof(PdfPagesControl),
                new PropertyMetadata(Brushes.White));

        /// <summary>
        /// Shares the panel's property but adds this control's own default (Custom) and a callback
        /// that raises ZoomModeChangedEvent, an event registered here rather than taken from the
        /// panel.
        /// </summary>
        public static readonly DependencyProperty ZoomModeProperty =
            VirtualizingPagesPanel.ZoomModeProperty.AddOwner(typeof(PdfPagesControl), new FrameworkPropertyMetadata(
                PageViewerZoomMode.Custom, ZoomModePropertyChanged));
        public static RoutedEvent ZoomModeChangedEvent =
            EventManager.RegisterRoutedEvent("ZoomModeChanged", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(PdfPagesControl));

        /// <summary>
        /// A hard floor: CoerceMinCustomZoomFactorValue never lets MinCustomZoomFactor go below
        /// this, whatever is assigned.
        /// </summary>
        private const double _defaultMinCustomZoomFactor = 0.05;
        public static readonly DependencyProperty MinCustomZoomFactorProperty =
            DependencyProperty.Register(nameof(MinCustomZoomFactor), typeof(double), typeof(PdfPagesControl),
                new PropertyMetadata(_defaultMinCustomZoomFactor, MinCustomZoomFactorPropertyChanged,
                    CoerceMinCustomZoomFactorValue));


        /// <summary>
        /// A hard ceiling: CoerceMaxCustomZoomFactorValue never lets MaxCustomZoomFactor go above
        /// this.
        /// </summary>
        private const double _defaultMaxCustomZoomFactor = 100;
        public static readonly DependencyProperty MaxCustomZoomFactorProperty =
            DependencyProperty.Register(nameof(MaxCustomZoomFactor), typeof(double), typeof(PdfPagesControl),
                new PropertyMetadata(_defaultMaxCustomZoomFactor, MaxCustomZoomFactorPropertyChanged,
                    CoerceMaxCustomZoomFactorValue));



        /// <summary>
        /// The default value is copied from the panel's own metadata, so both owners start at the
        /// same factor. Every assignment is then clamped into [MinCustomZoomFactor,
        /// MaxCustomZoomFactor].
        /// </summary>
        public static readonly DependencyProperty CustomZoomFactorProperty =
            VirtualizingPagesPanel.CustomZoomFactorProperty.AddOwner(typeof(PdfPagesControl),
                new FrameworkPropertyMetadata(VirtualizingPagesPanel.CustomZoomFactorProperty.DefaultMetadata.DefaultValue,
                    CustomZoomFactorPropertyChanged, CoerceCustomZoomFactorValue));

        public static RoutedEvent CustomZoomFactorChangedEvent =
            EventManager.RegisterRoutedEvent("CustomZoomFactorChanged", RoutingStrategy.Bubble,
                typeof(RoutedEventHandler), typeof(PdfPagesControl));

        /// <summary>
        /// Starts at 1.0 and is updated only when the attached panel raises
        /// ActualZoomFactorChanged.
        /// </summary>
        private static readonly DependencyPropertyKey ActualZoomFactorPropertyKey =
            DependencyProperty.RegisterReadOnly("ActualZoomFactor", typeof(double), typeof(PdfPagesControl),
                new PropertyMetadata(1.0, ActualZoomFactorPropertyChanged));


        public static readonly DependencyProperty ActualZoomFactorProperty =
            ActualZoomFactorPropertyKey.DependencyProperty;

        public static RoutedEvent ActualZoomFactorChangedEvent =
            VirtualizingPagesPanel.ActualZoomFactorChangedEvent.AddOwner(typeof(PdfPagesControl));


        public static readonly DependencyProperty PageOrientationProperty =
            VirtualizingPagesPanel.PageOrientationProperty.AddOwner(typeof(PdfPagesControl));

        /// <summary>
        /// The default style key makes the control look up the theme style keyed by its own type.
        /// Both zoom commands are passed to CommandManagerHelpers with a Ctrl gesture for each.
        /// </summary>
        static PdfPagesControl()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(PdfPagesControl),
                new FrameworkPropertyMetadata(typeof(PdfPagesControl)));


            CommandManagerHelpers.RegisterCommandHandler(typeof(PdfPagesControl),
                NavigationCommands.IncreaseZoom, ExecutedRoutedEventHandler, CanExecuteRoutedEventHandler,
                new KeyGesture(Key.OemPlus, ModifierKeys.Control));
            CommandManagerHelpers.RegisterCommandHandler(typeof(PdfPagesControl),
                NavigationCommands.DecreaseZoom, ExecutedRoutedEventHandler, CanExecuteRoutedEventHandler,
                new KeyGesture(Key.OemMinus, ModifierKeys.Control));
        }

        /// <summary>
        /// Always reports the commands as executable, even before a panel is attached, because
        /// zooming only changes properties of this control.
        /// </summary>
        private static void CanExecuteRoutedEventHandler(object target, CanExecuteRoutedEventArgs args)
        {
            args.CanExecute = true;
        }

        /// <summary>
        /// The handlers are registered for this type, so target is cast directly. Any command other
        /// than the two zoom commands is ignored.
        /// </summary>
        private static void ExecutedRoutedEventHandler(object target, ExecutedRoutedEventArgs args)
        {
            var pagesControl = (PdfPagesControl)target;

            if (args.Command == NavigationCommands.IncreaseZoom)
                pagesControl.OnIncreaseZoomCommand();
            else if (args.Command == NavigationCommands.DecreaseZoom)
                pagesControl.OnDecreaseZoomCommand();
        }

        /// <summary>
        /// The panel is not looked up here. It is picked up later from ChildrenChanged events of
        /// the host parent, which set Panel.
        /// </summary>
        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();

            var itemsHostParent = (ItemsHostParent)Template.FindName(PART_ItemsHostParent, this);
            itemsHostParent.ChildrenChanged += ItemsHostParent_ChildrenChanged;
        }

        /// <summary>
        /// Zero children sets Panel to null and detaches the old handlers. Exactly one child must
        /// be a VirtualizingPagesPanel, or the cast throws InvalidCastException. More than one
        /// child throws InvalidOperationException.
        /// </summary>
        private void ItemsHostParent_ChildrenChanged(object sender, ChildrenChangedEventArgs e)
        {
            ItemsHostParent itemsHostParent = (ItemsHostParent)sender;

            VirtualizingPagesPanel panel = null;
            int childrenCount = VisualTreeHelper.GetChildrenCount(itemsHostParent);
            if (childrenCount == 1)
            {
                panel = (VirtualizingPagesPanel)VisualTreeHelper.GetChild(itemsHostParent, 0);
            }
            else if (childrenCount > 1)
            {
                throw new InvalidOperationException("ItemsHostParent element has more than one child!");
            }
            // can be null, it is right.

            Panel = panel;
        }

        /// <summary>
        /// The setter detaches both handlers from the old panel before storing the new one. A panel
        /// that has been replaced therefore stops pushing values here, and assigning the same panel
        /// twice does not double the subscriptions.
        /// </summary>
        private VirtualizingPagesPanel Panel
        {
            get { return _panel; }
            set
            {
                if (_panel != null)
                {
                    _panel.ActualCurrentPageIndexChanged -= Panel_ActualCurrentPageIndexChanged;
                    _panel.ActualZoomFactorChanged -= Panel_ActualZoomFactorChanged;
                }
                _panel = value;
                if (_panel != null)
                {
                    _panel.ActualCurrentPageIndexChanged += Panel_ActualCurrentPageIndexChanged;
                    _panel.ActualZoomFactorChanged += Panel_ActualZoomFactorChanged;
                }
            }
        }

        /// <summary>
        /// Copies the index into the read-only property. The changed callback, and with it the
        /// routed event, runs only if the value really differs.
        /// </summary>
        private void Panel_ActualCurrentPageIndexChanged(object sender, RoutedEventArgs e)
        {
            VirtualizingPagesPanel panel = (VirtualizingPagesPanel)sender;

            ActualCurrentPageIndex = panel.ActualCurrentPageIndex;
        }

        /// <summary>
        /// Mirrors the panel's effective zoom. ActualZoomFactorPropertyChanged then re-raises
        /// ActualZoomFactorChangedEvent from this control.
        /// </summary>
        private void Panel_ActualZoomFactorChanged(object sender, RoutedEventArgs e)
        {
            VirtualizingPagesPanel panel = (VirtualizingPagesPanel)sender;

            ActualZoomFactor = panel.ActualZoomFactor;
        }

        #region PageSizeGetter

        public ISizeGetter PageSizeGetter
        {
            get { return (ISizeGetter)GetValue(PageSizeGetterProperty); }
            set { SetValue(PageSizeGetterProperty, value); }
        }

        #endregion PageSizeGetter

        #region ActualCurrentPageIndex

        public int ActualCurrentPageIndex
        {
            get { return (int)GetValue(ActualCurrentPageIndexProperty); }
            private set { SetValue(ActualCurrentPageIndexPropertyKey, value); }
        }

        /// <summary>
        /// Dependency property callbacks run only on a real value change, so setting the same index
        /// again raises no event.
        /// </summary>
        private static void ActualCurrentPageIndexPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PdfPagesControl)d).OnActualCurrentPageIndexChanged();
        }
        public event RoutedEventHandler ActualCurrentPageIndexChanged
        {
            add { AddHandler(ActualCurrentPageIndexChangedEvent, value); }
            remove { RemoveHandler(ActualCurrentPageIndexChangedEvent, value); }
        }

        protected virtual void OnActualCurrentPageIndexChanged()
        {
            RaiseEvent(new RoutedEventArgs(ActualCurrentPageIndexChangedEvent, this));
        }

        #endregion ActualCurrentPageIndex

        #region PageBorderThickness

        public double PageBorderThickness
        {
            get { return (double)GetValue(PageBorderThicknessProperty); }
            set { SetValue(PageBorderThicknessProperty, value); }
        }

        #endregion PageBorderThickness

        #region PageBorderBrush

        public Brush PageBorderBrush
        {
            get { return (Brush)GetValue(PageBorderBrushProperty); }
            set { SetValue(PageBorderBrushProperty, value); }
        }

        #endregion PageBorderBrush

        #region PageBackgroundBrush

        public Brush PageBackgroundBrush
        {
            get { return (Brush)GetValue(PageBackgroundBrushProperty); }
            set { SetValue(PageBackgroundBrushProperty, value); }
        }

        #endregion PageBackgroundBrush

        #region ZoomMode

        public PageViewerZoomMode ZoomMode
        {
            get { return (PageViewerZoomMode)GetValue(ZoomModeProperty); }
            set { SetValue(ZoomModeProperty, value); }
        }

        private static void ZoomModePropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PdfPagesControl)d).OnZoomModeChanged();
        }
        public event RoutedEventHandler ZoomModeChanged
        {
            add { AddHandler(ZoomModeChangedEvent, value); }
            remove { RemoveHandler(ZoomModeChangedEvent, value); }
        }

        protected virtual void OnZoomModeChanged()
        {
            RaiseEvent(new RoutedEventArgs(ZoomModeChangedEvent, this));
        }

        #endregion ZoomMode

        #region MinZoomFactor

        public double MinCustomZoomFactor
        {
            get { return (double)GetValue(MinCustomZoomFactorProperty); }
            set { SetValue(MinCustomZoomFactorProperty, value); }
        }

        /// <summary>
        /// First raises the value to the 0.05 floor, then caps it at the current Max. With Max =
        /// 100, an input of 0.01 becomes 0.05 and an input of 200 becomes 100.
        /// </summary>
        private static object CoerceMinCustomZoomFactorValue(DependencyObject d, object baseValue)
        {
            var pagesControl = (PdfPagesControl)d;
            return Math.Min(pagesControl.MaxCustomZoomFactor, Math.Max(_defaultMinCustomZoomFactor, (double)baseValue));
        }

        /// <summary>
        /// Re-coerces Max and Custom so the order Min ≤ Custom ≤ Max still holds. CoerceValue
        /// starts again from each property's base value, so a clipped value can come back. For
        /// example, Custom set to 0.5 becomes 1 when Min is raised to 1, and returns to 0.5 when
        /// Min drops back.
        /// </summary>
        private static void MinCustomZoomFactorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pagesControl = (PdfPagesControl)d;
            pagesControl.CoerceValue(PdfPagesControl.MaxCustomZoomFactorProperty);
            pagesControl.CoerceValue(PdfPagesControl.CustomZoomFactorProperty);
        }

        #endregion MinZoomFactor

        #region MaxZoomFactor

        public double MaxCustomZoomFactor
        {
            get { return (double)GetValue(MaxCustomZoomFactorProperty); }
            set { SetValue(MaxCustomZoomFactorProperty, value); }
        }

        /// <summary>
        /// Caps the value at 100 first, then raises it to the current Min, so Max can never fall
        /// below Min.
        /// </summary>
        private static object CoerceMaxCustomZoomFactorValue(DependencyObject d, object baseValue)
        {
            var pagesControl = (PdfPagesControl)d;
            return Math.Max(pagesControl.MinCustomZoomFactor, Math.Min(_defaultMaxCustomZoomFactor, (double)baseValue));
        }

        /// <summary>
        /// Mirrors MinCustomZoomFactorPropertyChanged: it re-evaluates Min and Custom against the
        /// new upper bound.
        /// </summary>
        private static void MaxCustomZoomFactorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var pagesControl = (PdfPagesControl)d;
            pagesControl.CoerceValue(PdfPagesControl.MinCustomZoomFactorProperty);
            pagesControl.CoerceValue(PdfPagesControl.CustomZoomFactorProperty);
        }

        #endregion MaxZoomFactor

        #region CustomZoomFactor

        public double CustomZoomFactor
        {
            get { return (double)GetValue(CustomZoomFactorProperty); }
            set { SetValue(CustomZoomFactorProperty, value); }
        }

        /// <summary>
        /// Clamps the value between the current bounds. With Min 0.05 and Max 100, an input of 150
        /// becomes 100 and an input of 0.01 becomes 0.05.
        /// </summary>
        private static object CoerceCustomZoomFactorValue(DependencyObject d, object baseValue)
        {
            var pagesControl = (PdfPagesControl)d;
            return Math.Max(pagesControl.MinCustomZoomFactor, Math.Min((double)baseValue, pagesControl.MaxCustomZoomFactor));
        }

        /// <summary>
        /// Raises CustomZoomFactorChangedEvent, which is registered on this class rather than
        /// shared with the panel.
        /// </summary>
        private static void CustomZoomFactorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PdfPagesControl)d).OnCustomZoomFactorChanged();
        }
        public event RoutedEventHandler CustomZoomFactorChanged
        {
            add { AddHandler(CustomZoomFactorChangedEvent, value); }
            remove { RemoveHandler(CustomZoomFactorChangedEvent, value); }
        }

        protected virtual void OnCustomZoomFactorChanged()
        {
            RaiseEvent(new RoutedEventArgs(CustomZoomFactorChangedEvent, this));
        }

        #endregion CustomZoomFactor

        #region ActualZoomFactor

        public double ActualZoomFactor
        {
            get { return (double)GetValue(ActualZoomFactorProperty); }
            private set { SetValue(ActualZoomFactorPropertyKey, value); }
        }

        private static void ActualZoomFactorPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PdfPagesControl)d).OnActualZoomFactorChanged();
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

        #endregion ActualZoomFactor

        #region PageOrientation

        public PageOrientation PageOrientation
        {
            get { return (PageOrientation)GetValue(PageOrientationProperty); }
            set { SetValue(PageOrientationProperty, value); }
        }
        #endregion PageOrientation

        #region MouseWheel

        /// <summary>
        /// Uses the tunnelling preview so the Ctrl+wheel gesture is taken before descendants see
        /// the wheel. A negative Delta (wheel turned toward the user) zooms out. Without Ctrl, the
        /// event passes on to the base class untouched.
        /// </summary>
        protected override void OnPreviewMouseWheel(MouseWheelEventArgs e)
        {
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                if (e.Delta < 0)
                    OnDecreaseZoomCommand();
                else
                    OnIncreaseZoomCommand();
                // Marking the event handled keeps the base handler, and later wheel handlers, from
                // also scrolling the pages.
                e.Handled = true;
            }

            if (!e.Handled)
                base.OnPreviewMouseWheel(e);
        }

        #endregion MouseWheel

        /// <summary>
        /// In a non-Custom mode the panel computes the zoom, so stepping starts from the visible
        /// ActualZoomFactor rather than a stale CustomZoomFactor. For example, a fit mode showing
        /// 0.8 gives 0.8 × 1.3 = 1.04 on an increase. The result is still clamped, so 90 × 1.3 =
        /// 117 is stored as 100.
        /// </summary>
        private void OnIncDecZoomCommand(double zoomFactor)
        {
            CustomZoomFactor = (ZoomMode != PageViewerZoomMode.Custom) ? ActualZoomFactor * zoomFactor : CustomZoomFactor * zoomFactor;
            // The factor is assigned before the mode switch. After this line, further steps
            // multiply CustomZoomFactor directly.
            ZoomMode = PageViewerZoomMode.Custom;
        }


        /// <summary>
        /// Steps clockwise by quarter turns: Normal, Rotate90, Rotate180, Rotate270, then back to
        /// Normal. Any value outside these four throws IndexOutOfRangeException.
        /// </summary>
        public void PagesRotateRight()
        {
            switch (PageOrientation)
            {
                case PageOrientation.Normal:
                    PageOrientation = PageOrientation.Rotate90;
                    break;
                case PageOrientation.Rotate90:
                    PageOrientation = PageOrientation.Rotate180;
                    break;
                case PageOrientation.Rotate180:
                    PageOrientation = PageOrientation.Rotate270;
                    break;
                case PageOrientation.Rotate270:
                    PageOrientation = PageOrientation.Normal;
                    break;
                default:
                    throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// The counter-clockwise inverse of PagesRotateRight. Calling one after the other returns
        /// to the starting orientation.
        /// </summary>
        public void PagesRotateLeft()
        {
            switch (PageOrientation)
            {
                case PageOrientation.Normal:
                    PageOrientation = PageOrientation.Rotate270;
                    break;
                case PageOrientation.Rotate90:
                    PageOrientation = PageOrientation.Normal;
                    break;
                case PageOrientation.Rotate180:
                    PageOrientation = PageOrientation.Rotate90;
                    break;
                case PageOrientation.Rotate270:
                    PageOrientation = PageOrientation.Rotate180;
                    break;
                default:
                    throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// Looks up the items host through VisualTreeUtils rather than _panel, and casts it to
        /// VirtualizingPanel before asking it to scroll to the item at itemIndex.
        /// </summary>
        public void BringItemIntoView(int itemIndex)
        {
            VirtualizingPanel panel = (VirtualizingPanel)VisualTreeUtils.FindItemsControlPanel(this);
            panel.BringIndexIntoViewPublic(itemIndex);
        }

#region ZoomFactor

		/// <summary>
		/// One wheel notch or keystroke scales the zoom by 30%.
		/// </summary>
		const double _mouseWheelZoomIncreaseFactor = 1.3;
		/// <summary>
		/// Defined as the reciprocal (about 0.769), so one increase followed by one decrease
		/// returns to the starting factor, up to floating-point rounding and unless a bound clipped
		/// the first step.
		/// </summary>
		const double _mouseWheelZoomDecreaseFactor = 1 / _mouseWheelZoomIncreaseFactor;

        /// <summary>
        /// Virtual, so a derived control can change the zoom step or add behaviour. The mouse wheel
        /// and the IncreaseZoom command both come through here.
        /// </summary>
        protected virtual void OnIncreaseZoomCommand()
        {
            OnIncDecZoomCommand(_mouseWheelZoomIncreaseFactor);
        }

        /// <summary>
        /// The decreasing counterpart, reached from a negative wheel Delta and from the
        /// DecreaseZoom command.
        /// </summary>
        protected virtual void OnDecreaseZoomCommand()
        {
            OnIncDecZoomCommand(_mouseWheelZoomDecreaseFactor);
        }

#endregion ZoomFactor
    }
}
