using Milevan.Managers;
using Milevan.Settings;
using Milevan.ViewModels.Pages;
using Xunit;
using AppSettings = Milevan.Properties.Settings;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Milevan.Tests;

/// <summary>
/// Starts PerformanceManager once, as App does, over a sensor file read by the sensor stand-in,
/// the LibMilevan stand-in for the fan and the ryzenadj stand-in for the power limits.
/// </summary>
public sealed class PerformanceFixture : IDisposable
{
    public static readonly string RyzenadjLog = Path.Combine(AppContext.BaseDirectory, "tool", "amd", "ryzenadj.log");
    static readonly string SensorFile = Path.Combine(AppContext.BaseDirectory, "sensors.txt");
    static readonly string[] Sensors =
    {
        "Cpu,Power,Package,10.46",
        "Cpu,Load,CPU Total,37.3",
        "Cpu,Temperature,Core,40",
        "Cpu,Temperature,Tctl,65",
        "GpuAmd,Load,GPU Core,99",
        "GpuAmd,Load,D3D 3D,12.3",
        "Battery,Current,Discharge Current,0",
    };

    /// <summary>Writes the sensors, with each given line replacing the one of the same name.</summary>
    public static void WriteSensors(params string[] changes)
    {
        var temporary = SensorFile + ".tmp";
        File.WriteAllLines(temporary, Sensors.Select(line =>
            changes.FirstOrDefault(change => change.Split(',')[2] == line.Split(',')[2]) ?? line));
        File.Move(temporary, SensorFile, true);
    }

    public PerformanceFixture()
    {
        AppSettings.Default.Reset();
        WriteSensors();
        Environment.SetEnvironmentVariable("LHM_SENSOR_FILE", SensorFile);
        File.Delete(RyzenadjLog);
        PerformanceManager.Initialize();
    }

    public void Dispose() => PerformanceManager.Free();
}

public class PerformanceTests : IClassFixture<PerformanceFixture>
{
    readonly PerformanceViewModel viewModel = PerformanceViewModel.Instance;

    static string Limit(int watts) => $"--stapm-limit={watts}000 --fast-limit={watts}000 --slow-limit={watts}000";

    static string LastLimit() =>
        File.Exists(PerformanceFixture.RyzenadjLog) ? File.ReadLines(PerformanceFixture.RyzenadjLog).LastOrDefault() ?? "" : "";

    /// <summary>The fan speed the LibMilevan stand-in reports for a duty of 0 to 184.</summary>
    static int Rpm(int duty) => duty * 7200 / 184;

    static void WaitFor(Func<bool> condition, int seconds = 60)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(100);
        }
    }

    [Fact]
    public void ModeButtonSavesTheModeAndAppliesItsPowerLimit()
    {
        viewModel.ButtonSilentClickedCommand.Execute(null);
        Assert.Equal(PowerMode.Silent, viewModel.pm);
        AppSettings.Default.Reload();
        Assert.Equal((int)PowerMode.Silent, AppSettings.Default.powerMode);
        // The battery reports no discharge, so the plugged-in limit applies.
        WaitFor(() => LastLimit() == Limit(MilevanSetting.SilentTdpPower));

        viewModel.ButtonSmartClickedCommand.Execute(null);
        AppSettings.Default.Reload();
        Assert.Equal((int)PowerMode.Smart, AppSettings.Default.powerMode);
        WaitFor(() => LastLimit() == Limit(MilevanSetting.AutoTdpPower));
    }

    [Fact]
    public void TemperatureDrivesTheFanDutyAlongTheCurve()
    {
        viewModel.ButtonSmartClickedCommand.Execute(null);
        // 65 degrees lies halfway between the 60 and 70 degree bands (50 % and 80 %): 65 % duty.
        WaitFor(() => OlsControll.ReadFanSpeedMilevan() == Rpm(65 * 184 / 100));
        WaitFor(() => viewModel.FanSpeed == Rpm(65 * 184 / 100), 5);

        // At or below the first threshold (0 degrees) the lowest band's 30 % applies, also after
        // a higher band.
        try
        {
            PerformanceFixture.WriteSensors("Cpu,Temperature,Tctl,0");
            WaitFor(() => OlsControll.ReadFanSpeedMilevan() == Rpm(30 * 184 / 100));
        }
        finally
        {
            PerformanceFixture.WriteSensors();
        }
    }

    [Fact]
    public void ProfessionalValuesAreSavedUsedAndResetToDefaults()
    {
        viewModel.ButtonPerformanceClickedCommand.Execute(null);
        PerformanceManager.ChangeSettingValues(20, 10, 40, 50, 70, 90);
        AppSettings.Default.Reload();
        Assert.Equal(new[] { 20, 10, 40, 50, 70, 90 }, new[] { AppSettings.Default.tdp_power,
            AppSettings.Default.tdp_nopower, AppSettings.Default.fan1, AppSettings.Default.fan2,
            AppSettings.Default.fan3, AppSettings.Default.fan4 });
        WaitFor(() => LastLimit() == Limit(20));
        // Halfway between Fan2 (50 %) and Fan3 (70 %).
        WaitFor(() => OlsControll.ReadFanSpeedMilevan() == Rpm(60 * 184 / 100));

        PerformanceManager.RecoverSettingValuesToDefault();
        AppSettings.Default.Reload();
        Assert.Equal(new[] { 18, 12, 30, 50, 80, 100 }, new[] { viewModel.TdpPower, viewModel.TdpNoPower,
            viewModel.Fan1, viewModel.Fan2, viewModel.Fan3, viewModel.Fan4 });
        WaitFor(() => LastLimit() == Limit(MilevanSetting.AutoTdpPower));
    }

    [Fact]
    public void SensorReadingsLandInTheViewModel()
    {
        // Only the package power, the "CPU Total" load, the "D3D 3D" GPU load and the last CPU
        // temperature are taken, rounded to one decimal.
        WaitFor(() => viewModel.CpuPower == 10.5f && viewModel.CpuUsage == 37.3f &&
                      viewModel.GpuUsage == 12.3f && viewModel.Temperature == 65f, 10);
    }
}

public class DeviceDetectionTests
{
    [Fact]
    public void OnlyTheMilevanBoardIsDetected()
    {
        var previous = Environment.GetEnvironmentVariable("LHM_SENSOR_FILE");
        var board = Path.Combine(AppContext.BaseDirectory, "board.txt");
        Environment.SetEnvironmentVariable("LHM_SENSOR_FILE", board);
        try
        {
            File.WriteAllText(board, "Motherboard,SU,ARB34P");
            MilevanSetting.Initialize();
            Assert.Equal(MilevanSetting.DeviceType.Other, MilevanSetting.Device);

            File.WriteAllText(board, "Motherboard,SU,ARB33P");
            MilevanSetting.Initialize();
            Assert.Equal(MilevanSetting.DeviceType.Milevan_LL1, MilevanSetting.Device);
        }
        finally
        {
            Environment.SetEnvironmentVariable("LHM_SENSOR_FILE", previous);
        }
    }
}
