/*
 * Animated percentage gauge: a timer ticking about 30 times per second eases the Progress element
 * toward the Value dependency property and writes the rounded, eased percentage into
 * ProgressLabel.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;

namespace Milevan.Views.Controls;

/// <summary>
/// LoadControl.xaml에 대한 상호 작용 논리
/// </summary>
public partial class LoadControl : UserControl
{
    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register("Value", typeof(double), typeof(LoadControl));

    public string Title
    {
        get => this.TextTitle.Text;
        set => this.TextTitle.Text = value;
    }

    public double Value
    {
        get => (double)GetValue(ValueProperty);
        set => SetValue(ValueProperty, value);
    }

    private DispatcherTimer _timer;

    public LoadControl()
    {
        this.InitializeComponent();

        // DispatcherTimer 객체 생성
        this._timer          = new DispatcherTimer();
        this._timer.Interval = TimeSpan.FromMilliseconds(1000.0 / 30);
        this._timer.Tick    += this.Timer_Tick;
        this._timer.Start();
        // Ticks only while on screen, so a page that is left does not keep the control alive.
        this.Loaded   += (s, e) => this._timer.Start();
        this.Unloaded += (s, e) => this._timer.Stop();
    }

    /// <summary>
    /// Progress value that stands for 100 %: with 75, a full gauge is Progress.Progress = 75 and
    /// half is 37.5.
    /// </summary>
    public double maxProgress = 75.0;

    private void Timer_Tick(object sender, EventArgs e)
    {
        // Each tick turns the current Progress back into a percentage, then moves a tenth of the
        // remaining gap, snapping straight to Value once the gap is under 1. Example: Progress 30
        // gives 40 %; with Value 60 the gap is 20, so the new value is 42 %, Progress becomes 31.5
        // and the label reads "42%".
        var uiValue   = this.Progress.Progress / this.maxProgress * 100.0;
        var tmpValue  = Value - uiValue;
        double finalsVal;

        if (Math.Abs(tmpValue) < 1.0)
        {
            finalsVal = uiValue + tmpValue;
        }
        else
        {
            finalsVal = uiValue + tmpValue / 10.0;
        }

        this.Progress.Progress = finalsVal * this.maxProgress / 100.0;

        this.ProgressLabel.Text = Math.Round(finalsVal).ToString() + "%";
    }

    ~LoadControl()
    {
        this._timer.Stop();
        this._timer.Tick -= this.Timer_Tick;
    }
}
