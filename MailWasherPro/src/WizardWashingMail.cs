/*
 * Wizard page whose header, junk option and junk hint are filled from the language file. The
 * constructor does not call BindToLanguageFile, so the owner must call it for these texts to
 * appear.
 */
#region

using System.Windows;
using System.Windows.Controls;
using MailWasherPro.Utils;

#endregion


namespace MailWasherPro
{
    /// <summary>
    ///     Interaction logic for WizardWashingMail.xaml
    /// </summary>
    public partial class WizardWashingMail : UserControl
    {
        #region Special Functions

        public WizardWashingMail()
        {
            InitializeComponent();
        }

        #endregion

        #region Method Implementations

        public void BindToLanguageFile()
        {
            LblHeader.Content =
                App.FindLanguageString("Language/SettingsTab/GeneralSettings/WashMailSettings/AppSelection/Description");
            // The junk texts come from the check-mail settings section, not the wash-mail section
            // used for the header.
            TxtBlkJunkOption.Text = App.FindLanguageString("Language/SettingsTab/GeneralSettings/CheckMailSettings",
                "JunkOption", "@Text");
            txtblkJunkOptionHint.Text = App.FindLanguageString("Language/SettingsTab/GeneralSettings/CheckMailSettings",
                "JunkOptionHint", "@Text");
        }

        #endregion
    }
}
