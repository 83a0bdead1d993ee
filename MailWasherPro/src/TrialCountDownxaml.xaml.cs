/*
 * Shows the trial countdown: a progress bar of days left, a title, a calendar tile and a
 * description. The InstalledDate setter is the input; it puts the days remaining into the progress
 * bar's Value. BindToLanguageFile and BuildDescription then read that value back, so the date must
 * be set before binding. The buy button and the link both hand off to shared app helpers.
 */
using System;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Input;
using System.Text.RegularExpressions;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace MailWasherPro
{
    public partial class TrialCountDownxaml : UserControl
    {
        private const string LanguageXMLSection = "Language/Registration";
        private DateTime installedDate;

        public TrialCountDownxaml()
        {
            InitializeComponent();
            if (App.IsHighContrastDark)
            {
                Resources.Clear();
            }

            // The maximum must be set here, before InstalledDate assigns Value, because a WPF
            // progress bar clamps Value to its range.
            PrgBrDaysRemaining.Maximum = App.TrialPeriod;
        }

        public void BindToLanguageFile()
        {
            // Trials longer than 30 days relabel the middle and end ticks with the 90- and 180-day
            // strings instead of 15 and 30.
            var flag = App.TrialPeriod > 30;
            var daysRemaining = (int)PrgBrDaysRemaining.Value;
            // A clamped value of 0 means the trial has ended.
            if (daysRemaining > 0)
            {
                TxtBlkTitle.Text = App.FindLanguageString(LanguageXMLSection, "Title", "Trial")
                    .Replace("[$Num]", daysRemaining.ToString())
                    .Replace("[$Period]", App.TrialPeriod.ToString());
            }
            else
            {
                TxtBlkTitle.Text = App.FindLanguageString(LanguageXMLSection, "Title/Trial", "@ExpiredText")
                    .Replace("[$Period]", App.TrialPeriod.ToString());
            }

            TxtBlk0Days.Text = App.FindLanguageString(LanguageXMLSection, "ProgressBar", "Days0");
            TxtBlk15Days.Text = App.FindLanguageString(LanguageXMLSection, "ProgressBar", flag ? "Days90" : "Days15");
            TxtBlk30Days.Text = App.FindLanguageString(LanguageXMLSection, "ProgressBar", flag ? "Days180" : "Days30");
            BtnBuy.Content = App.FindLanguageString(LanguageXMLSection, "BuyButton", "@Text");
            TxtBlkActivateHeader.Text = App.FindLanguageString(LanguageXMLSection, "Activate", "@HeaderTrial");
            if (!string.IsNullOrEmpty(TxtBlkActivateHeader.Text))
            {
                TxtBlkActivateHeader.Text = TxtBlkActivateHeader.Text.ToUpper();
            }

            TxtBlkCalandarPeriod.Text = App.FindLanguageString(LanguageXMLSection, "Calendar", "Day");

            TxtBlkCalendarValue.Text = daysRemaining.ToString();
            BuildDescription();
            MWPActivateKey.BindToLanguageFile();
        }

        private void BuildDescription()
        {
            TxtBlkDescription.Text = null;
            var textElements = TxtBlkDescription.Inlines;
            string description;
            var daysRemaining = (int)PrgBrDaysRemaining.Value;
            if (daysRemaining > 0)
            {
                description = App.FindLanguageString(LanguageXMLSection, "Description", "Trial")
                    .Replace("[$Num]", daysRemaining.ToString())
                    .Replace("[$Period]", App.TrialPeriod.ToString());
            }
            else
            {
                description = App.FindLanguageString(LanguageXMLSection, "Description", "ExpiredTrial")
                    .Replace("[$Period]", App.TrialPeriod.ToString());
            }


            // The pattern matches [b]…[/b], [i]…[/i] or a bare [$Link] token. Plain text before
            // each match is added as a run, and bold and italic content is wrapped in its own
            // inline. A [$Link] match adds nothing to this block. The .* parts are greedy, so two
            // bold spans on one line become a single match. The 500 ms timeout limits how long the
            // match may run.
            var parameters = @"\[b\](?<boldContent>.*)\[/b\]|\[i\](?<italicContent>.*)\[/i\]|\[\$Link\]";
            var num = 0;
            var matches = Regex.Matches(description, parameters, RegexOptions.None, TimeSpan.FromMilliseconds(500.0));
            foreach (Match match in matches)
            {
                if (match.Index > num)
                {
                    textElements.Add(new Run(description.Substring(num, match.Index - num)));
                }

                var groups = match.Groups;
                if (groups["boldContent"].Success)
                {
                    var @group = groups["boldContent"];
                    textElements.Add(new Bold(new Run(@group.Value)));
                }
                else if (groups["italicContent"].Success)
                {
                    var @group2 = groups["italicContent"];
                    textElements.Add(new Italic(new Run(@group2.Value)));
                }

                num = match.Index + match.Length;
            }

            // Text after the last match goes into the second text block, not the inline
            // collection.
            if (num < description.Length)
            {
                TxtBlkDescription1.Text = description.Substring(num);
            }
        }

        private void txtBlkLink_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            App.OpenWebLink("https://forum.vendor.example/viewforum.php?f=50");
        }

        public DateTime InstalledDate
        {
            set
            {
                installedDate = value;
                var installedDays = App.TrialPeriod;
                // Example: a 30-day trial installed 12 days ago gives 18. An install older than
                // the trial gives a negative number, which the progress bar clamps to 0.
                var daysSinceInstall = DateTime.Today.Subtract(value).Days;
                var x = installedDays - daysSinceInstall;
                PrgBrDaysRemaining.Value = x;
            }
        }

        private void BtnBuy_Click(object sender, RoutedEventArgs e)
        {
            RegistrationStatus.OpenBuyLink();
        }

        /// <summary>
        /// The semi-bold face is used only when the main window uses the regular Inter UI family;
        /// otherwise the markup fonts remain.
        /// </summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            var _MW2DemiFont = new FontFamily(
                new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");


            if (App.MWPMainWindow is not null)
            {
                if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
                {
                    TxtBlkTitle.FontFamily =
                        _MW2DemiFont;

                    TxtBlkDescription.FontFamily =
                        _MW2DemiFont;

                    TxtBlkActivateHeader.FontFamily =
                        _MW2DemiFont;
                }
            }
        }
    }
}
