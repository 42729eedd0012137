/*
 * Decides whether one named action panel of an entitlement row is shown. The bound value is an
 * entitlement ID, which is looked up in PipeServiceClient.EntitlementList. The converter parameter
 * names the panel being asked about, so each panel binds separately with its own name. Firmware
 * that is installed, installing, extracting or failed shows only DeliveredActions. Every other
 * case goes through a per-state switch, and anything it does not match collapses.
 */
using System;
using System.Windows;
using System.Windows.Data;
using Torritix.NamedPipe;
using Torritix.Core;
using Torritix.CDA.DigitalFulfillment.Contracts;

namespace Torritix.ClientFulfillmentApp
{
    [ValueConversion(typeof(EntitlementUiState), typeof(Visibility))]
    public class EntitlementUiStateToVisibilityConverter : IValueConverter
    {
        /// <summary>
        /// The value must be a boxed int and the parameter a string or null; otherwise the casts
        /// throw.
        /// </summary>
        object IValueConverter.Convert(object value, Type targetType, object parameter,
            System.Globalization.CultureInfo culture)
        {
            // Value is the Entitlement.ID - find the entitlement in the entitlement list
            EntitlementUiWrapper ent = null;
            // A linear scan where the first entry with a matching ID wins. An ID that is not in
            // the list gives Collapsed, so every panel of that row is hidden.
            foreach (EntitlementUiWrapper e in PipeServiceClient.EntitlementList)
            {
                if (e.ID == (int)value)
                {
                    ent = e;
                    break;
                }
            }
            if (ent == null)
                return Visibility.Collapsed;

            EntitlementUiState state = ent.State;

            string subPanelName = (string)parameter;

            // This check runs before the switch, so those four firmware states never reach it. For
            // example, firmware in Installing asked for "InstallingActions" gets Collapsed,
            // because only "DeliveredActions" is Visible for it.
            if (ent.Category == DownloadCategory.Firmware &&
                (state == EntitlementUiState.Installed ||
                state == EntitlementUiState.Installing ||
                state == EntitlementUiState.Extraction ||
                state == EntitlementUiState.DownloadFailed))
            {
                if (subPanelName == "DeliveredActions")
                    return Visibility.Visible;
                else
                    return Visibility.Collapsed;
            }

            // Each state opens at most one action panel here, and Downloading and Extraction also
            // show "ProgressBar". For example, Downloading asked for "TransferringActions" gives
            // Visible, while asked for "QueuedActions" it breaks out and gives Collapsed. Ready,
            // and any state not listed, collapses every panel.
            switch (state)
            {
                case EntitlementUiState.Ready: // Ready to download
                    break;
                case EntitlementUiState.Queued:
                    if (subPanelName == "QueuedActions")
                        return Visibility.Visible;
                    break;
                case EntitlementUiState.Downloading:
                    if (subPanelName == "ProgressBar")
                        return Visibility.Visible;
                    else if (subPanelName == "TransferringActions")
                        return Visibility.Visible;
                    break;
                // Only non-firmware entitlements reach this case, since firmware in Extraction was
                // already handled above.
                case EntitlementUiState.Extraction:
                    if (subPanelName == "ProgressBar")
                        return Visibility.Visible;
                    else if (subPanelName == "DownloadedActions")
                        return Visibility.Visible;
                    break;
                case EntitlementUiState.DownloadPaused:
                    if (subPanelName == "PausedActions")
                        return Visibility.Visible;
                    break;
                case EntitlementUiState.DownloadFailed:
                    if (subPanelName == "DownloadFailedActions")
                        return Visibility.Visible;
                    break;
                case EntitlementUiState.DownloadTempError:
                    if (subPanelName == "TemporaryDownloadErrorActions")
                        return Visibility.Visible;
                    break;
                case EntitlementUiState.Installing:
                    if (subPanelName == "InstallingActions")
                        return Visibility.Visible;
                    break;
                case EntitlementUiState.Installed:
                    if (subPanelName == "InstalledActions")
                        return Visibility.Visible;
                    break;
                case EntitlementUiState.InstallationFailed:
                    if (subPanelName == "InstallationFailedActions")
                        return Visibility.Visible;
                    break;
                case EntitlementUiState.Disabled:
                    if (subPanelName == "DisabledActions")
                        return Visibility.Visible;
                    break;
            }
            return Visibility.Collapsed;
        }

        object IValueConverter.ConvertBack(object value, Type targetType, object parameter,
                System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException("ConvertBack not supported.");
        }
    }
}
