/*
 * Hosts two restore preferences in a settings tab: a checkbox for adding to the friends list, and
 * a combo box choosing a fallback account, filled only with accounts that can send mail. A parent
 * drives it: BindToLanguageFile loads localized text, FillAccountsComboBox fills the account list,
 * ValidateSettings checks input before a save, and Changed reports whether anything was edited.
 * Edits raise SettingsChanged, and hover or focus raise UpdateHelpInfo so the parent can show help
 * text. UpdateSearchSuggestions walks the visual tree under LayoutRoot and gathers its visible
 * strings, and UpdateScale zooms the whole layout.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MailWasherPro
{
    /// <summary>
    /// Internal class to manage a Usercontrol to set user preferences for restoring messages from the Recycle bin
    /// </summary>
    public partial class SMTPSettings : UserControl
    {
        /// <summary>
        /// Starts false and becomes true only inside SettingsModified, so it stays false if no
        /// SettingsChanged listener is attached; the parent can reset it through Changed after
        /// saving.
        /// </summary>
        private bool changed;
        /// <summary>
        /// Root path for every language lookup in this control, including feedback errors and help
        /// strings.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/RecycleBinSettings";

        #region Interface

        /// <summary>
        /// Property to determine if the user has made changes indicate to the parent control that save is possible
        /// </summary>
        public bool Changed
        {
            get
            {
                return changed;
            }
            set
            {
                changed = value;
            }
        }

        public bool AddToFriendsList
        {
            get
            {
                // The cast from bool? requires IsChecked to hold a value; an indeterminate
                // checkbox state would throw here.
                return (bool)(this.ChkBxAddToFriends.IsChecked);
            }
            set
            {
                this.ChkBxAddToFriends.IsChecked = value;
            }
        }

        public EmailAccount FallbackAccount
        {
            get
            {
                // Returns null when nothing is selected, and the "as" cast also gives null if the
                // selected item is not an EmailAccount.
                if (this.CmbBxFallbackRestore.SelectedIndex > -1) return this.CmbBxFallbackRestore.SelectedItem as EmailAccount;
                return null;
            }
            set
            {
                this.CmbBxFallbackRestore.SelectedItem = value;
            }
        }

        /// <summary>
        /// Raised by SettingsModified with the edited control as sender and empty arguments.
        /// </summary>
        public event EventHandler SettingsChanged;

        /// <summary>
        /// Carries Update with a help string on hover or focus, Default or Reset from the matching
        /// handlers; setAsDefault is always false here.
        /// </summary>
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        /// <summary>
        /// Refilled by UpdateSearchSuggestions; empty until that method runs.
        /// </summary>
        public List<string> SearchSuggestions = new List<string>();
        /// <summary>
        /// Scratch list of every descendant visual, rebuilt by each UpdateSearchSuggestions call.
        /// </summary>
        private List<Visual> visualList = new List<Visual>();

        #endregion

        public SMTPSettings()
        {
            InitializeComponent();
            changed = false;
        }

        #region Interface functions

        public string ValidateSettings()
        {
            //handle errors in the user input

            if (string.IsNullOrEmpty(this.CmbBxFallbackRestore.Text) && this.CmbBxFallbackRestore.Items.Count > 0)
            {
                // The error is shown only when accounts exist but none is chosen; with an empty
                // list an empty choice passes. The same localized message is also returned to the
                // caller.
                this.VldtFallbackRestore.SetValidState(ValidateIcon.IconState.Invalid, App.FindLanguageString(LanguageXMLSection, "Feedback", "Errors/FallbackAccountEmpty"));
                return App.FindLanguageString(LanguageXMLSection, "Feedback", "Errors/FallbackAccountEmpty");
            }

            // On success the icon is hidden and null is returned, so a null result means valid.
            this.VldtFallbackRestore.SetValidState(ValidateIcon.IconState.Hidden, null);

            return null;
        }

        //methods to process and prepare settings values

        public void BindToLanguageFile() //uses information from the language XML data file to set language specific user interface properties
        {
            string heading = App.FindLanguageString(LanguageXMLSection, "@HeaderText");
            this.txtblkTitle.Text = heading;
            // The raw lookup is assigned first so a null or empty result is kept as is, avoiding
            // ToUpper on null.
            if (!String.IsNullOrEmpty(heading)) this.txtblkTitle.Text = heading.ToUpper();

            this.TxtBlkAddToFriends.Text = App.FindLanguageString(LanguageXMLSection, "AddToFriendsList", "@Text");

            this.TxtBlkFallbackRestore.Text = App.FindLanguageString(LanguageXMLSection, "FallbackAccount", "@Label");
        }

        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            // Does nothing when no listener is attached.
            if (UpdateHelpInfo != null) UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }

        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }
        private void LostFocus_DefaultHelpInfo(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            // Reset differs from the Default used by the two handlers above; how each is treated
            // is left to the listener.
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        public void FillAccountsComboBox(IList<EmailAccount> accounts)
        {
            // Remembered before Clear, which drops the selection.
            object itm = this.CmbBxFallbackRestore.SelectedItem;

            ItemCollection coll = this.CmbBxFallbackRestore.Items;

            // Clearing a list that had a selection can raise SelectionChanged, which runs
            // SettingsModified.
            coll.Clear();
            foreach(EmailAccount acc in accounts)
            {
                // Accounts that cannot send mail are left out, so they can never become the
                // fallback.
                if (acc.CanSendMail) coll.Add(acc);
            }

            // The old item is reselected by reference; it shows as selected only if the same
            // object was added back above.
            if (itm != null)
            {
                this.CmbBxFallbackRestore.SelectedItem = itm;
            }

            coll.Refresh();
        }

        #endregion

        #region Settings changed events for the user controls

        private void SettingsModified(object sender,RoutedEventArgs e) // generic handler to notify parent controls settings have been changed
        {
            if(SettingsChanged != null)
            {
                // Changed is marked only when a listener exists, just before notifying it.
                changed = true;
                SettingsChanged(sender, EventArgs.Empty);
            }
        }

        #region Settings UI Event Handlers

        private void ChkBxAddToFriends_Click(object sender, RoutedEventArgs e)
        {
            SettingsModified(sender, e);
        }

        private void ChkBxAddToFriends_MouseEnter(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                                            App.FindLanguageString(LanguageXMLSection, "AddToFriendsList", "Help"), false);
        }

        private void ChkBxAddToFriends_GotFocus(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                                            App.FindLanguageString(LanguageXMLSection, "AddToFriendsList", "Help"), false);
        }
        
        private void CmbBxFallbackRestore_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            SettingsModified(sender, e);
        }

        private void CmbBxFallbackRestore_MouseEnter(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                                            App.FindLanguageString(LanguageXMLSection, "FallbackAccount", "Help"), false);
        }

        private void CmbBxFallbackRestore_GotFocus(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Update,
                                            App.FindLanguageString(LanguageXMLSection, "FallbackAccount", "Help"), false);
        }

        #endregion

        #endregion Settings changed events for the user controls

        #region Profile page helpers

        /// <summary>
        /// Depth-first, pre-order walk adding every descendant (not myVisual itself) to visualList;
        /// any exception is swallowed and leaves the list holding what was found so far.
        /// </summary>
        private void EnumVisual(Visual myVisual)
        {
            try
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);
                    visualList.Add(childVisual);
                    //Recurse   
                    EnumVisual(childVisual);
                }
            }
            catch
            {
            }
        }

        public void UpdateSearchSuggestions()
        {
            SearchSuggestions.Clear();
            visualList.Clear();
            // LayoutRoot is the top of the walk, so only visuals inside it are searched.
            EnumVisual(LayoutRoot);

            string findText = "";

            try
            {
                // Each visual type below supplies its text from Content, Header or Text; a null
                // Content or Header throws, and the outer catch then ends the whole scan with the
                // suggestions gathered so far.
                foreach (Visual vs in visualList)
                {
                    if (vs is Label)
                    {
                        findText = (vs as Label).Content.ToString();
                    }

                    if (vs is CheckBox)
                    {
                        findText = (vs as CheckBox).Content.ToString();
                    }

                    if (vs is GroupBox)
                    {
                        findText = (vs as GroupBox).Header.ToString();
                    }

                    if (vs is TextBlock)
                    {
                        findText = (vs as TextBlock).Text.ToString();
                    }

                    if (vs is RadioButton)
                    {
                        findText = (vs as RadioButton).Content.ToString();
                    }

                    if (vs is Button)
                    {
                        findText = (vs as Button).Content.ToString();
                    }

                    if (vs is TextBox)
                    {
                        findText = (vs as TextBox).Text.ToString();
                    }

                    // Only ComboBoxItem or string items give new text; bound objects such as
                    // EmailAccount items give none.
                    if (vs is ComboBox)
                    {
                        if ((vs as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (vs as ComboBox).Items.Count; i++)
                            {
                                if ((vs as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem cbi = (ComboBoxItem)(vs as ComboBox).Items[i];
                                    if (cbi != null)
                                    {
                                        findText = cbi.Content.ToString();
                                    }
                                }
                                else if ((vs as ComboBox).Items[i] is string)
                                {
                                    findText = (vs as ComboBox).Items[i].ToString();
                                }

                                if (!String.IsNullOrEmpty(findText))
                                {
                                    SearchSuggestions.Add(findText);
                                }
                            }
                        }

                        // Cleared so the add at the end of the loop does not repeat the last combo
                        // entry.
                        findText = "";
                    }

                    if (vs is ListBox)
                    {
                        ListBox lib = (vs as ListBox);
                        if (lib.Items.Count > 0)
                        {
                            for (int i = 0; i < lib.Items.Count; i++)
                            {
                                if (lib.Items[i] is ListBoxItem)
                                {
                                    ListBoxItem cbi = (ListBoxItem)lib.Items[i];
                                    if (cbi != null)
                                    {
                                        findText = cbi.Content.ToString();
                                    }
                                }
                                else if (lib.Items[i] is string)
                                {
                                    findText = lib.Items[i].ToString();
                                }

                                if (!String.IsNullOrEmpty(findText))
                                {
                                    SearchSuggestions.Add(findText);
                                }
                            }

                            // Reset only when the list had items, unlike the combo box branch.
                            findText = "";
                        }
                    }

                    // Adds the text picked up for single-text controls; empty or null strings are
                    // skipped.
                    if (!String.IsNullOrEmpty(findText))
                    {
                        SearchSuggestions.Add(findText);
                    }
                }
            }
            catch
            {

            }
        }

        #endregion

        #region Resize UI

        /// <summary>
        /// A uniform scale applied as LayoutTransform, so layout is measured again at the new size;
        /// for example scale 1.25 makes a 100-pixel-wide element take 125 pixels.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform scaleTransform1 = new ScaleTransform();

            scaleTransform1.ScaleX = scale;
            scaleTransform1.ScaleY = scale;

            TransformGroup myTransformGroup = new TransformGroup();

            myTransformGroup.Children.Add(scaleTransform1);

            this.LayoutRoot.LayoutTransform = myTransformGroup;
        }

        #endregion

        /// <summary>
        /// When the app's settings object exists, refreshes the Recycle bin tab's shortcut button
        /// state each time this control loads.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                //initialise the Recycle bin tab shortcut component
                App.MWPSettings.MWPRecycleBinSettings.UpdateShortcutsButtonState();
            }
        }
    }
}
