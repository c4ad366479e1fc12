/*
 * Lets ancestors of an items presenter learn when its visual children change. ItemsHostParent
 * turns each OnVisualChildrenChanged call into a bubbling ChildrenChanged routed event that
 * carries the added and removed visuals.
 */
using System.Windows;
using System.Windows.Controls;

namespace PdfiumLiteWPFExtensions
{
    /// <summary>
    /// Carries the visuals from one OnVisualChildrenChanged call; either may be null when only one
    /// side changed.
    /// </summary>
    public class ChildrenChangedEventArgs : RoutedEventArgs
    {
        /// <summary>
        /// These args have no routed event, so they cannot be raised until their RoutedEvent is
        /// set.
        /// </summary>
        public ChildrenChangedEventArgs(DependencyObject visualAdded, DependencyObject visualRemoved)
            : this(null, null, visualAdded, visualRemoved)
        {
        }

        public ChildrenChangedEventArgs(RoutedEvent routedEvent, DependencyObject visualAdded, DependencyObject visualRemoved)
            : this(routedEvent, null, visualAdded, visualRemoved)
        {
        }

        public ChildrenChangedEventArgs(RoutedEvent routedEvent, object source, DependencyObject visualAdded, DependencyObject visualRemoved)
            : base(routedEvent, source)
        {
            VisualAdded = visualAdded;
            VisualRemoved = visualRemoved;
        }

        public DependencyObject VisualAdded { get; }
        public DependencyObject VisualRemoved { get; }
    }

    /// <summary>
    /// ItemsPresenter that raises a bubbling ChildrenChanged event every time its visual children
    /// change, so ancestors can track the item host without walking the tree.
    /// </summary>
    public class ItemsHostParent : ItemsPresenter
    {
        /// <summary>
        /// Bubbling lets any ancestor listen through AddHandler without holding a reference to the
        /// presenter.
        /// </summary>
        public static RoutedEvent ChildrenChangedEvent =
            EventManager.RegisterRoutedEvent("ChildrenChanged", RoutingStrategy.Bubble,
                typeof(ChildrenChangedEventHandler), typeof(ItemsHostParent));
        public event ChildrenChangedEventHandler ChildrenChanged
        {
            add => AddHandler(ChildrenChangedEvent, value);
            remove => RemoveHandler(ChildrenChangedEvent, value);
        }

        /// <summary>
        /// Subclasses can override this to filter or suppress the event; the presenter itself is
        /// the source.
        /// </summary>
        protected virtual void OnChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
                RaiseEvent(new ChildrenChangedEventArgs(ChildrenChangedEvent, this, visualAdded, visualRemoved));
        }

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            // The base call runs first, so the presenter's own handling is done before listeners
            // see the change.
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);            

            OnChildrenChanged(visualAdded, visualRemoved);
        }
    }
}
