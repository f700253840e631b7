/*
 * Backs the Wi-Fi Direct hotspot page, which has a toggle plus SSID and password fields. Turning
 * the toggle on goes through the same path as Apply: that path checks the fields, copies them into
 * WiFiDirectManager and restarts it. Turning the toggle off stops the manager. After every field
 * edit and every toggle or apply, CheckButtonApply decides the Apply button's visibility. It shows
 * the button only while the toggle is on and a field differs from the manager's current value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Milevan.Managers;
using Milevan.Settings;
using Milevan.Tools;
using Milevan.Views.Services;
using System.Windows;

namespace Milevan.ViewModels.Pages
{
    public partial class WiFiDirectViewModel : ViewModel
    {
        private static WiFiDirectViewModel instance;
        public static WiFiDirectViewModel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new WiFiDirectViewModel();
                }
                return instance;
            }
        }

        private WiFiDirectViewModel()
        {
            _sSID = WiFiDirectManager.SSID;
            _pASS = WiFiDirectManager.PASS;
            _clicked = WiFiDirectManager.Status != WiFiSatusType.Stopped;
        }

        [ObservableProperty]
        private bool _clicked;
        [ObservableProperty]
        private string _sSID = "";
        [ObservableProperty]
        private string _pASS = "";
        [ObservableProperty]
        private Visibility _buttonApplyVisible;
        private void CheckButtonApply()
        {
            // With the toggle off both flags are false, so the button stays collapsed however much
            // the fields differ from the manager.
            bool ssid = WiFiDirectManager.SSID != SSID && Clicked;
            bool pass = WiFiDirectManager.PASS != PASS && Clicked;

            if (ssid || pass)
            {
                ButtonApplyVisible = Visibility.Visible;
            }
            else
            {
                ButtonApplyVisible = Visibility.Collapsed;
            }
        }

        partial void OnSSIDChanged(string oldValue, string newValue)
        {
            CheckButtonApply();
        }

        partial void OnPASSChanged(string oldValue, string newValue)
        {
            CheckButtonApply();
        }

        [RelayCommand]
        private void OnToggleSwitchClicked()
        {
            if (Clicked)
            {
                OnButtonApplyClicked();
            }
            else 
            { 
                WiFiDirectManager.Stop();
            }

            CheckButtonApply();
        }

        [RelayCommand]
        private void OnButtonApplyClicked()
        {
            // Validation failures return before anything reaches the manager, so a rejected value
            // leaves the previous SSID and password in place; for example a seven-character
            // password shows only the length warning.
            if (SSID == "" || PASS == "")
            {
                MilevanService.ShowWarning(LanguageManager.Find("Warning_NullSSIDandPass"));
                return;
            }

            if (PASS.Length < 8)
            {
                MilevanService.ShowWarning(LanguageManager.Find("Warning_PassLangth"));
                return;
            }

            WiFiDirectManager.SSID = SSID;
            WiFiDirectManager.PASS = PASS;

            WiFiDirectManager.Restart();

            CheckButtonApply();
        }
    }
}
