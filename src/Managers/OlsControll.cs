/*
 * Device calls of the native LibMilevan library: opening and closing the driver, the fan duty
 * (0 to 184), the fan speed in rpm, automatic fan control and the LEDs.
 */
using System.Runtime.InteropServices;

namespace Milevan.Managers
{
    internal class OlsControll
    {
        [DllImport("LibMilevan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void OlsInit();

        [DllImport("LibMilevan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void OlsFree();

        [DllImport("LibMilevan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetFanSpeedMilevan(byte speed);

        [DllImport("LibMilevan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern int ReadFanSpeedMilevan();

        [DllImport("LibMilevan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void SetFanSpeedAutoMilevan();

        [DllImport("LibMilevan.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern void LedOff(int led);
    }
}
