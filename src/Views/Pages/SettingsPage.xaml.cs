/*
 * Code-behind for the settings page; it binds to the shared SettingsViewModel and refreshes the
 * auto-start state each time the page is built.
 */
using Milevan.ViewModels.Pages;

namespace Milevan.Views.Pages
{
    /// <summary>
    /// SettingsPage.xaml 的交互逻辑
    /// </summary>
    public partial class SettingsPage
    {
        public SettingsPage()
        {
            this.DataContext = SettingsViewModel.Instance;

            this.InitializeComponent();
            // Runs after bindings exist, so the refreshed state shows up right away.
            SettingsViewModel.Instance.RefreshAutoStartState();
        }
    }
}
