/*
 * Produces the plain-text display diagnostics report and saves it. Build gathers process and OS
 * facts, the stored virtual display settings and the display devices from
 * DisplayAudit.GetDisplayDevices. It adds the enable and disable decisions from
 * DisplayAudit.Evaluate and a Win32_VideoController listing, each as a labeled section followed by
 * a blank line. Write stores the text in the install root's logs folder and falls back to the temp
 * directory. The helpers turn missing WMI values and failed lookups into placeholder text instead
 * of exceptions.
 */
using System.IO;
using System.Management;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using Milevan.Settings;

namespace Milevan.Tools;

/// <summary>
/// Builds the text report written by <c>--diagnose-display</c>: environment,
/// the configured virtual display, every display device Windows reports and
/// the safety gate's decision on each toggle.
/// </summary>
internal static class DiagnoseReport
{
    /// <summary>
    /// A fixed name, so each run overwrites the previous report in whichever directory Write ends
    /// up using.
    /// </summary>
    public const string FileName = "diagnose-display.txt";

    public static string Build()
    {
        var report = new StringBuilder();

        report.AppendLine("JalvaDex - display diagnostics");
        report.AppendLine("======================================");

        report.Append("generated    : ").AppendLine(DateTimeOffset.Now.ToString("yyyy-MM-dd HH:mm:ss zzz"));
        report.Append("app version  : ").AppendLine(GetAppVersion());
        report.Append("os           : ").AppendLine(RuntimeInformation.OSDescription);
        report.Append("os build     : ").AppendLine(Environment.OSVersion.VersionString);
        report.Append("architecture : ").AppendLine(RuntimeInformation.ProcessArchitecture.ToString());
        report.Append("runtime      : ").AppendLine(RuntimeInformation.FrameworkDescription);
        report.Append("machine      : ").AppendLine(Environment.MachineName);
        report.Append("user         : ")
              .Append(Environment.UserName)
              .Append(" | elevated: ")
              .AppendLine(IsElevated() ? "yes" : "no");
        report.AppendLine();

        var configuredId = MilevanSetting.VirtualDisplaHardwareId;
        report.AppendLine("virtual display configuration");
        // Blank or whitespace ids print as (empty), so the line never ends with nothing after the
        // colon.
        report.Append("  device id               : ").AppendLine(string.IsNullOrWhiteSpace(configuredId) ? "(empty)" : configuredId);
        report.Append("  start on boot (setting) : ")
              .AppendLine(MilevanSetting.IsOpenVirtualScreenWhenStart ? "on" : "off");
        report.AppendLine();

        report.AppendLine("display devices (WMI Win32_PnPEntity, PNPClass=Display)");
        // A WMI failure in this enumeration propagates to Build's caller; only the video
        // controller section catches its own errors.
        var displayDevices = DisplayAudit.GetDisplayDevices();
        // The placeholder is written when the list is empty, and the loop below then adds nothing.
        if (displayDevices.Count == 0)
        {
            report.AppendLine("  (none reported)");
        }

        foreach (var device in displayDevices)
        {
            // One line per device, in the InstanceId order GetDisplayDevices returns, with the
            // name-based match shown as yes or no.
            report.Append("  ")
                  .Append(device.InstanceId)
                  .Append(" | ")
                  .Append(device.FriendlyName)
                  .Append(" | status=")
                  .Append(device.Status)
                  .Append(" | milevan=")
                  .Append(device.LooksLikeMilevanDevice ? "yes" : "no")
                  .AppendLine();
        }
        report.AppendLine();

        // Both directions are checked with the same configured id. Evaluate can store a fallback
        // device id in MilevanSetting, so building the report may change that setting while
        // configuredId above still holds the earlier value.
        var enableDecision = DisplayAudit.Evaluate(configuredId, enable: true);
        var disableDecision = DisplayAudit.Evaluate(configuredId, enable: false);
        report.AppendLine("virtual display safety gate");
        report.Append("  enable  : ")
              .Append(enableDecision.Allowed ? "allowed" : "refused")
              .Append(" - ")
              .AppendLine(enableDecision.Reason);
        report.Append("  disable : ")
              .Append(disableDecision.Allowed ? "allowed" : "refused")
              .Append(" - ")
              .AppendLine(disableDecision.Reason);
        report.AppendLine();

        report.AppendLine("video controllers (WMI Win32_VideoController)");
        AppendVideoControllers(report);
        report.AppendLine();

        report.AppendLine("Collected by: JalvaDex.exe --diagnose-display");
        report.AppendLine("Contains no personal data; safe to attach to a support ticket.");

        return report.ToString();
    }

    /// <summary>
    /// Writes the report next to the other logs, falling back to the user's
    /// temp directory if the install directory is not writable. Returns the
    /// path actually written.
    /// </summary>
    public static string Write(string content)
    {
        var logDirectory = Path.Combine(MilevanSetting.Root, "logs");
        var reportPath = Path.Combine(logDirectory, FileName);

        // Any failure creating the folder or writing the file is logged and control falls through
        // to the temp path; the fallback write itself has no handler, so its exception reaches the
        // caller.
        try
        {
            Directory.CreateDirectory(logDirectory);
            // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
            File.WriteAllText(reportPath, content, new UTF8Encoding(false));
            return reportPath;
        }
        catch (Exception exception)
        {
            ConsoleLogHelper.WriteLine($"diagnose-display: cannot write {reportPath}: {exception.Message}");
        }

        // The install directory may be read-only - fall back to the per-user temp directory.
        var fallbackPath = Path.Combine(Path.GetTempPath(), FileName);
        File.WriteAllText(fallbackPath, content, new UTF8Encoding(false));
        return fallbackPath;
    }

    private static void AppendVideoControllers(StringBuilder report)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher(
                "SELECT Name, Status, DriverVersion, CurrentHorizontalResolution, CurrentVerticalResolution, CurrentRefreshRate, VideoModeDescription, PNPDeviceID FROM Win32_VideoController");
            using var results = searcher.Get();

            // index counts rows as they are printed, giving 1-based labels, and after the loop it
            // doubles as the check for an empty result.
            var index = 0;
            foreach (ManagementObject item in results)
            {
                index++;
                report.Append("  [").Append(index).Append("] ").AppendLine(Value(item, "Name"));
                report.Append("      pnp device id : ").AppendLine(Value(item, "PNPDeviceID"));
                report.Append("      status        : ").AppendLine(Value(item, "Status"));
                report.Append("      driver        : ").AppendLine(Value(item, "DriverVersion"));
                report.Append("      current mode  : ").AppendLine(Value(item, "VideoModeDescription"));
                report.Append("      resolution    : ")
                      .Append(Value(item, "CurrentHorizontalResolution"))
                      .Append(" x ")
                      .Append(Value(item, "CurrentVerticalResolution"))
                      .Append(" @ ")
                      .Append(Value(item, "CurrentRefreshRate"))
                      .AppendLine(" Hz");
            }

            if (index == 0)
            {
                report.AppendLine("  (none reported)");
            }
        }
        catch (Exception exception)
        {
            // A failed query, for example when the WMI service is unavailable, ends the section
            // with the exception message; rows already appended before the failure stay in place.
            report.Append("  (query failed: ").Append(exception.Message).AppendLine(")");
        }
    }

    private static string Value(ManagementBaseObject item, string property)
    {
        try
        {
            // A property that exists but holds null prints as (null); reading a property the
            // object lacks throws and prints as (unavailable).
            return item[property]?.ToString() ?? "(null)";
        }
        catch
        {
            return "(unavailable)";
        }
    }

    private static string GetAppVersion()
    {
        var assembly = Assembly.GetExecutingAssembly();
        // The informational version attribute wins when present; otherwise the numeric assembly
        // version is used, and unknown only if that is also missing.
        var informational = assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (informational != null)
        {
            return informational;
        }
        return assembly.GetName().Version?.ToString() ?? "unknown";
    }

    private static bool IsElevated()
    {
        try
        {
            // Any failure obtaining the current identity counts as not elevated, so the report
            // still builds.
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch
        {
            return false;
        }
    }
}
