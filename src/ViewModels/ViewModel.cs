/*
 * Base of the page and window view models: property change notification from CommunityToolkit.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace Milevan.ViewModels
{
    public abstract class ViewModel : ObservableObject
    {
    }
}
