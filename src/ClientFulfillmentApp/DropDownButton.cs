/*
 * A toggle button that opens its attached ContextMenu when clicked, with its checked look kept in
 * step with whether that menu is open.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
namespace Torritix.ClientFulfillmentApp
{
    public class DropDownButton : ToggleButton
    {
        public DropDownButton()
        {
            // The binding's source is this button, so IsChecked follows DropDown.IsOpen and the
            // button appears pressed while the menu is open.
            Binding b = new Binding("DropDown.IsOpen");
            b.Source = this;
            this.SetBinding(DropDownButton.IsCheckedProperty, b);
        }

        public ContextMenu DropDown
        {
            get { return (ContextMenu)GetValue(DropDownProperty); }
            set { SetValue(DropDownProperty, value); }
        }

        public static readonly DependencyProperty DropDownProperty =
            DependencyProperty.Register("DropDown", typeof(ContextMenu), typeof(DropDownButton), new UIPropertyMetadata((PropertyChangedCallback)null));

        /// <summary>
        /// Does not call the base, so a click never toggles IsChecked itself. With no DropDown set,
        /// a click does nothing.
        /// </summary>
        protected override void OnClick()
        {
            if (DropDown != null)
            {
                DropDown.PlacementTarget = this;
                DropDown.IsOpen = true;
            }
        }
    }
}
