using System;
using System.Windows;
using System.Windows.Input;
using System.ComponentModel;
using System.Windows.Media.Imaging;
using System.Windows.Interop;
using PelraNex.Utility;
using PelraNex.Resx;

namespace PelraNex.Views
{
    /// <summary>
    /// Interaction logic for DetectDeviceUnpluggedWindow.xaml
    /// </summary>
    public partial class DetectDeviceUnpluggedWindow : Window
    {
        private BackgroundWorker _checkDongleWorker = new BackgroundWorker();
        private VidPid _needCheckedDongle;
        private DeviceListener _devlistener = new DeviceListener();
        private bool _isClosed;

        /// <summary>
        /// 构造DetectDeviceUnpluggedWindow
        /// </summary>
        public DetectDeviceUnpluggedWindow()
        {
            InitializeComponent();
        }
        #region event handlers
        /// <summary>
        /// DetectDeviceUnpluggedWindow Loaded
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Read once on load; both the presence probes and the removal match compare against
            // this value.
            _needCheckedDongle = Common.PairedDongle;
            uc_StepPrompt.NumImage = new BitmapImage(new Uri("/Images/Number2.png", UriKind.Relative));
            // Only the two known dongles get a diagram and prompt; any other value leaves just the
            // step number image.
            if (_needCheckedDongle == Common.Uma_Dongle_VidPid)
            {
                uc_StepPrompt.Diagram = new BitmapImage(new Uri("/Images/UnplugUma.png", UriKind.Relative));
                uc_StepPrompt.Prompt = StrResource.unplugUma;
            }
            else if (_needCheckedDongle == Common.Zia_Dongle_VidPid)
            {
                uc_StepPrompt.Diagram = new BitmapImage(new Uri("/Images/UnplugZia.png", UriKind.Relative));
                uc_StepPrompt.Prompt = StrResource.unplugZia;
            }
            _checkDongleWorker.DoWork += CheckDongleWorker_DoWork;
            _checkDongleWorker.RunWorkerCompleted += CheckDongleWorker_RunWorkerCompleted;
            // The IsBusy guard keeps RunWorkerAsync from throwing InvalidOperationException while
            // a run is still in progress.
            if (!_checkDongleWorker.IsBusy)
            {
                _checkDongleWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// DetectDeviceUnpluggedWindow Click - Close
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// DetectDeviceUnpluggedWindow KeyDown - Close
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
                // DragMove throws InvalidOperationException when the left button is no longer
                // down; it is swallowed so a quick click cannot crash the window.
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
        #endregion

        #region listen device events
        /// <summary>
        /// DetectDeviceUnpluggedWindow OnSourceInitialized - Open Listener 
        /// </summary>
        /// <param name="e"></param>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The hook and the listener need the native window handle, which exists only from
            // OnSourceInitialized onward.
            var source = PresentationSource.FromVisual(this) as HwndSource;
            source?.AddHook(WindowProc);
            _devlistener.RaiseDeviceEvent += HandleDeviceListenerEvent;
            _devlistener.Start(new WindowInteropHelper(this).Handle);
        }

        /// <summary>
        /// DetectDeviceUnpluggedWindow Default WindowProc - Process Listener 
        /// </summary>
        /// <param name="hwnd"></param>
        /// <param name="msg"></param>
        /// <param name="wParam"></param>
        /// <param name="lParam"></param>
        /// <param name="handled"></param>
        /// <returns></returns>
        protected virtual IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            _devlistener.Process(hwnd, msg, wParam, lParam, ref handled);
            // The message result is always zero; whether a message counts as handled is left to
            // the listener through the handled flag.
            return IntPtr.Zero;
        }

        /// <summary>
        /// DetectDeviceUnpluggedWindow Device (Dongle) Removed Event -> Jump to UpgradeWindow
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HandleDeviceListenerEvent(object sender, DeviceListenerEvent e)
        {
            // Only a removal of the same dongle this window is waiting for advances the flow;
            // arrivals and other devices are ignored.
            if (!e.IsConnected() && e.GetVidPid() == _needCheckedDongle)
            {
                // Queued on the UI dispatcher because UpdateUI creates and closes windows, which
                // must happen on the UI thread.
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UpdateUI();
                });
            }
        }

        /// <summary>
        /// DetectDeviceUnpluggedWindow Closed - Close Listener
        /// </summary>
        /// <param name="e"></param>
        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // The listener is emptied and detached on close, so a later removal cannot call
            // UpdateUI on a closed window; a worker or event result that is already on its way
            // finds _isClosed set.
            _isClosed = true;
            _devlistener.RemoveAll();
            _devlistener.RaiseDeviceEvent -= HandleDeviceListenerEvent;
        }
        #endregion

        #region background workers
        /// <summary>
        /// BackgroundWorker to check whether the dongle exists
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckDongleWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            /*
             * Workflow: 
             *   1. Add _needCheckedDongle into _devlistener
             *   2. If _needCheckedDongle not exist, analyze is it in bootloader (BL) mode
             *   3. If _needCheckedDongle not exist, return succeeded status
             */
            _devlistener.AddDevice(_needCheckedDongle);
            // The dongle counts as gone only when both probes miss: not found by its own VID/PID
            // and not openable in BL mode. Worst case takes about 600 ms of delays.
            if (!IsExist(_needCheckedDongle) && !IsExistInBL(_needCheckedDongle))
            {
                // When the dongle is still present, Result stays null, so completion does nothing
                // and only the removal event can advance the window.
                e.Result = Result.SUCCESS;
            }
        }

        /// <summary>
        /// Check _needCheckedDongle whether is exist in normal mode by Common._device.IsExist
        /// </summary>
        /// <param name="vidPid"></param>
        /// <returns></returns>
        private bool IsExist(VidPid vidPid)
        {
            // Up to 3 probes, 100 ms apart. Presence returns on the first hit; absence is reported
            // only after all three miss.
            for (int i = 0; i < 3; i++)
            {
                // VID and PID are stored as hex strings and parsed base 16, e.g. "1A2B" becomes
                // 6699. A string that is not valid hex throws FormatException.
                if (Common._device.IsExist(Convert.ToUInt32(vidPid.strVID, 16), Convert.ToUInt32(vidPid.strPID, 16), null, 0))
                {
                    return true;
                }
                Common._device.Delay(100);
            }
            return false;
        }

        /// <summary>
        /// Check _needCheckedDongle whether is exist in bootloader (BL) mode by Common._device.OpenDev
        /// </summary>
        /// <param name="vidPid"></param>
        /// <returns></returns>
        private bool IsExistInBL(VidPid vidPid)
        {
            IntPtr dev = IntPtr.Zero;
            for (int i = 0; i < 3; i++)
            {
                // Opens by the BL VID/PID and passes the checked dongle's PID as a 16-bit value;
                // the remaining arguments are used as they stand.
                dev = Common._device.OpenDev(Convert.ToUInt32(Common.BL_VidPid.strVID, 16), Convert.ToUInt32(Common.BL_VidPid.strPID, 16), Convert.ToUInt16(vidPid.strPID, 16), 2, 12, 0x5b, 0, 0);
                if (dev != IntPtr.Zero)
                {
                    // A non-zero handle means the dongle answered in BL mode. AbortBL is called on
                    // that handle before it is reported present.
                    Common._device.AbortBL(dev);
                    return true;
                }
                Common._device.Delay(100);
            }
            return false;
        }

        /// <summary>
        /// When CheckDongleWorker completed, turn to next step
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CheckDongleWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Result is null when the dongle was still present, so the null check must come before
            // the cast.
            if (e.Result != null && (Result)e.Result == Result.SUCCESS)
            {
                UpdateUI();
            }
        }
        #endregion

        /// <summary>
        /// Common: Jump to UpgradeWindow
        /// </summary>
        private void UpdateUI()
        {
            // Once this window has closed, by an earlier call or by the user, the flow has moved
            // on or ended: the removal event and the worker may both report the dongle gone.
            if (_isClosed)
            {
                return;
            }
            // Set before UpgradeWindow is constructed, so the flag already holds when that window
            // starts.
            Common.ExtraStep = true;
            UpgradeWindow upgradeWindow = new UpgradeWindow();
            upgradeWindow.Show();
            // The next window is shown before this one closes, so the application never has zero
            // open windows and does not shut down.
            Close();
        }
    }
}
