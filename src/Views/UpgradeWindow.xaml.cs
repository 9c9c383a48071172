/*
 * Drives one firmware upgrade of the device in Common.CurrentDevice as a small step machine held
 * in _currentUpgradeSteps. On load it picks the prompt artwork and firmware resource for that
 * device. A device-check worker then probes for the device or its bootloader form, and a version
 * worker reads the installed versions and compares them with UpdateInfo to set _needNxp and
 * _needFlash. Clicking Update runs the upgrade worker, which writes one image per run and hands
 * back to the version worker, so a device needing both images passes through it twice before End.
 * A device listener hooked into the window's message loop starts the version read on arrival and
 * enables another round after removal, while failed reads and upgrades open an ExceptionWindow in
 * this window's place.
 */
#pragma warning disable CS1591

namespace PelraNex.Views
{
    using PelraNex.Resx;
    using PelraNex.Utility;
    using System;
    using System.ComponentModel;
    using System.IO;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Input;
    using System.Windows.Interop;
    using System.Windows.Media.Imaging;

    /// <summary>
    /// Interaction logic for UpgradeWindow.xaml
    /// </summary>
    public partial class UpgradeWindow : Window
    {
        /// <summary>
        /// Watches for arrival and removal of the pairs registered in CheckDeviceWorker_DoWork; it
        /// needs the window handle, so it is started in OnSourceInitialized and cleared in
        /// OnClosed.
        /// </summary>
        private DeviceListener _devlistener = new DeviceListener();
        /// <summary>
        /// Each worker runs one phase off the UI thread, and the RunWorkerCompleted handlers chain
        /// them: device check, then version read, then upgrade, then version read again.
        /// </summary>
        private BackgroundWorker _checkDeviceWorker = new BackgroundWorker();
        private BackgroundWorker _checkFWVersionWorker = new BackgroundWorker();
        private BackgroundWorker _upgradeWorker = new BackgroundWorker();
        /// <summary>
        /// Step machine: CheckDevice, then DeviceDdetected or NoNeedUpgrade after the first version
        /// read, Upgrade once Update is clicked, and End after the last image; AdjustButton maps
        /// each step to buttons and texts.
        /// </summary>
        private UpgradeSteps _currentUpgradeSteps;
        /// <summary>
        /// Built in AdjustUI from the firmware resource chosen for the current device; it supplies
        /// the latest versions and the hex lines RecoverHex writes out, and stores the versions
        /// read from the device.
        /// </summary>
        private UpdateInfo _updateInfo;
        /// <summary>
        /// Static so the delegate whose function pointer is handed to native code stays reachable
        /// and is not garbage-collected while native code may still call it; each window's
        /// Window_Loaded replaces it.
        /// </summary>
        private static DllCallBackDelegate DllCallBack;
        /// <summary>
        /// Set by the version worker when the installed version compares lower than the latest one;
        /// read by AdjustButton, Btn_Update_Click and the upgrade worker.
        /// </summary>
        private bool _needNxp = false;
        private bool _needFlash = false;
        /// <summary>
        /// Phase counter for progress and completion: Btn_Update_Click sets 0 when both images are
        /// due and 2 for one, and each successful image adds 1, so a value of 2 or more after an
        /// upgrade means the last image is written.
        /// </summary>
        private int _upgradeCount = 2;

        /// <summary>
        /// Declares the function pointer as cdecl, the convention native code must use when it
        /// calls back with a percentage.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        private delegate void DllCallBackDelegate(int percent);

        /// <summary>
        /// Initializes a new instance of the <see cref="UpgradeWindow"/> class.
        /// </summary>
        public UpgradeWindow()
        {
            this.InitializeComponent();
            this._currentUpgradeSteps = UpgradeSteps.CheckDevice;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // Cancellation is enabled because OnClosed calls CancelAsync on each worker; the
            // device-check and version-read completed handlers test CancellationPending so they do
            // nothing after the window closes.
            this._checkDeviceWorker.WorkerSupportsCancellation = true;
            this._checkDeviceWorker.DoWork += new DoWorkEventHandler(this.CheckDeviceWorker_DoWork);
            this._checkDeviceWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.CheckDeviceWorker_RunWorkerCompleted);
            this._checkFWVersionWorker.WorkerSupportsCancellation = true;
            this._checkFWVersionWorker.DoWork += new DoWorkEventHandler(this.CheckFWVersionWorker_DoWork);
            this._checkFWVersionWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.CheckFWVersionWorker_RunWorkerCompleted);
            this._upgradeWorker.WorkerSupportsCancellation = true;
            this._upgradeWorker.DoWork += new DoWorkEventHandler(this.UpgradeWorker_DoWork);
            this._upgradeWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(this.UpgradeWorker_RunWorkerCompleted);

            // The delegate is stored in the static field before its pointer is taken; native
            // upgrade code then reports progress through OnDllCallBack.
            DllCallBack = new DllCallBackDelegate(this.OnDllCallBack);
            DeviceInterface.upgrade_progress_percent(Marshal.GetFunctionPointerForDelegate(DllCallBack));

            this.uc_Upgrade.Type = this._currentUpgradeSteps;
            this.AdjustButton();
            // AdjustUI both sets up the device-specific visuals and starts the device check, so it
            // runs after the workers are wired.
            this.AdjustUI();
        }

        private void AdjustUI()
        {
            // Default step number; only the branch that also checks Common.ExtraStep switches to
            // the third-step image.
            this.uc_StepPrompt.NumImage = new BitmapImage(new Uri("/Images/Number2.png", UriKind.Relative));
            string fw_bin = string.Empty;
            // The branches choose, for the selected device, the prompt artwork,
            // Common.CurrentType, Common.CurrentDeviceName and the firmware resource path;
            // CurrentType and CurrentDeviceName are global and steer later branches in this window
            // (Back, Next, paired-mouse lookup, flash device type and the upgraded lists).
            if (this.CheckPid(Common.Uma_Dongle_VidPid))
            {
                this.uc_StepPrompt.Visibility = Visibility.Visible;
                this.uc_StepPrompt.Diagram = new BitmapImage(new Uri("/Images/PlugUma.png", UriKind.Relative));
                this.uc_StepPrompt.Prompt = StrResource.plugUma;
                this.image_dev.Visibility = Visibility.Collapsed;
                Common.CurrentType = CheckType.Dongle;
                Common.CurrentDeviceName = StrResource.listUma;
                fw_bin = AppDomain.CurrentDomain.BaseDirectory + "FWResources\\HyperPollingWirelessDongle.resources";
            }
            else if (this.CheckPid(Common.Zia_Dongle_VidPid))
            {
                this.uc_StepPrompt.Visibility = Visibility.Visible;
                this.uc_StepPrompt.Diagram = new BitmapImage(new Uri("/Images/PlugZia.png", UriKind.Relative));
                this.uc_StepPrompt.Prompt = StrResource.plugZia;
                this.image_dev.Visibility = Visibility.Collapsed;
                Common.CurrentType = CheckType.Dongle;
                Common.CurrentDeviceName = StrResource.listZia;
                fw_bin = AppDomain.CurrentDomain.BaseDirectory + "FWResources\\MouseDockPro.resources";
            }
            else if (this.CheckPid(Common.Basilisk_V3_Pro_VidPid))
            {
                this.uc_StepPrompt.Visibility = Visibility.Visible;
                this.uc_StepPrompt.Diagram = new BitmapImage(new Uri("/Images/SwitchOff.png", UriKind.Relative));
                this.uc_StepPrompt.Prompt = StrResource.switchOff;
                this.image_dev.Visibility = Visibility.Collapsed;
                Common.CurrentType = CheckType.Mouse;
                Common.CurrentDeviceName = StrResource.listBasiliskV3Pro;
                fw_bin = AppDomain.CurrentDomain.BaseDirectory + "FWResources\\BasiliskV3Pro.resources";
            }
            else if (this.CheckPid(Common.DeathAdder_V3_Pro_VidPid))
            {
                // For these two devices no step prompt is shown; a picture of the device appears
                // instead.
                this.uc_StepPrompt.Visibility = Visibility.Collapsed;
                this.image_dev.Visibility = Visibility.Visible;
                this.image_dev.Source = new BitmapImage(new Uri("/Images/DeathAdderV3Pro.png", UriKind.Relative));
                Common.CurrentType = CheckType.Mouse;
                Common.CurrentDeviceName = StrResource.listDeathAdderV3Pro;
                fw_bin = AppDomain.CurrentDomain.BaseDirectory + "FWResources\\DeathAdderV3Pro.resources";
            }
            else if (this.CheckPid(Common.Viper_V2_Pro_VidPid))
            {
                this.uc_StepPrompt.Visibility = Visibility.Collapsed;
                this.image_dev.Visibility = Visibility.Visible;
                this.image_dev.Source = new BitmapImage(new Uri("/Images/ViperV2Pro.png", UriKind.Relative));
                Common.CurrentType = CheckType.Mouse;
                Common.CurrentDeviceName = StrResource.listViperV2Pro;
                fw_bin = AppDomain.CurrentDomain.BaseDirectory + "FWResources\\ViperV2Pro.resources";
            }
            else if (this.CheckPid(Common.Viper_V3_HyperSpeed_VidPid))
            {
                if (Common.ExtraStep)
                {
                    this.uc_StepPrompt.NumImage = new BitmapImage(new Uri("/Images/Number3.png", UriKind.Relative));
                }

                this.uc_StepPrompt.Visibility = Visibility.Visible;
                this.uc_StepPrompt.Diagram = new BitmapImage(new Uri("/Images/SwitchOn.png", UriKind.Relative));
                this.uc_StepPrompt.Prompt = StrResource.switchOn;
                this.image_dev.Visibility = Visibility.Collapsed;
                Common.CurrentType = CheckType.Mouse;
                Common.CurrentDeviceName = StrResource.listViperV3HyperSpeed;
                fw_bin = AppDomain.CurrentDomain.BaseDirectory + "FWResources\\ViperV3HyperSpeed.resources";
            }
            else if (this.CheckPid(Common.Cobra_Pro_VidPid))
            {
                this.uc_StepPrompt.Visibility = Visibility.Visible;
                this.uc_StepPrompt.Diagram = new BitmapImage(new Uri("/Images/SwitchOff.png", UriKind.Relative));
                this.uc_StepPrompt.Prompt = StrResource.switchOff;
                this.image_dev.Visibility = Visibility.Collapsed;
                Common.CurrentType = CheckType.Mouse;
                Common.CurrentDeviceName = StrResource.listCobraPro;
                fw_bin = AppDomain.CurrentDomain.BaseDirectory + "FWResources\\CobraPro.resources";
            }

            // All later version comparisons and hex lines come from this object, so it is built
            // before the device-check worker is started below.
            this._updateInfo = new UpdateInfo(fw_bin);

            // Guarded because RunWorkerAsync on a busy BackgroundWorker throws
            // InvalidOperationException.
            if (this._currentUpgradeSteps == UpgradeSteps.CheckDevice && !this._checkDeviceWorker.IsBusy)
            {
                this._checkDeviceWorker.RunWorkerAsync();
            }
        }

        private bool CheckPid(VidPid vidPid)
        {
            if (Common.CurrentDevice == vidPid)
            {
                return true;
            }

            return false;
        }

        private void AdjustButton()
        {
            // Refreshes the step shown in uc_Upgrade and then the button and prompt layout for
            // that step; callers invoke it after each step change.
            this.uc_Upgrade.Type = this._currentUpgradeSteps;
            switch (this._currentUpgradeSteps)
            {
                case UpgradeSteps.CheckDevice:
                    this.btn_Back.IsEnabled = true;
                    this.btn_Update.IsEnabled = false;
                    this.btn_Back.Visibility = Visibility.Visible;
                    this.btn_Update.Visibility = Visibility.Visible;
                    this.btn_UpdateAnother.Visibility = Visibility.Collapsed;
                    this.btn_Next.Visibility = Visibility.Collapsed;
                    this.tb_prompt.Visibility = Visibility.Collapsed;
                    break;

                case UpgradeSteps.DeviceDdetected:
                    // Back stays available only for dongles; for a mouse it is disabled and
                    // collapsed.
                    this.btn_Back.IsEnabled = Common.CurrentType == CheckType.Dongle;
                    this.btn_Update.IsEnabled = true;
                    this.btn_Back.Visibility = this.btn_Back.IsEnabled ? Visibility.Visible : Visibility.Collapsed;
                    this.btn_Update.Visibility = Visibility.Visible;
                    // Current and latest versions both show NXP when NXP is behind, otherwise flash.
                    this.uc_Upgrade.CurrentVersion = this._needNxp ? this._updateInfo.ActDevFWVer : this._updateInfo.ActFlashFWVer;
                    // Latest versions come from UpdateInfo index 1, the same index used by each
                    // version and line lookup in this window.
                    this.uc_Upgrade.LatestVersion = this._needNxp ? this._updateInfo.GetDevFWVer(1) : this._updateInfo.GetFlashFWVer(1);
                    this.btn_UpdateAnother.Visibility = Visibility.Collapsed;
                    this.btn_Next.Visibility = Visibility.Collapsed;
                    this.tb_prompt.Visibility = Visibility.Collapsed;
                    break;

                case UpgradeSteps.NoNeedUpgrade:
                case UpgradeSteps.End:
                    this.btn_Back.Visibility = Visibility.Collapsed;
                    this.btn_Update.Visibility = Visibility.Collapsed;
                    // Shows the latest device-image version whenever the resource carries a device
                    // image, even if only the flash image was written; otherwise the flash
                    // version.
                    this.uc_Upgrade.DevVersion = this._updateInfo.IsUpdateNxpFW(1) ? this._updateInfo.GetDevFWVer(1) : this._updateInfo.GetFlashFWVer(1);
                    this.btn_UpdateAnother.Visibility = Visibility.Visible;
                    this.btn_Next.Visibility = Visibility.Visible;
                    // Update-another starts disabled and is enabled by HandleDeviceListenerEvent
                    // once the device is unplugged.
                    this.btn_UpdateAnother.IsEnabled = false;
                    this.btn_Next.IsEnabled = true;
                    this.tb_prompt.Visibility = Visibility.Visible;

                    // Texts differ for dongles and mice, matching where Next leads: a dongle goes
                    // on to mouse selection, a mouse to the finish window.
                    if (Common.CurrentType == CheckType.Dongle)
                    {
                        this.btn_UpdateAnother.Content = StrResource.updateAnotherDevice;
                        this.tb_promptHadUpgraded.Text = StrResource.deviceHadUpgraded;
                        this.tb_promptClickNext.Text = StrResource.clickNext;
                        this.tb_promptUnplug.Text = StrResource.unplugDevice;
                    }
                    else
                    {
                        this.btn_UpdateAnother.Content = StrResource.updateAnotherMouse;
                        this.tb_promptHadUpgraded.Text = StrResource.mouseHadUpgraded;
                        this.tb_promptClickNext.Text = StrResource.clickNext1;
                        this.tb_promptUnplug.Text = StrResource.unplugMouse;
                    }

                    break;

                case UpgradeSteps.Upgrade:
                    // During the upgrade only the disabled Update button stays visible, so no
                    // second upgrade or navigation can start from the buttons.
                    this.btn_Update.IsEnabled = false;
                    this.btn_Back.Visibility = Visibility.Collapsed;
                    this.btn_Update.Visibility = Visibility.Visible;
                    this.btn_UpdateAnother.Visibility = Visibility.Collapsed;
                    this.btn_Next.Visibility = Visibility.Collapsed;
                    this.tb_prompt.Visibility = Visibility.Collapsed;
                    break;
            }
        }

        private void CheckDeviceWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Registers both the device and Common.BL_VidPid with the listener, so a later arrival
            // of either reaches HandleDeviceListenerEvent.
            this._devlistener.AddDevice(Common.CurrentDevice);
            this._devlistener.AddDevice(Common.BL_VidPid);
            // Only SUCCESS is ever stored; a null e.Result tells the completed handler that
            // neither form was found.
            if (this.IsExist(Common.CurrentDevice) || this.IsExistInBL(Common.CurrentDevice))
            {
                e.Result = Result.SUCCESS;
            }
        }

        private bool IsExist(VidPid vidPid)
        {
            // Probes up to three times with Common._device.Delay(100) after each miss, including
            // the last.
            int i = 0;
            while (i < 3)
            {
                if (Common._device.IsExist(
                    Convert.ToUInt32(vidPid.strVID, 16),
                    Convert.ToUInt32(vidPid.strPID, 16),
                    null,
                    0))
                {
                    return true;
                }

                i++;
                Common._device.Delay(100);
            }

            return false;
        }

        private bool IsExistInBL(VidPid vidPid)
        {
            // Looks for the device in bootloader form: opens Common.BL_VidPid while passing the
            // device's own PID as a parameter, up to three tries.
            IntPtr devhandle = IntPtr.Zero;
            int i = 0;
            while (i < 3)
            {
                devhandle = Common._device.OpenDev(
                    Convert.ToUInt32(Common.BL_VidPid.strVID, 16),
                    Convert.ToUInt32(Common.BL_VidPid.strPID, 16),
                    Convert.ToUInt16(vidPid.strPID, 16),
                    2,
                    12,
                    91,
                    0,
                    0);
                if (devhandle != IntPtr.Zero)
                {
                    // A bootloader that opens is aborted through AbortBL, and the device is
                    // reported as present.
                    Common._device.AbortBL(devhandle);
                    return true;
                }

                i++;
                Common._device.Delay(100);
            }

            return false;
        }

        private void CheckDeviceWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // When the device was not found, nothing starts here. The version check waits for an
            // arrival event from the listener instead. Nothing starts either once an arrival has
            // already read the versions and moved on from CheckDevice, or once the window has
            // closed (OnClosed cancels the workers).
            if (e.Result != null && this._currentUpgradeSteps == UpgradeSteps.CheckDevice && !this._checkDeviceWorker.CancellationPending && !this._checkFWVersionWorker.IsBusy)
            {
                this._checkFWVersionWorker.RunWorkerAsync();
            }
        }

        private void CheckFWVersionWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // Opens the device by its normal VID/PID, retrying up to ten times with Delay(1000)
            // between tries.
            int i = 0;
            IntPtr devhandle = IntPtr.Zero;
            while (i < 10)
            {
                devhandle = Common._device.OpenDev(
                    Convert.ToUInt32(Common.CurrentDevice.strVID, 16),
                    Convert.ToUInt32(Common.CurrentDevice.strPID, 16),
                    0,
                    0,
                    4,
                    91,
                    0,
                    0);

                if (devhandle != IntPtr.Zero)
                {
                    break;
                }

                i++;
                Common._device.Delay(1000);
            }

            if (devhandle != IntPtr.Zero)
            {
                // The device-image version is read only when the resource includes a device image;
                // an empty or "0.00.00" reading counts as not ready and is retried up to ten
                // times.
                if (this._updateInfo.IsUpdateNxpFW(1))
                {
                    i = 0;
                    string fw;
                    do
                    {
                        fw = Common._device.GetDevFWVer(devhandle, true, Common.CurrentType == CheckType.Mouse ? (byte)1 : (byte)4);
                        if (!string.IsNullOrEmpty(fw) && fw != "0.00.00")
                        {
                            this._updateInfo.ActDevFWVer = fw;
                            // string.Compare orders text with culture rules, not numbers:
                            // "1.02.00" against "1.03.00" gives a negative value and sets
                            // _needNxp, while an equal or later text leaves it false.
                            this._updateInfo.DevSameVer = string.Compare(fw, this._updateInfo.GetDevFWVer(1));
                            this._needNxp = this._updateInfo.DevSameVer < 0;
                            break;
                        }

                        Common._device.Delay(1000);
                        i++;
                    }
                    while (i < 10);

                    // Ten misses mark NO_DEVICE, but the flash read below still runs and the
                    // handle is still closed.
                    if (i >= 10)
                    {
                        e.Result = Result.NO_DEVICE;
                    }
                }

                if (this._updateInfo.IsUpdateFlashFW(1))
                {
                    i = 0;
                    // The flash read accepts any non-empty reading except "0" and retries up to
                    // timeout times.
                    int timeout = 10;
                    string fw;
                    do
                    {
                        fw = Common._device.GetDevFWVer(devhandle, false, Common.CurrentType == CheckType.Mouse ? (byte)1 : (byte)4);
                        if (!string.IsNullOrEmpty(fw) && fw != "0")
                        {
                            // These readings are stored as an empty current version for display,
                            // while the comparison below still uses the raw reading.
                            if (fw == "0.00.00" || fw.StartsWith("177."))
                            {
                                this._updateInfo.ActFlashFWVer = string.Empty;
                            }
                            else
                            {
                                this._updateInfo.ActFlashFWVer = fw;
                            }

                            this._updateInfo.FlashSameVer = string.Compare(fw, this._updateInfo.GetFlashFWVer(1));
                            this._needFlash = this._updateInfo.FlashSameVer < 0;
                            break;
                        }

                        Common._device.Delay(1000);
                        i++;
                        // For this one device the limit rises to 15 after the first miss, giving
                        // it up to fifteen tries instead of ten.
                        if (Common.CurrentDevice == Common.Viper_V3_HyperSpeed_VidPid)
                        {
                            timeout = 15;
                        }
                    }
                    while (i < timeout);

                    if (i >= timeout)
                    {
                        e.Result = Result.NO_DEVICE;
                    }
                }

                // The handle is closed before the completed handler runs; the upgrade call later
                // addresses the device by VID/PID, not by this handle.
                Common._device.CloseDev(devhandle);
            }
            else
            {
                e.Result = Result.NO_DEVICE;
            }
        }

        private void CheckFWVersionWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // A read that ends after the window closed (Back during the device check) opens no
            // window.
            if (this._checkFWVersionWorker.CancellationPending)
            {
                return;
            }

            // Any failed open or read replaces this window with the unplug variant of
            // ExceptionWindow.
            if (e.Result != null)
            {
                this.ShowExceptionWindow(true);
                return;
            }

            // After the first read, a pending image leads to DeviceDdetected and an enabled Update
            // button; with nothing pending the window goes straight to NoNeedUpgrade.
            if (this._currentUpgradeSteps == UpgradeSteps.CheckDevice)
            {
                if (this._needNxp || this._needFlash)
                {
                    this._currentUpgradeSteps = UpgradeSteps.DeviceDdetected;
                }
                else
                {
                    this._currentUpgradeSteps = UpgradeSteps.NoNeedUpgrade;
                }
            }
            else if (this._currentUpgradeSteps == UpgradeSteps.Upgrade)
            {
                // Reached after the device image of a two-image upgrade: the read must show that
                // image current and the flash image still behind, and then the upgrade worker runs
                // again for flash; any other outcome opens ExceptionWindow(false).
                if (!this._needNxp && this._needFlash)
                {
                    if (!this._upgradeWorker.IsBusy)
                    {
                        this._upgradeWorker.RunWorkerAsync();
                    }
                }
                else
                {
                    this.ShowExceptionWindow(false);
                }
            }
            else
            {
                // Reached after the last upgrade pass (step End): success requires that neither
                // image is still behind, and then the name joins Common._upgradedList, and for
                // mice also Common._upgradedMouseList.
                if (!this._needNxp && !this._needFlash)
                {
                    Common._upgradedList.Add(Common.CurrentDeviceName);
                    if (Common.CurrentType == CheckType.Mouse)
                    {
                        Common._upgradedMouseList.Add(Common.CurrentDeviceName);
                    }
                }
                else
                {
                    this.ShowExceptionWindow(false);
                }
            }

            // Also runs after the Upgrade branch, which keeps the upgrade layout while the flash
            // pass runs.
            this.AdjustButton();
        }

        /// <inheritdoc/>
        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // The HWND exists only from SourceInitialized on, so the message hook and the listener
            // start here rather than in the constructor.
            HwndSource hwndSource = PresentationSource.FromVisual(this) as HwndSource;
            if (hwndSource != null)
            {
                hwndSource.AddHook(this.WindowProc);
            }

            this._devlistener.RaiseDeviceEvent += this.HandleDeviceListenerEvent;
            this._devlistener.Start(new WindowInteropHelper(this).Handle);
        }

        /// <inheritdoc/>
        protected virtual IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            // Every window message goes to the listener, which may set handled; the hook itself
            // always returns zero.
            this._devlistener.Process(hwnd, msg, wParam, lParam, ref handled);
            return IntPtr.Zero;
        }

        private void HandleDeviceListenerEvent(object sender, DeviceListenerEvent e)
        {
            if(e.IsConnected())
            {
                // Arrival of the device during CheckDevice starts the version read directly, which
                // covers a device that was not present during the initial probe.
                if (e.GetVidPid() == Common.CurrentDevice)
                {
                    if (this._currentUpgradeSteps == UpgradeSteps.CheckDevice && !this._checkFWVersionWorker.IsBusy)
                    {
                        this._checkFWVersionWorker.RunWorkerAsync();
                    }
                }
                else if (e.GetVidPid() == Common.BL_VidPid && this._currentUpgradeSteps == UpgradeSteps.CheckDevice)
                {
                    // A bootloader arrival during the check is answered by aborting it through
                    // IsExistInBL; the return value is not used, and the version read waits for
                    // the device's own arrival.
                    this.IsExistInBL(Common.CurrentDevice);
                }
            }
            else
            {
                if(e.GetVidPid() == Common.CurrentDevice)
                {
                    // Removal after the upgrade finished, or when none was needed, enables
                    // Update-another, with the change queued to the UI thread through the
                    // dispatcher.
                    if(this._currentUpgradeSteps == UpgradeSteps.NoNeedUpgrade || this._currentUpgradeSteps == UpgradeSteps.End)
                    {
                        Application.Current.Dispatcher.InvokeAsync(
                            () =>
                            {
                                this.btn_UpdateAnother.IsEnabled = true;
                            });
                    }
                }
            }
        }

        /// <inheritdoc/>
        protected override void OnClosed(EventArgs e)
        {
            // CancelAsync only raises CancellationPending: running work continues, and the
            // device-check and version-read completed handlers check that flag so no further step
            // starts after close.
            base.OnClosed(e);
            // Listener devices and the event subscription are dropped before the workers are
            // cancelled, so later device events no longer reach this window.
            this._devlistener.RemoveAll();
            this._devlistener.RaiseDeviceEvent -= this.HandleDeviceListenerEvent;
            this._checkDeviceWorker.CancelAsync();
            this._checkFWVersionWorker.CancelAsync();
            this._upgradeWorker.CancelAsync();
        }

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            this.Close();
        }

        private void Image_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                this.Close();
            }
        }

        /// <inheritdoc/>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            // DragMove throws InvalidOperationException when the left button is no longer pressed;
            // the exception is swallowed so a quick click does not end the program.
            try
            {
                this.DragMove();
            }
            catch (Exception)
            {
            }
        }

        /// <inheritdoc/>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonUp(e);
        }

        private void Btn_Back_Click(object sender, RoutedEventArgs e)
        {
            // The next window is shown before this one closes, so a window stays open throughout.
            var window = new CheckDeviceWindow(Common.CurrentType);
            window.Show();
            this.Close();
        }

        private void Btn_Update_Click(object sender, RoutedEventArgs e)
        {
            // Entering Upgrade first makes AdjustButton disable Update, so a second click cannot
            // queue another run.
            this._currentUpgradeSteps = UpgradeSteps.Upgrade;
            this.AdjustButton();
            if (Common.CurrentType == CheckType.Dongle)
            {
                // For a dongle the paired mouse is recorded in Common.PairedDevice before the
                // upgrade starts.
                this.CheckPairedMouse();
            }

            // Example: both images behind gives 0, so progress shows 0–50 for the device image and
            // 50–100 for flash; a single image gives 2, and the raw percent is shown.
            this._upgradeCount = this._needNxp && this._needFlash ? 0 : 2;
            if (!this._upgradeWorker.IsBusy)
            {
                this._upgradeWorker.RunWorkerAsync();
            }
        }

        private void Btn_Next_Click(object sender, RoutedEventArgs e)
        {
            if (Common.CurrentType == CheckType.Dongle)
            {
                // NoNeedUpgrade never passes through Btn_Update_Click, so the paired mouse is
                // recorded here instead.
                if (this._currentUpgradeSteps == UpgradeSteps.NoNeedUpgrade)
                {
                    this.CheckPairedMouse();
                }

                var window = new CheckDeviceWindow(CheckType.Mouse);
                window.Show();
            }
            else
            {
                var window = new FinishWindow();
                window.Show();
            }

            this.Close();
        }

        private bool CheckPairedMouse()
        {
            byte[] pairedMousePIDBytes = Common.GetPairedMousePIDBytes(Common.CurrentDevice);
            // Two bytes become four upper-case hex digits, for example 0x12 and 0x34 give "1234",
            // and are compared as text with strPID, so case and zero padding must match.
            string pid = string.Format("{0:X2}{1:X2}", pairedMousePIDBytes[0], pairedMousePIDBytes[1]);
            // The first matching PID sets Common.PairedDevice and returns true; with no match it
            // returns false and PairedDevice keeps its earlier value.
            if (pid == Common.Basilisk_V3_Pro_Dongle_VidPid.strPID)
            {
                Common.PairedDevice = Common.Basilisk_V3_Pro_VidPid;
                return true;
            }
            else if (pid == Common.DeathAdder_V3_Pro_Dongle_VidPid.strPID)
            {
                Common.PairedDevice = Common.DeathAdder_V3_Pro_VidPid;
                return true;
            }
            else if (pid == Common.Viper_V2_Pro_Dongle_VidPid.strPID)
            {
                Common.PairedDevice = Common.Viper_V2_Pro_VidPid;
                return true;
            }
            else if (pid == Common.Viper_V3_HyperSpeed_VidPid.strPID)
            {
                Common.PairedDevice = Common.Viper_V3_HyperSpeed_VidPid;
                return true;
            }
            else if (pid == Common.Cobra_Pro_Dongle_VidPid.strPID)
            {
                Common.PairedDevice = Common.Cobra_Pro_VidPid;
                return true;
            }

            return false;
        }

        private void Btn_UpdateAnother_Click(object sender, RoutedEventArgs e)
        {
            if (Common.CurrentType == CheckType.Dongle)
            {
                // A repeat flag is set for the current type; clearing ExtraStep keeps AdjustUI at
                // step image 2 in the next round.
                Common.UpgradeAnotherDongle = true;
            }
            else
            {
                Common.UpgradeAnotherMouse = true;
            }

            Common.ExtraStep = false;
            var window = new CheckDeviceWindow(Common.CurrentType);
            window.Show();
            this.Close();
        }

        private void OnDllCallBack(int percent)
        {
            // Invoke blocks the calling native thread until the UI thread has applied the value.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Worked numbers: _upgradeCount 2 shows percent as is; 0 with percent 40 gives 20;
                // 1 with percent 40 gives 50 + 20 = 70.
                this.uc_Upgrade.Percentage = this._upgradeCount * 50 == 100 ? percent : (this._upgradeCount * 50) + (percent * 0.5);
            });
        }

        private void UpgradeWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // One image per run, the device image first; when both are due, the flash image
            // follows in a later run started after the version read.
            if (this._needNxp)
            {
                // RecoverHex writes the image to a hex file, and the native upgrade is given that
                // file's path.
                string fw = this.RecoverHex(true);
                Result result = DeviceInterface.upgrade_firmware_process(
                    Convert.ToUInt16(Common.CurrentDevice.strVID, 16),
                    Convert.ToUInt16(Common.CurrentDevice.strPID, 16),
                    fw,
                    2,
                    UpdateType.UpdateType_110E);
                // A failure is stored as the worker result and leaves _upgradeCount unchanged, so
                // the completed handler opens ExceptionWindow.
                if (result != Result.SUCCESS)
                {
                    e.Result = result;
                    return;
                }

                this._upgradeCount++;
            }
            else if (this._needFlash)
            {
                string fw = this.RecoverHex(false);
                // The native side is given the device kind before the flash image is written; one
                // mouse uses the dongle-to-device mode.
                if (Common.CurrentType == CheckType.Dongle)
                {
                    DeviceInterface.setdevtyppe(DevType.DevType_Dongle);
                }
                else
                {
                    if (Common.CurrentDevice == Common.Viper_V3_HyperSpeed_VidPid)
                    {
                        DeviceInterface.setdevtyppe(DevType.DevType_DongleToDev);
                    }
                    else
                    {
                        DeviceInterface.setdevtyppe(DevType.DevType_Normal);
                    }
                }

                int devNum = Common.CurrentDevice == Common.Viper_V3_HyperSpeed_VidPid ? 11 : 3;
                Result result = DeviceInterface.upgrade_firmware_process(
                    Convert.ToUInt16(Common.CurrentDevice.strVID, 16),
                    Convert.ToUInt16(Common.CurrentDevice.strPID, 16),
                    fw,
                    devNum,
                    UpdateType.UpdatetType_FLASH);
                if (result != Result.SUCCESS)
                {
                    e.Result = result;
                    return;
                }

                this._upgradeCount++;
            }
        }

        private string RecoverHex(bool isNxp)
        {
            // Line count and lines both come from UpdateInfo index 1; each line is written with
            // WriteLine, so the file ends in a newline.
            uint fwLine = isNxp ? this._updateInfo.GetDevFWLineNum(1) : this._updateInfo.GetFlashFWLineNum(1);

            // Fixed names in the application folder; any earlier file with the same name is
            // replaced, so only the current image is on disk.
            string tempFileName = isNxp ? AppDomain.CurrentDomain.BaseDirectory + @"fw.hex" : AppDomain.CurrentDomain.BaseDirectory + @"flashfw.hex";
            if (File.Exists(tempFileName))
            {
                File.Delete(tempFileName);
            }

            using (StreamWriter sw = new StreamWriter(tempFileName))
            {
                for (int i = 0; i < fwLine; i++)
                {
                    string line = isNxp ? this._updateInfo.GetDevFWLine(1, i) : this._updateInfo.GetFlashFWLine(1, i);
                    sw.WriteLine(line);
                }
            }

            return tempFileName;
        }

        private void UpgradeWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (e.Result != null)
            {
                // Only NO_DEVICE selects the unplug variant; other failures open
                // ExceptionWindow(false).
                this.ShowExceptionWindow((Result)e.Result == Result.NO_DEVICE);
                return;
            }

            // Two or more marks the last image done: one-image runs go from 2 to 3, and two-image
            // runs go from 0 to 1 (not yet done) and then from 1 to 2.
            if (this._upgradeCount >= 2)
            {
                this._currentUpgradeSteps = UpgradeSteps.End;

                // Three devices get a longer pause before the versions are read again; the pause
                // runs on the UI thread.
                if (Common.CurrentDevice == Common.Uma_Dongle_VidPid)
                {
                    Common._device.Delay(2000);
                }
                else if (Common.CurrentDevice == Common.Zia_Dongle_VidPid)
                {
                    Common._device.Delay(3000);
                }
                else if (Common.CurrentDevice == Common.Viper_V3_HyperSpeed_VidPid)
                {
                    Common._device.Delay(5000);
                }
            }

            // The version read then decides the outcome: in End it records success, and in Upgrade
            // it starts the flash pass.
            if (!this._checkFWVersionWorker.IsBusy)
            {
                this._checkFWVersionWorker.RunWorkerAsync();
            }
        }

        private void ShowExceptionWindow(bool isUnplug)
        {
            // The exception window takes this one's place; isUnplug selects its variant.
            var window = new ExceptionWindow(isUnplug);
            window.Show();
            this.Close();
        }
    }
}
