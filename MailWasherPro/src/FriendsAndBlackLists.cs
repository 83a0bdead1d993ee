/*
 * Describes changes to a friends list or blacklist and declares the list control's kinds and
 * callback shapes. FBLEventArgs records which list changed, whether an entry was added, modified
 * or deleted, the entry text and, if given, its previous text. FriendAndBlackLists is a partial
 * WPF UserControl holding the ListType enum, private delegate types for list operations and a
 * public GetList delegate returning a page of entries as XML.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml;

namespace MailWasherPro
{
    public class FBLEventArgs : EventArgs
    {
        public enum ModifyType { ADDED, MODIFIED, DELETED };

        private FriendAndBlackLists.ListType fblType;
        private ModifyType modType;
        private string listItem;
        private string oldListItem;

        /// <summary>
        /// The old item is not set here, so OldListItem stays null when only this constructor runs.
        /// </summary>
        public FBLEventArgs(FriendAndBlackLists.ListType fblType, ModifyType modType, string listItem)
        {
            this.fblType = fblType;
            this.modType = modType;
            this.listItem = listItem;
        }

        /// <summary>
        /// Chaining to the three-argument constructor sets the list, change kind and new item
        /// before the old item is stored.
        /// </summary>
        public FBLEventArgs(FriendAndBlackLists.ListType fblType, ModifyType modType, string listItem, string oldListItem)
            : this(fblType, modType, listItem)
        {
            this.oldListItem = oldListItem;
        }

        public FriendAndBlackLists.ListType FBLType
        {
            get { return fblType; }
        }

        public ModifyType ModType
        {
            get { return modType; }
        }

        public string ListItem
        {
            get { return listItem; }
        }

        /// <summary>
        /// Null unless the four-argument constructor supplied it.
        /// </summary>
        public string OldListItem
        {
            get { return oldListItem; }
        }
    }

    public partial class FriendAndBlackLists : UserControl
    {
        public enum ListType { FriendsList, Blacklist };
        private delegate System.Xml.XmlDocument ImportFromFile(string filename, bool append);
        private delegate string PurgeListDelegate();
        private delegate string AddToList(string item);
        private delegate string ModifyListItem(string oldItem, string newItem);
        private delegate string DeleteFromList(string item);
        private delegate string ListCleanup(int val);

        private delegate string FindListEntry(string entry);

        //Users of this library can use this delegate to the populate the list.
      public delegate System.Xml.XmlDocument GetList(int page, int pageSize, string pattern);
    }
}
