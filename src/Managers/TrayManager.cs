/*
 * Runs a native tray icon from LibTray.dll on its own background task. CreateTray registers the
 * icon, menu items and callbacks, then polls the native loop until Free clears the flag or a call
 * throws, and finally tears the icon down. Language changes only set a flag that the tray loop
 * picks up, so every native call after setup is made from that loop. The Check Updates item runs
 * an update check on the WPF dispatcher, shows the result in a message box and hands an accepted
 * update to the Settings page.
 */
using Milevan.Properties;
using Milevan.Settings;
using Milevan.Tools;
using Milevan.ViewModels.Pages;
using Milevan.Views.Pages;
using Milevan.Views.Services;
using Milevan.Views.Windows;
using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;

namespace Milevan.Managers
{
    internal class TrayManager
    {
        [DllImport("LibTray.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int sum(int a, int b);

        /// <summary>
        /// Signature for every native callback: no arguments and no result.
        /// </summary>
        public delegate void Tray_CallbackFunc();

        [DllImport("LibTray.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void CreateTrayInstance(
            string appName, string iconPath, Tray_CallbackFunc leftCallback);

        [DllImport("LibTray.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void InitTray();

        [DllImport("LibTray.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int LoopTray(int blocking);

        [DllImport("LibTray.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void UpdateTray();

        [DllImport("LibTray.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ExitTray();

        [DllImport("LibTray.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void AddTrayMenu(
            string menuId, string menuName, Tray_CallbackFunc menuCallback);

        [DllImport("LibTray.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ChangeTraytooltip(string newTooltip);

        [DllImport("LibTray.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void ChangeTrayMenuText(
            string menuId, string newText);

        /// <summary>
        /// Cleared by Free and read by the tray loop once per pass.
        /// </summary>
        static bool isrunning = false;
        /// <summary>
        /// Set from any thread by LanguageChanged and reset by the tray loop before it relabels the
        /// tooltip and menu.
        /// </summary>
        static bool languageChanged = false;

        /// <summary>
        /// Kept in static fields so the delegates handed to native code stay reachable and are not
        /// garbage collected while the tray can still call them.
        /// </summary>
        static Tray_CallbackFunc showHideCallback, showCallback, checkUpdatesCallback, exitCallback;

        /// <summary>
        /// Returns at once: the tray is built on a pool thread, and language changes are subscribed
        /// afterwards.
        /// </summary>
        public static void Initialize()
        {
            Task.Run(() => { CreateTray(); });
            LanguageManager.Changed += LanguageChanged;
        }

        static void LanguageChanged(ApplicationLanguage currentLanguage)
        {
            languageChanged = true;
        }

        static void CreateTray()
        {
            showHideCallback = MainWindow.ShowHideMilevan;
            showCallback = MainWindow.ShowMilevan;
            checkUpdatesCallback = CheckForUpdatesFromTray;
            exitCallback = MainWindow.Exit;

            // The icon path is built from MilevanSetting.Root, and a left click on the icon
            // toggles the main window.
            CreateTrayInstance(LanguageManager.Find("Title"), MilevanSetting.Root + "milevan.ico", showHideCallback);

            AddTrayMenu("NotifyIconOpen", LanguageManager.Find("NotifyIconOpen"), showCallback);
            AddTrayMenu("NotifyIconCheckUpdates", LanguageManager.Find("NotifyIconCheckUpdates"), checkUpdatesCallback);
            // Added with the text "-" and no callback, between Check Updates and Exit.
            AddTrayMenu("L1", "-", null);
            AddTrayMenu("NotifyIconExit", LanguageManager.Find("NotifyIconExit"), exitCallback);

            InitTray();
            isrunning = true;
            int loopResult = 0;
            while (isrunning)
            {
                try
                {
                    if (languageChanged)
                    {
                        languageChanged = false;
                        ChangeTraytooltip(LanguageManager.Find("Title"));
                        ChangeTrayMenuText("NotifyIconOpen", LanguageManager.Find("NotifyIconOpen"));
                        ChangeTrayMenuText("NotifyIconCheckUpdates", LanguageManager.Find("NotifyIconCheckUpdates"));
                        ChangeTrayMenuText("NotifyIconExit", LanguageManager.Find("NotifyIconExit"));
                        UpdateTray();
                    }

                    // The previous result is passed back as the blocking argument. After a zero
                    // result, the loop sleeps a second and then polls without blocking; after a
                    // non-zero result, it calls again right away with that value.
                    loopResult = LoopTray(loopResult);
                    if (loopResult == 0)
                    {
                        Thread.Sleep(1000);
                    }
                }
                catch
                {
                    // Any exception ends the loop, and ExitTray still runs below.
                    break;
                }
            }
            ExitTray();
        }

        // Menu callback runs on a native (non-UI) thread. Marshal to the dispatcher; when an
        // update is available and accepted, hand the download off to the Settings page.
        static void CheckForUpdatesFromTray()
        {
            Application.Current.Dispatcher.BeginInvoke(async () =>
            {
                await ShowUpdateResultAsync();
            });
        }

        /// <summary>
        /// Maps each check status to one message box; any status other than the four handled here
        /// is shown as a failure.
        /// </summary>
        static async Task ShowUpdateResultAsync()
        {
            try
            {
                string title = LanguageManager.Find("Title");
                // Includes beta releases when the saved setting asks for them.
                var result = await UpdateManager.CheckAsync(Properties.Settings.Default.betaUpdates);

                switch (result.Status)
                {
                    case UpdateCheckStatus.UpdateAvailable:
                        {
                            var answer = MessageBox.Show(
                                string.Format(LanguageManager.Find("Update_Available"), result.LatestVersion) +
                                Environment.NewLine + Environment.NewLine +
                                LanguageManager.Find("Update_DownloadPrompt"),
                                title, MessageBoxButton.YesNo, MessageBoxImage.Information);

                            // Yes brings up the main window, opens the Settings page and passes
                            // this result to its update start.
                            if (answer == MessageBoxResult.Yes)
                            {
                                MainWindow.ShowMilevan();
                                MilevanService.NavigationService.Navigate(typeof(SettingsPage));
                                SettingsViewModel.Instance.StartUpdate(result);
                            }
                            break;
                        }
                    case UpdateCheckStatus.UpToDate:
                        MessageBox.Show(
                            string.Format(LanguageManager.Find("Update_UpToDate"), result.CurrentVersion),
                            title, MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    case UpdateCheckStatus.Deferred:
                        MessageBox.Show(
                            string.Format(LanguageManager.Find("Update_RollingOut"), result.LatestVersion),
                            title, MessageBoxButton.OK, MessageBoxImage.Information);
                        break;
                    case UpdateCheckStatus.Unsupported:
                        MessageBox.Show(
                            string.Format(LanguageManager.Find("Update_RequiresWindows"), result.LatestVersion, result.RequiredOs),
                            title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                    default:
                        MessageBox.Show(
                            LanguageManager.Find("Update_Failed"),
                            title, MessageBoxButton.OK, MessageBoxImage.Warning);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception during the check or the dialogs is only logged, so the user sees
                // no message.
                ConsoleLogHelper.WriteError("update: tray check failed: " + ex.Message);
            }
        }

        public static void Test()
        {
            ConsoleLogHelper.WriteLine("test");
        }

        /// <summary>
        /// Only clears the flag; the loop exits after its current native call or sleep returns,
        /// then calls ExitTray.
        /// </summary>
        public static void Free()
        {
            isrunning = false;
        }
    }
}
