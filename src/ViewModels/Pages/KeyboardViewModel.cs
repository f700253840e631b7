/*
 * Backs the keyboard page: one text per extra button slot (1 to 4), showing the combination that
 * CombinationKeyManager loaded for it. Each recorded key or mouse button is saved into the model
 * at once and written to that slot's setting L1 to L4.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Milevan.Models;
using System.Windows.Input;

namespace Milevan.ViewModels.Pages
{
    public partial class KeyboardViewModel : ViewModel
    {
        private static KeyboardViewModel? instance;
        public static KeyboardViewModel Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new KeyboardViewModel();
                }
                return instance;
            }
        }

        private KeyboardViewModel() { }

        [ObservableProperty]
        private string _textL1 = "";
        [ObservableProperty]
        private string _textL2 = "";
        [ObservableProperty]
        private string _textL3 = "";
        [ObservableProperty]
        private string _textL4 = "";

        private CombinationKeyModel[] models = Array.Empty<CombinationKeyModel>();

        public void SetCombinationKeyModels(CombinationKeyModel[] combinationKeyModels)
        {
            models = combinationKeyModels;
            for (int i = 1; i <= models.Length; i++)
            {
                Refresh(i);
            }
        }

        public void AddKey(Key key, int i)
        {
            models[i - 1].addKey(key);
            Save(i);
        }

        public void LeftButtonDown(int i)
        {
            models[i - 1].LeftButtonDown();
            Save(i);
        }

        public void RightButtonDown(int i)
        {
            models[i - 1].RightButtonDown();
            Save(i);
        }

        public void HideCombinationKeyModel(int i)
        {
            models[i - 1].Hide();
            Refresh(i);
        }

        public void RecoverCombinationKeyModel(int i)
        {
            models[i - 1].Recover();
            Refresh(i);
        }

        private void Save(int i)
        {
            models[i - 1].Save();
            Properties.Settings.Default["L" + i] = models[i - 1].ToSaveString();
            Properties.Settings.Default.Save();
            Refresh(i);
        }

        private void Refresh(int i)
        {
            string text = models[i - 1].ToString();
            switch (i)
            {
                case 1:
                    TextL1 = text;
                    break;
                case 2:
                    TextL2 = text;
                    break;
                case 3:
                    TextL3 = text;
                    break;
                case 4:
                    TextL4 = text;
                    break;
            }
        }
    }
}
