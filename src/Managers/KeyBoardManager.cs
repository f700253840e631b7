/*
 * The app-wide keyboard hook. The device's four extra buttons arrive as F13 to F16 and are
 * swallowed and played back as the combinations of slots 1 to 4; the Fn shortcuts go to
 * FnKeysManager; every other key passes on. The hook is installed on the UI thread, whose message
 * loop low-level hooks need.
 */
using Milevan.Helpers;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Input;

namespace Milevan.Managers
{
    internal class KeyBoardManager
    {
        private const int WM_KEYDOWN = 0x0100;
        private const int WM_KEYUP = 0x0101;
        private const int WM_SYSKEYDOWN = 0x0104;
        private const int WM_SYSKEYUP = 0x0105;

        static nint hookId;
        /// <summary>
        /// Kept in a field so the delegate handed to user32 is not collected.
        /// </summary>
        static readonly KeyBoardHelper.LowLevelKeyboardProc hookProc = HookCallback;

        public static void Initialize()
        {
            Application.Current.Dispatcher.Invoke(() =>
            {
                hookId = KeyBoardHelper.SetHook(hookProc);
            });
        }

        static nint HookCallback(int nCode, int wParam, nint lParam)
        {
            if (nCode >= 0)
            {
                bool down = wParam == WM_KEYDOWN || wParam == WM_SYSKEYDOWN;
                bool up = wParam == WM_KEYUP || wParam == WM_SYSKEYUP;
                Key key = KeyInterop.KeyFromVirtualKey(Marshal.ReadInt32(lParam));

                if (key >= Key.F13 && key <= Key.F16)
                {
                    int slot = key - Key.F13 + 1;
                    if (down)
                        CombinationKeyManager.Down(slot);
                    else if (up)
                        CombinationKeyManager.Up(slot);
                    return 1;
                }

                if ((down && FnKeysManager.KeyDown(key)) || (up && FnKeysManager.KeyUp(key)))
                {
                    return 1;
                }
            }
            return KeyBoardHelper.CallNextHook(nCode, wParam, lParam);
        }

        public static void Free()
        {
            KeyBoardHelper.Unhook(hookId);
            hookId = 0;
        }
    }
}
