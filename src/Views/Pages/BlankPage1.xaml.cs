/*
 * Code-behind for a page whose button returns to the previous page in the shared navigation
 * history.
 */
using Milevan.Views.Services;

namespace Milevan.Views.Pages
{
    /// <summary>
    /// BlankPage1.xaml 的交互逻辑
    /// </summary>
    public partial class BlankPage1 : System.Windows.Controls.Page
    {
        public BlankPage1()
        {
            this.InitializeComponent();
        }

        private void Button_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            MilevanService.NavigationService.GoBack();
        }
    }
}
