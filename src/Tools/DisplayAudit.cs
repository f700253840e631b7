/*
 * Supplies the display-device check that guards virtual display toggling. GetDisplayDevices
 * queries Win32_PnPEntity for the Display class and turns each row into a DisplayDeviceInfo.
 * ResolveVirtualDisplayId and Evaluate both match the configured id against that list
 * case-insensitively. When it is not found, both fall back to the first device whose name equals
 * the bundled driver's and store that device's id in MilevanSetting. Evaluate wraps its answer in
 * a DisplayDecision carrying a reason string, and LogDevices writes the list to the runtime log.
 */
using System.Management;
using Milevan.Settings;

namespace Milevan.Tools;

/// <summary>
/// A display device as presented by Windows' Plug and Play manager.
/// </summary>
internal sealed class DisplayDeviceInfo
{
    public string InstanceId { get; init; } = string.Empty;
    public string FriendlyName { get; init; } = string.Empty;
    public string Status { get; init; } = string.Empty;

    /// <summary>
    /// Compares against the WMI Status text; an empty Status, which is what a null WMI value
    /// becomes, counts as unhealthy.
    /// </summary>
    public bool IsHealthy => string.Equals(Status, "OK", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Informational only: whether the device's name or id mentions Milevan.
    /// </summary>
    public bool LooksLikeMilevanDevice =>
        FriendlyName.Contains("Milevan", StringComparison.OrdinalIgnoreCase) ||
        InstanceId.Contains("MILEVAN", StringComparison.OrdinalIgnoreCase);

    public override string ToString() => $"{InstanceId} | {FriendlyName} | {Status}";
}

/// <summary>
/// The safety gate's decision, and the reason for it.
/// </summary>
internal sealed class DisplayDecision
{
    public bool Allowed { get; private init; }
    /// <summary>
    /// Set only by Allow; a refused decision leaves Device null.
    /// </summary>
    public DisplayDeviceInfo? Device { get; private init; }
    public string Reason { get; private init; } = string.Empty;

    public static DisplayDecision Allow(DisplayDeviceInfo device, string reason)
    {
        return new DisplayDecision { Allowed = true, Device = device, Reason = reason };
    }

    public static DisplayDecision Refuse(string reason)
    {
        return new DisplayDecision { Allowed = false, Reason = reason };
    }
}

/// <summary>
/// Enumerates display devices and decides whether the app's virtual
/// display may be touched.
/// </summary>
internal static class DisplayAudit
{
    /// <summary>
    /// Matched against FriendlyName by whole-string, case-insensitive equality, not as a substring.
    /// </summary>
    private const string BundledDriverName = "Virtual Display Driver";

    public static List<DisplayDeviceInfo> GetDisplayDevices()
    {
        var devices = new List<DisplayDeviceInfo>();

        // Each call runs a fresh WMI query, so callers that ask twice, as DiagnoseReport does
        // directly and through Evaluate, query again.
        using var query = new ManagementObjectSearcher(
            "SELECT DeviceID, Name, Status FROM Win32_PnPEntity WHERE PNPClass = 'Display'");
        using var results = query.Get();

        foreach (ManagementObject item in results)
        {
            // A row that fails to read is logged and skipped, so the list can be shorter than the
            // WMI result; failures of the query itself are not caught here.
            try
            {
                devices.Add(new DisplayDeviceInfo
                {
                    InstanceId = item["DeviceID"]?.ToString() ?? string.Empty,
                    FriendlyName = item["Name"]?.ToString() ?? string.Empty,
                    Status = item["Status"]?.ToString() ?? string.Empty
                });
            }
            catch (Exception exception)
            {
                ConsoleLogHelper.WriteLine($"display audit: cannot read a device entry: {exception.Message}");
            }
        }

        // Sorting by InstanceId keeps the order stable across calls. That order decides which
        // bundled-driver device FirstOrDefault picks when several exist.
        return devices.OrderBy(d => d.InstanceId, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// The device id to use: the configured one if that device is present,
    /// otherwise the first device named like the bundled driver, which is
    /// then stored in the settings. Returns null when neither is found.
    /// </summary>
    public static string? ResolveVirtualDisplayId()
    {
        var configured = MilevanSetting.VirtualDisplaHardwareId;
        var devices = GetDisplayDevices();

        if (!string.IsNullOrWhiteSpace(configured) &&
            devices.Any(d => string.Equals(d.InstanceId, configured, StringComparison.OrdinalIgnoreCase)))
        {
            return configured;
        }

        // Reached when no id is configured or the configured device is absent. For example, with a
        // stale id and one device named Virtual Display Driver present, that device's id is stored
        // and returned.
        var match = devices.FirstOrDefault(d => string.Equals(d.FriendlyName, BundledDriverName, StringComparison.OrdinalIgnoreCase));

        if (match is null)
        {
            return null;
        }

        MilevanSetting.VirtualDisplaHardwareId = match.InstanceId;
        return match.InstanceId;
    }

    /// <summary>
    /// A toggle is allowed only when the configured device, or failing that
    /// a device named like the bundled driver, is currently reported by Windows.
    /// </summary>
    public static DisplayDecision Evaluate(string? hardwareId, bool enable)
    {
        // Unlike ResolveVirtualDisplayId, a blank id is refused outright, with no name-based
        // fallback.
        if (string.IsNullOrWhiteSpace(hardwareId))
        {
            return DisplayDecision.Refuse("no virtual display device id is configured");
        }

        List<DisplayDeviceInfo> devices;
        try
        {
            devices = GetDisplayDevices();
        }
        catch (Exception exception)
        {
            return DisplayDecision.Refuse($"cannot enumerate display devices: {exception.Message}");
        }

        // The enable flag affects only the reason text; the same presence check applies in both
        // directions.
        var device = devices.FirstOrDefault(d => string.Equals(d.InstanceId, hardwareId, StringComparison.OrdinalIgnoreCase));

        if (device is null)
        {
            device = devices.FirstOrDefault(d => string.Equals(d.FriendlyName, BundledDriverName, StringComparison.OrdinalIgnoreCase));

            if (device is null)
            {
                return DisplayDecision.Refuse($"{hardwareId} is not present on this computer");
            }

            // The fallback device replaces the stored id without any prompt, and the reason names
            // the device actually chosen rather than hardwareId.
            MilevanSetting.VirtualDisplaHardwareId = device.InstanceId;
        }

        return DisplayDecision.Allow(device, $"{(enable ? "enable" : "disable")} '{device.FriendlyName}' ({device.InstanceId})");
    }

    /// <summary>
    /// Logs every display device Windows reports.
    /// </summary>
    public static void LogDevices(string reason)
    {
        try
        {
            var devices = GetDisplayDevices();
            ConsoleLogHelper.WriteLine($"display audit ({reason}): {devices.Count} display device(s)");

            foreach (var device in devices)
            {
                ConsoleLogHelper.WriteLine($"display audit: {device} | milevan={device.LooksLikeMilevanDevice} | healthy={device.IsHealthy}");
            }
        }
        catch (Exception exception)
        {
            ConsoleLogHelper.WriteLine($"display audit ({reason}) failed: {exception.Message}");
        }
    }
}
