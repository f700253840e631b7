/*
 * Stand-in for WPF-UI's services: each forwards to the control the main window hands it.
 */
using System.Windows.Controls;
using Wpf.Ui.Controls;

namespace Wpf.Ui;

public class NavigationService
{
    private NavigationView? navigationControl;

    /// <summary>Pages are created with their parameterless constructors, so no provider is read.</summary>
    public NavigationService(IServiceProvider? serviceProvider) { }

    public void SetNavigationControl(NavigationView navigation) => navigationControl = navigation;

    public bool Navigate(Type pageType) => navigationControl?.Navigate(pageType) ?? false;

    public bool NavigateWithHierarchy(Type pageType) => navigationControl?.NavigateWithHierarchy(pageType) ?? false;

    public bool GoBack() => navigationControl?.GoBack() ?? false;
}

public class SnackbarService
{
    private SnackbarPresenter? presenter;

    public void SetSnackbarPresenter(SnackbarPresenter snackbarPresenter) => presenter = snackbarPresenter;

    public void Show(string title, string message, ControlAppearance appearance, SymbolIcon? icon, TimeSpan timeout) =>
        presenter?.Show(title, message, appearance, icon, timeout);
}

public class ContentDialogService
{
    private ContentPresenter? dialogHost;

    public void SetDialogHost(ContentPresenter host) => dialogHost = host;
}
