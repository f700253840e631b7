using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Milevan.Managers;
using Milevan.Tools;
using Milevan.Views.Services;
using Milevan.Views.Windows;
using Wpf.Ui.Appearance;

namespace Milevan.ViewModels.Pages
{
    public partial class SettingsViewModel : ViewModel
    {
        private static SettingsViewModel instance;
        /// <summary>
        /// Created on the first read; the constructor is private, so this property is the only way
        /// to get an instance.
        /// </summary>
        public static SettingsViewModel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SettingsViewModel();
                }
                return instance;
            }
        }

        [ObservableProperty]
        private string _appVersion = string.Empty;

        [ObservableProperty]
        private ApplicationTheme _currentApplicationTheme;

        [ObservableProperty]
        private string _copyright = string.Empty;

        [ObservableProperty]
        private bool _autoStartEnabled;

        /// <summary>
        /// Count of one makes toggles run in turn, so a second toggle waits until the first
        /// SetEnabled call has finished.
        /// </summary>
        private readonly SemaphoreSlim autoStartGate = new SemaphoreSlim(1, 1);

        [ObservableProperty]
        private string _updateStatusText = string.Empty;

        /// <summary>
        /// Each change re-evaluates CanChangeChannel and both commands' CanExecute, so the buttons
        /// and the channel switch are disabled while a check runs.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanChangeChannel))]
        [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
        [NotifyCanExecuteChangedFor(nameof(DownloadUpdateCommand))]
        private bool _isCheckingForUpdates;

        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(CanChangeChannel))]
        [NotifyCanExecuteChangedFor(nameof(CheckForUpdatesCommand))]
        [NotifyCanExecuteChangedFor(nameof(DownloadUpdateCommand))]
        private bool _isDownloadingUpdate;

        [ObservableProperty]
        private bool _betaUpdatesEnabled;

        /// <summary>
        /// Drives both the download button's visibility and whether the download command can run.
        /// </summary>
        [ObservableProperty]
        [NotifyPropertyChangedFor(nameof(UpdateDownloadVisibility))]
        [NotifyCanExecuteChangedFor(nameof(DownloadUpdateCommand))]
        private bool _updateAvailable;

        /// <summary>
        /// Once true, the download command installs the downloaded file instead of downloading
        /// again.
        /// </summary>
        [ObservableProperty]
        private bool _updateReady;

        [ObservableProperty]
        private string _updateActionText = string.Empty;

        [ObservableProperty]
        private string _updateLatestVersion = string.Empty;

        /// <summary>
        /// Set by ApplyResult when an update is found; the installer path is set only after a
        /// verified download. ResetUpdateState clears both.
        /// </summary>
        private UpdateCheckResult pendingUpdate;
        private string updateInstallerPath = string.Empty;

        public Visibility UpdateDownloadVisibility => UpdateAvailable ? Visibility.Visible : Visibility.Collapsed;

        /// <summary>
        /// False while a check or download runs, because switching channel resets the update state
        /// those operations are using.
        /// </summary>
        public bool CanChangeChannel => !IsCheckingForUpdates && !IsDownloadingUpdate;

        private bool CanCheckForUpdates()
        {
            return !IsCheckingForUpdates && !IsDownloadingUpdate;
        }

        private bool CanDownloadUpdate()
        {
            return UpdateAvailable && !IsCheckingForUpdates && !IsDownloadingUpdate;
        }

        [RelayCommand(CanExecute = nameof(CanCheckForUpdates))]
        private async Task CheckForUpdatesAsync()
        {
            // Set before the reset so both commands are disabled at once; the reset also clears
            // UpdateAvailable.
            IsCheckingForUpdates = true;
            ResetUpdateState();
            UpdateStatusText = LanguageManager.Find("Update_Checking");

            try
            {
                // ApplyResult runs only if the check returns; the finally block clears the busy
                // flag either way.
                var result = await UpdateManager.CheckAsync(BetaUpdatesEnabled);
                ApplyResult(result);
            }
            finally
            {
                IsCheckingForUpdates = false;
            }
        }

        [RelayCommand(CanExecute = nameof(CanDownloadUpdate))]
        private async Task DownloadUpdateAsync()
        {
            // A second click after a successful download goes straight to installing.
            if (UpdateReady)
            {
                InstallUpdate();
                return;
            }
            if (pendingUpdate is null)
            {
                return;
            }

            IsDownloadingUpdate = true;
            UpdateStatusText = LanguageManager.Find("Update_Downloading");
            // Progress<T> posts callbacks to the context it was created on, here the UI thread. A
            // fraction of 0.456 becomes 45.6 and rounds to 46.
            var progress = new Progress<double>(fraction =>
                UpdateStatusText = string.Format(
                    LanguageManager.Find("Update_DownloadingPercent"),
                    (int)Math.Round(fraction * 100)));

            try
            {
                // If download or verification throws, UpdateReady stays false while pendingUpdate
                // and UpdateAvailable stay set, so the command is enabled again for a retry.
                updateInstallerPath = await UpdateManager.DownloadAndVerifyAsync(pendingUpdate, progress);
                UpdateReady = true;
                UpdateActionText = LanguageManager.Find("InstallUpdate");
                UpdateStatusText = string.Format(LanguageManager.Find("Update_Ready"), UpdateLatestVersion);
            }
            catch (Exception ex)
            {
                ConsoleLogHelper.WriteError($"update: download failed: {ex.Message}");
                UpdateStatusText = LanguageManager.Find("Update_DownloadFailed");
            }
            finally
            {
                IsDownloadingUpdate = false;
            }
        }

        /// <summary>
        /// Takes a result obtained elsewhere and starts the download at once. With any status other
        /// than UpdateAvailable, CanExecute is false and only the status text changes.
        /// </summary>
        internal void StartUpdate(UpdateCheckResult result)
        {
            ResetUpdateState();
            ApplyResult(result);

            if (DownloadUpdateCommand.CanExecute(null))
            {
                // The async command starts here and is not awaited; the download continues in the
                // background.
                DownloadUpdateCommand.Execute(null);
            }
        }

        /// <summary>
        /// Only an UpdateAvailable result changes update state; every other status only sets the
        /// text, so callers reset state first.
        /// </summary>
        private void ApplyResult(UpdateCheckResult result)
        {
            switch (result.Status)
            {
                case UpdateCheckStatus.UpdateAvailable:
                    pendingUpdate = result;
                    UpdateAvailable = true;
                    // A null version is stored as empty, which is what the Update_Ready and
                    // install prompt texts later show.
                    UpdateLatestVersion = result.LatestVersion ?? string.Empty;
                    UpdateActionText = LanguageManager.Find("DownloadUpdate");
                    UpdateStatusText = string.Format(LanguageManager.Find("Update_Available"), result.LatestVersion);
                    break;
                case UpdateCheckStatus.UpToDate:
                    UpdateStatusText = string.Format(LanguageManager.Find("Update_UpToDate"), result.CurrentVersion);
                    break;
                case UpdateCheckStatus.Deferred:
                    UpdateStatusText = string.Format(LanguageManager.Find("Update_RollingOut"), result.LatestVersion);
                    break;
                case UpdateCheckStatus.Unsupported:
                    UpdateStatusText = string.Format(LanguageManager.Find("Update_RequiresWindows"),
                        result.LatestVersion, result.RequiredOs);
                    break;
                // Any status not listed above is shown as a failed check.
                default:
                    UpdateStatusText = LanguageManager.Find("Update_Failed");
                    break;
            }
        }

        /// <summary>
        /// Leaves UpdateStatusText alone; each caller sets its own text afterwards.
        /// </summary>
        private void ResetUpdateState()
        {
            pendingUpdate = null;
            UpdateAvailable = false;
            UpdateReady = false;
            updateInstallerPath = string.Empty;
            UpdateActionText = string.Empty;
            UpdateLatestVersion = string.Empty;
        }

        private void InstallUpdate()
        {
            // If the file has gone since the download, fall back to the download state.
            // pendingUpdate and UpdateAvailable are kept, so the next click downloads again.
            if (!File.Exists(updateInstallerPath))
            {
                UpdateReady = false;
                updateInstallerPath = string.Empty;
                UpdateActionText = LanguageManager.Find("DownloadUpdate");
                UpdateStatusText = LanguageManager.Find("Update_DownloadFailed");
                return;
            }

            var owner = Application.Current.MainWindow;
            // Defaults to No, so pressing Enter does not start the install.
            var choice = MessageBox.Show(owner,
                string.Format(LanguageManager.Find("Update_InstallPrompt"), UpdateLatestVersion),
                LanguageManager.Find("Title"),
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No);
            if (choice != MessageBoxResult.Yes)
            {
                return;
            }

            // The app exits next, so a running or connecting hotspot gets its own confirmation
            // first.
            var status = WiFiDirectManager.Status;
            if (status == WiFiSatusType.Running || status == WiFiSatusType.Connecting)
            {
                var stop = MessageBox.Show(owner,
                    LanguageManager.Find("ExitConfirmHotspot"),
                    LanguageManager.Find("Warning"),
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);
                if (stop != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            try
            {
                // On failure the user is warned and the app stays open with the update still
                // marked ready, so install can be tried again.
                UpdateManager.LaunchInstaller(updateInstallerPath);
            }
            catch (Exception ex)
            {
                ConsoleLogHelper.WriteError($"update: cannot start the installer: {ex.Message}");
                MilevanService.ShowWarning(LanguageManager.Find("Update_InstallFailed"));
                return;
            }

            // Reached only after the installer started.
            MainWindow.ExitForUpdate();
        }

        private SettingsViewModel()
        {
            // Backing fields are assigned directly so the change handlers don't run during
            // construction, where they would reapply the theme, save settings and reset update
            // state.
            _currentApplicationTheme = (ApplicationTheme)Properties.Settings.Default.currentTheme;
            _betaUpdatesEnabled = Properties.Settings.Default.betaUpdates;
            AppVersion = GetDisplayVersion() ?? "";
            Copyright = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyCopyrightAttribute>()?.Copyright
                        ?? string.Empty;
        }

        private static string GetDisplayVersion()
        {
            var info = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                       ?.InformationalVersion;
            return !string.IsNullOrWhiteSpace(info)
                ? info
                : Assembly.GetExecutingAssembly().GetName().Version?.ToString() ?? string.Empty;
        }

        /// <summary>
        /// Each theme choice is applied at once and saved as its integer value.
        /// </summary>
        partial void OnCurrentApplicationThemeChanged(ApplicationTheme oldValue, ApplicationTheme newValue)
        {
            ThemeService.Set(newValue);
            Properties.Settings.Default.currentTheme = (int)newValue;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// A found or downloaded update came from the other channel, so it is discarded and its
        /// status text cleared.
        /// </summary>
        partial void OnBetaUpdatesEnabledChanged(bool value)
        {
            Properties.Settings.Default.betaUpdates = value;
            Properties.Settings.Default.Save();
            ResetUpdateState();
            UpdateStatusText = string.Empty;
        }

        public void RefreshAutoStartState()
        {
            // Reads the actual state from AutoStartManager so the toggle reflects the system
            // rather than the last choice.
            AutoStartEnabled = AutoStartManager.GetState() == AutoStartState.Enabled;
        }

        [RelayCommand]
        private async Task AutoStartToggledAsync()
        {
            await autoStartGate.WaitAsync();
            try
            {
                // The binding has already written the new toggle value; it is captured before the
                // background call.
                bool target = AutoStartEnabled;
                bool ok = await Task.Run(() => AutoStartManager.SetEnabled(target));
                if (!ok)
                {
                    // On failure the toggle reverts so it matches the unchanged system state.
                    AutoStartEnabled = !target;
                    MilevanService.ShowWarning(LanguageManager.Find("AutoStartFailed"));
                }
            }
            finally
            {
                autoStartGate.Release();
            }
        }
    }
}
