/*
 * Hosts the main navigation window and the static entry points that show, toggle and shut down the
 * app from anywhere. Once loaded, the window hands its navigation view, snackbar presenter and
 * dialog host to the shared services in MilevanService, then opens the performance page. Closing
 * the window hides it instead. The shared _isExiting flag is the only thing that lets a close go
 * through, so Exit and ExitForUpdate must set it before calling Shutdown.
 */
using H.NotifyIcon;
using Milevan.Managers;
using Milevan.Tools;
using Milevan.ViewModels.Windows;
using Milevan.Views.Pages;
using Milevan.Views.Services;
using System.ComponentModel;
using Wpf.Ui.Controls;
using Application = System.Windows.Application;

namespace Milevan.Views.Windows
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : FluentWindow
    {
        private TaskbarIcon? notifyIcon;
        /// <summary>
        /// Set once an exit is confirmed and never cleared, so every close after that point really
        /// closes.
        /// </summary>
        private static volatile bool _isExiting;
        public MainViewModel viewModel
        {
            get; set;
        }
        public MainWindow()
        {
            // The view model is assigned before InitializeComponent so bindings that go through
            // the viewModel property resolve on first load.
            this.viewModel = MainViewModel.Instance;
            this.DataContext = this;
            this.InitializeComponent();
            this.Closing += this.MainWindow_Closing;
            this.Loaded += this.MainWindow_Loaded;
        }

        private void MainWindow_Loaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // The shared services need these controls before any page or notice uses them, which
            // is why registration comes before the first navigation.
            MilevanService.NavigationService.SetNavigationControl(this.RootNavigation);
            MilevanService.SnackbarService.SetSnackbarPresenter(this.SnackbarPresenter);
            MilevanService.ContentDialogService.SetDialogHost(this.RootContentDialog);
            this.RootNavigation.Navigate(typeof(PerformancePage));
        }

        private void MainWindow_Closing(object sender, CancelEventArgs e)
        {
            if (_isExiting)
            {
                return;
            }

            ConsoleLogHelper.WriteLine($"main window closing: state={this.WindowState}, hiding to tray");
            // Cancelling turns every ordinary close (title bar, Alt+F4) into a hide, so the app
            // keeps running in the tray.
            e.Cancel = true;
            this.Hide();
        }

        /// <summary>
        /// Time of the last completed toggle, used to ignore repeats.
        /// </summary>
        private static DateTime dateTime = DateTime.MinValue;

        public static void ShowMilevan()
        {
            if (Application.Current != null)
            {
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (Application.Current.MainWindow is MainWindow w)
                    {
                        w.Show();
                        if (w.WindowState == System.Windows.WindowState.Minimized)
                        { w.WindowState = System.Windows.WindowState.Normal; }
                        w.Activate();
                    }
                });
            }
        }
        public static void ShowHideMilevan()
        {
            // Debounce: calls within 0.2 s of the previous toggle are dropped. For example, a call
            // at t=0 hides the window, one at t=0.1 is ignored, and one at t=0.3 shows it again.
            if ((DateTime.Now - dateTime).TotalSeconds < 0.2)
            {
                return;
            }
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Assumes the application's main window is this type; the cast throws otherwise.
                MainWindow profileWindow = (MainWindow)Application.Current.MainWindow;
                if (profileWindow.Visibility == System.Windows.Visibility.Visible)
                {
                    profileWindow.Hide();
                }
                else
                {
                    ShowMilevan();
                }
            });
            // The stamp is taken after Invoke returns, so the 0.2 s window starts when the toggle
            // finishes.
            dateTime = DateTime.Now;
        }
        public static void Exit()
        {
            ConsoleLogHelper.WriteLine("app exit requested: tray menu");
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Exiting needs confirmation only while the hotspot is running or connecting.
                if (WiFiDirectManager.Status == WiFiSatusType.Running || WiFiDirectManager.Status == WiFiSatusType.Connecting)
                {
                    // No is the default button, and any answer other than Yes cancels the exit.
                    if (System.Windows.MessageBox.Show(Application.Current.MainWindow, LanguageManager.Find("ExitConfirmHotspot"), LanguageManager.Find("Warning"),
                    System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Warning, System.Windows.MessageBoxResult.No) != System.Windows.MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
                // Must be set before Shutdown, or MainWindow_Closing would cancel the close and
                // only hide the window.
                _isExiting = true;
                Application.Current.Shutdown();
            });
        }

        /// <summary>
        /// Same shutdown path as Exit but without the hotspot prompt.
        /// </summary>
        public static void ExitForUpdate()
        {
            ConsoleLogHelper.WriteLine("app exit requested: update installer");
            Application.Current.Dispatcher.Invoke(() =>
            {
                _isExiting = true;
                Application.Current.Shutdown();
            });
        }
    }
}
