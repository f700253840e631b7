/*
 * Looks up the app's strings, which live in Resources/Strings.xaml merged into the application
 * resources. A missing key comes back as the key itself. Changed tells listeners such as the tray
 * when the language they show has changed.
 */
using System.Windows;

namespace Milevan.Managers
{
    /// <summary>
    /// Saved as its integer value in the currentLanguage setting.
    /// </summary>
    public enum ApplicationLanguage
    {
        English = 0
    }

    internal class LanguageManager
    {
        public static event Action<ApplicationLanguage>? Changed;

        public static string Find(string key)
        {
            return Application.Current?.TryFindResource(key) as string ?? key;
        }
    }
}
