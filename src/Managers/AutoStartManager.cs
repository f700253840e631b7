/*
 * Start with Windows through a scheduled task that runs the app at logon with highest privileges
 * (ryzenadj and device switching need administrator rights). The task passes one argument, so
 * App starts without showing the window.
 */
using Milevan.Tools;

namespace Milevan.Managers
{
    internal enum AutoStartState
    {
        Enabled,
        Disabled
    }

    internal static class AutoStartManager
    {
        const string TaskName = "Milevan";

        public static AutoStartState GetState()
        {
            // A found task is listed by its path, \Milevan; an error text never holds it.
            string output = RunCLI.RunCommand($"/Query /TN \"{TaskName}\" /FO LIST", true, "schtasks.exe");
            return output.Contains("\\" + TaskName) ? AutoStartState.Enabled : AutoStartState.Disabled;
        }

        /// <summary>
        /// Returns false when the task is not in the asked state afterwards.
        /// </summary>
        public static bool SetEnabled(bool enabled)
        {
            string arguments = enabled
                ? $"/Create /F /TN \"{TaskName}\" /SC ONLOGON /RL HIGHEST /TR \"\\\"{Environment.ProcessPath}\\\" --autostart\""
                : $"/Delete /F /TN \"{TaskName}\"";
            ConsoleLogHelper.WriteLine(RunCLI.RunCommand(arguments, true, "schtasks.exe"));
            return GetState() == (enabled ? AutoStartState.Enabled : AutoStartState.Disabled);
        }
    }
}
