/*
 * Shows one stage of an upgrade flow. Setting Type runs AdjustUI, which shows or hides the prompt,
 * the progress elements and the three label/value version pairs for that stage. Percentage and the
 * three version properties only write values into their elements and never change visibility, so
 * they can be assigned before or after Type. A value appears only when the current stage shows its
 * element. Every listed stage sets the visibility of all nine elements explicitly, so the result
 * does not depend on the previous stage.
 */
using PelraNex.Utility;
using System;
using System.Windows;
using System.Windows.Controls;

namespace PelraNex.Views
{
    /// <summary>
    /// UC_Upgrade.xaml 的交互逻辑
    /// </summary>
    public partial class UC_Upgrade : UserControl
    {
        /// <summary>
        /// Until Type is first assigned, AdjustUI has not run, and element visibility is whatever
        /// the XAML declares.
        /// </summary>
        private UpgradeSteps _type;
        private double _percentage;
        private string _currentVersion;
        private string _latestVersion;
        private string _devVersion;
        public UC_Upgrade()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The setter reruns AdjustUI on every assignment, even when the value is unchanged.
        /// </summary>
        public UpgradeSteps Type
        {
            get { return _type; }
            set 
            { 
                _type = value;
                AdjustUI();
            }
        }

        private void AdjustUI()
        {
            switch (_type)
            {
                // Hides all nine elements. The prompt text is left as the previous stage set it,
                // but it is not visible.
                case UpgradeSteps.CheckDevice:
                    {
                        tb_prompt.Visibility = Visibility.Hidden;
                        tb_updating.Visibility = Visibility.Hidden;
                        pb_percentage.Visibility = Visibility.Hidden;
                        tb_str_currentVersion.Visibility = Visibility.Hidden;
                        tb_currentVersion.Visibility = Visibility.Hidden;
                        tb_str_latestVersion.Visibility = Visibility.Hidden;
                        tb_latestVersion.Visibility = Visibility.Hidden;
                        tb_str_devVersion.Visibility = Visibility.Hidden;
                        tb_devVersion.Visibility = Visibility.Hidden;
                    }
                    break;
                // Shows the prompt with the current and latest version pairs so both can be
                // compared. The device version pair stays hidden.
                case UpgradeSteps.DeviceDdetected:
                    {
                        tb_prompt.Visibility = Visibility.Visible;
                        tb_prompt.Text = Resx.StrResource.updateRequired;
                        tb_updating.Visibility = Visibility.Hidden;
                        pb_percentage.Visibility = Visibility.Hidden;
                        tb_str_currentVersion.Visibility = Visibility.Visible;
                        tb_currentVersion.Visibility = Visibility.Visible;
                        tb_str_latestVersion.Visibility = Visibility.Visible;
                        tb_latestVersion.Visibility = Visibility.Visible;
                        tb_str_devVersion.Visibility = Visibility.Hidden;
                        tb_devVersion.Visibility = Visibility.Hidden;
                    }
                    break;
                // Shows only the prompt and the device version pair. The current and latest pairs
                // are hidden.
                case UpgradeSteps.NoNeedUpgrade:
                    {
                        tb_prompt.Visibility = Visibility.Visible;
                        tb_prompt.Text = Resx.StrResource.noUpdateRequired;
                        tb_updating.Visibility = Visibility.Hidden;
                        pb_percentage.Visibility = Visibility.Hidden;
                        tb_str_currentVersion.Visibility = Visibility.Hidden;
                        tb_currentVersion.Visibility = Visibility.Hidden;
                        tb_str_latestVersion.Visibility = Visibility.Hidden;
                        tb_latestVersion.Visibility = Visibility.Hidden;
                        tb_str_devVersion.Visibility = Visibility.Visible;
                        tb_devVersion.Visibility = Visibility.Visible;
                    }
                    break;
                // This is the only stage that shows tb_updating and the progress bar, alongside
                // the current and latest version pairs.
                case UpgradeSteps.Upgrade:
                    {
                        tb_prompt.Visibility = Visibility.Visible;
                        tb_prompt.Text = Resx.StrResource.notPowerOffOrUnplug;
                        tb_updating.Visibility = Visibility.Visible;
                        pb_percentage.Visibility = Visibility.Visible;
                        tb_str_currentVersion.Visibility = Visibility.Visible;
                        tb_currentVersion.Visibility = Visibility.Visible;
                        tb_str_latestVersion.Visibility = Visibility.Visible;
                        tb_latestVersion.Visibility = Visibility.Visible;
                        tb_str_devVersion.Visibility = Visibility.Hidden;
                        tb_devVersion.Visibility = Visibility.Hidden;
                    }
                    break;
                // Uses the same visibility as NoNeedUpgrade and differs only in the prompt text.
                case UpgradeSteps.End:
                    {
                        tb_prompt.Visibility = Visibility.Visible;
                        tb_prompt.Text = Resx.StrResource.updateSuccessful;
                        tb_updating.Visibility = Visibility.Hidden;
                        pb_percentage.Visibility = Visibility.Hidden;
                        tb_str_currentVersion.Visibility = Visibility.Hidden;
                        tb_currentVersion.Visibility = Visibility.Hidden;
                        tb_str_latestVersion.Visibility = Visibility.Hidden;
                        tb_latestVersion.Visibility = Visibility.Hidden;
                        tb_str_devVersion.Visibility = Visibility.Visible;
                        tb_devVersion.Visibility = Visibility.Visible;
                    }
                    break;
                // Any other value changes nothing, so the visibility and prompt text from the
                // previous stage remain.
                default:
                    break;
            }
        }
       
        /// <summary>
        /// The field keeps the raw value, while the progress bar coerces it into its
        /// Minimum–Maximum range. As a result, the getter can return a number that differs from
        /// what is displayed.
        /// </summary>
        public double Percentage
        {
            get { return _percentage; }
            set 
            { 
                _percentage = value;
                pb_percentage.Value = _percentage;
            }
        }

        /// <summary>
        /// The text is written even while this pair is hidden. It becomes visible when Type moves
        /// to DeviceDdetected or Upgrade.
        /// </summary>
        public string CurrentVersion
        {
            get { return _currentVersion; }
            set 
            { 
                _currentVersion = value;
                tb_currentVersion.Text = _currentVersion;
            }
        }

        public string LatestVersion
        {
            get { return _latestVersion; }
            set 
            { 
                _latestVersion = value;
                tb_latestVersion.Text = _latestVersion;
            }
        }

        /// <summary>
        /// This value is visible only in the NoNeedUpgrade and End stages.
        /// </summary>
        public string DevVersion
        {
            get { return _devVersion; }
            set 
            { 
                _devVersion = value; 
                tb_devVersion.Text = _devVersion;
            }
        }
    }
}
