/*
 * A pane that explains how an email row got its score. It has one group box per evaluation source:
 * learning, friends list, blacklist, RBL, first alert and filter. A group is shown only when that
 * source applied to the row, and a total with a Spam, Good or undetermined look is shown below
 * them. The constructor captures brushes from the XAML and resets the pane through ClearInfo.
 * BindToLanguageFile loads the localized labels and the format templates that LoadEmail later
 * fills. LoadEmail redraws the whole pane for each row, and on an invalid row or any error it
 * falls back to ClearInfo.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Media;
using MailWasherPro.Data;
using System;

namespace MailWasherPro
{
	/// <summary>
	/// PreviewEvaluation.xaml の相互作用ロジック
	/// </summary>
	public partial class PreviewEvaluation : UserControl
	{
		private const string LanguageXMLSection = "Language/MailGrid/PreviewPane/EvaluationPreview";

		private string pointsText; // "POINTS", "所", etc. - Preceeded by white space.
		/// <summary>
		/// After BindToLanguageFile, these three hold format strings whose placeholder has become
		/// {0}. They are null until then, and LoadEmail guards against that before formatting.
		/// </summary>
		private string descLearning; // Text in base language, e.g. English: "Learning algorithm classification: [$Classification]."
		private string descRBL; // Text in base language, e.g. English: "Sender address found in RBL '[$Server]'."
		private string descFilters; // Text in base language The Filter Item [$Filter] was found"

		/// <summary>
		/// Read from the design-time XAML elements in the constructor. SetPointsText then reuses
		/// these colours for every group, whichever element they came from.
		/// </summary>
		private Brush spamPointsBrush;
		private Brush goodPointsBrush;
		private Brush goodEvalIconBrush;
		private Brush spamEvalIconBrush;

		/// <summary>
		/// Border and background brushes for the total box, one set each for spam, undetermined and
		/// good. ClearInfo applies the undetermined set, and LoadEmail picks a set by comparing the
		/// total with the thresholds.
		/// </summary>
		private Brush spamTotalOutBorderBrush;
		private Brush spamTotalInBorderBrush;
		private Brush spamTotalBackgroundBrush;
		
		private Brush undeterminedTotalOutBorderBrush;
		private Brush undeterminedTotalInBorderBrush;
		private Brush undeterminedTotalBackgroundBrush;

		private Brush goodTotalOutBorderBrush;
		private Brush goodTotalInBorderBrush;
		private Brush goodTotalBackgroundBrush;

		/// <summary>
		/// Raised with this control as the only argument when the close button is clicked. Hiding
		/// the pane is left to whoever subscribes.
		/// </summary>
		public event MWPEventDelegates.NoArgEventDelegate CloseRequest;

		public PreviewEvaluation()
		{
			this.InitializeComponent();
			// These are captured before any SetPointsText call changes the elements' Foreground
			// and Fill, so the original XAML colours are kept.
			spamPointsBrush = TxtBlkBlacklistValue.Foreground;
			goodPointsBrush = TxtBlkFriendsValue.Foreground;
			goodEvalIconBrush = RectFriendsEvalIcon.Fill;
			spamEvalIconBrush = RectBlacklistEvalIcon.Fill;

			spamTotalOutBorderBrush = (Brush)new BrushConverter().ConvertFromString(@"#FFB4282E"); //Red Dark 180 40 46
			spamTotalInBorderBrush = (Brush)new BrushConverter().ConvertFromString(@"#FFE15847"); //Red Medium 225 88 71
			spamTotalBackgroundBrush = (Brush)new BrushConverter().ConvertFromString(@"#FFDA262E"); //Red Accent 218 38 46

			undeterminedTotalOutBorderBrush = (Brush)new BrushConverter().ConvertFromString(@"#FF396893"); //Blue Dark 57 104 147
			undeterminedTotalInBorderBrush = (Brush)new BrushConverter().ConvertFromString(@"#FF77A4D7"); //Blue Medium 119 164 215
			undeterminedTotalBackgroundBrush = (Brush)new BrushConverter().ConvertFromString(@"#FF5B95CF"); //Blue Accent 91 149 207

			goodTotalOutBorderBrush = (Brush)new BrushConverter().ConvertFromString(@"#FF5B95CF"); //Blue Accent 91 149 207
			goodTotalInBorderBrush = (Brush)new BrushConverter().ConvertFromString(@"#FF13A478"); //Green Medium 19 164 120
			goodTotalBackgroundBrush = (Brush)new BrushConverter().ConvertFromString(@"#FF009660"); //Green Accent 0 150 96

			// Runs last because ClearInfo applies the undetermined brushes created just above.
			this.ClearInfo();
		}

		

		/// <summary>
		/// Fills the static labels from the language file and keeps three descriptions as templates
		/// for LoadEmail. The friends and blacklist descriptions are set here but rebuilt for each
		/// row in LoadEmail.
		/// </summary>
		public void BindToLanguageFile()
		{
			this.TxtBlkHeader.Text = App.FindLanguageString(LanguageXMLSection, "@Header").ToUpper();
			this.TxtBlkDescription.Text = App.FindLanguageString(LanguageXMLSection, "Description");

			this.TxtBlkLearningHeader.Text = App.FindLanguageString(LanguageXMLSection, "Learning", "@Header");
			this.descLearning = App.FindLanguageString(LanguageXMLSection, "Learning", "Description").Replace("[$Classification]", "{0}");
			// The leading space separates the unit from the number, giving text such as "+5
			// POINTS".
			this.pointsText = " " + App.FindLanguageString(LanguageXMLSection, "PointsText");

			this.TxtBlkFriendsHeader.Text = App.FindLanguageString(LanguageXMLSection, "FriendsList", "@Header");
			this.TxtBlkFriendsDescription.Text = App.FindLanguageString(LanguageXMLSection, "FriendsList", "Description");
			this.TxtBlkBlacklistHeader.Text = App.FindLanguageString(LanguageXMLSection, "Blacklist", "@Header");
			this.TxtBlkBlacklistDescription.Text = App.FindLanguageString(LanguageXMLSection, "Blacklist", "Description");

			this.TxtBlkRBLHeader.Text = App.FindLanguageString(LanguageXMLSection, "RBL", "@Header");
			this.descRBL = App.FindLanguageString(LanguageXMLSection, "RBL", "Description").Replace("[$Server]", "{0}");

			this.TxtBlkFAHeader.Text = App.FindLanguageString(LanguageXMLSection, "FA", "@Header");
			this.TxtBlkFADescription.Text = App.FindLanguageString(LanguageXMLSection, "FA", "Description");

			this.TxtBlkFiltersHeader.Text = App.FindLanguageString(LanguageXMLSection, "Filters", "@Header");
			this.descFilters = App.FindLanguageString(LanguageXMLSection, "Filters", "Description").Replace("[$Filter]", "{0}");

			this.TxtBlkTotalText.Text = App.FindLanguageString(LanguageXMLSection, "Total", "@Text");
		}

		/// <summary>
		/// Returns the pane to its empty, undetermined state. All six groups are collapsed, the
		/// total shows 0, the gauge takes the NeutralRadar resource, the undetermined brushes are
		/// applied and the classification label is cleared.
		/// </summary>
		public void ClearInfo()
		{
			this.GrpBxBlacklist.Visibility = this.GrpBxFilters.Visibility = this.GrpBxFriends.Visibility = this.GrpBxLearning.Visibility = this.GrpBxRBL.Visibility = this.GrpBxFA.Visibility = Visibility.Collapsed;
			this.TxtBlkTotalValue.Text = "0";
			this.RectSpamGauge.Fill = (System.Windows.Media.Brush)this.FindResource("NeutralRadar");
			this.BorderTotalOut.Background = undeterminedTotalBackgroundBrush;
			this.BorderTotalOut.BorderBrush = undeterminedTotalOutBorderBrush;
			this.BorderTotalIn.BorderBrush = undeterminedTotalInBorderBrush;
			this.LblClassificationValue.Content = null;
		}

		private void BtnClose_Click(object sender, RoutedEventArgs e)
		{
			this.CloseRequest?.Invoke(this);
		}

		/// <summary>
		/// Formats a score and colours it, together with its icon. For example, 5 gives "+5 POINTS"
		/// with the good brushes, and 999 gives "+∞". -3 gives "-3 POINTS" in the spam colour, and
		/// -999 gives "-∞". Zero goes to the else branch, so it gets black text with the spam icon.
		/// </summary>
		private void SetPointsText(TextBlock textBlock, int points, Rectangle evalIcon)
		{
			if (points > 0)
			{
				textBlock.Text = "+" + (points == 999 ? "∞" : points.ToString()) + this.pointsText;
				textBlock.Foreground = this.goodPointsBrush;
				evalIcon.Fill = this.goodEvalIconBrush;
			}
			else
			{
				textBlock.Text = (points == -999 ? "-∞" : points.ToString()) + this.pointsText;
				textBlock.Foreground = points < 0 ? this.spamPointsBrush : System.Windows.Media.Brushes.Black;
				evalIcon.Fill = this.spamEvalIconBrush;
			}
		}

		/// <summary>
		/// Shows one row's evaluation, setting every group's visibility on each call so nothing
		/// from the previous row stays visible. Rows that fail EmailDataSet.RowValid clear the
		/// pane.
		/// </summary>
		public void LoadEmail(EmailDataSet.EmailTableRow row)
		{
			if (EmailDataSet.RowValid(row))
			{
				try
				{
					if (LearningSettings.LearningEnabled)
					{
						GrpBxLearning.Visibility = Visibility.Visible;
						// The same BayesianValue is used both as the points and to look up the
						// classification text placed in the description.
						SetPointsText(TxtBlkLearningValue, row.BayesianValue, RectLearningEvalIcon);
						if (descLearning != null)
						{
							TxtBlkLearningDescription.Text = string.Format(descLearning, EmailClassificationText.GetDisplayTextFromValue(row.BayesianValue));
						}
					}
					else
					{
						GrpBxLearning.Visibility = Visibility.Collapsed;
					}

					// The typed-row null check comes before reading the column, because reading a
					// null column through its property throws.
					if (!row.IsFriendMatchNull() && !string.IsNullOrEmpty(row.FriendMatch))
					{
						GrpBxFriends.Visibility = Visibility.Visible;
						SetPointsText(TxtBlkFriendsValue, FilterWeights.FriendsListWeight, RectFriendsEvalIcon);
						// Replace removes every period, not only the last one, and then one period
						// is added after the match. For example, "Found in friends list." with the
						// match "work" becomes "Found in friends list (work).".
						string fmd = App.FindLanguageString(LanguageXMLSection, "FriendsList", "Description")?.Replace(".", "") ?? string.Empty;
						TxtBlkFriendsDescription.Text = string.Format("{0} ({1}).", fmd, row.FriendMatch);
					}
					else//Not friend match
					{
						GrpBxFriends.Visibility = Visibility.Collapsed;
						// Restores the plain description so that text from an earlier match is not
						// left behind.
						TxtBlkFriendsDescription.Text = App.FindLanguageString(LanguageXMLSection, "FriendsList", "Description");
					}

					if (!row.IsBlacklistMatchNull() && !string.IsNullOrEmpty(row.BlacklistMatch))
					{
						GrpBxBlacklist.Visibility = Visibility.Visible;
						SetPointsText(TxtBlkBlacklistValue, FilterWeights.BlacklistWeight, RectBlacklistEvalIcon);
						string blm = App.FindLanguageString(LanguageXMLSection, "Blacklist", "Description")?.Replace(".", "") ?? string.Empty;
						TxtBlkBlacklistDescription.Text = string.Format("{0} ({1}).", blm, row.BlacklistMatch);
					}
					else//Not blacklist match
					{
						GrpBxBlacklist.Visibility = Visibility.Collapsed;
						TxtBlkBlacklistDescription.Text = App.FindLanguageString(LanguageXMLSection, "Blacklist", "Description");
					}

					if (!row.IsRBLHitNull() && !string.IsNullOrEmpty(row.RBLHit))//RBL match
					{
						GrpBxRBL.Visibility = Visibility.Visible;
						// The RBL and first-alert values skip SetPointsText. They get no "+" sign
						// and no ∞ form, and their colours stay as the XAML set them.
						TxtBlkRBLValue.Text = FilterWeights.RBLWeight.ToString() + this.pointsText;
						// When RBLHit contains the delimiter, the part after the first delimiter
						// is used as the address to look up, and otherwise the whole value is
						// used. For example, "x<delimiter>y" looks up "y".
						string[] rblParts = row.RBLHit.Split(new[] { EmailClassificationInfo.RBLDelimiter });
						string rbl = rblParts.Length > 1 ? rblParts[1] : row.RBLHit;
						TxtBlkRBLDescription.Text = string.Format(this.descRBL ?? "{0}", OriginOfSpam.FindNameFromAddress(rbl));
					}
					else//Not RBL match
					{
						GrpBxRBL.Visibility = Visibility.Collapsed;
					}

					if (row.FirstAlertHit)//First alert match
					{
						GrpBxFA.Visibility = Visibility.Visible;
						TxtBlkFAValue.Text = FilterWeights.FirstAlertWeight.ToString() + this.pointsText;
					}
					else
					{
						GrpBxFA.Visibility = Visibility.Collapsed;
					}

					if (!row.IsFilterMatchNull())
					{
						// The index returned by GetFilter is discarded. A filter id that no longer
						// resolves collapses the group, and otherwise the filter's own Rating and
						// Name are shown.
						if (Filters.GetFilter(row.FilterMatch, out int _) is var fil && fil != null)
						{
							GrpBxFilters.Visibility = Visibility.Visible;
							SetPointsText(TxtBlkFiltersValue, fil.Rating, RectFiltersEvalIcon);
							TxtBlkFiltersDescription.Text = string.Format(this.descFilters ?? "{0}", fil.Name);
						}
						else
						{
							GrpBxFilters.Visibility = Visibility.Collapsed;
						}
					}
					else//No filter match
					{
						GrpBxFilters.Visibility = Visibility.Collapsed;
					}

					int total = row.TotalValue;
					// The sign is dropped at the extremes, so both 1200 and -1200 display as "∞".
					TxtBlkTotalValue.Text = Math.Abs(total) >= 999 ? "∞" : total.ToString();
					// A total at or below SpamThreshold is shown as Spam, and one at or above
					// GoodThreshold as Good. Anything between leaves the label empty and only
					// resets the gauge.
					if (total <= FilterWeights.SpamThreshold)
					{
						LblClassificationValue.Content = EmailClassificationText.GetDisplayText("Spam");
						// Falls back to a fixed colour if the brush captured from the XAML was
						// null.
						LblClassificationValue.Foreground = this.spamPointsBrush ?? System.Windows.Media.Brushes.Red;
						if (this.BorderTotalOut != null)
						{
							this.BorderTotalOut.Background = this.spamTotalBackgroundBrush;
							this.BorderTotalOut.BorderBrush = this.spamTotalOutBorderBrush;
						}
					}
					else if (total >= FilterWeights.GoodThreshold)
					{
						LblClassificationValue.Content = EmailClassificationText.GetDisplayText("Good");
						LblClassificationValue.Foreground = this.goodPointsBrush ?? System.Windows.Media.Brushes.Green;
						if (this.BorderTotalOut != null)
						{
							this.BorderTotalOut.Background = this.goodTotalBackgroundBrush;
							this.BorderTotalOut.BorderBrush = this.goodTotalOutBorderBrush;
						}
					}
					else
					{
						LblClassificationValue.Content = null;
						if (this.RectSpamGauge != null)
						{
							this.RectSpamGauge.Fill = (System.Windows.Media.Brush)this.FindResource("NeutralRadar");
						}
					}
				}
				catch (Exception ex)
				{
					// Only the message is logged. The pane is then cleared rather than left
					// half-filled with the new row.
					App.LogInfo("LoadEmail UI error: " + ex.Message);
					this.ClearInfo();
				}
			}
			else//Email row not valid. Happens when mouse is hovering in empty area.
			{
				this.ClearInfo();
			}
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// The main window's font is matched by its exact Source string. When it matches, the
			// header text blocks switch to the semibold Inter face loaded from the application's
			// packed font resource.
			if (App.MWPMainWindow != null && App.MWPMainWindow.FontFamily.Source == @"./MWPResources/Fonts/#Inter UI")
			{
				var interSemiBoldFontFamily = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), @"./#Inter Semi Bold");
				this.TxtBlkHeader.FontFamily = interSemiBoldFontFamily;
				this.TxtBlkFiltersHeader.FontFamily = interSemiBoldFontFamily;
				this.TxtBlkLearningHeader.FontFamily = interSemiBoldFontFamily;
				this.TxtBlkFriendsHeader.FontFamily = interSemiBoldFontFamily;
				this.TxtBlkBlacklistHeader.FontFamily = interSemiBoldFontFamily;
				this.TxtBlkRBLHeader.FontFamily = interSemiBoldFontFamily;
				this.TxtBlkFAHeader.FontFamily = interSemiBoldFontFamily;
			}
		}
	}
}
