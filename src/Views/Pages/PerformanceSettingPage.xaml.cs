/*
 * Edits power-limit and fan values that are bound to the shared PerformanceViewModel. The
 * constructor sets each number box's range from MilevanSetting and shows that range in a label.
 * Save reads the six boxes and passes them to PerformanceManager, then reports success or failure
 * as a snackbar.
 */
using Milevan.Managers;
using Milevan.Settings;
using Milevan.ViewModels.Pages;
using Milevan.Views.Services;

namespace Milevan.Views.Pages
{
    /// <summary>
    /// PerformanceSettingPage.xaml 的交互逻辑
    /// </summary>
    public partial class PerformanceSettingPage
    {
        public PerformanceSettingPage()
        {
            this.DataContext = PerformanceViewModel.Instance;
            this.InitializeComponent();
            // Limits are set after InitializeComponent because the named controls exist only from
            // then on.
            TdpPower.Maximum = MilevanSetting.PerformanceMaxTdpPowerOn;
            TdpPower.Minimum = MilevanSetting.PerformanceMinTdp;
            TdpNoPower.Maximum = MilevanSetting.PerformanceMaxTdpPowerOff;
            TdpNoPower.Minimum = MilevanSetting.PerformanceMinTdp;
            // For example, a minimum of 5 and a maximum of 30 would display "( 5-30 )".
            TdpAreaPowerOn.Content = $"( {TdpPower.Minimum}-{TdpPower.Maximum} )";
            TdpAreaPowerOff.Content = $"( {TdpNoPower.Minimum}-{TdpNoPower.Maximum} )";
        }

        private void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            try
            {
                // The (int) casts truncate, so 15.7 becomes 15. An empty box turns Value into
                // null, and the cast then throws; that exception, like any from
                // ChangeSettingValues, ends in the warning snackbar.
                PerformanceManager.ChangeSettingValues(
                    (int)TdpPower.Value!,
                    (int)TdpNoPower.Value!,
                    (int)Fan1.Value!,
                    (int)Fan2.Value!,
                    (int)Fan3.Value!,
                    (int)Fan4.Value!
                );
                MilevanService.ShowSuccess(LanguageManager.Find("ParamSaved"));
            }
            catch (Exception E)
            {
                Tools.ConsoleLogHelper.WriteError(E.Message);
                MilevanService.ShowWarning(LanguageManager.Find("paramError"));
            }
        }

        private void DefaultButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Shows no notice, unlike Save.
            PerformanceManager.RecoverSettingValuesToDefault();
        }
    }
}
