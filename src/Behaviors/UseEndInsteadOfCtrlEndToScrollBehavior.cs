/*
 * Makes a ScrollViewer jump to its end on End and turns Ctrl+End into a no-op; the key handler is
 * hooked on attach and removed on detach.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace PdfiumLiteWPFExtensions.Behaviors
{
	public class UseEndInsteadOfCtrlEndToScrollBehavior : Behavior<ScrollViewer>
	{
		protected override void OnAttached()
		{
			base.OnAttached();
			this.AssociatedObject.PreviewKeyDown += ScrollViewer_EndToScroll_PreviewKeyDown;
		}

		protected override void OnDetaching()
		{
			this.AssociatedObject.PreviewKeyDown -= ScrollViewer_EndToScroll_PreviewKeyDown;
			base.OnDetaching();
		}

		private static void ScrollViewer_EndToScroll_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var scrollViewer = (ScrollViewer)sender;
			if(e.Key == Key.End)
			{
				// Only exactly Ctrl is excluded, so Shift+End or Ctrl+Shift+End still scroll to
				// the end.
				if(e.KeyboardDevice.Modifiers != ModifierKeys.Control)
				{
					scrollViewer.ScrollToEnd();
				}
				// Handling the key in the preview phase keeps the ScrollViewer's own End handling
				// from running, so Ctrl+End does nothing at all.
				e.Handled = true;
			}
		}
	}
}
