/*
 * A WPF control for one language filter rule: a combo box whose items hold one check box per
 * language, plus a display item that summarises the choice. Each check box carries a language tag;
 * LanguageExpression reads and writes the set of checked tags as a comma-separated string, and the
 * summary text is rebuilt after the setter runs and whenever the drop-down closes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Animation;

namespace MailWasherPro
{
	public partial class LanguageRule : UserControl
	{


		public LanguageRule()
		{
			this.InitializeComponent();

			// Tags must be set before LanguageExpression is used, since both its getter and setter
			// match check boxes by Tag.
			TagItems();

			CmbBxLanguage.SelectedItem = CmbBxItmDisplayed;
			CmbBxItmDisplayed.Content  = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/Language/EmptyText");

			BtnDelete.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/DeleteButton/@Text");
		}

		private void TagItems()
		{
			ChkBxLangArabic.Tag		= "Arabic";
			ChkBxLangBaltic.Tag		= "Baltic";
			ChkBxLangChinese.Tag		= "Chinese";
			ChkBxLangCyrillic.Tag		= "Cyrillic";
			ChkBxLangGreek.Tag		= "Greek";
			ChkBxLangIndic.Tag		= "Indic";
			ChkBxLangHebrew.Tag		= "Hebrew";
			ChkBxLangJapanese.Tag		= "Japanese";
			ChkBxLangKorean.Tag		= "Korean";
			ChkBxLangTamil.Tag		= "Tamil";
			ChkBxLangThai.Tag		= "Thai";
			ChkBxLangTurkish.Tag		= "Turkish";
			ChkBxLangVietnamese.Tag	= "Vietnamese";
		}


		public int RulePosition
		{
			set
			{
				TxtBlkPosition.Text = value.ToString();
			}
		}



		public string LanguageExpression
		{
			get
			{
				string lanExpression = null;
				CheckBox chkBxLan = null;

				foreach(ComboBoxItem cmbBxItm in CmbBxLanguage.Items)
				{
					if(cmbBxItm.Content is CheckBox)
					{
						chkBxLan = (CheckBox)cmbBxItm.Content;

						if(chkBxLan.IsChecked.Value)
						{
							// With Arabic and Greek checked this yields "Arabic,Greek"; with none
							// checked the result stays null.
							lanExpression = lanExpression == null ? (string)chkBxLan.Tag : lanExpression + ',' + (string)chkBxLan.Tag;
						}
					}
				}

				return lanExpression;
			}

			set
			{
				CheckBox chkBxLan = null;

				foreach(ComboBoxItem cmbBxItm in CmbBxLanguage.Items)
				{
					if(cmbBxItm.Content is CheckBox)
					{
						chkBxLan = (CheckBox)cmbBxItm.Content;
						// A case-insensitive substring match, so "greek,thai" checks both boxes;
						// boxes already checked are never cleared here.
						if(value != null && value.IndexOf((string)chkBxLan.Tag, StringComparison.OrdinalIgnoreCase) > -1)
						{
							chkBxLan.IsChecked = true;
						}
					}
				}

				// Update the language display to reflect content
				UpdateLanguageDisplay();
			}
		}

		private void UpdateLanguageDisplay()
		{
			// Reselecting the summary item keeps it shown in the closed combo box after a check
			// box item was clicked.
			CmbBxLanguage.SelectedItem = CmbBxItmDisplayed;

			CheckBox           chkBxLan    = null;
			List<string>       lanStrings  = new List<string>();
			string             lanString   = null;

			foreach(ComboBoxItem cmbBxItm in CmbBxLanguage.Items)
			{
				if(cmbBxItm.Content is CheckBox)
				{
					chkBxLan = (CheckBox)cmbBxItm.Content;
					if(chkBxLan.IsChecked.Value)
					{
						lanString = ((TextBlock)chkBxLan.Content).Text;
						// Keeps the label text before the space that precedes the first '(', so
						// "Greek (…)" becomes "Greek".
						lanStrings.Add(lanString.Substring(0, lanString.IndexOf('(') - 1));
					}
				}
			}

			if(lanStrings.Count > 0)
			{
				lanString = lanStrings[0];
				// Build language string
				for(int i = 1; i < lanStrings.Count; i++)
				{
					lanString += ", " + lanStrings[i];
				}
				CmbBxItmDisplayed.Content = lanString;
			}
			else
			{
				CmbBxItmDisplayed.Content = App.FindLanguageString("Language/SettingsTab/SpamTools/Filters/FilterTab/Rules/Language/EmptyText");
			}
		}

		private void CmbBxLanguage_DropDownClosed(object sender, EventArgs e)
		{
			UpdateLanguageDisplay();
		}
	}
}
