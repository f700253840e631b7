/*
 * Holds the app-wide navigation, snackbar and content-dialog services plus helpers for showing
 * notices. Each service is created lazily on first access and kept in a static field. As a result,
 * MainWindow's registration of its controls and later calls from pages reach the same instance.
 * The snackbar helpers queue their work on the UI dispatcher and return at once, so any thread can
 * call them.
 */
using Milevan.Managers;
using Milevan.ViewModels.Pages;
using Milevan.Views.Pages;
using Milevan.Views.Windows;
using Wpf.Ui;
using Wpf.Ui.Controls;
using MessageBox = Wpf.Ui.Controls.MessageBox;

namespace Milevan.Views.Services
{
    internal class MilevanService
    {
        private static Wpf.Ui.NavigationService? navigationService;
        public static Wpf.Ui.NavigationService NavigationService
        {
            get
            {
                if (navigationService == null)
                {
                    // No service provider is passed in; the navigation control is attached later
                    // by MainWindow.
                    navigationService = new Wpf.Ui.NavigationService(null);
                }
                return navigationService;
            }
        }
        private static Wpf.Ui.SnackbarService? snackbarService;
        public static Wpf.Ui.SnackbarService SnackbarService
        {
            get
            {
                if (snackbarService == null)
                {
                    snackbarService = new Wpf.Ui.SnackbarService();
                }
                return snackbarService;
            }
        }
        private static Wpf.Ui.ContentDialogService? contentDialogService;
        public static Wpf.Ui.ContentDialogService ContentDialogService
        {
            get
            {
                if (contentDialogService == null)
                {
                    contentDialogService = new Wpf.Ui.ContentDialogService();
                }
                return contentDialogService;
            }
        }

        /// <summary>
        /// Completes only once the user dismisses the dialog.
        /// </summary>
        public static async Task ShowMessage(string title, string content)
        {
            MessageBox messageBox = new MessageBox
            {
                Title = title,
                Content = content,
            };
            await messageBox.ShowDialogAsync();
        }
        public static void ShowSuccess(string info)
        {
            // BeginInvoke queues the work and returns without waiting, so the notice appears after
            // the caller has moved on.
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                // Goes through the SnackbarService property, so it uses the presenter MainWindow
                // registered; the notice stays for 3 seconds.
                MilevanService.SnackbarService.Show(
                   LanguageManager.Find("Notice"),
                    info,
                    ControlAppearance.Success,
                    new SymbolIcon(SymbolRegular.Checkmark28, 14),
                    TimeSpan.FromSeconds(3)
               );
            });
        }
        /// <summary>
        /// Same as ShowSuccess but with the danger appearance and a warning icon.
        /// </summary>
        public static void ShowWarning(string info)
        {
            System.Windows.Application.Current.Dispatcher.BeginInvoke(() =>
            {
                MilevanService.SnackbarService.Show(
                   LanguageManager.Find("Warning"),
                    info,
                    ControlAppearance.Danger,
                    new SymbolIcon(SymbolRegular.Warning28, 14),
                    TimeSpan.FromSeconds(3)
               );
            });
        }
    }
}
