/*
 * Collects system helpers for the tray app. It runs shell commands, reads a one-line file, queries
 * device state through WMI, and switches devices on or off. HardwareSwitch reads a device's WMI
 * status and flips it through RunCLI. The configured virtual display is sent instead to
 * CheckVisualDisplay, which asks DisplayAudit whether the change may go ahead. A static timestamp
 * shared by all calls enforces at least one second between switches.
 */
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Windows;

namespace Milevan.Tools;

internal class MilevanTools
{
    public static string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// Starts at MinValue, so the first switch is never blocked by the one-second guard.
    /// </summary>
    private static DateTime switchTime = DateTime.MinValue;

    /// <summary>
    /// Runs in the background and returns at once. The command and tool\cmdcheck.bat are chained
    /// with '&amp;', so the script runs whatever the command's result.
    /// </summary>
    public static void SystemCommand(string cmd)
    {
        Task.Run(() =>
        {
            // 使用 CMD 运行批处理脚本并捕获输出
            string scriptPath = BaseDirectory + "tool\\cmdcheck.bat";
            using (Process process = Process.Start(new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = $"/c {cmd} &\"{scriptPath}\"",
                RedirectStandardOutput = true,
                RedirectStandardError = true,
                UseShellExecute = false,
                CreateNoWindow = true,
            }))
            {
                string output = process.StandardOutput.ReadToEnd();
                string errors = process.StandardError.ReadToEnd();
                process.WaitForExit();
                // Output ending in "...\r\n0\r\n" splits into [..., "0", ""], so the
                // second-to-last entry is the script's last printed line. That line must be an
                // integer or int.Parse throws.
                var infolist = output.Split(["\r\n"], StringSplitOptions.None);
                var isSuccessStr = infolist[infolist.Length - 2];
                ConsoleLogHelper.WriteLine("Output:" + isSuccessStr);
                int isSuccess = int.Parse(isSuccessStr);
            }
        });
    }

    /// <summary>
    /// Returns the first line of the file, or null when the file is missing or cannot be read.
    /// </summary>
    public static string ReadSysFs(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    return reader.ReadLine();
                }
            }
            else
            {
                return null;
            }
        }
        catch
        {
            return null;
        }
    }

    public static string GetHardwareStatus(string hardwareId)
    {
        try
        {
            // Backslashes are doubled and quotes escaped so the ID fits inside the WQL string
            // literal. For example, ROOT\DISPLAY\0000 is written as ROOT\\DISPLAY\\0000.
            using var searcher = new ManagementObjectSearcher(
                "SELECT Status FROM Win32_PnPEntity WHERE (PNPDeviceID = '" +
                hardwareId.Replace("\\", "\\\\").Replace("'", "\\'") + "')");

            // Returns the first matching device's non-null Status. An empty string means no match
            // or a query error, which HardwareSwitch treats as "not found".
            using var results = searcher.Get();
            foreach (ManagementObject obj in results)
            {
                if (obj["Status"] != null)
                {
                    return obj["Status"].ToString();
                }
            }
        }
        catch
        {
            return "";
        }
        return "";
    }

    public static void HardwareSwitch(string hardwareId)
    {
        ConsoleLogHelper.WriteLine(hardwareId ?? "");

        // Debounce: a second call within one second of the last switch is ignored.
        if ((DateTime.Now - switchTime).TotalSeconds < 1.0)
        {
            return;
        }

        if (string.Equals(hardwareId, Settings.MilevanSetting.VirtualDisplaHardwareId, StringComparison.OrdinalIgnoreCase))
        {
            switchTime = DateTime.Now;
            // Toggles the display by asking for it to be enabled when its status is anything other
            // than "OK".
            CheckVisualDisplay(GetHardwareStatus(hardwareId) != "OK");
            return;
        }

        try
        {
            // The timestamp is set before the lookup, so even a device that is not found starts
            // the one-second block.
            switchTime = DateTime.Now;
            string status = GetHardwareStatus(hardwareId);
            if (status == "")
            {
                ConsoleLogHelper.WriteLine("can not find " + hardwareId);
                return;
            }
            // "OK" is taken to mean enabled, so it gets disabled. Any other non-empty status gets
            // enabled.
            if (status == "OK")
            {
                ConsoleLogHelper.WriteLine("DisableDevice: " + hardwareId);
                RunCLI.DisableDevice(hardwareId);
            }
            else
            {
                ConsoleLogHelper.WriteLine("EnableDevice: " + hardwareId);
                RunCLI.EnableDevice(hardwareId);
            }
        }
        catch (Exception ex)
        {
            ConsoleLogHelper.WriteLine("An error occurred: " + ex.Message);
        }
    }
    public static void CheckVisualDisplay(bool? enable = null)
    {
        string targetHardwareId = Settings.MilevanSetting.VirtualDisplaHardwareId;
        // With no argument, the saved start-up preference decides the direction.
        bool shouldEnable = enable ?? Settings.MilevanSetting.IsOpenVirtualScreenWhenStart;
        DisplayDecision decision = DisplayAudit.Evaluate(targetHardwareId, shouldEnable);

        if (!decision.Allowed)
        {
            ConsoleLogHelper.WriteLine("virtual display: " + decision.Reason);
            return;
        }

        // The switch targets the instance ID that the decision returns, not the configured ID
        // string.
        string targetInstanceId = decision.Device.InstanceId;
        ConsoleLogHelper.WriteLine("virtual display: " + decision.Reason);

        if (shouldEnable)
        {
            ConsoleLogHelper.WriteLine("EnableDevice: " + targetInstanceId);
            RunCLI.EnableDevice(targetInstanceId);
            return;
        }

        ConsoleLogHelper.WriteLine("DisableDevice: " + targetInstanceId);
        RunCLI.DisableDevice(targetInstanceId);
    }

    public static int getMonitorCount()
    {
        // Only monitor entries that have a PNPDeviceID are counted, and each one is logged.
        ManagementObjectSearcher currentDesMoni = new ManagementObjectSearcher("SELECT * FROM Win32_DesktopMonitor");
        ManagementObjectCollection searchCol = currentDesMoni.Get();
        int monitorCount = 0;
        foreach (ManagementObject mObj in searchCol)
        {
            if (mObj["PNPDeviceID"] != null)
            {
                monitorCount++;
                ConsoleLogHelper.WriteLine("monitorId: " + mObj["PNPDeviceID"].ToString());
            }
        }
        ConsoleLogHelper.WriteLine("monitorCount: " + monitorCount.ToString());
        return monitorCount;
    }


    public static void OpenBluetoothWindow()
    {
        // Goes through SystemCommand, so cmdcheck.bat runs afterwards and its last output line is
        // parsed.
        MilevanTools.SystemCommand($"explorer.exe ms-settings:bluetooth");
    }

}
