/*
 * Shows an account-wizard panel that tells the user how to turn off their mail program's own
 * automatic checking, with all of its text read from the language file. The constructor binds the
 * description and starts in the Unknown state. Callers then pass the detected program to
 * SetInstructions, which picks one of three layouts.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MailWasherPro {
    /// <summary>
    /// Interaction logic for DisableAutoChecking.xaml
    /// </summary>
    public partial class DisableAutoChecking : System.Windows.Controls.UserControl {
        private const string LanguageXMLSection = "Language/AccountWizard/DisableAutoChecking";

        /// <summary>
        /// Member names are used through ToString as keys in the language section, so renaming a
        /// member changes which instruction text is found.
        /// </summary>
        public enum MailProgram {
            WindowsLiveMail,
            WindowsMail,
            OutlookExpress,
            MSOutlook,
            IncrediMail,
            Thunderbird,
            Eudora,
            Pegasus,
            Netscape,
            CustomProgram,
            WebAddress,
            Unknown
        }
        public DisableAutoChecking() {
            this.InitializeComponent();
            this.BindToLanguageFile();
            this.SetInstructions(MailProgram.Unknown);
        }
        public void BindToLanguageFile() {
            TxtBlkDescription.Text = App.FindLanguageString(LanguageXMLSection, "Description");
        }
        public void SetInstructions(MailProgram program) {
            // Custom and unknown programs show the description alone, with the step grid
            // collapsed. Web addresses and programs that MailPrefs reports as supported collapse
            // the whole panel, which also hides the grid.
            if (program == MailProgram.CustomProgram || program == MailProgram.Unknown) {
                LayoutRoot.Visibility = Visibility.Visible;
                GrdInstructions.Visibility = Visibility.Collapsed;
            } else if (program == MailProgram.WebAddress || Utils.MailPrefs.IsMailProgramSupported(program)) {
                LayoutRoot.Visibility = Visibility.Collapsed;
            } else {
                LayoutRoot.Visibility = Visibility.Visible;
                GrdInstructions.Visibility = Visibility.Visible;
                string header = App.FindLanguageString(LanguageXMLSection, "InstructionHeader");

                TxtBlkInstructionHeader.Text = header.Replace("[$Program]", App.FindLanguageString(LanguageXMLSection, program.ToString(), "@Text"));
                TxtBlkInstructions.Text = App.FindLanguageString(LanguageXMLSection, program.ToString());
            }
        }
    }
}
