/*
 * Runs an action now if the element is already loaded, or otherwise once on its next Loaded event.
 */
using System;
using System.Windows;

namespace PdfiumLiteWPFExtensions.Utility
{
	internal static class WPFUtils
	{
		public static void ExecuteWhenLoaded(FrameworkElement element, Action action) 
		{
			if(element.IsLoaded)
			{
				action();
			}
			else
			{
				// The handler starts as null so the lambda can refer to itself and unsubscribe
				// after running once.
				RoutedEventHandler? handler = null;
				handler = (sender, e) => { element.Loaded -= handler; action(); };
				element.Loaded += handler;
			}
		}
	}
}
