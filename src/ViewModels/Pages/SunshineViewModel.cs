/*
 * Backs the virtual display settings page, which has a toggle and an editable device id. The
 * toggle stores the start-up preference in MilevanSetting. It then switches the display on a
 * thread-pool task through MilevanTools.CheckVisualDisplay, so the click handler returns at once.
 * Editing the id changes only the local property. An Apply button is visible while that text
 * differs from the stored setting, and pressing it copies the text into MilevanSetting and hides
 * the button again.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Milevan.Settings;
using Milevan.Tools;
using Milevan.Views.Services;
using System.Windows;

namespace Milevan.ViewModels.Pages
{
    public partial class SunshineViewModel : ViewModel
    {
        /// <summary>
        /// Created on the first read of Instance and shared afterwards; the private constructor
        /// leaves Instance as the only way to get one.
        /// </summary>
        private static SunshineViewModel instance;
        public static SunshineViewModel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new SunshineViewModel();
                }
                return instance;
            }
        }

        [ObservableProperty]
        private bool _clicked = MilevanSetting.IsOpenVirtualScreenWhenStart;
        [ObservableProperty]
        private string _virtualDisplaHardwareId = MilevanSetting.VirtualDisplaHardwareId;
        [ObservableProperty]
        private Visibility _buttonApplyVisible = Visibility.Collapsed;


        private SunshineViewModel() { }

        [RelayCommand]
        private void OnToggleSwitchClicked()
        {
            MilevanSetting.IsOpenVirtualScreenWhenStart = Clicked;
            // Copied into a local so the background task uses the value from this click, not
            // whatever Clicked holds when the task actually runs.
            var enable = Clicked;
            //Virtual Screen
            _ = Task.Run(() => { MilevanTools.CheckVisualDisplay(enable); });
        }

        [RelayCommand]
        private void OnButtonApplyClicked()
        {
            MilevanSetting.VirtualDisplaHardwareId = VirtualDisplaHardwareId;
            CheckApplyVisible();
        }

        private void CheckApplyVisible()
        {
            if(MilevanSetting.VirtualDisplaHardwareId == VirtualDisplaHardwareId)
            {
                ButtonApplyVisible = Visibility.Collapsed;
            }
            else
            {
                ButtonApplyVisible = Visibility.Visible;
            }
        }

        partial void OnVirtualDisplaHardwareIdChanged(string oldValue, string newValue)
        {
            CheckApplyVisible();
        }
    }
}
