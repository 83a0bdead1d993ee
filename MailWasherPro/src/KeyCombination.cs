using System.Collections.Generic;
using System.Windows.Input;

namespace MailWasherPro
{
    /// <summary>
    /// A hotkey as typed into the settings: the modifiers and the keys held together.
    /// </summary>
    public class KeyCombination
    {
        public List<Key> keys = new List<Key>();
        public List<ModifierKeys> modifiers = new List<ModifierKeys>();

        public void Clear()
        {
            keys.Clear();
            modifiers.Clear();
        }
    }
}
