/*
 * Owns the app's runtime log: a Serilog file sink under MilevanSetting.Root plus an optional
 * console window. InitLog configures the logger and registers WriteLine as the log callback of the
 * native LibMilevan library. OpenConsole allocates a console window. WriteLine and WriteError
 * write to whichever outputs are ready, tracked by isOpen and loginited, and swallow any
 * exception. CloseConsole frees the console and flushes Serilog.
 */
using Serilog;
using Milevan.Settings;
using System.Runtime.InteropServices;

namespace Milevan.Tools
{
    public class ConsoleLogHelper
    {
        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern bool AllocConsole();
        [DllImport("kernel32", CharSet = CharSet.Auto, SetLastError = false)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        internal static extern bool FreeConsole();
        [DllImport("LibMilevan.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern void SetLogFunc(ConsoleLog_CallbackDelegate callback);

        public static void OpenConsole()
        {
            try
            {
                var logName = "App Runtime Log";

                // isOpen becomes true whenever the Console setters that follow do not throw,
                // whatever AllocConsole returns.
                AllocConsole();

                Console.BackgroundColor = ConsoleColor.Black;
                Console.CursorVisible = false;

                Console.Title = logName;

                isOpen = true;
            }catch(Exception _)
            {
                isOpen = false;
            }

        }

        public static void InitLog()
        {
            // The file rolls at 1 MiB (1048576 bytes) and at most five files are retained, so the
            // log folder stays near 5 MiB.
            Log.Logger = new LoggerConfiguration()
                        .WriteTo.File(MilevanSetting.Root + @"logs/log.txt",
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                            fileSizeLimitBytes: 1048576,
                            rollOnFileSizeLimit: true,
                            retainedFileCountLimit: 5)
                        .CreateLogger();

            // Native log messages are routed through WriteLine, so they reach the console and the
            // file just like managed messages. The delegate is kept in a static field so it is
            // not collected while the native library still calls it.
            SetLogFunc(logCallback);

            loginited = true;
        }

        public static void CloseConsole() 
        { 
            // Guarding on isOpen keeps FreeConsole from running when no console was allocated by
            // OpenConsole.
            if(isOpen)
            {
                FreeConsole();

                isOpen = false;
            }

            if(loginited)
            {
                Log.CloseAndFlush();
            }
        }

        public static void WriteLine(string msg)
        {
            try
            {
                // Text goes to the console only after OpenConsole succeeded and to the file only
                // after InitLog, so calls made before either are dropped without error.
                if (isOpen == true)
                {
                    Console.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    Console.Write(": ");
                    Console.WriteLine(msg);
                    Console.ForegroundColor = ConsoleColor.White;
                }

                if (loginited)
                {
                    Log.Information(msg ?? "");
                }
            }catch { }
        }
        
        public static void WriteError(string msg)
        {
            try
            {

                if (isOpen == true)
                {
                    Console.Write(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                    Console.Write("An error occurred: ");

                    Console.WriteLine(msg);
                    Console.ForegroundColor = ConsoleColor.White;

                }

                if (loginited)
                {
                    Log.Error(msg ?? "");
                }
            }catch { }
        }

        /// <summary>
        /// Signature of the callback handed to SetLogFunc; it matches WriteLine's single string
        /// parameter.
        /// </summary>
        public delegate void ConsoleLog_CallbackDelegate(string msg);
        static readonly ConsoleLog_CallbackDelegate logCallback = WriteLine;
        public static bool isOpen = false;
        static bool loginited = false;
    }
}
