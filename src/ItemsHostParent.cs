using System.Windows;
using System.Windows.Controls;

namespace PdfiumLiteWPFExtensions
{
    /// <summary>
    /// Reports a visual child that was added or removed; either one may be null.
    /// </summary>
    public class ChildenChangedEventArgs : RoutedEventArgs
    {
        public ChildenChangedEventArgs(DependencyObject visualAdded, DependencyObject visualRemoved)
            : this(null, null, visualAdded, visualRemoved)
        {
        }

        public ChildenChangedEventArgs(RoutedEvent routedEvent, DependencyObject visualAdded, DependencyObject visualRemoved)
            : this(routedEvent, null, visualAdded, visualRemoved)
        {
        }

        public ChildenChangedEventArgs(RoutedEvent routedEvent, object source, DependencyObject visualAdded, DependencyObject visualRemoved)
            : base(routedEvent, source)
        {
            VisualAdded = visualAdded;
            VisualRemoved = visualRemoved;
        }

        public DependencyObject VisualAdded { get; }
        public DependencyObject VisualRemoved { get; }
    }

    /// <summary>
    /// ItemsPresenter that raises a bubbling ChildenChanged event every time its visual children
    /// change, so ancestors can track the item host without walking the tree.
    /// </summary>
    public class ItemsHostParent : ItemsPresenter
    {
        public static RoutedEvent ChildenChangedEvent =
            EventManager.RegisterRoutedEvent("ChildenChanged", RoutingStrategy.Bubble,
                typeof(ChildenChangedEventHandler), typeof(ItemsHostParent));
        public event ChildenChangedEventHandler ChildenChanged
        {
            add => AddHandler(ChildenChangedEvent, value);
            remove => RemoveHandler(ChildenChangedEvent, value);
        }

        protected virtual void OnChildenChangedChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
                RaiseEvent(new ChildenChangedEventArgs(ChildenChangedEvent, this, visualAdded, visualRemoved));
        }

        protected override void OnVisualChildrenChanged(DependencyObject visualAdded, DependencyObject visualRemoved)
        {
            // The base runs first so the tree is already updated when handlers see the event.
            base.OnVisualChildrenChanged(visualAdded, visualRemoved);            

            OnChildenChangedChanged(visualAdded, visualRemoved);
        }
    }
}
