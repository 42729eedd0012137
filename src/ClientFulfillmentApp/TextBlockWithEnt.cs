/*
 * A TextBlock that also holds an EntitlementUiWrapper in a bindable dependency property, which has
 * no default value and no change callback.
 */
using System.Windows;
using System.Windows.Controls;
using Torritix.NamedPipe;

namespace Torritix.ClientFulfillmentApp
{
    public class TextBlockWithEnt : TextBlock
    {
        public static readonly DependencyProperty EntitlementProperty =
            DependencyProperty.Register("Entitlement", typeof(EntitlementUiWrapper), typeof(TextBlockWithEnt));

        public EntitlementUiWrapper Entitlement
        {
            get { return (EntitlementUiWrapper)GetValue(EntitlementProperty); }
            set { SetValue(EntitlementProperty, value); }
        }
    }
}
