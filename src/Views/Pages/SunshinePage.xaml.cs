/*
 * Sets up and opens a local Sunshine streaming server from this page. On load,
 * RefreshStreamingState looks for sunshine.exe under the install folder and shows either the
 * install card or the Sunshine and virtual display cards. Installing runs a PowerShell script over
 * a zip payload, refreshes the cards and then calls EnsureSunshineRunningAsync, which is also the
 * first step of the open button. That method starts the Windows service with sc.exe and polls the
 * HTTPS web console until it answers. Only when it returns no message is the console opened in the
 * default browser; otherwise the message is shown in a warning box.
 */
using Milevan.Tools;
using Milevan.ViewModels.Pages;
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Wpf.Ui.Controls;
using ContentControl = System.Windows.Controls.ContentControl;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextBox = Wpf.Ui.Controls.TextBox;

namespace Milevan.Views.Pages;

///<summary>
///SunshinePage.xaml에 대한 상호 작용 논리
///</summary>
public partial class SunshinePage : Page
{
    private readonly SunshineViewModel         viewModel;
    /// <summary>
    /// Root folder for every path on this page: the payload zip, tool\stream-install.ps1,
    /// sunshine\sunshine.exe and the Sunshine log all resolve under it.
    /// </summary>
    private readonly string                    installDir = MilevanTools.BaseDirectory;
    /// <summary>
    /// Set by RefreshStreamingState from the presence of sunshine.exe, and decides which cards are
    /// visible.
    /// </summary>
    private          bool                      streamingInstalled;

    private const string PayloadName   = "stream-payload.zip";
    private const string InstallerScript = "stream-install.ps1";
    private const string SunshineUrl   = "https://localhost:47990/";
    private const string ServiceName   = "SunshineService";

    public SunshinePage()
    {
        // InitializeComponent must run first, because RefreshStreamingState sets the visibility of
        // the named cards it creates.
        this.InitializeComponent();
        this.viewModel  = SunshineViewModel.Instance;
        this.DataContext = this.viewModel;
        this.RefreshStreamingState();
    }

    private void RefreshStreamingState()
    {
        // Install state is judged only by the executable on disk, not by whether the service
        // exists; a missing service is reported later through the 1060 exit code.
        streamingInstalled = File.Exists(Path.Combine(this.installDir, "sunshine", "sunshine.exe"));

        InstallStreamingCard.Visibility = streamingInstalled ? Visibility.Collapsed : Visibility.Visible;

        var managed = streamingInstalled ? Visibility.Visible : Visibility.Collapsed;
        SunshineCard.Visibility       = managed;
        VirtualDisplayCard.Visibility = managed;

        // Clicked is true only when a virtual display id is found and its hardware status string
        // is exactly "OK"; a null id leaves it false without querying the status.
        var displayId = DisplayAudit.ResolveVirtualDisplayId();
        viewModel.Clicked = displayId != null && MilevanTools.GetHardwareStatus(displayId) == "OK";
    }

    private async void ButtonOpenSunshine_Click(object sender, RoutedEventArgs e)
    {
        await this.OpenSunshineAsync();
    }

    private async Task OpenSunshineAsync()
    {
        var failure = await this.EnsureSunshineRunningAsync();
        if (failure is not null)
        {
            MessageBox.Show(failure, "Sunshine", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }

        OpenSunshineWebUi();
    }

    // Starts the SunshineService and waits until its local web UI answers.
    // Returns null once Sunshine is reachable, otherwise a user-facing message.
    private async Task<string?> EnsureSunshineRunningAsync()
    {
        // Start the service.
        var start = await RunAsync("sc.exe", "start", ServiceName);

        // sc.exe exit code 1060 is the Windows code for a service that does not exist, so polling
        // is skipped and the user is sent back to install.
        if (start.ExitCode == 1060)
        {
            return "The Sunshine service is not installed. Install remote streaming again from this page or run the JalvaDex installer.";
        }

        // Polling happens before the exit code is judged, so a service that was already running
        // (1056), or one that reports a failure yet still answers, counts as success.
        if (await WaitForSunshineAsync(TimeSpan.FromSeconds(30)))
        {
            return null;
        }

        // Reached only after 30 seconds without an answer; any other non-zero code is blamed on
        // the start, and the last 1500 characters of the combined sc.exe output are attached.
        if (start.ExitCode != 0 && start.ExitCode != 1056) // 1056 = already running
        {
            return $"The Sunshine service could not be started (exit code {start.ExitCode}).\r\n\r\n{Tail(start.Output)}";
        }

        // With exit code 0 or 1056 the service did start, so the fault is placed on the web
        // console and the user is pointed at its log file.
        return $"Sunshine is running but its web UI is not answering on localhost:47990.\r\n\r\nCheck the log at {Path.Combine(this.installDir, "sunshine", "config", "sunshine.log")}.";
    }

    private static async Task<bool> WaitForSunshineAsync(TimeSpan timeout)
    {
        // The web UI uses a self-signed localhost certificate; it is accepted for loopback only, as we only probe liveness.
        using var handler = new HttpClientHandler { ServerCertificateCustomValidationCallback = static (request, _, _, _) => request.RequestUri is { IsLoopback: true } };
        // Each request gives up after 3 seconds, so one attempt plus the 500 ms pause takes at
        // most about 3.5 seconds.
        using var client  = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(3) };

        // The deadline is tested only before each attempt, so with a 30-second timeout the loop
        // can end about 3.5 seconds late: an attempt started at 29.9 s may run its full 3 s and
        // pause before the check fails.
        var deadline = DateTime.UtcNow + timeout;
        while (DateTime.UtcNow < deadline)
        {
            try
            {
                using var response = await client.GetAsync(SunshineUrl);
                return true; // Any HTTP answer (including an auth challenge) means Sunshine is up.
            }
            catch
            {
                // Connection refusals, request timeouts and TLS failures all throw and are retried
                // after a half-second pause until the deadline.
                await Task.Delay(500);
            }
        }

        return false;
    }

    /// <summary>
    /// Runs a console tool hidden and returns its exit code together with stdout followed by stderr
    /// as one string.
    /// </summary>
    private static async Task<(int ExitCode, string Output)> RunAsync(string fileName, params string[] arguments)
    {
        var start = new ProcessStartInfo(fileName)
        {
            UseShellExecute        = false,
            CreateNoWindow         = true,
            RedirectStandardOutput = true,
            RedirectStandardError  = true
        };

        foreach (var argument in arguments)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)!;
        // Both pipes are read while the process runs; waiting for exit first could stall the child
        // once a full pipe buffer blocks its writes.
        var outputTask = process.StandardOutput.ReadToEndAsync();
        var errorTask = process.StandardError.ReadToEndAsync();
        await process.WaitForExitAsync();

        var exitCode = process.ExitCode;
        var output   = await outputTask;
        var error    = await errorTask;

        return (exitCode, output + error);
    }

    private static void OpenSunshineWebUi()
    {
        try
        {
            // With UseShellExecute the URL is handed to the shell, which opens it in the default
            // browser.
            Process.Start(new ProcessStartInfo(SunshineUrl) { UseShellExecute = true });
        }
        catch (Exception exception)
        {
            MessageBox.Show($"The Sunshine web interface could not be opened in your browser.\r\n\r\n{exception.Message}",
                            "Sunshine",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
        }
    }

    private async void ButtonInstallStreaming_Click(object sender, RoutedEventArgs e)
    {
        // The payload sits in the install folder and the script in its tool subfolder; both must
        // exist before anything is changed, and this early return leaves the button untouched.
        var payloadPath   = Path.Combine(this.installDir, PayloadName);
        var installScript = Path.Combine(this.installDir, "tool", InstallerScript);

        if (!File.Exists(payloadPath) || !File.Exists(installScript))
        {
            MessageBox.Show("The streaming payload is missing from the installation folder. Run the JalvaDex installer again to restore it.",
                            "Remote streaming",
                            MessageBoxButton.OK,
                            MessageBoxImage.Warning);
            return;
        }

        // The button stays disabled for the whole install so a second click cannot start another
        // script run; the finally block restores it, even after the return on a failed exit code.
        this.ButtonInstallStreaming.IsEnabled = false;
        this.ButtonInstallStreaming.Content   = "Installing...";

        try
        {
            var start = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute        = false,
                CreateNoWindow         = true,
                RedirectStandardOutput = true,
                RedirectStandardError  = true,
                WorkingDirectory       = this.installDir
            };

            // -NoProfile skips the user's PowerShell profile and -ExecutionPolicy Bypass lets the
            // script run whatever the configured policy is; each value goes in as its own
            // ArgumentList entry, so paths with spaces are quoted for the command line.
            start.ArgumentList.Add("-NoProfile");
            start.ArgumentList.Add("-ExecutionPolicy");
            start.ArgumentList.Add("Bypass");
            start.ArgumentList.Add("-File");
            start.ArgumentList.Add(installScript);
            start.ArgumentList.Add("-Payload");
            start.ArgumentList.Add(payloadPath);
            start.ArgumentList.Add("-InstallDir");
            start.ArgumentList.Add(this.installDir.TrimEnd('\\'));

            using var process = Process.Start(start)!;
            var outputTask = process.StandardOutput.ReadToEndAsync();
            var errorTask  = process.StandardError.ReadToEndAsync();
            await process.WaitForExitAsync();

            var output = await outputTask;
            var error  = await errorTask;

            if (process.ExitCode != 0)
            {
                // stderr is preferred as the detail; stdout is shown only when stderr is empty or
                // whitespace.
                var detail = string.IsNullOrWhiteSpace(error) ? output : error;
                MessageBox.Show($"Remote streaming could not be installed (exit code {process.ExitCode}).\r\n\r\n{Tail(detail)}",
                                "Remote streaming",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                return;
            }

            // Refreshing first swaps the install card for the Sunshine cards, even if the service
            // then fails to answer.
            this.RefreshStreamingState();

            var openFailure = await this.EnsureSunshineRunningAsync();

            if (openFailure is null)
            {
                MessageBox.Show("Remote streaming is installed. The virtual display is enabled and the Sunshine service starts with Windows.\r\n\r\nThe Sunshine web UI opens in your browser now. The first time, accept the certificate warning for localhost and create your own username and password.",
                                "Remote streaming",
                                MessageBoxButton.OK,
                                MessageBoxImage.Information);
                OpenSunshineWebUi();
            }
            else
            {
                MessageBox.Show($"Remote streaming is installed, but its web UI is not reachable yet.\r\n\r\n{openFailure}",
                                "Remote streaming",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
            }
        }
        catch (Exception exception)
        {
            MessageBox.Show($"Remote streaming could not be installed.\r\n\r\n{exception.Message}",
                            "Remote streaming",
                            MessageBoxButton.OK,
                            MessageBoxImage.Error);
        }
        finally
        {
            // The label is restored from the InstallRemoteStreaming resource rather than a fixed
            // string.
            this.ButtonInstallStreaming.Content   = this.FindResource("InstallRemoteStreaming");
            this.ButtonInstallStreaming.IsEnabled = true;
        }
    }

    /// <summary>
    /// Keeps only the last maxChars characters: a 4000-character text returns its characters 2500
    /// to 3999, and a text of 1500 characters or fewer comes back unchanged.
    /// </summary>
    private static string Tail(string text, int maxChars = 1500)
        => text.Length > maxChars ? text[^maxChars..] : text;

    private void onTextChanged(
        object                      sender,
        System.Windows.Controls.TextChangedEventArgs e)
    {
        // The sender must be a Wpf.Ui TextBox or the cast throws; each change copies the whole
        // text into the view model's VirtualDisplaHardwareId.
        this.viewModel.VirtualDisplaHardwareId = ((TextBox)sender).Text;
    }
}
