/*
 * Chooses whether an entitlement row's info button shows. The bound value is an entitlement ID,
 * which is looked up in PipeServiceClient.EntitlementList. A licence key or one of five states
 * makes the button visible.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Torritix.NamedPipe;
using Torritix.Core;
using Torritix.CDA.DigitalFulfillment.Contracts;

namespace Torritix.ClientFulfillmentApp
{
    [ValueConversion(typeof(string), typeof(Visibility))]
    public class InfoButtonVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// The value must be a boxed int. An unknown ID gives Collapsed, but a known entitlement
        /// that fails both tests gives Hidden, which keeps its layout space. For example, Ready
        /// with no key gives Hidden.
        /// </summary>
        object IValueConverter.Convert(object value, Type targetType, object parameter,
        System.Globalization.CultureInfo culture)
        {
            EntitlementUiWrapper ent = null;
            foreach (EntitlementUiWrapper e in PipeServiceClient.EntitlementList)
            {
                if(e.ID == (int)value)
                {
                    ent = e;
                    break;
                }
            }
            if (ent == null)
                return Visibility.Collapsed;

            // A non-empty licence key shows the button whatever the state.
            if (!string.IsNullOrEmpty(ent.LicenseKey))
                return Visibility.Visible;

            EntitlementUiState state = ent.State;
            if (state == EntitlementUiState.Installed ||
                state == EntitlementUiState.InstallationFailed ||
                state == EntitlementUiState.Downloading ||
                state == EntitlementUiState.DownloadPaused ||
                state == EntitlementUiState.Queued )
            {
                return Visibility.Visible;
            }

            return Visibility.Hidden;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter,
                System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("ConvertBack not supported.");
        }
    }
}
