/*
 * Acts as the settings screen: a tab control with six pages (general, email accounts, spam tools,
 * display, recycle bin, sync), plus a facade that forwards each request to the page controls
 * hosted in those tabs. Most public methods fan out the same call to every page, such as language
 * binding, save and discard, scaling, progress bars and status text, so callers talk only to this
 * control. The account list given to LoadAccountSettings is kept so that ReloadEmailAccounts can
 * feed the same list back to the accounts page later. SelectCurrentSetting maps a section/setting
 * pair onto a tab index and a list index on the matching page.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Xml.Serialization;

namespace MailWasherPro
{
    public partial class SettingsNavigation : UserControl
    {
        /// <summary>
        /// Holds the list reference last passed to LoadAccountSettings. ReloadEmailAccounts hands
        /// this same reference back to the accounts page, and it is null until LoadAccountSettings
        /// has run.
        /// </summary>
        List<EmailAccount> accounts;
        const string LanguageXMLSection = "Language/SettingsTab";

        public SettingsNavigation()
        {
            InitializeComponent();
            // Subscribed here in code, so the handler is attached as soon as the control is built,
            // before it is loaded.
            TabCtrlNavigator.SelectionChanged += TabCtrlNavigator_SelectionChanged;
        }
    
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
        }

        public void Enlarge()
        {
        }

        /// <summary>
        /// Sets the six tab icon captions from the language file, then asks each of the six hosted
        /// pages to bind its own strings.
        /// </summary>
        public void BindToLanguageFile()
        {
            LblEASIcon.Text = App.FindLanguageString(LanguageXMLSection, "EmailAccountSettings", "@IconText");
            LblRecycleBinIcon.Text = App.FindLanguageString(LanguageXMLSection, "RecycleBinSettings", "@IconText");
            LblGeneralIcon.Text = App.FindLanguageString(LanguageXMLSection, "GeneralSettings", "@IconText");
            LblSpamToolsIcon.Text = App.FindLanguageString(LanguageXMLSection, "SpamTools", "@IconText");
            LblDisplayIcon.Text = App.FindLanguageString(LanguageXMLSection, "DisplaySettings", "@IconText");
            LblSyncIcon.Text = App.FindLanguageString(LanguageXMLSection, "SyncSettings", "@IconText");

            MWPGeneralSettings.BindToLanguageFile();
            MWPSpamTools.BindToLanguageFile();
            MWPDisplaySettings.BindToLanguageFile();
            MWPRecycleBinSettings.BindToLanguageFile();
            MWPEmailAccountSettings.BindToLanguageFile();
            MWPSyncSettings.BindToLanguageFile();
        }

        /// <summary>
        /// SelectionChanged is a bubbling routed event, so selection changes from list boxes inside
        /// the pages also arrive here. Marking it handled stops both those and the tab control's
        /// own change from bubbling further up to ancestor handlers.
        /// </summary>
        private void TabCtrlNavigator_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
          e.Handled = true;
        }


        /// <summary>
        /// Selects the recycle bin tab first and then moves that page to its restore section.
        /// </summary>
        public void SwitchToRecycleBinRestoreSettings()
        {
          TabRecycleBin.IsSelected = true;
          MWPRecycleBinSettings.SwitchToRestoreSettings();
        }

        /// <summary>
        /// The accounts tab is selected even when selectAccount is null. In that case no account is
        /// picked and sub is ignored.
        /// </summary>
        public void SwitchToAccountSettings(EmailAccount selectAccount, EmailAccountSettingsTabLayout.SubSetting sub)
        {
          TabItmAccounts.IsSelected = true;
          if (selectAccount!=null)
          {
            MWPEmailAccountSettings.SelectAccount(selectAccount, sub);
          }
        }

        public void SwitchToSpamToolSettings(SpamTools.SubSetting sub)
        {
          TabItmSpamTools.IsSelected = true;
          MWPSpamTools.DisplaySubSetting(sub);
        }

        /// <summary>
        /// The accounts page receives the list first, then the same reference is stored for later
        /// reloads, without a copy.
        /// </summary>
        public void LoadAccountSettings(List<EmailAccount> accounts)
        {
          MWPEmailAccountSettings.LoadAccounts(accounts);
          this.accounts = accounts;
        }

        public void RemoveDuplicateAccounts()
        {
          MWPEmailAccountSettings.RemoveDuplicateAccounts();
        }

        /// <summary>
        /// Reloads the accounts page from the stored list. If LoadAccountSettings was never called,
        /// this passes null.
        /// </summary>
        public void ReloadEmailAccounts()
        {
          MWPEmailAccountSettings.LoadAccounts(accounts);
        }

        /// <summary>
        /// Reports unsaved state for the recycle bin page only. HasUnsavedSettings covers the wider
        /// set of pages.
        /// </summary>
        public bool IsRBSUnsaved
        {
            get { return MWPRecycleBinSettings.IsUnsaved; }
        }

        public void SaveRBS()
        {
            MWPRecycleBinSettings.SaveRestoringSettings();
        }

        public void DiscardRBSChanges()
        {
            MWPRecycleBinSettings.DiscardChanges();
        }

        /// <summary>
        /// True when any of five pages has pending edits. The email account page is not consulted,
        /// just as SaveAllSettings and DiscardAllChanges do not touch it.
        /// </summary>
        public bool HasUnsavedSettings
        {
            get { return MWPRecycleBinSettings.IsUnsaved ||  MWPDisplaySettings.IsUnsaved || MWPGeneralSettings.IsUnsaved || MWPSpamTools.IsUnsaved || MWPSyncSettings.IsUnsaved; }
        }
      
        /// <summary>
        /// The recycle bin page stores two groups, its restore settings and its general settings,
        /// so it gets two save calls. Every other page saves through a single SaveAllSettings.
        /// </summary>
        public void SaveAllSettings()
        {
          MWPRecycleBinSettings.SaveRestoringSettings();
          MWPRecycleBinSettings.SaveGeneralSettings();
          MWPGeneralSettings.SaveAllSettings();
          MWPSpamTools.SaveAllSettings();       
          MWPDisplaySettings.SaveAllSettings();
          MWPSyncSettings.SaveAllSettings();
        }

        public void DiscardAllChanges()
        {
          MWPRecycleBinSettings.DiscardChanges();
          MWPSpamTools.DiscardAllChanges();    
          MWPGeneralSettings.DiscardAllChanges();
          MWPDisplaySettings.DiscardAllChanges();
          MWPSyncSettings.DiscardAllChanges();
        }

        public void InvalidateFavIcons()
        {
            MWPEmailAccountSettings.InvalidateFavIcons();
        }

        /// <summary>
        /// Returns the selected tab's index, or -1 when no tab is selected. 0 to 5 map to General,
        /// Accounts, Spam Tools, Display, Recycle Bin and Sync, as used in SelectCurrentSetting.
        /// </summary>
        public int GetSectionIndex()
        {
          return TabCtrlNavigator.SelectedIndex;
        }

        public void LoadAccounts1(List<EmailAccount> accs)
        {
           accs = new List<EmailAccount>();
          if (accounts.Count>0)
          {
            foreach(EmailAccount e in accounts)
            {
                accs.Add(e);
            }
          }
        }

        /// <summary>
        /// Works through App.MWPMainWindow.MWPSettingsNav rather than this instance, and does
        /// nothing if either is null. Both arguments must be other than -1. For example, Section
        /// Display with Setting 2 selects tab 3 and list row 2, while Setting 7 is outside 0 to 4
        /// and changes nothing.
        /// </summary>
        public void SelectCurrentSetting(int Section, int Setting) // -1 is no section specified
        {
          if (App.MWPMainWindow == null)
            return;

          if (App.MWPMainWindow.MWPSettingsNav == null)
            return;

          if (Section!=-1 && Setting!=-1)
          {
            switch(Section)
            {
              // General accepts settings 0 to 5. The value is used directly as the row index in
              // the categories list.
              case (int)MWPMainWindow.ESection.General:
                   if (Setting >= 0 && Setting<=5)
                   {
                      App.MWPMainWindow.MWPSettingsNav.TabCtrlNavigator.SelectedIndex = 0;
                      App.MWPMainWindow.MWPSettingsNav.MWPGeneralSettings.LstBxCategories.SelectedIndex = Setting;
                   }
                   break;
              // Accounts only switches tabs. Any Setting value other than -1 is accepted and
              // otherwise unused.
              case (int)MWPMainWindow.ESection.Accounts:
                  App.MWPMainWindow.MWPSettingsNav.TabCtrlNavigator.SelectedIndex = 1; 
                  break;
              // Spam tools accepts 0 to 8. After the list row is chosen, the inner switch decides
              // whether the extra panel beside the list is shown and which child view fills it.
              case (int)MWPMainWindow.ESection.SpamTools:
                  if (Setting >= 0 && Setting <= 8)
                  {
                    App.MWPMainWindow.MWPSettingsNav.TabCtrlNavigator.SelectedIndex = 2;
                    App.MWPMainWindow.MWPSettingsNav.MWPSpamTools.LstBxTools.SelectedIndex = Setting;
                    switch (Setting)
                    {
                      case (int)SpamTools.SubSetting.Filters:
                      {
                          // The visibility flags are read from App.MWPSettings, not from the
                          // navigator reached above. All four child views are hidden first, then
                          // at most one is shown, checked in the order import, export, filter
                          // settings. With none of the flags set, the extra grid is hidden
                          // instead.
                          if (App.MWPSettings.MWPSpamTools.ImportVisible || App.MWPSettings.MWPSpamTools.ExportVisible || App.MWPSettings.MWPSpamTools.FilterSettingsVisible)
                          {    
                            App.MWPSettings.MWPSpamTools.MWPImportFilters.Visibility = System.Windows.Visibility.Hidden;
                            App.MWPSettings.MWPSpamTools.MWPExportFilters.Visibility = System.Windows.Visibility.Hidden;
                            App.MWPSettings.MWPSpamTools.MWPFilterSettings.Visibility = System.Windows.Visibility.Hidden;
                            App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.Visibility = System.Windows.Visibility.Hidden;
                            if (App.MWPSettings.MWPSpamTools.ImportVisible)
                              App.MWPSettings.MWPSpamTools.MWPImportFilters.Visibility = System.Windows.Visibility.Visible;
                            else if (App.MWPSettings.MWPSpamTools.ExportVisible)
                              App.MWPSettings.MWPSpamTools.MWPExportFilters.Visibility = System.Windows.Visibility.Visible;
                            else if (App.MWPSettings.MWPSpamTools.FilterSettingsVisible)
                              App.MWPSettings.MWPSpamTools.MWPFilterSettings.Visibility = System.Windows.Visibility.Visible;
                            App.MWPSettings.MWPSpamTools.ShowExtraGrid(true);
                          } else App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);
                      }
                      break;
                      case (int)SpamTools.SubSetting.SpamReporting:
                      {
                         // Here only the spam report view is made visible in the extra grid, and
                         // the other three views are hidden.
                         if (App.MWPSettings.MWPSpamTools.SpamReportingVisible)
                         {
                            App.MWPSettings.MWPSpamTools.MWPImportFilters.Visibility = System.Windows.Visibility.Hidden;
                            App.MWPSettings.MWPSpamTools.MWPExportFilters.Visibility = System.Windows.Visibility.Hidden;
                            App.MWPSettings.MWPSpamTools.MWPFilterSettings.Visibility = System.Windows.Visibility.Hidden;
                            App.MWPSettings.MWPSpamTools.MWPSpamReportSettings.Visibility = System.Windows.Visibility.Visible;
                            App.MWPSettings.MWPSpamTools.ShowExtraGrid(true);
                         } else  App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);
                      }
                      break;
                      // Any other spam tool row has no extra panel, so the grid is hidden.
                      default: App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);
                          break;
                    }
                  }
                  break;
              case (int)MWPMainWindow.ESection.Display:
                  if (Setting >= 0 && Setting <= 4)
                  {
                    App.MWPMainWindow.MWPSettingsNav.TabCtrlNavigator.SelectedIndex = 3;
                    App.MWPMainWindow.MWPSettingsNav.MWPDisplaySettings.LstBxSettings.SelectedIndex = Setting;
                  }
                  break;
              // Recycle bin and sync each accept only rows 0 and 1.
              case (int)MWPMainWindow.ESection.RecycleBin: // Restore Deleted
                  if (Setting == 0 || Setting == 1)
                  {
                    App.MWPMainWindow.MWPSettingsNav.TabCtrlNavigator.SelectedIndex = 4;
                    App.MWPMainWindow.MWPSettingsNav.MWPRecycleBinSettings.LstBxSettings.SelectedIndex = Setting;
                  }
                  break;
              case (int)MWPMainWindow.ESection.Sync: // Sync and Backup Settings
                  if (Setting == 0 || Setting == 1)
                  {
                    App.MWPMainWindow.MWPSettingsNav.TabCtrlNavigator.SelectedIndex = 5;
                    App.MWPMainWindow.MWPSettingsNav.MWPSyncSettings.LstBxSettings.SelectedIndex = Setting;
                  }
                  break;
             default: // No Section Requested
                  break;  
            }  
          }               
        }

        /// <summary>
        /// Keeps the tab control filling this control. A zero dimension, as happens before layout,
        /// is skipped so the previous size is kept.
        /// </summary>
        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            if (this.ActualWidth > 0)
            {
                TabCtrlNavigator.Width = this.ActualWidth;
            }
            if (this.ActualHeight > 0)
            {
                TabCtrlNavigator.Height = this.ActualHeight;
            }
        }

        /// <summary>
        /// Icons have a base size of 35, so scale 1.5 gives 52.5. Font size comes from this
        /// control's own FontSize rather than each label's current size, so repeated calls do not
        /// compound. After the icons, every page scales itself.
        /// </summary>
        public void UpdateScale(double scale)
        {
          rectGeneralIcon.Width = 35 * scale;
          rectGeneralIcon.Height = 35 * scale;
          LblGeneralIcon.FontSize = this.FontSize * scale;
          rectEASIcon.Width = 35 * scale;
          rectEASIcon.Height = 35 * scale;
          LblEASIcon.FontSize = this.FontSize * scale;
          rectSpamToolsIcon.Width = 35 * scale;
          rectSpamToolsIcon.Height = 35 * scale;
          LblSpamToolsIcon.FontSize = this.FontSize * scale;
          rectDisplayIcon.Width = 35 * scale;
          rectDisplayIcon.Height = 35 * scale;
          LblDisplayIcon.FontSize = this.FontSize * scale;
          rectRecycleBinIcon.Width = 35 * scale;
          rectRecycleBinIcon.Height = 35 * scale;
          LblRecycleBinIcon.FontSize = this.FontSize * scale;
          rectSyncIcon.Width = 35 * scale;
          rectSyncIcon.Height = 35 * scale;
          LblSyncIcon.FontSize = this.FontSize * scale;
          MWPGeneralSettings.UpdateScale(scale);
          MWPDisplaySettings.UpdateScale(scale);
          MWPRecycleBinSettings.UpdateScale(scale);
          MWPSyncSettings.UpdateScale(scale);
          MWPEmailAccountSettings.UpdateScale(scale);
          MWPSpamTools.UpdateScale(scale);
        }

        /// <summary>
        /// Resets every progress bar on all six pages, including the spam tools extra bar, to a
        /// determinate 0..1 range at 0, which shows an empty bar.
        /// </summary>
        public void StopProgressBarsAnimation()
        {
          MWPGeneralSettings.progressBar.Minimum = 0;
          MWPGeneralSettings.progressBar.Maximum = 1;
          MWPGeneralSettings.progressBar.Value = 0;
          MWPGeneralSettings.progressBar.IsIndeterminate = false;

          MWPEmailAccountSettings.progressBar.Minimum = 0;
          MWPEmailAccountSettings.progressBar.Maximum = 1;
          MWPEmailAccountSettings.progressBar.Value = 0;
          MWPEmailAccountSettings.progressBar.IsIndeterminate = false;

          MWPSpamTools.progressBar.Minimum = 0;
          MWPSpamTools.progressBar.Maximum = 1;
          MWPSpamTools.progressBar.Value = 0;
          MWPSpamTools.progressBar.IsIndeterminate = false;
          MWPSpamTools.progressBarExtra.Minimum = 0;
          MWPSpamTools.progressBarExtra.Maximum = 1;
          MWPSpamTools.progressBarExtra.Value = 0;
          MWPSpamTools.progressBarExtra.IsIndeterminate = false;

          MWPDisplaySettings.progressBar.Minimum = 0;
          MWPDisplaySettings.progressBar.Maximum = 1;
          MWPDisplaySettings.progressBar.Value = 0;
          MWPDisplaySettings.progressBar.IsIndeterminate = false;

          MWPRecycleBinSettings.progressBar.Minimum = 0;
          MWPRecycleBinSettings.progressBar.Maximum = 1;
          MWPRecycleBinSettings.progressBar.Value = 0;
          MWPRecycleBinSettings.progressBar.IsIndeterminate = false;

          MWPSyncSettings.progressBar.Minimum = 0;
          MWPSyncSettings.progressBar.Maximum = 1;
          MWPSyncSettings.progressBar.Value = 0;
          MWPSyncSettings.progressBar.IsIndeterminate = false;

        }
        /// <summary>
        /// Only switches every bar to indeterminate. The range and value are left as they were.
        /// </summary>
        public void StartProgressBarsAnimation()
        {
          MWPGeneralSettings.progressBar.IsIndeterminate = true;
          MWPEmailAccountSettings.progressBar.IsIndeterminate = true;
          MWPSpamTools.progressBar.IsIndeterminate = true;
          MWPSpamTools.progressBarExtra.IsIndeterminate = true;
          MWPDisplaySettings.progressBar.IsIndeterminate = true;
          MWPRecycleBinSettings.progressBar.IsIndeterminate = true;
          MWPSyncSettings.progressBar.IsIndeterminate = true;
        }
        /// <summary>
        /// Minimum is not set here, so it keeps its earlier value. With a minimum of 0, value 3 and
        /// max 10 fill 30%. IsIndeterminate is not cleared, so the numbers only show once
        /// StopProgressBarsAnimation has made the bars determinate.
        /// </summary>
        public void SetProgressBarsValue(double value, double max)
        {
          MWPGeneralSettings.progressBar.Maximum = max;
          MWPGeneralSettings.progressBar.Value = value;
          MWPEmailAccountSettings.progressBar.Maximum = max;
          MWPEmailAccountSettings.progressBar.Value = value;
          MWPSpamTools.progressBar.Maximum = max;
          MWPSpamTools.progressBar.Value = value;
          MWPSpamTools.progressBarExtra.Maximum = max;
          MWPSpamTools.progressBarExtra.Value = value;
          MWPDisplaySettings.progressBar.Maximum = max;
          MWPDisplaySettings.progressBar.Value = value;
          MWPRecycleBinSettings.progressBar.Maximum = max;
          MWPRecycleBinSettings.progressBar.Value = value;
          MWPSyncSettings.progressBar.Maximum = max;
          MWPSyncSettings.progressBar.Value = value;
        }
        /// <summary>
        /// Writes the same text to every page's status line, including the spam tools extra panel.
        /// </summary>
        public void UpdateStatusText(string text)
        {
          MWPGeneralSettings.mailStatus.Text = text;
          MWPEmailAccountSettings.mailStatus.Text = text;
          MWPSpamTools.mailStatus.Text = text;
          MWPSpamTools.mailStatusExtra.Text = text;
          MWPDisplaySettings.mailStatus.Text = text;
          MWPRecycleBinSettings.mailStatus.Text = text;
          MWPSyncSettings.mailStatus.Text = text;
        }

        /// <summary>
        /// Null or empty text leaves the old text in place. The email account page is not updated
        /// here.
        /// </summary>
        public void UpdateLastAutomaticCheckText(string text)
        {
          if (string.IsNullOrEmpty(text))
            return;
          MWPGeneralSettings.TxtBlkLastAutomaticCheck.Text = text;
          MWPSpamTools.TxtBlkLastAutomaticCheck.Text = text;
          MWPSpamTools.TxtBlkLastAutomaticCheckExtra.Text = text;
          MWPDisplaySettings.TxtBlkLastAutomaticCheck.Text = text;
          MWPRecycleBinSettings.TxtBlkLastAutomaticCheck.Text = text;
          MWPSyncSettings.TxtBlkLastAutomaticCheck.Text = text;
        }
        /// <summary>
        /// The spam tools extra text block and the email account page are not changed by this call.
        /// </summary>
        public void SetLastAutomaticCheckTextVisibility(Visibility visibility)
        {
          MWPGeneralSettings.TxtBlkLastAutomaticCheck.Visibility = visibility;
          MWPSpamTools.TxtBlkLastAutomaticCheck.Visibility = visibility;
          MWPDisplaySettings.TxtBlkLastAutomaticCheck.Visibility = visibility;
          MWPRecycleBinSettings.TxtBlkLastAutomaticCheck.Visibility = visibility;
          MWPSyncSettings.TxtBlkLastAutomaticCheck.Visibility = visibility;
        }
    }

}
