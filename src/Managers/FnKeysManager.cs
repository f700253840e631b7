/*
 * The device's Fn shortcuts, which reach the OS as F17 to F20: show or hide the window, switch
 * the touchpad, switch the virtual display and open the Bluetooth settings. KeyBoardManager hands
 * it each key; an action runs off the hook's thread.
 */
using Milevan.Settings;
using Milevan.Tools;
using Milevan.Views.Windows;
using System.Windows.Input;

namespace Milevan.Managers
{
    internal class FnKeysManager
    {
        static readonly Dictionary<Key, Action> actions = new();

        public static void Initialize()
        {
            lock (actions)
            {
                actions[Key.F17] = MainWindow.ShowHideMilevan;
                actions[Key.F18] = () => MilevanTools.HardwareSwitch(MilevanSetting.TouchPadHardwareId);
                actions[Key.F19] = () => MilevanTools.HardwareSwitch(MilevanSetting.VirtualDisplaHardwareId);
                actions[Key.F20] = MilevanTools.OpenBluetoothWindow;
            }
        }

        /// <summary>
        /// True when the key is a shortcut, so the hook swallows it.
        /// </summary>
        public static bool KeyDown(Key key)
        {
            Action? action;
            lock (actions)
            {
                if (!actions.TryGetValue(key, out action))
                    return false;
            }
            Task.Run(action);
            return true;
        }

        public static bool KeyUp(Key key)
        {
            lock (actions)
            {
                return actions.ContainsKey(key);
            }
        }

        public static void Free()
        {
            lock (actions)
            {
                actions.Clear();
            }
        }
    }
}
