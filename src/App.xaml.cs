using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using H.NotifyIcon;
using Milevan.Managers;
using Milevan.Settings;
using Milevan.Tools;
using Milevan.Views.Windows;

namespace Milevan;

/// <summary>
/// Interaction logic for App.xaml
/// </summary>
public partial class App : Application
{
    #region 字段与属性

    /// <summary>
    /// 已经初始化
    /// </summary>
    static bool _initialized;

    /// <summary>
    /// 托盘图标
    /// </summary>
    TaskbarIcon? notifyIcon;

    #endregion


    #region 事件处理
    /// <summary>
    /// 程序启动事件
    /// </summary>
    /// <param name="e">启动参数，包含命令行参数</param>
    protected override async void OnStartup(StartupEventArgs e)
    {
        ConsoleLogHelper.InitLog();
        RegisterCrashHandlers();
        SessionEnding += (_, args) =>
            ConsoleLogHelper.WriteLine($"app exit: Windows session ending ({args.ReasonSessionEnding})");
        ConsoleLogHelper.WriteLine($"app start: pid={Environment.ProcessId}, version={GetType().Assembly.GetName().Version}, " +
                                   $"user={Environment.UserName}, args=[{string.Join(" ", e.Args)}]");

        {
            // Offline diagnosis path: write the report, then exit without UI.
            if (e.Args.Any(arg => string.Equals(arg, "--diagnose-display", StringComparison.OrdinalIgnoreCase)))
            {
                try
                {
                    var report = DiagnoseReport.Build();
                    foreach (var line in report.Split('\n'))
                        ConsoleLogHelper.WriteLine("diagnose: " + line.TrimEnd());
                    var path = DiagnoseReport.Write(report);
                    ConsoleLogHelper.WriteLine("diagnose-display: report written to " + path);
                }
                catch (Exception ex)
                {
                    ConsoleLogHelper.WriteLine("diagnose-display failed: " + ex.Message);
                }
                Shutdown(0);
                return;
            }
        }

        //管道模式Main进程初始化
        ConsoleLogHelper.WriteLine("try to connect milevan App... ");
        if (PipeTool.ConnectServer())
        {
            ConsoleLogHelper.WriteLine("milevan is running");
            ConsoleLogHelper.WriteLine("Shutdown");
            //退出App
            Current.Shutdown();
        }
        else
        {
            ConsoleLogHelper.WriteLine("start milevan ");
            base.OnStartup(e);

            var win = new MainWindow();
            //设置UI最后加载页面
            MainWindow = win;

            //app 启动时
            ThemeService.Set((Wpf.Ui.Appearance.ApplicationTheme)Milevan.Properties.Settings.Default.currentTheme);

            if (e.Args.Length == 0)
                Views.Windows.MainWindow.ShowMilevan();

            // Awaited so a failure reaches the crash handlers at once.
            await Task.Run(() =>
            {
                Initialize(e);
            });
        }
    }

    /// <summary>
    /// Heavy, non-UI startup work (settings, OLS probing, managers, display audit).
    /// Runs off the UI thread so the window appears immediately.
    /// </summary>
    void Initialize(StartupEventArgs e)
    {
        // Set first, so an exit before the end of startup still cleans up.
        _initialized = true;
        PipeTool.StartServer();

        MilevanSetting.Initialize();
        if (MilevanSetting.Device == 0)
        {
            MessageBox.Show("This computer is not a Milevan device. Some features will be disabled.");
        }

        OlsControll.OlsInit();
        ConsoleLogHelper.WriteLine("milevan start");

        //初始化各Managers
        InitializeModels();

        #region 判断命令行，以便处理开机自启动时不显示主窗口
        var args = e.Args;
        var switchApplied = false;
        if (args.Length != 0)
        {
            // --virtual-display=on|off applies explicitly this launch.
            var switchValue = GetSwitchValue(args, "virtual-display");
            if (switchValue != null)
            {
                var desired = ParseVirtualDisplayFlag(switchValue);
                ConsoleLogHelper.WriteLine("virtual display: --virtual-display='" + switchValue + "' -> " +
                    (desired == null ? "use saved setting" : desired == true ? "enable" : "disable"));
                MilevanTools.CheckVisualDisplay(desired);
                switchApplied = true;
            }

            Milevan.Properties.Settings.Default.IsInted = true;
            Milevan.Properties.Settings.Default.Save();
        }

        // Without an explicit switch, the saved "start with app" setting decides at startup.
        if (!switchApplied && MilevanSetting.IsOpenVirtualScreenWhenStart)
        {
            ConsoleLogHelper.WriteLine("virtual display: enabling because 'start with app' is on");
            MilevanTools.CheckVisualDisplay(true);
        }
        #endregion

        DisplayAudit.LogDevices("startup");
    }

    /// <summary>
    /// 初始化各个Model
    /// </summary>
    void InitializeModels()
    {
        TrayManager.Initialize();

        //初始化WiFi direct
        WiFiDirectManager.Initialize();

        //初始化Performanc 依赖MilevanSetting
        PerformanceManager.Initialize();

        //注册键盘事件HOOK
        KeyBoardManager.Initialize();

        CombinationKeyManager.Initialize();

        FnKeysManager.Initialize();
    }

    /// <summary>
    /// Unhandled exceptions used to vanish silently (WPF swallow, async void
    /// black hole). Everything lands in the log and a crash file instead.
    /// </summary>
    void RegisterCrashHandlers()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            WriteCrashLog("AppDomain.UnhandledException", args.ExceptionObject as Exception);
        DispatcherUnhandledException += (_, args) =>
        {
            WriteCrashLog("DispatcherUnhandledException", args.Exception);
            args.Handled = false; // keep the original crash semantics
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            WriteCrashLog("TaskScheduler.UnobservedTaskException", args.Exception);
            args.SetObserved();
        };
    }

    static void WriteCrashLog(string source, Exception? exception)
    {
        try
        {
            var dir = Path.Combine(MilevanSetting.Root, "logs");
            Directory.CreateDirectory(dir);
            var file = Path.Combine(dir, $"crash-{DateTime.Now:yyyyMMdd-HHmmss}.txt");
            File.AppendAllText(file,
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {source}{Environment.NewLine}" +
                $"pid={Environment.ProcessId} version={typeof(App).Assembly.GetName().Version}{Environment.NewLine}" +
                (exception?.ToString() ?? "(no exception object)") + Environment.NewLine + Environment.NewLine);
        }
        catch
        {
            // logging must never throw
        }

        ConsoleLogHelper.WriteError($"{source}: {exception}");
    }

    /// <summary>
    /// App退出
    /// </summary>
    /// <param name="e"></param>
    protected override void OnExit(ExitEventArgs e)
    {
        ConsoleLogHelper.WriteLine($"app exit: pid={Environment.ProcessId}, code={e.ApplicationExitCode}, wifi={WiFiDirectManager.Status}");
        // Only clean up once startup began initializing. This method also
        // runs for a second instance or a diagnosis run, which never
        // initialized the managers.
        if (_initialized)
        {
            PipeTool.Free();
            ConsoleLogHelper.CloseConsole();
            WiFiDirectManager.Free();
            CombinationKeyManager.Free();
            FnKeysManager.Free();
            KeyBoardManager.Free();
            PerformanceManager.Free();
            OlsControll.SetFanSpeedAutoMilevan();
            OlsControll.LedOff(1);
            OlsControll.LedOff(2);
            OlsControll.OlsFree();
        }
        base.OnExit(e);
    }

    static string? GetSwitchValue(string[] args, string name)
    {
        var prefix = "--" + name + "=";
        foreach (var arg in args)
        {
            if (arg.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                return arg.Substring(prefix.Length);
            if (string.Equals(arg, "--" + name, StringComparison.OrdinalIgnoreCase))
                return string.Empty; // bare switch falls back to the saved setting
        }
        return null;
    }

    static bool? ParseVirtualDisplayFlag(string value)
    {
        switch (value.Trim().ToLowerInvariant())
        {
            case "on":
            case "true":
            case "enable":
            case "1":
                return true;
            case "off":
            case "false":
            case "disable":
            case "0":
                return false;
            default:
                return null; // unrecognized values fall back to the saved setting
        }
    }
    #endregion
}
