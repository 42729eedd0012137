/*
 * Provides a settings and test panel. The constructor reads the consent flag and the entitlement
 * service URL from the registry, but saving sends them through the named-pipe service client
 * instead of writing the registry directly. Other handlers fill the executable and wallpaper boxes
 * from dropped files, fill the executable and arguments boxes from fixed presets, show the pipe
 * channel state, and apply the wallpaper path.
 */
using System.Windows;
using System.Windows.Controls;
using Torritix.Core;
using Torritix.Core.Service;


namespace Torritix.ClientFulfillmentApp
{
    public partial class TestingWindow : Window
    {
        public TestingWindow()
        {
            InitializeComponent();
  
            // The consent checkbox and the service URL box are filled in from the settings.
            LoadPrefsIntoUI();
        }

        void SavePrefsButton_Click(object sender, RoutedEventArgs e)
        {
            // The URL text is sent exactly as typed, including an empty box.
            NamedPipe.PipeServiceClient.SetAppSetting(Core.k.ConfigKey.EntitlementServiceUrl, EntitlementServiceUrlTextBox.Text);
            // IsChecked is nullable. Only an explicit true counts as consent, so an unchecked or
            // indeterminate box saves UserDoesNotWantDownload.
            bool? agreed = AgreedToStartDownloadingCheckbox.IsChecked;
            NamedPipe.PipeServiceClient.SetUserDownloadChoice((agreed == true) ? UserDownloadChoice.UserAgreed : UserDownloadChoice.UserDoesNotWantDownload );
        }

        void LoadPrefsIntoUI()
        {
            // Consent is stored as the string "1", so any other value, including the "0" used when
            // the setting is missing, leaves the box unchecked.
            AgreedToStartDownloadingCheckbox.IsChecked = RegistryHelper.GetSetting(k.ConfigKey.UserAgreedToStartDownloading, "0") == "1";
            // A missing URL setting shows as an empty box.
            EntitlementServiceUrlTextBox.Text = RegistryHelper.GetSetting(k.ConfigKey.EntitlementServiceUrl, "");
        }

        void SavePrefsButtonTesting_Click(object sender, RoutedEventArgs e)
        {
            // Uses the same save logic, so both save buttons send identical values.
            SavePrefsButton_Click(sender, e);
        }

        void ShowCommStatus_Click(object sender, RoutedEventArgs e)
        {
            // Shows the text form of the channel state in a message box.
            MessageBox.Show(NamedPipe.PipeServiceClient.CommChannelState.ToString());
        }

        void RunFromService_Click(object sender, RoutedEventArgs e)
        {
        }

        void RunImpersonated_Click(object sender, RoutedEventArgs e)
        {
        }

        void RequestEntitlementList_Click(object sender, RoutedEventArgs e)
        {
        }

        void Executable_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Marking the preview event handled stops the TextBox's own drag handling from
            // replacing the Copy effect, so file drops are accepted.
            e.Handled = true;
            e.Effects = DragDropEffects.Copy;
        }

        void Executable_PreviewDrop(object sender, DragEventArgs e)
        {
            // GetData returns null when the drag carries no file list, and then the box is left
            // unchanged.
            object data = e.Data.GetData(DataFormats.FileDrop);

            TextBox tb = sender as TextBox;
            if (tb != null && data != null)
            {
                // Only the first path of a multi-file drop is used, and it replaces the box's
                // text.
                tb.Text = ((string[])data)[0];
            }
        }

        void Wallpaper_PreviewDragEnter(object sender, DragEventArgs e)
        {
            // Handled for the same reason as the executable box, so the wallpaper box also accepts
            // file drops.
            e.Handled = true;
            e.Effects = DragDropEffects.Copy;
        }

        void Wallpaper_PreviewDrop(object sender, DragEventArgs e)
        {
            object data = e.Data.GetData(DataFormats.FileDrop);

            TextBox tb = sender as TextBox;
            if (tb != null && data != null)
            {
                tb.Text = ((string[])data)[0];
            }
        }

        void PresetsComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Presets are chosen by position, so the order of cases must match the order of the
            // combo items. An index of -1, meaning no selection, or one above 13 matches no case
            // and leaves both boxes as they are.
            switch (PresetsComboBox.SelectedIndex)
            {
                case 0: // Adobe Reader
                    Executable.Text = @"C:\Temp\Install\AdbeRdr920_en_US.exe";
                    // In a verbatim string a doubled quote gives one literal quote, so the nested
                    // argument list reaches the box wrapped in quotes.
                    Arguments.Text = @"/sAll /rs /l /msi""/qb /norestart ALLUSERS=1 EULA_ACCEPT=YES SUPPRESS_APP_LAUNCH=YES""";
                    break;

                case 1: // Mp3Tag
                    Executable.Text = @"C:\Temp\Install\mp3tagv245setup.exe";
                    Arguments.Text = @"/S";
                    break;

                case 2: // Zune
                    // For an MSI package the executable is msiexec, and the package path goes into
                    // the arguments after /i.
                    Executable.Text = @"msiexec.exe";
                    Arguments.Text = @"/qn /i C:\Temp\Install\Zune-x64.msi";
                    break;

                case 3: // ZingTv
                    Executable.Text = @"msiexec.exe";
                    Arguments.Text = @"/qn /i C:\Temp\Install\ZingTVInstaller_1.0.9100.msi";
                    break;

                case 4: // Winamp
                    Executable.Text = @"C:\Temp\Install\winamp556_full_emusic-7plus_en-us.exe";
                    Arguments.Text = @"/S /install=SFQDR";
                    break;

                case 5: // VLC
                    Executable.Text = @"C:\Temp\Install\vlc-1.0.3-win32.exe";
                    Arguments.Text = @"/S";
                    break;

                case 6: // DataSafe
                    Executable.Text = @"C:\Temp\install\DataSafe\DataSafe.exe";
                    // The doubled quotes keep the whole property list together as one quoted value
                    // after /v.
                    Arguments.Text = @"/s /v""PACKAGE=F99F1B66-36B6-4371-BE31-33957D0729DB?Retail=0&FXDIMG=0 LOC=US DESKTOPICON=0 RDELAY=14 RINTERVAL=14 UPSELL=0 REBOOT=ReallySuppress FASTOEM=1 ALLUSERS=1 DISABLEROLLBACK=1 /qn""";
                    break;

                case 7: // Adobe Acrobat
                    Executable.Text = @"C:\temp\install\Adobe Acrobat\Setup.exe";
                    // The empty string clears any arguments left by an earlier preset.
                    Arguments.Text = @"";
                    break;
    
                case 8: // PC Tune Up
                    Executable.Text = @"msiexec.exe";
                    // The package path contains spaces, so doubled quotes wrap it in literal
                    // quotes.
                    Arguments.Text = @"/qn /i ""C:\temp\install\Torritix PC Tune Up\PCTuneUp2.msi"" ENTITLEMENT=<ENTITLEMENT_ID>";
                    break;

                case 9: // McAfee 
                    Executable.Text = @"C:\temp\install\McAfee Security Center\LangSel.exe";
                    Arguments.Text = @"/oemmode:1 /oem:oemresf.dll /terms:BD2C49";
                    break;


                case 10: // Norton
                    Executable.Text = @"C:\temp\install\Norton Internet Security\torriTix\FWC49\setup.exe";
                    Arguments.Text = @"/qn /desktopicon 0 /count 2 /showgadget 0 /toolbarmode 1";
                    break;

                case 11: // MS Office
                    Executable.Text = @"C:\temp\install\Microsoft Office\setup.exe";
                    Arguments.Text = @"/config config.xml";
                    break;

                case 12: // Facial Recognition
                    Executable.Text = @"C:\temp\install\Sensible Fast Access Facial Recognition\FAInstall.exe";
                    Arguments.Text = @"/qn FASTOEM=1 DISABLEROLLBACK=1 ALLUSERS=1 REBOOT=ReallySuppress";
                    break;

                case 13: // Adobe Photoshop Elements
                    Executable.Text = @"C:\temp\install\Adobe Photoshop Elements\Adobe Photoshop Elements\setup.exe";
                    Arguments.Text = @"";
                    break;
            }
        }

        void SetWallpaper_Click(object sender, RoutedEventArgs e)
        {
            // The box text is passed on unchanged, and nothing here checks that the file exists.
            Win32Helper.SetWallpaper(Wallpaper.Text);
        }

        void CombineLogFiles_Click(object sender, RoutedEventArgs e)
        {
        }
        }
}
