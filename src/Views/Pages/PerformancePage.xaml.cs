/*
 * Code-behind for the performance page; it binds to the shared PerformanceViewModel and opens the
 * settings page as a child in the navigation hierarchy.
 */
using Milevan.ViewModels.Pages;
using Milevan.Views.Services;

namespace Milevan.Views.Pages
{
    /// <summary>
    /// PerformancePage.xaml 的交互逻辑
    /// </summary>
    public partial class PerformancePage
    {
        public PerformancePage()
        {
            this.InitializeComponent();
            this.DataContext = PerformanceViewModel.Instance;
        }

        private void ButtonPerformanceSettings_Clicked(object sender, System.Windows.RoutedEventArgs e)
        {
            // With hierarchy navigation, the settings page can go back here.
            MilevanService.NavigationService.NavigateWithHierarchy(typeof(PerformanceSettingPage));
        }
    }
}
