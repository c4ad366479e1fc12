/*
 * Declares an attached Rect property named VisibleRect that inherits down the element tree, so a
 * value set on an ancestor reaches every descendant unless it is overridden; the default is
 * Rect.Empty.
 */
using System.Windows;

namespace PdfiumLiteWPFExtensions.AttachedProperties
{
	public static class FrameworkElementExtensions
	{
		/// <inheritdoc/>
		public static Rect GetVisibleRect(DependencyObject obj) => (Rect)obj.GetValue(VisibleRectProperty);
		/// <inheritdoc/>
		public static void SetVisibleRect(this DependencyObject obj, Rect value) => obj.SetValue(VisibleRectProperty, value);
		/// <inheritdoc/>
		public static readonly DependencyProperty VisibleRectProperty = DependencyProperty.RegisterAttached("VisibleRect", typeof(Rect), typeof(FrameworkElementExtensions), new FrameworkPropertyMetadata(Rect.Empty, FrameworkPropertyMetadataOptions.Inherits));
	}
}
