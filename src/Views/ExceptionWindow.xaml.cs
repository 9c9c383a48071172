/*
 * Shows why an upgrade failed and offers two ways on. The constructor picks the text: an unplug
 * failure names the current device, and any other failure asks for a retry. Back opens
 * CheckDeviceWindow for Common.CurrentType and Retry opens a new UpgradeWindow; each shows the
 * next window first and then closes this one. Clicking the close image, or pressing Return on it,
 * just closes the window, and the window can be dragged with the left button.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using PelraNex.Utility;
using PelraNex.Resx;

namespace PelraNex.Views
{
    /// <summary>
    /// ExceptionWindow.xaml 的交互逻辑
    /// </summary>
    public partial class ExceptionWindow : Window
    {
        /// <summary>
        /// 构造ExceptionWindow
        /// </summary>
        public ExceptionWindow(bool isUnplug)
        {
            InitializeComponent();
            if (isUnplug)
            {
                // The first two characters of Common.CurrentDeviceName are dropped, so "ABMouse"
                // shows as "Mouse"; a name shorter than two characters makes Remove throw.
                string deviceName = Common.CurrentDeviceName.Remove(0, 2);
                tb_Message.Text = string.Format(StrResource.checkUpdateDevice, deviceName);
                
            }
            else
            {
                tb_Message.Text = StrResource.updateRetry;
            }

        }

        #region event handlers

        private void Image_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Close();
        }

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
            // DragMove throws when the left button is no longer pressed; the exception is
            // swallowed, so that press simply does nothing.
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
        #endregion
        
        /// <summary>
        /// Go back to CheckDeviceWindow
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void Btn_Back_Click(object sender, RoutedEventArgs e)
        {
            CheckDeviceWindow checkDeviceWindow = new CheckDeviceWindow(Common.CurrentType);
            checkDeviceWindow.Show();
            Close();
        }

        private void Btn_Retry_Click(object sender, RoutedEventArgs e)
        {
            UpgradeWindow upgradeWindow = new UpgradeWindow();
            upgradeWindow.Show();
            Close();
        }
    }
}
