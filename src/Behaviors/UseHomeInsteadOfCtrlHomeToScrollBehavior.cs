/*
 * Makes a ScrollViewer jump to its start on Home and turns Ctrl+Home into a no-op; the key handler
 * is hooked on attach and removed on detach.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interactivity;

namespace PdfiumLiteWPFExtensions.Behaviors
{
	public class UseHomeInsteadOfCtrlHomeToScrollBehavior : Behavior<ScrollViewer>
	{
		protected override void OnAttached()
		{
			base.OnAttached();
			this.AssociatedObject.PreviewKeyDown += ScrollViewer_HomeToScroll_PreviewKeyDown;
		}

		protected override void OnDetaching()
		{
			this.AssociatedObject.PreviewKeyDown -= ScrollViewer_HomeToScroll_PreviewKeyDown;
			base.OnDetaching();
		}

		private static void ScrollViewer_HomeToScroll_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			var scrollViewer = (ScrollViewer)sender;
			if(e.Key == Key.Home)
			{
				// Only exactly Ctrl is excluded, so Shift+Home or Ctrl+Shift+Home still scroll to
				// the top.
				if(e.KeyboardDevice.Modifiers != ModifierKeys.Control)
				{
					scrollViewer.ScrollToHome();
				}
				// Handling the key in the preview phase keeps the ScrollViewer's own Home handling
				// from running, so Ctrl+Home does nothing at all.
				e.Handled = true;
			}
		}
	}
}
