/*
 * Gauge that eases a progress bar toward Value and shows Value with a unit, ℃ by default. MinValue
 * and MaxValue (0 and 100 by default) map Value onto a 0 to 100 bar scale. A timer ticking about
 * 30 times per second moves the bar a tenth of the remaining distance each time. TitleContent is
 * pushed into TitleLabel by its change callback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Milevan.Views.Controls;

/// <summary>
/// ProgressBarControl.xaml에 대한 상호 작용 논리
/// </summary>
public partial class ProgressBarControl : UserControl
{
    // 의존 프로퍼티: Value
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(
            "Value",
            typeof(double),
            typeof(ProgressBarControl),
            new PropertyMetadata(0.0));

    public static readonly DependencyProperty MaxValueProperty =
        DependencyProperty.Register(
            "MaxValue",
            typeof(double),
            typeof(ProgressBarControl),
            new PropertyMetadata(100.0));

    public static readonly DependencyProperty MinValueProperty =
        DependencyProperty.Register(
            "MinValue",
            typeof(double),
            typeof(ProgressBarControl),
            new PropertyMetadata(0.0));

    // 의존 프로퍼티 등록: TitleContent
    public static readonly DependencyProperty TitleContentProperty =
        DependencyProperty.Register(
            "TitleContent",
            typeof(string),
            typeof(ProgressBarControl),
            new PropertyMetadata(string.Empty, OnTitleContentChanged));

    private DispatcherTimer _timer;

    /// <summary>
    /// Appended directly to the displayed number with no space, for example "63.5℃".
    /// </summary>
    public string unit = "℃";

    public string Unit
    {
        get => unit;
        set
        {
            unit = value;
        }
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set
        {
            // Only the upper bound is enforced, and only through this wrapper: a binding or a
            // direct SetValue stores the value unclamped, and lowering MaxValue later does not
            // re-clamp a stored value.
            double val = Math.Min(value, this.MaxValue);

            SetValue(ValueProperty, val);
        }
    }

    public double MaxValue
    {
        get => (double)GetValue(MaxValueProperty);
        set => SetValue(MaxValueProperty, value);
    }

    public double MinValue
    {
        get => (double)GetValue(MinValueProperty);
        set => SetValue(MinValueProperty, value);
    }

    // TitleContent 속성
    public string TitleContent
    {
        get => (string)GetValue(TitleContentProperty);
        set => SetValue(TitleContentProperty, value);
    }

    // 정적 콜백: TitleContent 변경 시 TitleLabel 내용 변경
    private static void OnTitleContentChanged(
        DependencyObject d,
        DependencyPropertyChangedEventArgs e)
    {
        // 사용자 컨트롤의 참조를 가져옵니다.
        var control = (ProgressBarControl)d;

        // 새로운 값으로 TitleLabel의 Content를 업데이트합니다.
        control.TitleLabel.Content = e.NewValue;
    }

    public ProgressBarControl()
    {
        this.InitializeComponent();

        // DispatcherTimer 객체 생성
        this._timer          = new DispatcherTimer();
        // 1000 / 30 gives about 33.3 ms, so about 30 ticks per second.
        this._timer.Interval = TimeSpan.FromMilliseconds(1000.0 / 30);
        this._timer.Tick    += this.Timer_Tick;
        this._timer.Start();
        // Ticks only while on screen, so a page that is left does not keep the control alive.
        this.Loaded   += (s, e) => this._timer.Start();
        this.Unloaded += (s, e) => this._timer.Stop();
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
        // Gap between the target bar position and the bar's current Value. Example with defaults:
        // Value 40 and the bar at 20 give 40 / 100 * 100 - 20 = 20. MaxValue equal to MinValue
        // divides by zero. The label, written at the end of each tick, shows the target Value
        // rounded to one decimal, not the eased bar.
        var uiVal = (Value - this.MinValue) / (this.MaxValue - this.MinValue) * 100.0 - this.Progress.Value;

        if (Math.Abs(uiVal) < 0.0)
        {
            this.Progress.Value = this.Progress.Value + uiVal;
        }
        else
        {
            // Moves a tenth of the gap: in the example the bar goes from 20 to 22, then to 23.8,
            // closing in on 40 ever more slowly.
            this.Progress.Value = this.Progress.Value + uiVal / 10.0;
        }

        // 라벨 텍스트 업데이트
        this.ValueLabel.Content = Math.Round(Value, 1) + Unit;
    }

    ~ProgressBarControl()
    {
        this._timer.Stop();
        this._timer.Tick -= this.Timer_Tick;
    }
}
