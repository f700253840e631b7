/*
 * Runs external command-line tools as hidden child processes without a shell. RunCommand is the
 * shared runner: it returns captured standard output, the text "COMPLETE", or an error message,
 * and never throws. setTDP converts a wattage and passes it to the ryzenadj tool under the
 * tool/amd folder of the app directory. The three device methods call DevManView.exe in the app
 * directory with a quoted device ID and log what it returns.
 */
using System.Diagnostics;

namespace Milevan.Tools
{
    public static class RunCLI
    {
        /// <summary>
        /// The process waits at most waitExit milliseconds, 2000 by default. When readOutput is
        /// true, ReadToEnd then blocks until the child closes its output, however long that takes.
        /// </summary>
        public static string RunCommand(string arguments, bool readOutput, string processName = "cmd.exe", int waitExit = 2000)
        {
            try
            {
                Process process = new Process();
                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.UseShellExecute = false;
                if (readOutput)
                {
                    startInfo.RedirectStandardOutput = true;
                }
                else
                {
                    startInfo.RedirectStandardOutput = false;
                }

                startInfo.FileName = processName;
                startInfo.Arguments = arguments;
                startInfo.CreateNoWindow = true;
                startInfo.RedirectStandardOutput = true;
                startInfo.RedirectStandardError = true;
                startInfo.UseShellExecute = false;
                startInfo.Verb = "runas";
                // These two lines are the ones that take effect. Both redirections follow
                // readOutput, overriding the earlier assignments.
                startInfo.RedirectStandardError = readOutput;
                startInfo.RedirectStandardOutput = readOutput;
                process.EnableRaisingEvents = true;
                process.StartInfo = startInfo;
                process.Start();
                process.WaitForExit(waitExit);
                if (readOutput)
                {
                    string output = process.StandardOutput.ReadToEnd();
                    process.Close();
                    return output;
                }
                else
                {
                    process.Close();
                    return "COMPLETE";
                }
            }
            catch (Exception e)
            {
                // Failures come back as text rather than exceptions, so callers that log the
                // result also log the error and the arguments.
                return "Error running CLI: " + e.Message + " " + arguments;
            }
        }

        public static string setTDP(int value)
        {
            // A value of 18 becomes 18000, which is passed as the same number to the stapm, fast
            // and slow limits.
            value *= 1000;
            string arguments = "--stapm-limit=" + value.ToString() + " --fast-limit=" + value.ToString() + " --slow-limit=" + value.ToString();
            string processName = MilevanTools.BaseDirectory + "tool/amd/ryzenadj.exe";
            return RunCommand(arguments, readOutput: true, processName);
        }

        public static void DisableEnableDevice(string deviceID)
        {
            // An empty ID does nothing, so no DevManView call is made without a target.
            if (deviceID == "")
            {
                return;
            }
            string arguments = "/disable_enable \"" + deviceID + "\"";
            string path = "DevManView.exe";
            string processName = MilevanTools.BaseDirectory + path;
            ConsoleLogHelper.WriteLine(RunCommand(arguments, readOutput: true, processName));
        }

        /// <summary>
        /// Unlike DisableEnableDevice, this logs the arguments and the tool output on separate
        /// lines.
        /// </summary>
        public static void DisableDevice(string deviceID)
        {
            if (deviceID == "")
            {
                return;
            }
            string arguments = "/disable \"" + deviceID + "\"";
            string path = "DevManView.exe";
            string processName = MilevanTools.BaseDirectory + path;
            string result = RunCommand(arguments, readOutput: true, processName);
            ConsoleLogHelper.WriteLine(arguments);
            ConsoleLogHelper.WriteLine(result);
        }

        public static void EnableDevice(string deviceID)
        {
            if (deviceID == "")
            {
                return;
            }
            string arguments = "/enable \"" + deviceID + "\"";
            string path = "DevManView.exe";
            string processName = MilevanTools.BaseDirectory + path;
            string result = RunCommand(arguments, readOutput: true, processName);
            ConsoleLogHelper.WriteLine(arguments);
            ConsoleLogHelper.WriteLine(result);
        }
    }
}
