using System;
using System.Windows;
using System.Windows.Data;
using Torritix.NamedPipe;
using System.Windows.Media;
using Torritix.Core;

namespace Torritix.ClientFulfillmentApp
{
    /// <summary>
    /// Converts an entitlement's UI state to a corresponding WPF Brush
    /// </summary>
    [ValueConversion(typeof(EntitlementUiState), typeof(Visibility))]
    public class EntitlementUiStateToForegroundConverter : IValueConverter
    {
        /// <summary>
        /// The value must be a boxed EntitlementUiState, or the cast throws. Disabled is always
        /// Gray. Other states are LightGray when CyberelUtils.IsCyberel holds and Black
        /// otherwise.
        /// </summary>
        object IValueConverter.Convert(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        {
            // The value is the entitlement's current state
            EntitlementUiState ets = (EntitlementUiState)value;
            if (CyberelUtils.IsCyberel)
            {
                if (ets == EntitlementUiState.Disabled)
                    return Brushes.Gray;
                return Brushes.LightGray;
            }
            if (ets == EntitlementUiState.Disabled)
                return Brushes.Gray;
            return Brushes.Black;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter,
                System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("ConvertBack not supported.");
        }
    }
}
