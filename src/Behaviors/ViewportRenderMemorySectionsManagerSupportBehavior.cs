/*
 * Keeps a RenderMemorySectionsManager sized to the pixel size of the current viewport. Each
 * ViewportPrepared event that reaches the element converts the new viewport size from DIPs to
 * pixels at the system DPI. The first event creates the manager, and each later one resets it with
 * the new size. The element points back to the behavior through a read-only attached property,
 * which lets the static Unloaded handler reach the manager. Unloading or detaching releases all of
 * its sections.
 */
using PdfiumLiteWPFExtensions.RenderMemorySections;
using PdfiumLiteWPFExtensions.Utility;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interactivity;
using System.Windows.Threading;

namespace PdfiumLiteWPFExtensions.Behaviors
{
	public class ViewportRenderMemorySectionsManagerSupportBehavior : Behavior<FrameworkElement>
	{
		/// <summary>
		/// Only this class holds the key, so outside code can read the behavior through
		/// GetSelfBehavior but cannot replace it.
		/// </summary>
		private static readonly DependencyPropertyKey SelfBehaviorPropertyKey = DependencyProperty.RegisterAttachedReadOnly("SelfBehavior", typeof(ViewportRenderMemorySectionsManagerSupportBehavior), typeof(ViewportRenderMemorySectionsManagerSupportBehavior), new PropertyMetadata());
		public static readonly DependencyProperty SelfBehaviorProperty = SelfBehaviorPropertyKey.DependencyProperty;
		public static ViewportRenderMemorySectionsManagerSupportBehavior GetSelfBehavior(DependencyObject obj) => (ViewportRenderMemorySectionsManagerSupportBehavior)(obj.GetValue(SelfBehaviorProperty));
		private static void SetSelfBehavior(DependencyObject obj, ViewportRenderMemorySectionsManagerSupportBehavior value) => obj.SetValue(SelfBehaviorPropertyKey, value);


		internal RenderMemorySectionsManager Manager { get; private set; }

		protected override void OnAttached()
		{
			base.OnAttached();
			AssociatedObject.Unloaded += AssociatedObject_Unloaded;
			AssociatedObject.AddHandler(VirtualizingPagesPanel.ViewportPreparedEvent, new ViewportPreparedHandler(PagesPanel_ViewportPrepared));
			// The static Unloaded handler relies on this value to find the behavior's Manager.
			SetSelfBehavior(AssociatedObject, this);
		}

		protected override void OnDetaching()
		{
			AssociatedObject.RemoveHandler(VirtualizingPagesPanel.ViewportPreparedEvent, new ViewportPreparedHandler(PagesPanel_ViewportPrepared));
			AssociatedObject.Unloaded -= AssociatedObject_Unloaded;
			// Manager is still null if no viewport has been prepared since the behavior was
			// attached.
			Manager?.ReleaseAllSections();
			AssociatedObject.ClearValue(ViewportRenderMemorySectionsManagerSupportBehavior.SelfBehaviorProperty);
			base.OnDetaching();
		}

		private static void AssociatedObject_Unloaded(object sender, RoutedEventArgs e)
		{
			var associatedObject = (FrameworkElement)sender;
			// The handler removes itself, so a later reload does not release sections again unless
			// the behavior is attached anew.
			associatedObject.Unloaded -= AssociatedObject_Unloaded;
			GetSelfBehavior(associatedObject).Manager?.ReleaseAllSections();
		}

		private void PagesPanel_ViewportPrepared(object sender, ViewportPreparedEventArgs e)
		{
			UpdateManager(e.NewSize);
		}

		/// <summary>
		/// Example: an 800x600 DIP viewport at 144 DPI becomes 1200x900 pixels, and that pixel size
		/// is what the manager is given.
		/// </summary>
		private void UpdateManager(Size viewportSize)
		{
			var (dpiX, dpiY) = Utility.VisualTreeUtils.GetDPI();
			// 確保すべきメモリ量の計算上のビューポートサイズ
			var (width, height) = Utility.Convert.DipToPixels(viewportSize.Width, viewportSize.Height, dpiX, dpiY);

			// The manager is created lazily because the viewport size is only known once the panel
			// reports it.
			if(Manager == null)
			{
				Manager = new RenderMemorySectionsManager(width, height);
			}
			else
			{
				Manager.ReleaseAllSections(width, height);
			}
		}
	}
}
