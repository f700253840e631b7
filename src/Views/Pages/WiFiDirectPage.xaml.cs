/*
 * Code-behind for the Wi-Fi Direct settings page: it binds to the WiFiDirectViewModel instance and
 * copies each edit of the SSID box and the password box into that view model's SSID and PASS
 * properties.
 */
using Milevan.ViewModels.Pages;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using PasswordBox = Wpf.Ui.Controls.PasswordBox;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace Milevan.Views.Pages;

/// <summary>
/// WifidirectPage.xaml에 대한 상호 작용 논리
/// </summary>
public partial class WiFiDirectPage : Page
{
    private WiFiDirectViewModel viewModel;

    public WiFiDirectPage()
    {
        this.InitializeComponent();

        this.viewModel   = WiFiDirectViewModel.Instance;
        this.DataContext = this.viewModel;

        // The settings card starts expanded each time the page is created.
        this.card.IsExpanded = true;
    }

    private void onTextChanged(
        object                      sender,
        System.Windows.Controls.TextChangedEventArgs e)
    {
        this.viewModel.SSID = ((TextBox)sender).Text;
    }

    private void onPasswordChanged(
        object                 sender,
        System.Windows.RoutedEventArgs e)
    {
        this.viewModel.PASS = ((PasswordBox)sender).Password;
    }
}
