/*
 * Holds the key or mouse combinations of the device's four extra buttons (slots 1 to 4, saved in
 * the settings L1 to L4) and plays a slot back while its button is held.
 */
using Milevan.Models;
using Milevan.ViewModels.Pages;

namespace Milevan.Managers
{
    internal class CombinationKeyManager
    {
        static CombinationKeyModel[] models = Array.Empty<CombinationKeyModel>();
        /// <summary>
        /// Slots whose combination is pressed now, so Free can release them.
        /// </summary>
        static readonly bool[] held = new bool[4];

        public static void Initialize()
        {
            models = new CombinationKeyModel[]
            {
                new CombinationKeyModel(Properties.Settings.Default.L1),
                new CombinationKeyModel(Properties.Settings.Default.L2),
                new CombinationKeyModel(Properties.Settings.Default.L3),
                new CombinationKeyModel(Properties.Settings.Default.L4)
            };
            KeyboardViewModel.Instance.SetCombinationKeyModels(models);
        }

        public static void Down(int i)
        {
            if (i > models.Length)
                return;
            held[i - 1] = true;
            models[i - 1].Down();
        }

        public static void Up(int i)
        {
            if (i > models.Length)
                return;
            held[i - 1] = false;
            models[i - 1].Up();
        }

        public static void Free()
        {
            for (int i = 1; i <= models.Length; i++)
            {
                if (held[i - 1])
                {
                    Up(i);
                }
            }
        }
    }
}
