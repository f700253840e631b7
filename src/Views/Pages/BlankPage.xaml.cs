/*
 * Code-behind for an empty page whose handler moves forward to BlankPage1 through the shared
 * navigation service.
 */
using Milevan.Views.Services;

namespace Milevan.Views.Pages
{
    /// <summary>
    /// BlankPage.xaml 的交互逻辑
    /// </summary>
    public partial class BlankPage : System.Windows.Controls.Page
    {
        public BlankPage()
        {
            this.InitializeComponent();
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // Navigating with hierarchy keeps this page in the back history, so BlankPage1 can
            // return here with GoBack.
            MilevanService.NavigationService.NavigateWithHierarchy(typeof(BlankPage1));
        }
    }
}
