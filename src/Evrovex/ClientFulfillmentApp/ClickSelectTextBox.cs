/*
 * A text box that selects all of its text when it gains keyboard focus or is double-clicked. It
 * also swallows the first mouse click, so the click does not put a caret in place and wipe out
 * that selection.
 */
using System.Runtime;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace Torritix.Evrovex.ClientFulfillmentApp
{
    public class ClickSelectTextBox : TextBox
    {
        public ClickSelectTextBox()
        {
            // Passing true for handledEventsToo makes these handlers run even after the TextBox's
            // own handling has marked the event as handled.
            this.AddHandler(PreviewMouseLeftButtonDownEvent, new MouseButtonEventHandler(SelectivelyIgnoreMouseButton), true);
            this.AddHandler(GotKeyboardFocusEvent, new RoutedEventHandler(SelectAllText), true);
            this.AddHandler(MouseDoubleClickEvent, new RoutedEventHandler(SelectAllText), true);
        }

        static void SelectivelyIgnoreMouseButton(object sender, MouseButtonEventArgs e)
        {
            // Find the TextBox
            DependencyObject parent = e.OriginalSource as UIElement;
            // Clicks usually land on an inner part of the TextBox template, so the code walks up
            // the visual tree to the owning TextBox. If the source is not a UIElement, parent
            // starts as null and the click goes through unchanged.
            while (parent != null && !(parent is TextBox))
                parent = VisualTreeHelper.GetParent(parent);

            if (parent != null)
            {
                var textBox = (TextBox)parent;
                if (!textBox.IsKeyboardFocusWithin)
                {
                    // If the text box is not yet focused, give it the focus and
                    // stop further processing of this click event.
                    textBox.Focus();
                    // Only the first click into an unfocused box is consumed. Later clicks place
                    // the caret as usual.
                    e.Handled = true;
                }
            }
        }

        static void SelectAllText(object sender, RoutedEventArgs e)
        {
            TextBox textBox = e.OriginalSource as TextBox;
            if (textBox != null)
                textBox.SelectAll();
        }

    }
}
