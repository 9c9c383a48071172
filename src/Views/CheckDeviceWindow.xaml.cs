/*
 * Waits for one device from a list of receivers or mice to appear, then opens the next window and
 * closes itself. The constructor stores the check type in the static Common.CurrentType, and
 * Window_Loaded picks the list and the prompt from it. A background worker probes each entry,
 * first by its own ID and then through the boot-loader ID, and stores the first hit in
 * Common.CurrentDevice. If nothing is found, the window stays open. A DeviceListener, fed by a
 * message hook installed in OnSourceInitialized, then reports later connections. Both paths end in
 * UpdateUI.
 */
using PelraNex.Utility;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media.Imaging;

namespace PelraNex.Views
{
    /// <summary>
    /// CheckDeviceWindow.xaml 的交互逻辑
    /// </summary>
    public partial class CheckDeviceWindow : Window
    {
        private BackgroundWorker _checkDeviceWorker = new BackgroundWorker();
        private Utility.DeviceListener _devlistener = new Utility.DeviceListener();
        /// <summary>
        /// Rebuilt on each Loaded. Its order is the probe order, so when several devices are
        /// attached, the earlier entry wins.
        /// </summary>
        private List<VidPid> _needCheckList;
        /// <summary>
        /// Set once the window has closed, so that a worker or listener result arriving later
        /// opens no further window.
        /// </summary>
        private bool _isClosed;
     

        public CheckDeviceWindow()
        {
            InitializeComponent();
            // The parameterless form checks for receivers. The type goes into shared static state,
            // not into this window.
            Utility.Common.CurrentType = CheckType.Dongle;
        }

        public CheckDeviceWindow(CheckType checkType)
        {
            InitializeComponent();
            Utility.Common.CurrentType = checkType;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            _needCheckList = new List<VidPid>();
            // Cleared so that a device from an earlier pass cannot pass as a result of this one.
            // UpdateUI acts only once this is set again.
            Utility.Common.CurrentDevice = null;
            switch (Utility.Common.CurrentType)
            {
                case CheckType.Dongle:
                    uc_StepPrompt.Diagram = new BitmapImage(new Uri("/Images/PlugUmaOrZia.png", UriKind.Relative));
                    uc_StepPrompt.Prompt = Resx.StrResource.plugUmaOrZia;
                    _needCheckList.Add(Utility.Common.Uma_Dongle_VidPid);
                    _needCheckList.Add(Utility.Common.Zia_Dongle_VidPid);
                    break;
                case CheckType.Mouse:
                    uc_StepPrompt.Diagram = new BitmapImage(new Uri("/Images/PlugMouse.png", UriKind.Relative));
                    uc_StepPrompt.NeedPromptL = true;
                    // When a new mouse is being checked, or no pairing is known, all five mouse
                    // IDs are probed. Otherwise only PairedDevice is probed.
                    if (Utility.Common.UpgradeAnotherMouse || Utility.Common.PairedDevice == null)
                    {
                        _needCheckList.Add(Utility.Common.Basilisk_V3_Pro_VidPid);
                        _needCheckList.Add(Utility.Common.DeathAdder_V3_Pro_VidPid);
                        _needCheckList.Add(Utility.Common.Viper_V2_Pro_VidPid);
                        _needCheckList.Add(Utility.Common.Viper_V3_HyperSpeed_VidPid);
                        _needCheckList.Add(Utility.Common.Cobra_Pro_VidPid);
                    }
                    else
                    {
                        _needCheckList.Add(Utility.Common.PairedDevice);
                    }
                    break;
                default:
                    break;
            }
            // OnSourceInitialized runs before Loaded, so the listener is already started when
            // DoWork registers IDs with it.
            _checkDeviceWorker.DoWork += new DoWorkEventHandler(CheckDeviceWorker_DoWork);
            _checkDeviceWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(CheckDeviceWorker_RunWorkerCompleted);

            if (!_checkDeviceWorker.IsBusy)
            {
                _checkDeviceWorker.RunWorkerAsync();
            }

        }

        /// <summary>
        /// Each ID is registered with the listener before it is probed. The loop stops at the first
        /// hit, so later entries are never registered. With no hit, every entry is registered and
        /// CurrentDevice stays null.
        /// </summary>
        private void CheckDeviceWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            foreach (VidPid vidPid in _needCheckList)
            {
                _devlistener.AddDevice(vidPid);
                
                if (IsExist(vidPid) || IsExistInBL(vidPid))
                {
                    Utility.Common.CurrentDevice = vidPid;
                    break;
                }
                
            }
        }

        /// <summary>
        /// Tries IsExist up to three times, calling Delay(100.0f) after each miss. strVID and
        /// strPID are parsed as hex, so "00FF" becomes 255. A non-hex string throws FormatException
        /// inside the worker.
        /// </summary>
        private bool IsExist(VidPid vidPid)
        {
            int i = 0;
            while (i < 3)
            {
                if (Utility.Common._device.IsExist(Convert.ToUInt32(vidPid.strVID, 16), Convert.ToUInt32(vidPid.strPID, 16), null, 0))
                {
                    return true;
                }
                i++;
                Utility.Common._device.Delay(100.0f);
            }
            return false;
        }

        private bool IsExistInBL(VidPid vidPid)
        {
            IntPtr devhandle = IntPtr.Zero;
            int i = 0;
            while (i < 3)
            {
                // Opens the BL_VidPid device, not the product ID, and passes the product PID as a
                // 16-bit value. A PID string above FFFF therefore throws OverflowException.
                devhandle = Utility.Common._device.OpenDev(Convert.ToUInt32(Utility.Common.BL_VidPid.strVID, 16), Convert.ToUInt32(Utility.Common.BL_VidPid.strPID, 16), Convert.ToUInt16(vidPid.strPID, 16), 2.0f, 12, 91, 0, 0);
                if (devhandle != IntPtr.Zero)
                {
                    // A non-zero handle counts as a match. AbortBL is called on that handle before
                    // returning true.
                    Utility.Common._device.AbortBL(devhandle);
                    return true;
                }
                i++;
                Utility.Common._device.Delay(100.0f);
            }
            return false;
        }

        private void CheckDeviceWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            UpdateUI();
        }

        /// <summary>
        /// While CurrentDevice is null, does nothing and leaves the window waiting for listener
        /// events. Once the window has closed, by this method or by the user, it does nothing
        /// either, so a probe and a listener event that both find the device open one window.
        /// Otherwise it opens the window for the current check type and closes this one.
        /// For receivers, UpgradeAnotherDongle skips MainWindow and goes straight to UpgradeWindow.
        /// </summary>
        private void UpdateUI()
        {
            if (Utility.Common.CurrentDevice != null && !_isClosed)
            {
                switch (Utility.Common.CurrentType)
                {
                    case CheckType.Dongle:
                        if (Utility.Common.UpgradeAnotherDongle)
                        {
                            PelraNex.Views.UpgradeWindow upgradeWindow = new PelraNex.Views.UpgradeWindow();
                            upgradeWindow.Show();
                        }
                        else
                        {
                            PelraNex.MainWindow mainWindow = new PelraNex.MainWindow();
                            mainWindow.Show();
                        }
                        break;
                    case CheckType.Mouse:                        
                        // Only Viper_V3_HyperSpeed_VidPid, found while IsWilmaT2 is true and
                        // PairedDongle is set, goes to DetectDeviceUnpluggedWindow. Every other
                        // mouse goes to UpgradeWindow.
                        if (Utility.Common.CurrentDevice == Utility.Common.Viper_V3_HyperSpeed_VidPid && Utility.Common.IsWilmaT2 && Utility.Common.PairedDongle != null)
                        {
                            PelraNex.Views.DetectDeviceUnpluggedWindow detectDeviceUnpluggedWindow = new PelraNex.Views.DetectDeviceUnpluggedWindow();
                            detectDeviceUnpluggedWindow.Show();
                        }
                        else
                        {
                            PelraNex.Views.UpgradeWindow upgradeWindow = new PelraNex.Views.UpgradeWindow();
                            upgradeWindow.Show();
                        }
                        break;
                    default:
                        break;
                }
                this.Close();
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The window handle exists from this point. The hook hands every window message to the
            // listener, and Start receives the same handle.
            var helper = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            if (helper != null)
            {
                helper.AddHook(WindowProc);
            }
            _devlistener.RaiseDeviceEvent += HandleDeviceListenerEvent;
            _devlistener.Start(new System.Windows.Interop.WindowInteropHelper(this).Handle);
        }

        protected virtual IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            _devlistener.Process(hwnd, msg, wParam, lParam, ref handled);
            return IntPtr.Zero;
        }

        private void HandleDeviceListenerEvent(object sender, Utility.DeviceListenerEvent e)
        {
            // Only connections matter, so a disconnect leaves CurrentDevice unchanged. InvokeAsync
            // queues UpdateUI on the UI thread to run after the current message.
            if (e.IsConnected())
            {
                Utility.Common.CurrentDevice = e.GetVidPid();
                Application.Current.Dispatcher.InvokeAsync(() =>
                {
                    UpdateUI();
                });
            }
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            _isClosed = true;
            _devlistener.RemoveAll();
            // After this, device events no longer reach HandleDeviceListenerEvent for a closed
            // window.
            _devlistener.RaiseDeviceEvent -= HandleDeviceListenerEvent;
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
        /// Drags the window the same way MainWindow does, swallowing the exception when the button
        /// is already up.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            try
            {
                this.DragMove();
            }
            catch(Exception)
            {

            }
        }

        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
        }

    }

}
