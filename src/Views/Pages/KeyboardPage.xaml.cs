/*
 * Captures key presses for up to four mapping slots through a keyboard hook that is active only
 * while a slot's text box has focus. On focus, the page starts the hook, remembers the box and
 * maps its name to a slot index. Key-down events from the hook, and left or right clicks on that
 * box, are then passed to the view model with that index. Losing focus releases the hook, restores
 * the slot's combination-key display and resets the index to 0.
 */
using System.Runtime.InteropServices;
using System.Windows.Input;
using Milevan.Helpers;
using Milevan.Settings;
using Milevan.ViewModels.Pages;

namespace Milevan.Views.Pages
{
    /// <summary>
    /// KeyboardPage.xaml 的交互逻辑
    /// </summary>
    public partial class KeyboardPage
    {
        public KeyboardPage()
        {
            viewModel = KeyboardViewModel.Instance;
            this.DataContext = viewModel;
            this.InitializeComponent();
        }
        /// <summary>
        /// Static because the static hook callback needs it as well.
        /// </summary>
        private static KeyboardViewModel viewModel;
        private object lockObject = new object();

        private void TextBox_KeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }

        private static nint HookCallback(int nCode, int wParam, nint lParam)
        {
            try
            {
                // Only a nonnegative nCode with wParam 256 or 260 is handed to the view model.
                if (nCode >= 0 && (wParam == 256 || wParam == 260))
                {
                    // The first 32-bit value at lParam is read as a virtual-key code and converted
                    // to a WPF Key.
                    int vkCode = Marshal.ReadInt32(lParam);
                    Key key = KeyInterop.KeyFromVirtualKey(vkCode);
                    // Keys are recorded only while a slot text box is captured.
                    if (textBox != null && viewModel != null)
                    {
                        viewModel.AddKey(key, index);
                    }
                }
            }
            catch (Exception E)
            {
                Tools.ConsoleLogHelper.WriteError(E.Message);
                return -1;
            }
            // Both paths return -1 to the hook owner, whether the key was recorded or an error was
            // logged.
            return -1;
        }


        /// <summary>
        /// Slot of the focused box, 1 to 4; 0 means no slot, and nothing is hidden or restored
        /// then.
        /// </summary>
        private static int index = 0;
        private static System.Windows.Controls.TextBox? textBox;

        private void TextBox_GotFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            lock (lockObject)
            {
                KeyBoardHelper.StartHook(HookCallback);
                textBox = (System.Windows.Controls.TextBox)sender;
                // Example: focusing TextL3 sets index 3, and the view model hides combination-key
                // slot 3 until focus leaves.
                switch (textBox.Name)
                {
                    case "TextL1":
                        index = 1;
                        break;
                    case "TextL2":
                        index = 2;
                        break;
                    case "TextL3":
                        index = 3;
                        break;
                    case "TextL4":
                        index = 4;
                        break;
                }
                if (index != 0)
                {
                    viewModel.HideCombinationKeyModel(index);
                }
            }
        }

        private void TextBox_LostFocus(object sender, System.Windows.RoutedEventArgs e)
        {
            lock (lockObject)
            {
                KeyBoardHelper.ReleaseHook();
                System.Windows.Controls.TextBox tb = (System.Windows.Controls.TextBox)sender;
                if (index != 0)
                {
                    viewModel.RecoverCombinationKeyModel(index);
                }
                // Clears the captured box only if it is still the one losing focus.
                if (textBox == tb)
                {
                    textBox = null;
                }
                index = 0;
            }
        }

        private void TextBox_PreviewMouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Right clicks are consumed and recorded only on the captured box; other boxes behave
            // normally.
            if (textBox == sender)
            {
                e.Handled = true;
                viewModel.RightButtonDown(index);
            }
        }

        private void TextBox_PreviewMouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Swallows every right-button release on these boxes, including ones outside capture.
            e.Handled = true;
        }

        private void TextBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (textBox == sender)
            {
                e.Handled = true;
                viewModel.LeftButtonDown(index);
            }
        }
    }
}
