/*
 * Backs the performance pages. PerformanceManager writes the live readings and the mode into the
 * shared instance; the professional fan and power-limit values are read from and written to the
 * saved settings, which PerformanceManager saves. Each mode button runs a command that hands its
 * mode to PerformanceManager.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Milevan.Managers;

namespace Milevan.ViewModels.Pages
{
    public partial class PerformanceViewModel : ViewModel
    {
        private static PerformanceViewModel? instance;
        public static PerformanceViewModel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new PerformanceViewModel();
                }
                return instance;
            }
        }

        private PerformanceViewModel() { }

        private PowerMode _pm;
        public PowerMode pm
        {
            get => _pm;
            set => SetProperty(ref _pm, value);
        }

        [ObservableProperty]
        private int _fanSpeed;
        [ObservableProperty]
        private float _temperature;
        [ObservableProperty]
        private float _cpuPower;
        [ObservableProperty]
        private float _cpuUsage;
        [ObservableProperty]
        private float _gpuUsage;

        public int Fan1
        {
            get => Properties.Settings.Default.fan1;
            set { Properties.Settings.Default.fan1 = value; OnPropertyChanged(); }
        }

        public int Fan2
        {
            get => Properties.Settings.Default.fan2;
            set { Properties.Settings.Default.fan2 = value; OnPropertyChanged(); }
        }

        public int Fan3
        {
            get => Properties.Settings.Default.fan3;
            set { Properties.Settings.Default.fan3 = value; OnPropertyChanged(); }
        }

        public int Fan4
        {
            get => Properties.Settings.Default.fan4;
            set { Properties.Settings.Default.fan4 = value; OnPropertyChanged(); }
        }

        public int TdpPower
        {
            get => Properties.Settings.Default.tdp_power;
            set { Properties.Settings.Default.tdp_power = value; OnPropertyChanged(); }
        }

        public int TdpNoPower
        {
            get => Properties.Settings.Default.tdp_nopower;
            set { Properties.Settings.Default.tdp_nopower = value; OnPropertyChanged(); }
        }

        [RelayCommand]
        private void OnButtonSilentClicked()
        {
            PerformanceManager.pm = PowerMode.Silent;
        }

        [RelayCommand]
        private void OnButtonSmartClicked()
        {
            PerformanceManager.pm = PowerMode.Smart;
        }

        [RelayCommand]
        private void OnButtonPerformanceClicked()
        {
            PerformanceManager.pm = PowerMode.Professional;
        }
    }
}
