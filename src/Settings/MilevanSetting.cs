/*
 * Holds settings for the whole app. Two properties read and write the persisted user settings and
 * save on every assignment. Static fields give the fan curve, power-limit presets and a fixed
 * touchpad ID. Initialize reads the motherboard's SMBIOS board data through LibreHardwareMonitor
 * and sets Device; until it runs, Device stays Other.
 */
using LibreHardwareMonitor.Hardware;
using Milevan.Properties;
using Milevan.Tools;

namespace Milevan.Settings;

internal class MilevanSetting
{
    public static string VirtualDisplaHardwareId
    {
        get
        {
            return Properties.Settings.Default.VirtualDisplaHardwareId;
        }
        set
        {
            Properties.Settings.Default.VirtualDisplaHardwareId = value;
            // Saves on every set, so each assignment is written to the user settings at once.
            Properties.Settings.Default.Save();
        }
    }
    public static bool IsOpenVirtualScreenWhenStart
    {
        get
        {
            return Properties.Settings.Default.IsOpenVirtualScreenWhenStart;
        }
        set
        {
            Properties.Settings.Default.IsOpenVirtualScreenWhenStart = value;
            Properties.Settings.Default.Save();
        }
    }

    /// <summary>
    /// Paired by index with AutoFanSpeed. For example, Temperatures[3] = 70 goes with
    /// AutoFanSpeed[3] = 80. Both arrays must keep the same length.
    /// </summary>
    public static int[] Temperatures = new int[6] { 0, 50, 60, 70, 80, 100 };
    public static int[] AutoFanSpeed = new int[6] { 30, 30, 50, 80, 100, 100 };
    public static int AutoTdpPower = 18;
    public static int AutoTdpNoPower = 12;


    public static int SilentFanSpeed = 35;
    public static int SilentTdpPower = 6;
    public static int SilentTdpNoPower = 6;

    public static int PerformanceMinTdp = 6;
    public static int PerformanceMaxTdpPowerOn = 30;
    public static int PerformanceMaxTdpPowerOff = 25;

    public enum DeviceType
    {
        Other = 0,
        Milevan_LL1 = 1
    }

    public static int TDPChangeStep = 1;

    public static string Root = AppDomain.CurrentDomain.BaseDirectory;

    public static DeviceType Device = DeviceType.Other;

    public static string TouchPadHardwareId = "HID\\PNP0C50&COL02\\4&16F1EAF4&0&0001";

    public static void Initialize()
    {
        CheckDeviceInfo();
    }

    private static void CheckDeviceInfo()
    {
        try
        {
            string ManufacturerName = "";
            string ProductName = "";
            Computer computer = new Computer
            {
                IsMotherboardEnabled = true
            };
            computer.Open();

            try
            {
                // If more than one motherboard entry appears, the last one's names win.
                foreach (IHardware hardwareItem in computer.Hardware)
                {
                    if (hardwareItem is LibreHardwareMonitor.Hardware.Motherboard.Motherboard motherboard)
                    {
                        ManufacturerName = motherboard.SMBios.Board.ManufacturerName;
                        ConsoleLogHelper.WriteLine("ManufacturerName: " + ManufacturerName);
                        ProductName = motherboard.SMBios.Board.ProductName;
                        ConsoleLogHelper.WriteLine("ProductName: " + ProductName);
                    }
                }
            }
            finally
            {
                computer.Close();
            }
            // Both names must match exactly. Otherwise Device keeps its current value, which is
            // Other on first run.
            if (ManufacturerName == "SU" && ProductName == "ARB33P")
            {
                Device = DeviceType.Milevan_LL1;
            }
        }
        catch (Exception ex)
        {
            // Errors are logged only, and Device is left unchanged.
            ConsoleLogHelper.WriteError(ex.Message);
        }

    }
}
