/*
 * A WPF user control shows the subject, sender, recipient and sent date of one email row, plus a
 * bar of action buttons whose labels, tooltips and icons follow that row's bounce, delete,
 * friend/blacklist and spam state. LoadEmail stores the row in loadedRow and fills both parts.
 * BindToLanguageFile caches the localised strings and reloads a valid stored row, as do
 * ShowEmailHeader and ShowActionButtons when switched on, so the display keeps up with later
 * changes. Button clicks do not edit the row themselves; they raise events carrying the requested
 * action for the host to carry out. Layout changes call UpdateButtonLabelState, which hides every
 * button label when the right-hand button group would run into the left-hand one.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MailWasherPro.Data;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for EmailHeaderInfo.xaml
	/// </summary>
	public partial class EmailHeaderInfo : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Raised by SetBounce when the row's account is found but cannot bounce mail, so the host
		/// can ask for the missing settings.
		/// </summary>
		public event MWPEventDelegates.AccountEventDelegate? IncompleteSettings;

		public event MWPEventDelegates.NoArgEventDelegate? ReplyRequest;
		public event MWPEventDelegates.NoArgEventDelegate? ForwardRequest;

		/// <summary>
		/// The bool is true for "add" and false for "remove", worked out from which icon the button
		/// shows at click time.
		/// </summary>
		public event MWPEventDelegates.BooleanEventDelegate? AddRemoveFriend;
		public event MWPEventDelegates.BooleanEventDelegate? AddRemoveBlacklist;
		/// <summary>
		/// The bool is the requested new delete state, the opposite of the loaded row's current
		/// DeleteFlag.
		/// </summary>
		public event MWPEventDelegates.BooleanEventDelegate? DeleteRequest;
		/// <summary>
		/// Receives either "Spam" or "Good" from the two classification buttons.
		/// </summary>
		public event MWPEventDelegates.StringEventDelegate? ClassificationRequest;

		/// <summary>
		/// Row last passed to LoadEmail; set back to null by ClearInfo.
		/// </summary>
		private EmailDataSet.EmailTableRow? loadedRow;
		/// <summary>
		/// When false, LoadEmail leaves the visibility of the mark good/spam buttons as it is.
		/// </summary>
		private bool allowClassification = true;
		private bool showEmailHeader = true;
		/// <summary>
		/// Label and tooltip strings cached by BindToLanguageFile; they stay null until it runs.
		/// </summary>
		private string? markBounceString;
		private string? unmarkBounceString;
		private string? markBounceToolTip;
		private string? unmarkBounceToolTip;
		private string? deleteString;
		private string? deleteToolTip;
		private string? undeleteString;
		private string? undeleteToolTip;
		private string? addFriendString;
		private string? addFriendToolTip;
		private string? removeFriendString;
		private string? removeFriendToolTip;
		private string? addBlacklistString;
		private string? addBlacklistToolTip;
		private string? removeBlacklistString;
		private string? removeBlacklistToolTip;
		/// <summary>
		/// Brushes taken from the XAML in the constructor; the click handlers compare an icon's
		/// Fill against removeIcon by reference to decide between add and remove.
		/// </summary>
		private System.Windows.Media.Brush? friendIcon;
		private System.Windows.Media.Brush? blacklistIcon;
		private System.Windows.Media.Brush? removeIcon;

		/// <summary>
		/// Add icons are drawn at 16 pixels and the remove icon at 12.
		/// </summary>
		private const int fblIconSize = 16;
		private const int removeIconSize = 12;

		/// <summary>
		/// While true, UpdateButtonLabelState does nothing, so labels hidden by the setter stay
		/// hidden.
		/// </summary>
		private bool forceCollapseLabels;
		/// <summary>
		/// BtnMarkSpam's margin as laid out in XAML; restored when both classification buttons are
		/// visible and replaced by zero when only one is.
		/// </summary>
		private Thickness spamButtonMargin;
		/// <summary>
		/// Set in the Loaded handler; SizeChanged is ignored before that because the grid cells are
		/// not yet measured.
		/// </summary>
		private bool isLoaded;
		/// <summary>
		/// Combined width of both button groups at the moment labels were hidden, or 0 while labels
		/// are shown; labels come back only once the container grows wider than this.
		/// </summary>
		private double collapseButtonLabelWidth;
		private bool buttonLabelStateInitialised;

		public EmailHeaderInfo()
		{
			InitializeComponent();
			// Starts with empty fields, no row and the control collapsed until LoadEmail makes it
			// visible.
			ClearInfo();

			// Without a main window the icon brushes stay null and the high-contrast background is
			// not applied.
			if (App.MWPMainWindow != null)
			{
				friendIcon = RectFriendIcon.Fill;
				blacklistIcon = RectBlacklistIcon.Fill;
				removeIcon = this.FindResource("Remove") as System.Windows.Media.Brush;
				// make sure the email preview has high contrast colours
				if (App.IsHighContrastDark)
				{

					LayoutRoot.Background = App.SystemBackgroundBrush;
				}
			}
			// Read after InitializeComponent so the XAML margin is what gets stored.
			spamButtonMargin = BtnMarkSpam.Margin;
		}

		public bool AllowClassification
		{
			// Takes effect on the next LoadEmail.
			set { allowClassification = value; }
		}

		public bool ForceCollapseLabels
		{
			set
			{
				// Setting false does not show the labels again; the next UpdateButtonLabelState
				// call does that.
				forceCollapseLabels = value;
				if (value)
					SetButtonLabelVisible(false);
			}
		}

		public Expander HeaderExpander
		{
			get { return ExpndrFields; }
		}

		public bool ShowEmailHeader
		{
			get
			{
				return showEmailHeader;
			}
			set
			{
				showEmailHeader = value;
				// The text fields are only filled by LoadEmail while showEmailHeader is true, so
				// they may be stale when the header is switched back on.
				if (value)
				{
					ExpndrFields.Visibility = Visibility.Visible;
					// reload grid if row is valid
					if (EmailDataSet.RowValid(loadedRow))
					{
						LoadEmail(loadedRow);
					}
				}
				else
				{
					ExpndrFields.Visibility = Visibility.Collapsed;
				}
			}
		}

		public bool ShowActionButtons
		{
			get
			{
				// LoadEmail checks this, so button state is refreshed only while the container is
				// visible.
				return (GrdButtonsContainer.Visibility == Visibility.Visible);
			}
			set
			{
				if (value)
				{
					GrdButtonsContainer.Visibility = Visibility.Visible;
					// reload grid if row is valid
					if (EmailDataSet.RowValid(loadedRow))
					{
						LoadEmail(loadedRow);
					}
				}
				else
				{
					GrdButtonsContainer.Visibility = Visibility.Collapsed;
				}
			}
		}

		public bool IsBounceVisible
		{
			set
			{
				this.BtnBounce.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		public void BindToLanguageFile()
		{
			// Every lookup below is under this path; the bounce, delete, friend and blacklist
			// pairs are cached for LoadEmail and the setters to choose from.
			string languageBase = "Language/MailGrid/PreviewPane";

			LblToLabel.Content = App.FindLanguageString(languageBase, "To");
			LblDateLabel.Content = App.FindLanguageString(languageBase, "Date");

			// read text/tooltip strings
			markBounceString = App.FindLanguageString(languageBase, "Bounce/Mark", "@Text");
			unmarkBounceString = App.FindLanguageString(languageBase, "Bounce/Unmark", "@Text");
			markBounceToolTip = App.FindLanguageString(languageBase, "Bounce/Mark", "@ToolTip");
			unmarkBounceToolTip = App.FindLanguageString(languageBase, "Bounce/Unmark", "@ToolTip");
			deleteString = App.FindLanguageString(languageBase, "Delete/Mark", "@Text");
			undeleteString = App.FindLanguageString(languageBase, "Delete/Unmark", "@Text");
			deleteToolTip = App.FindLanguageString(languageBase, "Delete/Mark", "@ToolTip");
			undeleteToolTip = App.FindLanguageString(languageBase, "Delete/Unmark", "@ToolTip");
			addFriendString = App.FindLanguageString(languageBase, "FriendsList/Add", "@Text");
			removeFriendString = App.FindLanguageString(languageBase, "FriendsList/Remove", "@Text");
			addFriendToolTip = App.FindLanguageString(languageBase, "FriendsList/Add", "@ToolTip");
			removeFriendToolTip = App.FindLanguageString(languageBase, "FriendsList/Remove", "@ToolTip");
			addBlacklistString = App.FindLanguageString(languageBase, "Blacklist/Add", "@Text");
			removeBlacklistString = App.FindLanguageString(languageBase, "Blacklist/Remove", "@Text");
			addBlacklistToolTip = App.FindLanguageString(languageBase, "Blacklist/Add", "@ToolTip");
			removeBlacklistToolTip = App.FindLanguageString(languageBase, "Blacklist/Remove", "@ToolTip");

			TxtBlkReply.Text = App.FindLanguageString(languageBase, "QuickReply", "@Text");
			BtnReply.ToolTip = App.FindLanguageString(languageBase, "QuickReply", "ToolTip");

			TxtBlkForward.Text = App.FindLanguageString(languageBase, "QuickForward", "@Text");
			BtnForward.ToolTip = App.FindLanguageString(languageBase, "QuickForward", "ToolTip");

			TxtBlkMarkGood.Text = App.FindLanguageString(languageBase, "MarkGood");
			BtnMarkGood.ToolTip = App.FindLanguageString(languageBase, "MarkGood", "@ToolTip");

			TxtBlkMarkSpam.Text = App.FindLanguageString(languageBase, "MarkSpam");
			BtnMarkSpam.ToolTip = App.FindLanguageString(languageBase, "MarkSpam", "@ToolTip");

			// must reload the email if header is shown
			if (EmailDataSet.RowValid(loadedRow))
			{
				// Reapplies the newly read strings to the loaded row's header and buttons.
				LoadEmail(loadedRow);
			}
		}

		/// <summary>
		/// Example: with an account that can bounce and flag true, Bounce becomes true and, unless
		/// the user set the delete flag, DeleteFlag becomes true too; a user-set DeleteFlag is left
		/// alone. If no account matches AccountID, nothing changes and no event is raised.
		/// </summary>
		private void SetBounce(EmailDataSet.EmailTableRow row, bool flag)
		{
			if(row != null)
			{
				// only bounce if account settings are complete
				EmailAccount? ea = MWPMainWindow.FindAccountByUID(row.AccountID);
				if (ea != null && ea.CanBounceMail)
				{
					row.Bounce = flag;
					SetBounceText(row.Bounce);
					if (row.UserDelete == false)
						row.DeleteFlag = row.Bounce;
				}
				else if (ea != null && IncompleteSettings != null)
				{
					IncompleteSettings(this, ea);
				}
			}
		}

		public void ClearInfo()
		{
			TxtBxTo.Clear();
			TxtBxFrom.Clear();
			TxtBxDate.Clear();
			TxtBxSubject.Clear();
			this.loadedRow = null;
			// Hides the whole control until a row is loaded again.
			this.Visibility = System.Windows.Visibility.Collapsed;
		}

		public bool HasRowLoaded
		{
			get
			{
				return loadedRow != null;
			}
		}

		public void LoadEmail(EmailDataSet.EmailTableRow row)
		{
			loadedRow = row;

			if (showEmailHeader)
			{
				// Null columns are shown as empty text instead of throwing on access.
				TxtBxSubject.Text = row.IsSubjectNull() ? "" : row.Subject;
				TxtBxTo.Text = row.IsToNull() ? "" : row.To;
				TxtBxFrom.Text = row.IsFromNull() ? "" : row.From;
				TxtBxDate.Text = row.IsSentNull() ? "" : row.Sent.ToString();
			}

			if (ShowActionButtons)
			{
				SetBounceText(row.Bounce);


				// A row already flagged for deletion gets the undelete label, so one button
				// toggles both ways.
				if (row.DeleteFlag)
				{
					TxtBlkDelete.Text = this.undeleteString;
					BtnDelete.ToolTip = this.undeleteToolTip;
				}
				else
				{
					TxtBlkDelete.Text = this.deleteString;
					BtnDelete.ToolTip = this.deleteToolTip;
				}

				// set friends/blacklist
				string? classification = EmailDataSet.GetRowStatus(row);
				// A null status means the sender is on neither list, so both buttons offer "add"
				// with 16-pixel icons.
				if (classification == null)
				{
					this.SetFriendText(false);
					SetBlacklistText(false);
					RectFriendIcon.Fill = this.friendIcon;
					RectBlacklistIcon.Fill = this.blacklistIcon;
					RectFriendIcon.Height = RectFriendIcon.Width = RectBlacklistIcon.Width = RectBlacklistIcon.Height = fblIconSize;
				}
				else if (string.Equals(classification, EmailClassificationText.FriendTag, StringComparison.OrdinalIgnoreCase))
				{
					this.SetFriendText(true);
					SetBlacklistText(false);
					RectFriendIcon.Fill = this.removeIcon;
					RectBlacklistIcon.Fill = this.blacklistIcon;


					RectFriendIcon.Width = RectFriendIcon.Height = removeIconSize;
					RectBlacklistIcon.Width = RectBlacklistIcon.Height = fblIconSize;
				}
				else
				{
					this.SetFriendText(false);
					SetBlacklistText(true);
					RectFriendIcon.Fill = this.friendIcon;
					RectBlacklistIcon.Fill = this.removeIcon;
					RectFriendIcon.Width = RectFriendIcon.Height = fblIconSize;
					RectBlacklistIcon.Width = RectBlacklistIcon.Height = removeIconSize;
				}

				if (allowClassification)
				{
					// email only permits classification from the
					// spam filter when the bayes classification has been performed
					// otherwise each button is present for classification to be
					// manually set
					if (String.Equals(row.SpamFlag, "Spam"))
					{
						this.BtnMarkGood.Visibility = Visibility.Visible;
						this.BtnMarkSpam.Visibility = Visibility.Collapsed;
						BtnMarkSpam.Margin = new System.Windows.Thickness(0);
					}
					else if (String.Equals(row.SpamFlag, "Good"))
					{
						this.BtnMarkGood.Visibility = Visibility.Collapsed;
						this.BtnMarkSpam.Visibility = Visibility.Visible;
						BtnMarkSpam.Margin = new System.Windows.Thickness(0);
					}
					else
					{
						this.BtnMarkGood.Visibility = Visibility.Visible;
						this.BtnMarkSpam.Visibility = Visibility.Visible;
						this.BtnMarkSpam.Margin = spamButtonMargin;
					}
				}
			}


			// Made visible even when neither the header nor the buttons were refreshed.
			this.Visibility = System.Windows.Visibility.Visible;

		}

		private void BtnReply_Click(object sender, RoutedEventArgs e)
		{
			if (ReplyRequest != null)
				ReplyRequest(this);
		}

		private void BtnForward_Click(object sender, RoutedEventArgs e)
		{
			if (ForwardRequest != null)
				ForwardRequest(this);
		}

		private void BtnFriend_Click(object sender, RoutedEventArgs e)
		{
			// True (add) while the friend icon is not the remove brush; a friend row shows the
			// remove brush, so clicking asks for removal.
			if (AddRemoveFriend != null)
				AddRemoveFriend(this, RectFriendIcon.Fill != this.removeIcon);
		}

		private void BtnBlacklist_Click(object sender, RoutedEventArgs e)
		{
			if (AddRemoveBlacklist != null)
				AddRemoveBlacklist(this, RectBlacklistIcon.Fill != this.removeIcon);
		}

		private void GrdButtonsContainer_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// need to properly size grid cells before seeing overlap
			if (isLoaded)
				UpdateButtonLabelState();
		}

		/// <summary>
		/// TranslatePoint gives the left edge of the right-hand group in container coordinates.
		/// Example: left group 300 wide, right group at x 302 and 250 wide; 302 &lt; 305, so labels
		/// hide and 550 is recorded. Labels return only once the container is wider than 550. An X
		/// of 0 or less changes nothing but still marks the state initialised.
		/// </summary>
		public void UpdateButtonLabelState()
		{
			if (GrdButtonsContainer.Visibility == Visibility.Visible
			 && !forceCollapseLabels)
			{
				Point pos = StkPnlButtonsRight.TranslatePoint(new Point(0, 0), GrdButtonsContainer);
				if (pos.X > 0)
				{
					double leftWidth = StkPnlButtonsLeft.ActualWidth;
					if (pos.X > 0 && pos.X < (leftWidth + 5))
					{
						this.SetButtonLabelVisible(false);
						collapseButtonLabelWidth = StkPnlButtonsLeft.ActualWidth + StkPnlButtonsRight.ActualWidth;
					}
					else if (collapseButtonLabelWidth == 0 || GrdButtonsContainer.ActualWidth > collapseButtonLabelWidth)
					{
						this.SetButtonLabelVisible(true);
						collapseButtonLabelWidth = 0;
					}
				}
				this.buttonLabelStateInitialised = true;
			}
		}

		private void SetButtonLabelVisible(bool visible)
		{
			Visibility visibility = visible ? Visibility.Visible : Visibility.Collapsed;
			// One chained assignment so every label shares the same visibility.
			this.TxtBlkReply.Visibility =
			this.TxtBlkDelete.Visibility =
			this.TxtBlkMarkSpam.Visibility =
			this.TxtBlkMarkGood.Visibility =
			this.TxtBlkFriend.Visibility =
			this.TxtBlkForward.Visibility =
			this.TxtBlkBounce.Visibility =
			this.TxtBlkBlacklist.Visibility = visibility;
		}

		private void BtnMarkSpam_Click(object sender, RoutedEventArgs e)
		{
			if (this.ClassificationRequest != null)
			{
				// The buttons swap at once without waiting for the row to be reloaded, and only
				// when a handler is attached.
				this.ClassificationRequest(this, "Spam");
				this.BtnMarkSpam.Visibility = Visibility.Collapsed;
				this.BtnMarkGood.Visibility = Visibility.Visible;
				BtnMarkSpam.Margin = new System.Windows.Thickness(0);
			}
		}

		private void BtnMarkGood_Click(object sender, RoutedEventArgs e)
		{
			if (this.ClassificationRequest != null)
			{
				this.ClassificationRequest(this, "Good");
				this.BtnMarkSpam.Visibility = Visibility.Visible;
				this.BtnMarkGood.Visibility = Visibility.Collapsed;
				BtnMarkSpam.Margin = new System.Windows.Thickness(0);
			}
		}

		private void BtnDelete_Click(object sender, RoutedEventArgs e)
		{
			// Example: a row with DeleteFlag true sends false, asking to undelete.
			if (EmailDataSet.RowValid(loadedRow) && this.DeleteRequest != null)
				DeleteRequest(this, !loadedRow.DeleteFlag);
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			isLoaded = true;
			// Runs the overlap check once on load if no SizeChanged call has done it yet.
			if (!buttonLabelStateInitialised)
				UpdateButtonLabelState();
		}

		private void SetBounceText(bool bounce)
		{
			// A row already marked for bounce shows the unmark text, so one button toggles both
			// ways.
			if (bounce)
			{
				TxtBlkBounce.Text = this.unmarkBounceString;
				BtnBounce.ToolTip = this.unmarkBounceToolTip;
			}
			else
			{
				TxtBlkBounce.Text = this.markBounceString;
				BtnBounce.ToolTip = this.markBounceToolTip;
			}
		}

		private void SetFriendText(bool isFriend)
		{
			// True shows the remove text and tooltip; LoadEmail pairs it with the remove icon.
			if (isFriend)
			{
				TxtBlkFriend.Text = this.removeFriendString;
				BtnFriend.ToolTip = this.removeFriendToolTip;
			}
			else
			{
				TxtBlkFriend.Text = this.addFriendString;
				BtnFriend.ToolTip = this.addFriendToolTip;
			}
		}

		private void SetBlacklistText(bool isBlacklist)
		{
			// True shows the remove text and tooltip; LoadEmail pairs it with the remove icon.
			if (isBlacklist)
			{
				TxtBlkBlacklist.Text = this.removeBlacklistString;
				BtnBlacklist.ToolTip = this.removeBlacklistToolTip;
			}
			else
			{
				TxtBlkBlacklist.Text = this.addBlacklistString;
				BtnBlacklist.ToolTip = this.addBlacklistToolTip;
			}
		}
	}
}
