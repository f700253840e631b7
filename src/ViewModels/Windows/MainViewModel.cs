/*
 * View model of the main window, shared through Instance.
 */
namespace Milevan.ViewModels.Windows
{
    public partial class MainViewModel : ViewModel
    {
        private static MainViewModel? instance;
        public static MainViewModel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new MainViewModel();
                }
                return instance;
            }
        }

        private MainViewModel() { }
    }
}
