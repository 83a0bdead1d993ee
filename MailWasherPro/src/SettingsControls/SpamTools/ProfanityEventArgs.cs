/*
 * Carries one change to a profanity list item: the kind of change, the item's current text and,
 * when supplied, its previous text. The values are fixed at construction and exposed read-only.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

namespace MailWasherPro.SettingsControls.SpamTools
{
    public class ProfanityEventArgs : EventArgs
    {
        public enum ModifyType { ADDED, MODIFIED, DELETED };

        private string listItem;
        private string oldListItem;
        private ModifyType modType;

        public ProfanityEventArgs(ModifyType modType, string listItem)
        {
            this.modType = modType;
            this.listItem = listItem;
        }

        /// <summary>
        /// Only this constructor sets the previous text. With the two-argument constructor,
        /// OldListItem stays null.
        /// </summary>
        public ProfanityEventArgs(ModifyType modType, string listItem, string oldListItem) : this(modType, listItem)
        {
            this.oldListItem = oldListItem;
        }

        public string ListItem
        {
            get { return listItem; }
        }

        public string OldListItem
        {
            get { return oldListItem; }
        }

        public ModifyType ModType
        {
            get { return modType; }
        }
    }
}
