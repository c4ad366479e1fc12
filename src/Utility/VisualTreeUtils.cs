/*
 * Caches the system DPI and gives helpers for searching the visual tree. The DPI is read once from
 * the device transform of a temporary window source. It is kept until a display settings change
 * resets it to an infinity sentinel, which forces the next call to read it again. The tree helpers
 * walk up to the first ancestor of a type, or search down depth-first for the first descendant
 * matching a predicate. The ItemsControl helper uses that search to find the panel that hosts the
 * control's items.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using Microsoft.Win32;

namespace PdfiumLiteWPFExtensions.Utility
{
	internal static class VisualTreeUtils
	{
		/// <summary>
		/// Infinity in either axis marks the DPI as unread, since a real scale can never produce
		/// it.
		/// </summary>
		private static readonly (double x, double y) _invalidDPI = (double.PositiveInfinity, double.PositiveInfinity);
		private static (double x, double y) _currentDPI = _invalidDPI;
		public static (double dpix, double dpiy) GetDPI()
		{
			if((_currentDPI.x == _invalidDPI.x) || (_currentDPI.y == _invalidDPI.y))
			{
				// Removing before adding keeps exactly one subscription, however many times the
				// DPI is recomputed.
				SystemEvents.DisplaySettingsChanged -= SystemEvents_DisplaySettingsChanged;
				SystemEvents.DisplaySettingsChanged += SystemEvents_DisplaySettingsChanged;

				using var presentationSource = new HwndSource(new HwndSourceParameters());
				var dpiMatrix = presentationSource.CompositionTarget.TransformToDevice;
				// M11 and M22 are the device scale factors, so a scale of 1.5 gives 144 DPI.
				_currentDPI = (dpiMatrix.M11 * 96.0, dpiMatrix.M22 * 96.0);
			}
			return _currentDPI;
		}
		private static void SystemEvents_DisplaySettingsChanged(object sender, EventArgs e)
		{
			_currentDPI = _invalidDPI;
		}

		public static Panel? FindItemsControlPanel(ItemsControl itemsControl)
		{
			// The panel is chosen when GetItemsOwner returns this ItemsControl, which picks the
			// items host and skips other panels in the template; the result is null if none is
			// found.
			return (Panel)FindVisualChild(itemsControl, (DependencyObject obj) =>
			{
				return (obj is Panel panel) && (itemsControl == ItemsControl.GetItemsOwner(panel));
			})!;
		}

		/// <summary>
		/// The search starts at the parent, so obj itself is never tested, and it returns null once
		/// the root is passed.
		/// </summary>
		public static T? FindVisualParent<T>(DependencyObject obj) where T : DependencyObject
		{
			var parent = VisualTreeHelper.GetParent(obj);
			while(parent != null)
			{
				if(parent is T) { break; }
				parent = VisualTreeHelper.GetParent(parent);
			}
			return parent as T;
		}

		/// <summary>
		/// Tests each child before its own descendants and searches a child's whole subtree before
		/// the next sibling, returning the first match.
		/// </summary>
		public static DependencyObject? FindVisualChild(DependencyObject? parent, Predicate<DependencyObject> pred)
		{
			// Recursive calls only pass children obtained from the tree, so this check only guards
			// the outer call.
			if(parent == null) { throw new ArgumentNullException(nameof(parent)); }

			DependencyObject? target = null;
			for(int index = 0, max = VisualTreeHelper.GetChildrenCount(parent); index < max; index++)
			{
				var child = VisualTreeHelper.GetChild(parent, index);
				if(pred(child))
				{
					target = child;
					break;
				}
				target = FindVisualChild(child, pred);
				if(target != null)
				{
					break;
				}
			}
			return target;
		}
	}
}
