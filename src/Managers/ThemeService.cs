/*
 * Switches the app between following the OS theme and a fixed theme, with a Mica backdrop and
 * accent updates; only one window is watched at a time, and it is released before any other
 * change.
 */
using System.Windows;
using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace Milevan.Managers
{
    // Applies the app theme. System mode follows the OS theme through the
    // system theme watcher; an explicit theme stops watching and applies it directly.
    internal static class ThemeService
    {
        /// <summary>
        /// The window currently watched for OS theme changes, or null; it lets a repeated System
        /// request for the same window return early.
        /// </summary>
        static Window? watchedWindow;

        public static void Set(ApplicationTheme theme)
        {
            var window = Application.Current?.MainWindow;

            if (theme == ApplicationTheme.Unknown)
            {
                // System: watch the main window once so it follows OS theme changes.
                if (window is null || ReferenceEquals(watchedWindow, window))
                    return;

                Unwatch();
                SystemThemeWatcher.Watch(window, WindowBackdropType.Mica, true);
                watchedWindow = window;
            }
            else
            {
                Unwatch();
                ApplicationThemeManager.Apply(theme, WindowBackdropType.Mica, updateAccent: true);
            }
        }

        static void Unwatch()
        {
            if (watchedWindow is null)
                return;

            SystemThemeWatcher.UnWatch(watchedWindow);
            watchedWindow = null;
        }
    }
}
