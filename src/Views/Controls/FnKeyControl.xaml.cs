/*
 * A key-hint control that shows a key name and its description in two text blocks. KeyName writes
 * straight into its text block and, as a plain property, cannot be a binding target. KeyInfo is a
 * dependency property whose change callback copies each new value into KeyInfoText. IsFirst only
 * stores a flag.
 */
using System.Windows;
using System.Windows.Controls;

namespace Milevan.Views.Controls;

/// <summary>
/// FnKeyControl.xaml에 대한 상호 작용 논리
/// </summary>
public partial class FnKeyControl : UserControl
{
    // 종속성 프로퍼티 정의
    public static readonly DependencyProperty KeyInfoProperty =
        DependencyProperty.Register("KeyInfo", typeof(string), typeof(FnKeyControl),
            new PropertyMetadata(string.Empty, OnKeyInfoChanged));

    public string KeyName
    {
        get => this.KeyNameText.Text;
        set => this.KeyNameText.Text = value;
    }

    private static void OnKeyInfoChanged(DependencyObject d,
                                         DependencyPropertyChangedEventArgs e)
    {
        var control = (FnKeyControl)d;
        control.KeyInfoText.Text = e.NewValue as string; // 안전한 형변환
    }

    private bool isFirst;

    // 종속성 프로퍼티 래퍼 (속성)
    public string KeyInfo
    {
        get => (string)GetValue(KeyInfoProperty);
        set => SetValue(KeyInfoProperty, value);
    }

    public bool IsFirst
    {
        get => this.isFirst;
        set
        {
            this.isFirst = value;
        }
    }

    public FnKeyControl()
    {
        this.InitializeComponent();
    }
}
