/*
 * Shows the picture for the device already stored in the shared Utility.Common.CurrentDevice,
 * which must be set before this window opens. On Next, a background worker makes five StopSvc
 * calls and then calls Common.CloseAnne. When the worker is done, the window opens UpgradeWindow
 * and closes itself. Cancel, the top image, or Enter on that image close the window, and pressing
 * anywhere else drags it.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.ComponentModel;
using System.Diagnostics;

namespace PelraNex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One worker serves every Next click. Window_Loaded attaches its handlers once.
        /// </summary>
        private BackgroundWorker _closeIxtelinAppWorker = new BackgroundWorker();

        public MainWindow()
        {
            InitializeComponent();
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _closeIxtelinAppWorker.DoWork += new DoWorkEventHandler(CloseIxtelinAppWorker_DoWork);
            _closeIxtelinAppWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(CloseIxtelinAppWorker_RunWorkerCompleted);

            // Uma_Dongle_VidPid is tested first, and Zia_Dongle_VidPid only if that fails. If
            // CurrentDevice matches neither, image_dev is left with no source.
            if (CheckPid(Utility.Common.Uma_Dongle_VidPid))
            {
                image_dev.Source = new BitmapImage(new System.Uri("/Images/Uma.png", System.UriKind.Relative));
            }
            else
            {
                if (CheckPid(Utility.Common.Zia_Dongle_VidPid))
                {
                    image_dev.Source = new BitmapImage(new System.Uri("/Images/Zia.png", System.UriKind.Relative));
                }
            }
        }

        private bool CheckPid(Utility.VidPid vidPid)
        {
            if (Utility.Common.CurrentDevice == vidPid)
            {
                return true;
            }
            return false;
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void Image_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
            {
                this.Close();
            }
        }

        /// <summary>
        /// The window has no title bar because WindowStyle is None, so a left press anywhere calls
        /// DragMove. DragMove throws InvalidOperationException when the left button is not down,
        /// and that exception is swallowed.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch (Exception)
            {

            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start("https://www.vendor.example/technology/hyperpolling");
        }

        private void Btn_Cancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void Btn_Next_Click(object sender, RoutedEventArgs e)
        {
            // RunWorkerAsync throws while the worker is still running, so clicks during the
            // shutdown work are ignored rather than queued.
            if (!_closeIxtelinAppWorker.IsBusy)
            {
                _closeIxtelinAppWorker.RunWorkerAsync();
            }

        }

        /// <summary>
        /// Runs off the UI thread. The five StopSvc calls and CloseAnne always run in this fixed
        /// order, one after another.
        /// </summary>
        private void CloseIxtelinAppWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Utility.Common._device.StopSvc("Ixtelin Synapse Service");
            Utility.Common._device.StopSvc("Ixtelin Game Manager Service");
            Utility.Common._device.StopSvc("Ixtelin Chroma SDK Server");
            Utility.Common._device.StopSvc("Ixtelin Chroma SDK Service");
            Utility.Common._device.StopSvc("RzActionSvc");

            Utility.Common.CloseAnne();
        }

        private void CloseIxtelinAppWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Runs on the UI thread after DoWork returns, even when DoWork threw, so UpgradeWindow
            // opens either way. It is shown before Close so a window stays open across the
            // hand-off.
            PelraNex.Views.UpgradeWindow upgradeWindow = new PelraNex.Views.UpgradeWindow();
            upgradeWindow.Show();
            this.Close();
        }
    }
}
