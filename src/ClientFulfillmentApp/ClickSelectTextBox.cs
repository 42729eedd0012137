/*
 * Selects the box's whole contents when it gains keyboard focus or is double-clicked. Its first
 * mouse press only gives it focus, so the click does not place a caret and undo the selection. The
 * handlers are registered with handledEventsToo set to true so they still run after the base
 * TextBox marks the events handled.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Torritix.ClientFulfillmentApp
{
    public class ClickSelectTextBox : TextBox
    {
        public ClickSelectTextBox()
        {
            AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(SelectivelyIgnoreMouseButton), true);
            AddHandler(GotKeyboardFocusEvent, new RoutedEventHandler(SelectAllText), true);
            AddHandler(MouseDoubleClickEvent, new RoutedEventHandler(SelectAllText), true);      
        }

        private static void SelectivelyIgnoreMouseButton(object sender, MouseButtonEventArgs e)
        {
            // Find the TextBox
            DependencyObject parent = e.OriginalSource as UIElement;
            // Walks up the visual tree from the clicked element until it reaches a TextBox or runs
            // out of parents.
            while (((parent != null) && !(parent is TextBox)))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }

            if (parent != null)
            {
                var textBox = (TextBox)parent;
                // Only an unfocused box swallows the press; once focus is inside, clicks pass
                // through and position the caret normally.
                if (!textBox.IsKeyboardFocusWithin)
                {                    
                    textBox.Focus();
                    e.Handled = true;
                }
            }
        }

        private static void SelectAllText(object sender, RoutedEventArgs e)
        {
            var textBox = e.OriginalSource as TextBox;
            if (textBox != null)
                textBox.SelectAll();
        }
    }
}
