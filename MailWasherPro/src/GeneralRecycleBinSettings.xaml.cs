/*
 * A WPF settings panel for the recycle bin cache time, where a slider holds the maximum number of
 * days kept. The first Loaded event (when a main window exists) queues LoadFromServerApp on the
 * thread pool. That method reads SETTINGS/MaxCacheDays from App.MailAPI's settings XML and hands
 * the slider update to the UI thread, with allowChangedEvents off so the update raises no
 * SettingsChanged. Save writes the slider back into the same XML. The panel also forwards help-bar
 * updates, gathers visible texts as search suggestions and applies a zoom scale.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml;

namespace MailWasherPro
{
    public partial class GeneralRecycleBinSettings : UserControl
    {
        /// <summary>
        /// Set true only by SettingsModified, and only when SettingsChanged has a subscriber. Once
        /// it is true, LoadFromServerApp no longer overwrites the slider, so the user's pending
        /// edit survives a reload; callers can clear it through Changed.
        /// </summary>
        private bool changed = false;
        /// <summary>
        /// Section of the language file under which every string for this panel is looked up.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/RecycleBinSettings";

        public GeneralRecycleBinSettings()
        {
            this.InitializeComponent();
        }

        public void BindToLanguageFile()
        {
            // General section
            this.txtblkTitle.Text = App.FindLanguageString(LanguageXMLSection, "@HeaderText");
            // Upper-casing only a non-empty result avoids calling ToUpper on a null lookup result.
            if (!String.IsNullOrEmpty(this.txtblkTitle.Text))
                this.txtblkTitle.Text = this.txtblkTitle.Text.ToUpper();

            // Prefix and suffix come from the @Prefix and @Suffix attributes of the CacheTime node
            // in the same section.
            this.LblCachePrefix.Content = App.FindLanguageString(LanguageXMLSection, "CacheTime", "@Prefix");
            this.LblCacheSuffix.Content = App.FindLanguageString(LanguageXMLSection, "CacheTime", "@Suffix");
        }

        // information bar
        public event EmailAccountSettingsTabLayout.HelpInfoEventDelegate UpdateHelpInfo;

        private void InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType modType, string text, bool setAsDefault)
        {
            // With no subscriber the help request is dropped.
            if (this.UpdateHelpInfo != null)
                this.UpdateHelpInfo(new EmailAccountSettingsTabLayout.HelpInfoEventArgs(modType, text, setAsDefault));
        }

        private void DefaultHelpInfo(object sender, MouseEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        private void LostFocus_DefaultHelpInfo(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Default, null, false);
        }

        /// <summary>
        /// Sends Reset rather than Default; what each one does is up to the subscriber.
        /// </summary>
        private void LostFocus_ResetHelpInfo(object sender, RoutedEventArgs e)
        {
            this.InvokeUpdateHelpInfoEvent(EmailAccountSettingsTabLayout.HelpInfoEventArgs.ModifyType.Reset, null, false);
        }

        // Events

        // SettingsChanged - fired when any value is set that wasn't set by XML
        public event EventHandler SettingsChanged = null;
        public bool Changed
        {
            get { return this.changed; }
            set { this.changed = value; }
        }
        private void SettingsModified(object sender, RoutedEventArgs e)
        {
            // Both conditions must hold: programmatic loads turn allowChangedEvents off, and
            // without a subscriber the change is not even marked in changed.
            if (this.allowChangedEvents && this.SettingsChanged != null)
            {
                this.changed = true;
                this.SettingsChanged(sender, EventArgs.Empty);
            }
        }

        // UI calls

        private void SldrClearCahce_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            this.SettingsModified(sender, e);
        }

        /// <summary>
        /// LoadFromServerApp runs on a pool thread, so the slider must be set through its
        /// Dispatcher. Invoke is synchronous, so the value is applied before this returns.
        /// </summary>
        private void XThreadUpdateSliderValue(double val)
        {
            if (App.IsMainThread == false)
                this.SldrClearCahce.Dispatcher.Invoke(new MWPEventDelegates.XThreadOneArgDelegate(this.UpdateSliderValue), val);
            else
                this.UpdateSliderValue(val);
        }
        private void UpdateSliderValue(object val)
        {
            // The value arrives boxed as object through the one-argument delegate. Anything other
            // than a double is ignored.
            if (val is double)
                this.SldrClearCahce.Value = (double)val;
        }

        // windows data load function

        private bool initialLoad = true;
        /// <summary>
        /// The object parameter gives the method the WaitCallback shape that
        /// ThreadPool.QueueUserWorkItem needs.
        /// </summary>
        public void LoadFromServerApp(object o)
        {
            int maxCacheDays = GetMaxCacheDays();
            if (maxCacheDays > -1)
            {
                if (!this.changed)
                {
                    // Events are muted around the update so the slider's ValueChanged does not
                    // mark the panel as changed. For example, a server value of 30 moves the
                    // slider to 30 without raising SettingsChanged.
                    this.allowChangedEvents = false;
                    this.XThreadUpdateSliderValue(maxCacheDays);
                    this.allowChangedEvents = true;
                }
            }
        }

        // Save to server function

        public static int GetMaxCacheDays()
        {
            // Returns -1 when there is no settings XML, no MaxCacheDays node, or text that is not
            // an integer. For example, "14" returns 14. A stored negative number also fails
            // LoadFromServerApp's greater-than -1 check.
            XmlDocument sxml = App.MailAPI.GetSettingXml();
            if (sxml != null)
            {
                // Get MaxCacheDays
                XmlNode ndMaxCacheDays = sxml.SelectSingleNode("SETTINGS/MaxCacheDays");
                int maxCacheDays;
                if (ndMaxCacheDays != null && int.TryParse(ndMaxCacheDays.InnerText, out maxCacheDays))
                    return maxCacheDays;
            }

            return -1;  // Didn't load from server
        }

        /// <summary>
        /// The slider value is truncated, not rounded, so 7.8 is saved as "7". If the node is
        /// missing, the XML is still passed back to SetSettingXml unchanged.
        /// </summary>
        public void Save()
        {
            XmlDocument sxml = App.MailAPI.GetSettingXml();
            if (sxml != null)
            {
                // Set MaxCacheDays
                XmlNode ndMaxCacheDays = sxml.SelectSingleNode("SETTINGS/MaxCacheDays");
                if (ndMaxCacheDays != null)
                    ndMaxCacheDays.InnerText = ((int)this.SldrClearCahce.Value).ToString();

                App.MailAPI.SetSettingXml(sxml);
            }
        }

        private bool allowChangedEvents = true;

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control re-enters the visual tree. initialLoad limits
            // the background server load to the first time, but the shortcut button state below is
            // refreshed on every load.
            if (initialLoad && App.MWPMainWindow != null)
            {
                this.initialLoad = false;
                ThreadPool.QueueUserWorkItem(this.LoadFromServerApp);
            }
            if (App.MWPMainWindow != null && App.MWPSettings != null)
                App.MWPSettings.MWPRecycleBinSettings.UpdateShortcutsButtonState();
        }

        private List<Visual> visualList = new List<Visual>();

        /// <summary>
        /// A depth-first, pre-order walk that appends every descendant to visualList without
        /// clearing it, so the caller must clear the list first. Any exception silently stops the
        /// walk where it is.
        /// </summary>
        private void EnumVisual(Visual myVisual)
        {
            try
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(myVisual); i++)
                {
                    Visual childVisual = (Visual)VisualTreeHelper.GetChild(myVisual, i);

                    // add the visual to the stored list.
                    visualList.Add(childVisual);

                    // continue the visual-search
                    EnumVisual(childVisual);
                }
            }
            catch { }
        }

        public List<string> SearchSuggestions = new List<string>();

        /// <summary>
        /// The text of each visual is taken from its type and added at the end of the loop.
        /// suggestString is only cleared after a ComboBox or ListBox, so it carries over between
        /// visuals otherwise. Any exception, such as null content, ends the scan and keeps the
        /// suggestions gathered so far.
        /// </summary>
        public void UpdateSearchSuggestions()
        {
            this.SearchSuggestions.Clear();

            this.visualList.Clear();
            this.EnumVisual(this.LayoutRoot);

            string suggestString = "";

            try
            {
                foreach (Visual v in visualList)
                {
                    if (v is Label)
                    {
                        suggestString = (v as Label).Content.ToString();
                    }

                    if (v is CheckBox)
                    {
                        suggestString = (v as CheckBox).Content.ToString();
                    }

                    if (v is GroupBox)
                    {
                        suggestString = (v as GroupBox).Header.ToString();
                    }

                    if (v is TextBlock)
                    {
                        suggestString = (v as TextBlock).Text.ToString();
                    }

                    if (v is RadioButton)
                    {
                        suggestString = (v as RadioButton).Content.ToString();
                    }

                    if (v is Button)
                    {
                        suggestString = (v as Button).Content.ToString();
                    }

                    if (v is TextBox)
                    {
                        suggestString = (v as TextBox).Text.ToString();
                    }

                    // Each ComboBoxItem's content or string item is added directly. Clearing
                    // suggestString afterwards stops the final check from adding the last item a
                    // second time.
                    if (v is ComboBox)
                    {
                        if ((v as ComboBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (v as ComboBox).Items.Count; i++)
                            {
                                if ((v as ComboBox).Items[i] is ComboBoxItem)
                                {
                                    ComboBoxItem item = (ComboBoxItem)(v as ComboBox).Items[i];
                                    if (item != null)
                                        suggestString = item.Content.ToString();
                                }
                                else if ((v as ComboBox).Items[i] is string)
                                {
                                    suggestString = (v as ComboBox).Items[i].ToString();
                                }

                                if (!string.IsNullOrEmpty(suggestString))
                                    this.SearchSuggestions.Add(suggestString);

                            }
                        }
                        suggestString = "";
                    }

                    // Same per-item handling as for ComboBox, but the clear happens only when the
                    // list has items.
                    if (v is ListBox)
                    {
                        if ((v as ListBox).Items.Count > 0)
                        {
                            for (int i = 0; i < (v as ListBox).Items.Count; i++)
                            {
                                if ((v as ListBox).Items[i] is ListBoxItem)
                                {
                                    ListBoxItem item = (ListBoxItem)(v as ListBox).Items[i];
                                    if (item != null)
                                        suggestString = item.Content.ToString();
                                }
                                else if ((v as ListBox).Items[i] is string)
                                {
                                    suggestString = (v as ListBox).Items[i].ToString();
                                }

                                if (!string.IsNullOrEmpty(suggestString))
                                    this.SearchSuggestions.Add(suggestString);
                            }
                            suggestString = "";
                        }
                    }

                    if (!string.IsNullOrEmpty(suggestString))
                        this.SearchSuggestions.Add(suggestString);
                }

            }
            catch { }
        }

        /// <summary>
        /// A LayoutTransform, unlike a RenderTransform, is applied before layout, so the panel
        /// takes up the scaled size. A scale of 1.5 shows everything at 150 percent.
        /// </summary>
        public void UpdateScale(double scale)
        {
            ScaleTransform st = new ScaleTransform();
            st.ScaleX = scale;
            st.ScaleY = scale;
            TransformGroup tg = new TransformGroup();
            tg.Children.Add(st);
            this.LayoutRoot.LayoutTransform = tg;
        }
    }

}
