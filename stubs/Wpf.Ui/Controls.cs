/*
 * Stand-in for the WPF-UI control library, which the package registry does not serve. It holds
 * only the controls the app uses, each doing its work on plain WPF controls and default styles.
 */
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Navigation;
using System.Windows.Threading;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

public class FluentWindow : Window { }

/// <summary>The window's own caption does the title bar's work here.</summary>
public class TitleBar : Control { }

public class Border : System.Windows.Controls.Border { }

public class TextBox : System.Windows.Controls.TextBox { }

public class ToggleSwitch : CheckBox { }

public class BreadcrumbBar : ItemsControl { }

/// <summary>A menu on the left, the header above, and the shown page with an overlay on top.</summary>
public class NavigationView : DockPanel
{
    private readonly StackPanel menu = new() { MinWidth = 160 };
    private readonly ContentPresenter header = new();
    private readonly ContentPresenter overlay = new();
    private readonly Frame frame = new() { NavigationUIVisibility = NavigationUIVisibility.Hidden };
    private readonly Stack<Type> backStack = new();
    private Type? current;

    public NavigationView()
    {
        // A Frame keeps its page from inheriting the window's text colour, so the page takes it
        // from the frame.
        frame.Navigated += (_, e) =>
            (e.Content as Page)?.SetBinding(Page.ForegroundProperty, new System.Windows.Data.Binding(nameof(Frame.Foreground)) { Source = frame });
        SetDock(menu, Dock.Left);
        SetDock(header, Dock.Top);
        var body = new Grid();
        body.Children.Add(frame);
        body.Children.Add(overlay);
        Children.Add(menu);
        Children.Add(header);
        Children.Add(body);
        MenuItems.CollectionChanged += (_, e) =>
        {
            foreach (UIElement item in e.NewItems ?? Array.Empty<object>())
                menu.Children.Add(item);
        };
    }

    public ObservableCollection<object> MenuItems { get; } = new();

    public object? Header { get => header.Content; set => header.Content = value; }

    public object? ContentOverlay { get => overlay.Content; set => overlay.Content = value; }

    /// <summary>Shows a new instance of the page type and forgets the back stack.</summary>
    public bool Navigate(Type pageType)
    {
        backStack.Clear();
        return Show(pageType);
    }

    /// <summary>Shows the page as a child of the current one, which GoBack returns to.</summary>
    public bool NavigateWithHierarchy(Type pageType)
    {
        if (current is not null)
            backStack.Push(current);
        return Show(pageType);
    }

    public bool GoBack() => backStack.Count > 0 && Show(backStack.Pop());

    private bool Show(Type pageType)
    {
        current = pageType;
        return frame.Navigate(Activator.CreateInstance(pageType));
    }
}

/// <summary>A menu entry that opens its page in the NavigationView holding it.</summary>
public class NavigationViewItem : Button
{
    public Type? TargetPageType { get; set; }

    protected override void OnClick()
    {
        base.OnClick();
        DependencyObject? parent = this;
        while (parent is not null and not NavigationView)
            parent = LogicalTreeHelper.GetParent(parent);
        if (TargetPageType is not null)
            (parent as NavigationView)?.Navigate(TargetPageType);
    }
}

public enum ControlAppearance { Success, Danger }

public enum SymbolRegular { Checkmark28, Warning28 }

/// <summary>Draws the symbol as a text glyph.</summary>
public class SymbolIcon : TextBlock
{
    public SymbolIcon(SymbolRegular symbol, double fontSize)
    {
        Text = symbol == SymbolRegular.Checkmark28 ? "\u2713" : "\u26A0";
        FontSize = fontSize;
        Margin = new Thickness(0, 0, 8, 0);
    }
}

/// <summary>Shows one notice at a time over the page until its timeout passes.</summary>
public class SnackbarPresenter : System.Windows.Controls.Border
{
    private readonly StackPanel panel = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(12) };
    private readonly DispatcherTimer timer = new();

    public SnackbarPresenter()
    {
        Child = panel;
        Visibility = Visibility.Collapsed;
        VerticalAlignment = VerticalAlignment.Bottom;
        TextElement.SetForeground(this, Brushes.White);
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            Visibility = Visibility.Collapsed;
        };
    }

    public void Show(string title, string message, ControlAppearance appearance, SymbolIcon? icon, TimeSpan timeout)
    {
        panel.Children.Clear();
        if (icon is not null)
            panel.Children.Add(icon);
        panel.Children.Add(new TextBlock { Text = title + Environment.NewLine + message, TextWrapping = TextWrapping.Wrap });
        Background = appearance == ControlAppearance.Danger ? Brushes.Firebrick : Brushes.SeaGreen;
        Visibility = Visibility.Visible;
        timer.Stop();
        timer.Interval = timeout;
        timer.Start();
    }
}

/// <summary>A text box holding a number; empty or unreadable text gives a null Value.</summary>
public class NumberBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
        nameof(Value), typeof(double?), typeof(NumberBox),
        new PropertyMetadata(null, (d, _) => ((NumberBox)d).ShowValue()));

    public double? Value
    {
        get => (double?)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    public double Minimum { get; set; } = double.MinValue;

    public double Maximum { get; set; } = double.MaxValue;

    private void ShowValue()
    {
        var text = Value?.ToString() ?? string.Empty;
        if (Text != text)
            Text = text;
    }

    protected override void OnTextChanged(TextChangedEventArgs e)
    {
        base.OnTextChanged(e);
        SetCurrentValue(ValueProperty, double.TryParse(Text, out var value) ? value : null);
    }

    /// <summary>The range is applied once editing ends, so typing is not interrupted.</summary>
    protected override void OnLostFocus(RoutedEventArgs e)
    {
        base.OnLostFocus(e);
        if (Value is { } value)
            SetCurrentValue(ValueProperty, Math.Clamp(value, Minimum, Maximum));
    }
}

/// <summary>Wraps WPF's sealed PasswordBox so the password can be bound.</summary>
public class PasswordBox : ContentControl
{
    public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
        nameof(Password), typeof(string), typeof(PasswordBox),
        new PropertyMetadata(string.Empty, (d, e) => ((PasswordBox)d).ShowPassword((string)e.NewValue)));

    private readonly System.Windows.Controls.PasswordBox box = new();

    public event RoutedEventHandler? PasswordChanged;

    public PasswordBox()
    {
        Content = box;
        box.PasswordChanged += (_, e) =>
        {
            SetCurrentValue(PasswordProperty, box.Password);
            PasswordChanged?.Invoke(this, e);
        };
    }

    public string Password
    {
        get => (string)GetValue(PasswordProperty);
        set => SetValue(PasswordProperty, value);
    }

    private void ShowPassword(string password)
    {
        if (box.Password != password)
            box.Password = password;
    }
}

/// <summary>A bar whose Progress runs from 0 to 100.</summary>
public class ProgressRing : ProgressBar
{
    public double Progress
    {
        get => Value;
        set => Value = value;
    }
}

/// <summary>A small dialog window showing Content as text.</summary>
public class MessageBox : Window
{
    public MessageBox()
    {
        SizeToContent = SizeToContent.WidthAndHeight;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Owner = Application.Current?.MainWindow;
    }

    public Task<bool?> ShowDialogAsync()
    {
        if (Content is string text)
            Content = new TextBlock { Text = text, Margin = new Thickness(24), TextWrapping = TextWrapping.Wrap, MaxWidth = 480 };
        return Task.FromResult(ShowDialog());
    }
}

public enum WindowBackdropType { None, Mica }
