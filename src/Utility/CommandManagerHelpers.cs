/*
 * Registers a routed command once for all instances of a control type. It adds a class-level
 * command binding with the given execute and can-execute handlers, plus one class input binding
 * per gesture so each gesture invokes the command. A null gesture array adds no input bindings.
 */
using System;
using System.Windows.Input;

namespace PdfiumLiteWPFExtensions.Utility
{
    static class CommandManagerHelpers
    {
        public static void RegisterCommandHandler(Type controlType, RoutedCommand command, ExecutedRoutedEventHandler executedRoutedEventHandler, CanExecuteRoutedEventHandler canExecuteRoutedEventHandler, params InputGesture[] inputGestures)
        {
            CommandManager.RegisterClassCommandBinding(controlType, new CommandBinding(command, executedRoutedEventHandler, canExecuteRoutedEventHandler));
            if (inputGestures != null)
            {
                foreach (var inputGesture in inputGestures)
                {
                    CommandManager.RegisterClassInputBinding(controlType, new InputBinding(command, inputGesture));
                }
            }
        }
    }
}
