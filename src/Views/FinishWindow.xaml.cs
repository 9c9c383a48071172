using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using PelraNex.Utility;

namespace PelraNex.Views
{
    /// <summary>
    /// Interaction logic for FinishWindow.xaml
    /// </summary>
    public partial class FinishWindow : Window
    {
        /// <summary>
        /// The key is under Wow6432Node in HKLM, the 32-bit registry view seen from a 64-bit
        /// process.
        /// </summary>
        private string registryKey = @"SOFTWARE\Wow6432Node\Ixtelin\Synapse3\IxtelinSynapse";
        private const string registryName = "UIExePath";

        /// <summary>
        /// 构造FinishWindow
        /// </summary>
        public FinishWindow()
        {
            InitializeComponent();
        }

        #region event handlers
        /// <summary>
        /// FinishWindow Loaded - Set Image and Content
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // With more than one upgraded mouse, the single-device picture is hidden and the gap
            // shrinks from 308 to 60. A count of 0 or 1 takes the single-device path.
            if (Common._upgradedMouseList.Count > 1)
            {
                gd_Placeholder.Height = 60;
                image_dev.Visibility = Visibility.Collapsed;
            }
            else
            {
                gd_Placeholder.Height = 308;
                image_dev.Visibility = Visibility.Visible;
                // The picture is chosen by matching CurrentDevice. If no match is found, image_dev
                // stays visible with no source, leaving a 308-high blank area.
                if (CheckPid(Common.Basilisk_V3_Pro_VidPid))
                {
                    image_dev.Source = new BitmapImage(new Uri("/Images/BasiliskV3Pro.png", UriKind.Relative));
                }
                else if (CheckPid(Common.DeathAdder_V3_Pro_VidPid))
                {
                    image_dev.Source = new BitmapImage(new Uri("/Images/DeathAdderV3Pro.png", UriKind.Relative));
                }
                else if (CheckPid(Common.Viper_V2_Pro_VidPid))
                {
                    image_dev.Source = new BitmapImage(new Uri("/Images/ViperV2Pro.png", UriKind.Relative));
                }
                else if (CheckPid(Common.Viper_V3_HyperSpeed_VidPid))
                {
                    image_dev.Source = new BitmapImage(new Uri("/Images/ViperV3HyperSpeed.png", UriKind.Relative));
                }
                else if (CheckPid(Common.Cobra_Pro_VidPid))
                {
                    image_dev.Source = new BitmapImage(new Uri("/Images/CobraPro.png", UriKind.Relative));
                }
            }
            // The list is cleared first so a repeated Loaded does not duplicate entries. Each name
            // is followed by a line break, including the last.
            tb_listUpgradeDevice.Inlines.Clear();
            foreach (String deviceStr in Common._upgradedList)
            {
                tb_listUpgradeDevice.Inlines.Add(deviceStr);
                tb_listUpgradeDevice.Inlines.Add(new LineBreak());
            }
        }

        /// <summary>
        /// check if plugged device is the special device
        /// </summary>
        /// <param name="vidPid"></param>
        /// <returns></returns>
        private bool CheckPid(VidPid vidPid) => (Common.CurrentDevice == vidPid);
        
        /// <summary>
        /// FinishWindow Click - Close
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// FinishWindow KeyDown - Close
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Image_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                Close();
            }    
        }

        /// <summary>
        /// Window left button mouse down event
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            try
            {
                DragMove();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Window left button mouse up event
        /// </summary>
        /// <param name="e"></param>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
        }


        /// <summary>
        /// FinishWindow Button Click - Close
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_Exit_Click(object sender, RoutedEventArgs e)
        {
            Close();
            // The window is closed first; the checkbox and registry fields can still be read after
            // Close.
            if (cb_OpenSynapse.IsChecked == true)
            {
                string installPath = GetSynapseInstallPath();
                // An empty path means the key or value is missing or the read failed. The launch
                // is skipped, as it is when the path names no file that starts, but OpenAnne
                // still runs.
                if (installPath != "")
                {
                    Process process = new Process();
                    ProcessStartInfo startInfo = new ProcessStartInfo(installPath);
                    process.StartInfo = startInfo;
                    // With UseShellExecute false, the path must name an executable file directly;
                    // it is not opened through a file association.
                    process.StartInfo.UseShellExecute = false;
                    try
                    {
                        process.Start();
                    }
                    catch (System.ComponentModel.Win32Exception)
                    {
                    }
                }
                // Runs whenever the box is ticked, whether or not the companion software was
                // found.
                Common.OpenAnne();
            }
        }
        #endregion

        /// <summary>
        /// Get synapse install path by registry
        /// </summary>
        private string GetSynapseInstallPath()
        {
            try
            {
                string strPath = "";
                // OpenSubKey opens the key read-only and returns null when it does not exist.
                RegistryKey localkey = Registry.LocalMachine.OpenSubKey(registryKey);
                if (localkey != null)
                {
                    // The default "" covers a present key without this value.
                    strPath = localkey.GetValue(registryName, "").ToString();
                }
                return strPath;
            }
            catch (Exception)
            {
                // Any registry failure, such as access denied, yields "", the same as not
                // installed.
                return "";
            }
        }
    }
}
