/*
 * Records a key or mouse combination that a button is mapped to, and plays it back as input. The
 * class keeps a working copy that addKey, the mouse-button methods, Hide and Clear change, and a
 * saved copy that Save commits and Recover brings back. It loads from and writes to a
 * "modifiers|key|mouse" string, such as "LeftCtrl,LeftShift|A|0". Down and Up send the press and
 * release through KeyBoardHelper. ToString builds the label shown for the combination.
 */
using Milevan.Helpers;
using Milevan.Managers;
using Milevan.Tools;
using System.Collections.Generic;
using System.Windows.Input;

namespace Milevan.Models
{
    public class CombinationKeyModel
    {
        private const int MOUSE_RIGHT_BUTTON = 1;
        private const int MOUSE_LEFT_BUTTON = 2;

        /// <summary>
        /// Set by each edit that counts and cleared by Save. Hide does not set it.
        /// </summary>
        private bool _isChanged;
        private List<Key> _specialKeys;
        private List<Key> _specialKeysSaved;
        private Key _normalKey;
        private Key _normalKeySaved;
        private int _mouseButton;
        private int _mouseButtonSaved;
        public bool Changed
        {
            get
            {
                return _isChanged;
            }
        }

        /// <summary>
        /// These keys are treated as modifiers and build up a list. Any other key replaces the
        /// single normal key.
        /// </summary>
        private List<Key> _specialKeysList = new List<Key> { Key.LeftCtrl, Key.RightCtrl, Key.LeftAlt, Key.RightAlt,
            Key.LeftShift, Key.RightShift, Key.LWin, Key.RWin };

        public CombinationKeyModel(string savedString)
        {

            _specialKeysSaved = new List<Key>();
            _specialKeys = new List<Key>();
            _normalKey = Key.None;
            _normalKeySaved = _normalKey;
            _mouseButton = 0;
            _mouseButtonSaved = 0;

            if (savedString != null)
            {
                string[] attrs = savedString.Split('|');
                // A string with fewer than three '|' fields leaves an empty combination. For
                // example, the stored default "000" splits into one field.
                if (attrs.Length < 3)
                {
                    return;
                }
                string[] specialKeysStr = attrs[0].Split(',');
                Key key;
                if (attrs[0] != "")
                {
                    foreach (string s in specialKeysStr)
                    {
                        // If parsing fails, key becomes the default Key.None, and that value is
                        // still added to the list.
                        Enum.TryParse(s, true, out key);
                        _specialKeys.Add(key);
                        _specialKeysSaved.Add(key);
                    }
                }

                Enum.TryParse(attrs[1], true, out key);
                _normalKey = key;
                _normalKeySaved = key;

                // int.Parse throws if the third field is not a number.
                _mouseButton = int.Parse(attrs[2]);
                _mouseButtonSaved = _mouseButton;
            }
        }

        private void addToSpecialKeys(Key key)
        {
            // Duplicates are ignored, so pressing LeftCtrl twice stores it once.
            if (_specialKeys.IndexOf(key) >= 0)
            {
                return;
            }

            _specialKeys.Add(key);
        }

        private void ChangeKey(Key key)
        {
            _normalKey = key;
        }

        public void addKey(Key key)
        {
            // Choosing a key cancels any mouse-button mapping, and the two kinds of mapping never
            // mix.
            _mouseButton = 0;
            _isChanged = true;

            if (_specialKeysList.IndexOf(key) >= 0)
            {
                addToSpecialKeys(key);
            }
            else
            {
                ChangeKey(key);
            }
        }

        public void RightButtonDown()
        {
            // Choosing the same button again is a no-op and does not mark a change. Otherwise keys
            // are cleared first.
            if (_mouseButton == MOUSE_RIGHT_BUTTON)
            {
                return;
            }

            Hide();
            _isChanged = true;
            _mouseButton = MOUSE_RIGHT_BUTTON;
        }

        public void LeftButtonDown()
        {
            if (_mouseButton == MOUSE_LEFT_BUTTON)
            {
                return;
            }

            Hide();
            _isChanged = true;
            _mouseButton = MOUSE_LEFT_BUTTON;
        }

        public void Hide()
        {
            // This replaces the list rather than clearing it, so no other holder of the old list
            // sees it change.
            _specialKeys = new List<Key>();
            _mouseButton = 0;
            _normalKey = Key.None;
        }

        public void Clear()
        {
            Hide();
            _isChanged = true;
        }

        public void Save()
        {
            // Copies the lists as well, so later edits to the working state do not reach the saved
            // state.
            if (_isChanged)
            {
                _mouseButtonSaved = _mouseButton;
                _normalKeySaved = _normalKey;
                _specialKeysSaved = new List<Key>(_specialKeys);
                _isChanged = false;
            }
        }

        public void Recover()
        {
            // Runs only when nothing is pending. If there are unsaved edits, the working state is
            // left as it is.
            if (!_isChanged)
            {
                _mouseButton = _mouseButtonSaved;
                _normalKey = _normalKeySaved;
                _specialKeys = new List<Key>(_specialKeysSaved);
            }
        }

        public string ToSaveString()
        {
            // Writes the saved values only, so edits not yet saved are not persisted.
            return $"{SpecialKeysSavedToString()}|{KeySavedToString()}|{_mouseButtonSaved}";
        }

        public string SpecialKeysSavedToString()
        {
            string specialKeyStr = "";

            for (int i = 0; i < _specialKeysSaved.Count; i++)
            {
                specialKeyStr += _specialKeysSaved[i].ToString();
                if (i < _specialKeysSaved.Count - 1)
                {
                    specialKeyStr += ",";
                }
            }

            return specialKeyStr;
        }

        public string KeySavedToString()
        {
            return _normalKeySaved.ToString();
        }

        public override string ToString()
        {
            // The label comes from the working state, not the saved one.
            if (_mouseButton == MOUSE_LEFT_BUTTON)
            {
                return LanguageManager.Find("LeftMouseButton");
            }
            else if (_mouseButton == MOUSE_RIGHT_BUTTON)
            {
                return LanguageManager.Find("RightMouseButton");
            }
            else
            {
                string label = "";

                for (int k = 0; k < _specialKeys.Count; k++)
                {
                    if (label != "")
                    {
                        label = label + " + " + _specialKeys[k].ToString();
                    }
                    else
                    {
                        label += _specialKeys[k].ToString();
                    }
                }

                if (_normalKey != Key.None)
                {
                    string s = "";
                    if (KeyBoardHelper.IsNumericKey(_normalKey))
                    {
                        // For keys treated as numeric, the virtual-key code is cast to a
                        // character. For example, D5 has code 0x35, which gives "5" instead of
                        // "D5".
                        s = ((Char)KeyInterop.VirtualKeyFromKey(_normalKey)).ToString();
                    }
                    else
                    {
                        s = _normalKey.ToString();
                    }

                    if (label != "")
                    {
                        label = label + " + " + s;
                    }
                    else
                    {
                        label += s;
                    }
                }

                return label;
            }
        }

        public void Down()
        {
            try
            {
                // A mouse mapping replaces any key presses.
                if (_mouseButtonSaved != 0)
                {
                    KeyBoardHelper.MouseDown(_mouseButtonSaved == MOUSE_LEFT_BUTTON);
                }
                else
                {
                    int i = _specialKeysSaved.Count;
                    if (i > 0)
                    {
                        for (int k = 0; k < i; k++)
                        {
                            // Modifiers are pressed in list order before the normal key, so the
                            // target sees, for example, Ctrl held down before A.
                            KeyBoardHelper.PressKey((byte)KeyInterop.VirtualKeyFromKey(_specialKeysSaved[k]));
                        }
                    }
                    if (_normalKeySaved != Key.None)
                    {
                        KeyBoardHelper.PressKey((byte)KeyInterop.VirtualKeyFromKey(_normalKeySaved));
                    }
                }
            }
            catch (Exception e)
            {
                ConsoleLogHelper.WriteLine(e.ToString());
            }
        }

        public void Up()
        {
            try
            {
                if (_mouseButtonSaved != 0)
                {
                    KeyBoardHelper.MouseUp(_mouseButtonSaved == MOUSE_LEFT_BUTTON);
                }
                else
                {
                    // Release runs in reverse: first the normal key, then the modifiers from last
                    // to first.
                    if (_normalKeySaved != Key.None)
                    {
                        KeyBoardHelper.ReleaseKey((byte)KeyInterop.VirtualKeyFromKey(_normalKeySaved));
                    }

                    int i = _specialKeysSaved.Count;
                    if (i > 0)
                    {
                        for (int k = i - 1; k >= 0; k--)
                        {
                            KeyBoardHelper.ReleaseKey((byte)KeyInterop.VirtualKeyFromKey(_specialKeysSaved[k]));
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ConsoleLogHelper.WriteLine(e.ToString());
            }
        }

    }
}
