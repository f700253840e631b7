/*
 * Monitors CPU, AMD GPU and battery sensors through LibreHardwareMonitor and turns the readings
 * into fan duty and processor power-limit commands for the selected power mode. Initialize loads
 * the saved mode, builds the fan table and limits in CheckSetting, opens the sensor Computer, then
 * starts seven looping tasks. Each loop takes lockObject around its work, so sensor reads,
 * Computer recreation, fan writes and limit changes never overlap. Readings land in the shared
 * PerformanceViewModel, and the fan loop reads its temperature back from there. Several paths
 * raise _needChangeTdp so the tick loop reapplies the limit on its next pass, and Free clears
 * IsRuning to wind the loops down.
 */
using LibreHardwareMonitor.Hardware;
using Milevan.Settings;
using Milevan.Tools;
using Milevan.ViewModels;
using Milevan.ViewModels.Pages;
using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using Wpf.Ui;

namespace Milevan.Managers
{
    internal class PerformanceManager
    {
        /// <summary>
        /// Held around each loop iteration and by CheckSetting, so the fan table, limits and sensor
        /// Computer change only while no other loop is using them.
        /// </summary>
        static public object lockObject = new();
        /// <summary>
        /// Cleared only by Free; each loop checks it once per iteration, so a loop stops only after
        /// its current sleep ends, which is up to a minute for the collection loop.
        /// </summary>
        static public bool IsRuning = false;

        /// <summary>
        /// Set when the mode, power source, user limits or measured package power call for a new
        /// limit; TickThread applies it and clears it within about a second.
        /// </summary>
        static bool _needChangeTdp = false;
        /// <summary>
        /// Chooses which limit ChangeComputerTDP applies; it starts false, so the battery limit is
        /// used until the first battery reading says otherwise.
        /// </summary>
        static bool _isPowerConnected = false;

        /// <summary>
        /// Fan duty percentages per temperature band, indexed by _FanState; CheckSetting overwrites
        /// entries 0 to 4, or replaces the whole array in Smart mode, so index 5 keeps 100 until
        /// Smart mode first clones the defaults.
        /// </summary>
        static int[] _FanSpeeds = new int[] { 0, 40, 50, 60, 70, 100 };
        static int _TdpPower, _TdpNoPower;

        static int _FanState = 0;

        static PowerMode _pm;

        static PerformanceViewModel viewModel;

        /// <summary>
        /// Changing the mode saves it, rebuilds the fan table and limits, flags a limit change and
        /// updates the view model; setting the current mode again does nothing.
        /// </summary>
        static public PowerMode pm
        {
            set
            {
                if (value != pm)
                {
                    _pm = value;
                    Properties.Settings.Default.powerMode = (int)value;
                    Properties.Settings.Default.Save();
                    CheckSetting();
                    _needChangeTdp = true;
                    PerformanceViewModel.Instance.pm = value;
                }
            }
            get
            {
                return _pm;
            }
        }

        static public bool IsWiFiDirectExist { get; private set; }

        

        /// <summary>
        /// Must run before the loops use viewModel. The first Computer is opened here, outside the
        /// lock, because no loop has started yet, and the flag is set so the first tick applies the
        /// saved mode's limit.
        /// </summary>
        static public void Initialize()
        {
            ConsoleLogHelper.WriteLine("Initialize PerformanceManager");
            viewModel = PerformanceViewModel.Instance;

            IsWiFiDirectExist = false;

            _pm = (PowerMode)Properties.Settings.Default.powerMode;
            viewModel.pm = _pm;
            CheckSetting();

            _needChangeTdp = true;
            CreateHardwareComputer();

            RunTasks();
        }

        static void RunTasks()
        {
            IsRuning = true;
            
            // CreateHardwareComputerThread
            Task.Run(() => { CreateHardwareComputerThread(); });
            // UpdateHardwareDataThread
            Task.Run(() => { UpdateHardwareDataThread(); });
            // UpdateWiFiDirectStateThread
            Task.Run(() => { UpdateWiFiDirectStateThread(); });
            // UpdateFanSpeedThread
            Task.Run(() => { UpdateFanSpeedThread(); });
            // SetFanSpeedThread
            Task.Run(() => { SetFanSpeedThread(); });
            // TickThread
            Task.Run(() => { TickThread(); });
            // GCThread
            Task.Run(() => { GCThread(); });
        }
        
        /// <summary>
        /// Closes and reopens the sensor Computer every 30 seconds; the first recreation comes 30
        /// seconds after start because the sleep runs before it.
        /// </summary>
        static void CreateHardwareComputerThread()
        {
            while (IsRuning)
            {
                Thread.Sleep(30000);
                lock (lockObject)
                {
                    if (IsRuning)
                        CreateHardwareComputer();
                }
            }
        }

        static void UpdateHardwareDataThread()
        {
            while (IsRuning)
            {
                lock (lockObject)
                {
                    UpdateeHardwareData();
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Every 5 seconds, refreshes IsWiFiDirectExist and hands the result to WiFiDirectManager.
        /// </summary>
        static void UpdateWiFiDirectStateThread()
        {
            while (IsRuning)
            {
                lock (lockObject)
                {
                    CheckWiFiDirectExist();
                    WiFiDirectManager.CheckWiFiDirectExist(IsWiFiDirectExist);
                }
                Thread.Sleep(5000);
            }
        }

        static void UpdateFanSpeedThread()
        {
            while (IsRuning)
            {
                lock (lockObject)
                {
                    viewModel.FanSpeed = OlsControll.ReadFanSpeedMilevan();
                }
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Rewrites the fan duty every second from the current temperature; once IsRuning is
        /// cleared, the fan is handed back to automatic control after the loop's last sleep.
        /// </summary>
        static void SetFanSpeedThread()
        {
            while (IsRuning)
            {
                lock (lockObject)
                {
                    CheckComputerFanSpeed();
                }
                Thread.Sleep(1000);
            }

            OlsControll.SetFanSpeedAutoMilevan();
        }

        static void GCThread()
        {
            while (IsRuning)
            {
                lock (lockObject)
                {
                    GC.Collect();
                }
                Thread.Sleep(60000);
            }
        }

        /// <summary>
        /// Applies at most one limit change per second, however many times the flag was set in
        /// between.
        /// </summary>
        static void TickThread()
        {
            while (IsRuning)
            {
                lock (lockObject)
                {
                    if (_needChangeTdp)
                    {
                        ChangeComputerTDP();
                        _needChangeTdp = false;
                    }
                }
                Thread.Sleep(1000);
            }
        }

        static NetworkInterface[] networkInterfaces;
        /// <summary>
        /// True when any adapter's description contains "Wi-Fi Direct" and that adapter is up; the
        /// flag is reset first so it drops to false once no such adapter is up.
        /// </summary>
        static public void CheckWiFiDirectExist()
        {
            networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();
            IsWiFiDirectExist = false;
            foreach (NetworkInterface adapter in networkInterfaces)
            {
                if (adapter.Description.Contains("Wi-Fi Direct") && adapter.OperationalStatus == OperationalStatus.Up)
                {
                    IsWiFiDirectExist = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Sends either the plugged-in or the battery limit through RunCLI and logs whatever text
        /// it returns.
        /// </summary>
        static void ChangeComputerTDP()
        {
            if (_isPowerConnected)
                ConsoleLogHelper.WriteLine(RunCLI.setTDP(_TdpPower));
            else
                ConsoleLogHelper.WriteLine(RunCLI.setTDP(_TdpNoPower));
        }

        static double dfs, delta, dt;
        static int fs;
        static byte speedData;
        /// <summary>
        /// Smoothed fan duty in percent, carried between calls so the fan ramps toward its target
        /// instead of jumping.
        /// </summary>
        static double curFanSpeed = 0;
        static void CheckComputerFanSpeed()
        {
            if (viewModel == null)
                viewModel = PerformanceViewModel.Instance;

            // Seeded from the measured fan reading whenever the smoothed value is exactly zero;
            // for example, a reading of 3600 gives 3600 / 7200 * 50 = 25.
            if (curFanSpeed == 0)
            {
                curFanSpeed = (float)(viewModel.FanSpeed / 7200.0 * 50);
                curFanSpeed = Math.Round(curFanSpeed);
            }

            double spFanSpeed;

            // Picks the band: _FanState ends as the last index whose threshold is below the
            // temperature, so thresholds are expected in ascending order. If the first threshold
            // is already at or above the temperature, the loop breaks at once and _FanState stays
            // 0. The curve expects Temperatures to have no more entries than _FanSpeeds.
            _FanState = 0;
            for (int i = 0; i < MilevanSetting.Temperatures.Length; i++)
            {
                if (MilevanSetting.Temperatures[i] >= viewModel.Temperature)
                {
                    break;
                }

                _FanState = i;
            }

            spFanSpeed = _FanSpeeds[_FanState];

            // Interpolates linearly between this band's duty and the next band's duty. With
            // thresholds 40, 50, 60, 70 and a temperature of 65, _FanState is 2 and dt is (65 -
            // 60) / (70 - 60) = 0.5, so the default table gives 50 + 0.5 * (60 - 50) = 55. Equal
            // neighbouring thresholds leave dt at 0 to avoid dividing by zero, and the top band
            // gets its duty without interpolation.
            if (_FanState < MilevanSetting.Temperatures.Length - 1)
            {

                dt = 0;
                if (MilevanSetting.Temperatures[_FanState + 1] - MilevanSetting.Temperatures[_FanState] != 0)
                {
                    dt = (viewModel.Temperature - MilevanSetting.Temperatures[_FanState]) /
                                (MilevanSetting.Temperatures[_FanState + 1] - MilevanSetting.Temperatures[_FanState]);
                }
                dfs = dt * (_FanSpeeds[_FanState + 1] - _FanSpeeds[_FanState]);
                spFanSpeed += dfs;
            }

            spFanSpeed = Math.Round(spFanSpeed);

            delta = spFanSpeed - curFanSpeed;

            // Steps under 1 are taken whole and larger ones a fifth at a time: moving from 40
            // toward 55, the next value is 43, then 45.4, and so on.
            if (Math.Abs(delta) < 1)
            {
                curFanSpeed += delta;
            }
            else
            {
                curFanSpeed += delta / 5;
            }

            // Truncated and clamped to the range 0 to 100 before scaling.
            fs = (int)curFanSpeed;
            fs = Math.Min(fs, 100);
            fs = Math.Max(fs, 0);
            
            // Integer scaling of 0 to 100 onto 0 to 184; for example, 55 * 184 / 100 = 101, and
            // 100 gives 184.
            speedData = (byte)(fs * 184 / 100);

            OlsControll.SetFanSpeedMilevan(speedData);
        }

        /// <summary>
        /// Builds _FanSpeeds and both limits from the current mode. Smart copies the stored
        /// defaults. Professional takes the user's four fan values, with entry 0 no higher than
        /// Fan1 or the default idle duty. Silent uses one duty for entries 0 to 4. Entries 2 to 4
        /// are then raised to at least their predecessor so the curve never falls as temperature
        /// rises; for example, 45, 40 at indexes 1 and 2 become 45, 45.
        /// </summary>
        static void CheckSetting()
        {
            lock (lockObject)
            {
                switch (_pm)
                {
                    case PowerMode.Smart:
                        _FanSpeeds = (int[])MilevanSetting.AutoFanSpeed.Clone();
                        _TdpPower = MilevanSetting.AutoTdpPower;
                        _TdpNoPower = MilevanSetting.AutoTdpNoPower;
                        break;
                    case PowerMode.Professional:
                        _FanSpeeds[0] = Math.Min(viewModel.Fan1, MilevanSetting.AutoFanSpeed[0]);
                        _FanSpeeds[1] = viewModel.Fan1;
                        _FanSpeeds[2] = viewModel.Fan2;
                        _FanSpeeds[3] = viewModel.Fan3;
                        _FanSpeeds[4] = viewModel.Fan4;
                        _TdpPower = viewModel.TdpPower;
                        _TdpNoPower = viewModel.TdpNoPower;
                        break;
                    case PowerMode.Silent:
                        _FanSpeeds[0] = MilevanSetting.SilentFanSpeed;
                        _FanSpeeds[1] = MilevanSetting.SilentFanSpeed;
                        _FanSpeeds[2] = MilevanSetting.SilentFanSpeed;
                        _FanSpeeds[3] = MilevanSetting.SilentFanSpeed;
                        _FanSpeeds[4] = MilevanSetting.SilentFanSpeed;
                        _TdpPower = MilevanSetting.SilentTdpPower;
                        _TdpNoPower = MilevanSetting.SilentTdpNoPower;
                        break;
                }

                _FanSpeeds[2] = Math.Max(_FanSpeeds[1], _FanSpeeds[2]);
                _FanSpeeds[3] = Math.Max(_FanSpeeds[2], _FanSpeeds[3]);
                _FanSpeeds[4] = Math.Max(_FanSpeeds[3], _FanSpeeds[4]);

                ConsoleLogHelper.WriteLine($"{pm}:[" +
                    $"{_FanSpeeds[0]}," +
                    $"{_FanSpeeds[1]}," +
                    $"{_FanSpeeds[2]}," +
                    $"{_FanSpeeds[3]}," +
                    $"{_FanSpeeds[4]}]");
            }
        }

        /// <summary>
        /// Stores the user's values in the view model and saved settings, then rebuilds the table.
        /// The limit is reapplied only when Professional mode is active, since only that mode reads
        /// these values.
        /// </summary>
        static public void ChangeSettingValues(
            int tdpPower, int tdpNoPower, int fan1, int fan2, int fan3, int fan4)
        {
            if (viewModel == null)
                viewModel = PerformanceViewModel.Instance;

            viewModel.Fan1 = fan1;
            viewModel.Fan2 = fan2;
            viewModel.Fan3 = fan3;
            viewModel.Fan4 = fan4;
            viewModel.TdpPower = tdpPower;
            viewModel.TdpNoPower = tdpNoPower;
            Properties.Settings.Default.Save();

            CheckSetting();

            if (_pm == PowerMode.Professional)
            {
                _needChangeTdp = true;
            }
        }

        /// <summary>
        /// Resets the Professional values to the Smart defaults and always flags a limit change,
        /// whatever the current mode.
        /// </summary>
        static public void RecoverSettingValuesToDefault()
        {
            if (viewModel == null)
                viewModel = PerformanceViewModel.Instance;

            viewModel.Fan1 = MilevanSetting.AutoFanSpeed[1];
            viewModel.Fan2 = MilevanSetting.AutoFanSpeed[2];
            viewModel.Fan3 = MilevanSetting.AutoFanSpeed[3];
            viewModel.Fan4 = MilevanSetting.AutoFanSpeed[4];
            viewModel.TdpPower = MilevanSetting.AutoTdpPower;
            viewModel.TdpNoPower = MilevanSetting.AutoTdpNoPower;
            Properties.Settings.Default.Save();

            CheckSetting();
            _needChangeTdp = true;
        }

        static Computer computer;
        static UpdateVisitor visitor = new UpdateVisitor();
        /// <summary>
        /// Closes any previous Computer before opening a new one with CPU, GPU and battery sensors
        /// enabled.
        /// </summary>
        static void CreateHardwareComputer()
        {
            if (computer is not null)
            {
                computer.Close();
                computer = null;
            }
            computer = new Computer
            {
                IsCpuEnabled = true,
                IsGpuEnabled = true,
                IsBatteryEnabled = true
            };
            computer.Open();
        }

        /// <summary>
        /// Updates every sensor, then copies selected readings into the view model; other hardware
        /// types are ignored, and nothing happens until a Computer exists.
        /// </summary>
        static void UpdateeHardwareData()
        {
            if (viewModel == null)
                viewModel = PerformanceViewModel.Instance;

            if (computer is not null)
            {
                computer.Accept(new UpdateVisitor());

                foreach (var hardware in computer.Hardware)
                {
                    switch (hardware.HardwareType)
                    {
                        case HardwareType.GpuAmd:
                            foreach (var sensor in hardware.Sensors)
                            {
                                // Only the load sensor named "D3D 3D" is read, and the first one
                                // with a value wins.
                                if (sensor.SensorType == SensorType.Load &&
                                    sensor.Value != null && sensor.Name == "D3D 3D")
                                {
                                    viewModel.GpuUsage = (float)Math.Round((double)sensor.Value, 1);
                                    break;
                                }
                            }
                            break;
                        case HardwareType.Cpu:
                            {
                                foreach (var sensor in hardware.Sensors)
                                {
                                    // CpuPower
                                    if (viewModel == null)
                                        viewModel = PerformanceViewModel.Instance;

                                    if (sensor.SensorType == SensorType.Power &&
                                        sensor.Value != null && sensor.Name == "Package")
                                    {
                                        viewModel.CpuPower = (float)Math.Round((double)sensor.Value, 1);
                                        // Package power more than 2 W above the limit of the
                                        // power source in use flags a reapply.
                                        if (viewModel.CpuPower > (_isPowerConnected ? _TdpPower : _TdpNoPower) + 2)
                                        {
                                            _needChangeTdp = true;
                                        }
                                    }

                                    // CpuUsage
                                    if (sensor.SensorType == SensorType.Load &&
                                        sensor.Value != null && sensor.Name == "CPU Total")
                                    {
                                        viewModel.CpuUsage = (float)Math.Round((double)sensor.Value, 1);
                                    }

                                    // Temperature
                                    if (sensor.SensorType == SensorType.Temperature &&
                                        sensor.Value != null)
                                    {
                                        // Every CPU temperature sensor with a value overwrites the
                                        // previous one, so the last one listed is what the fan
                                        // curve uses.
                                        viewModel.Temperature = (float)Math.Round((double)sensor.Value, 1);
                                    }
                                }
                            }
                            break;
                        case HardwareType.Battery:
                            {
                                // Defaults to true, so with no readable "Discharge Current" sensor
                                // the device counts as plugged in. A current at or below zero also
                                // counts as plugged in, and the last matching sensor decides.
                                bool isDisConnected = true;
                                foreach (var sensor in hardware.Sensors)
                                {
                                    if (sensor != null && sensor.Value != null && sensor.Name.Contains("Discharge Current"))
                                    {
                                        isDisConnected = (double)sensor.Value <= 0;
                                    }
                                }

                                // Flags a limit change only when the power source switches.
                                if (_isPowerConnected != isDisConnected)
                                {
                                    _isPowerConnected = isDisConnected;
                                    _needChangeTdp = true;
                                }
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Waits half a second for the loops to notice the cleared flag, then closes the sensor
        /// Computer under the lock; loops that are still sleeping finish later.
        /// </summary>
        static public void Free()
        {
            IsRuning = false;
            Thread.Sleep(500);
            lock (lockObject)
            {
                if (computer is not null)
                {
                    computer.Close();
                }
            }
        }

    }
}
