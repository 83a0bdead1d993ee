/*
 * Shows one list entry with a name and an address. It toggles between a read-only view and an
 * inline editor, keeping the values from before editing so they can be restored. Each button's Tag
 * holds a ButtonTag value that records which of its two roles it currently has. Saving and
 * deleting are reported through events, and the owner handles them.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for RBLLstBxItmInlineManage.xaml
	/// </summary>
	public partial class RBLLstBxItmInlineManage : UserControl
	{
		#region Events

		public event RoutedEventHandler SaveClick;
		public event RoutedEventHandler DeleteClick;

		#endregion

		#region Constructors

		public RBLLstBxItmInlineManage()
		{
			InitializeComponent();
			// Starts in view mode, where the buttons act as Edit and Delete.
			BtnEditSave.Tag = ButtonTag.Edit;
			BtnDeleteCancel.Tag = ButtonTag.Delete;
		}

		#endregion

		#region Properties

		public string ServerName
		{
			get { return TxtBxName.Text; }
			set { TxtBxName.Text = value; }
		}

		public string ServerAddress
		{
			get { return TxtBxAddress.Text; }
			set { TxtBxAddress.Text = value; }
		}

		/// <summary>
		/// Values captured when editing starts and used to restore the fields on cancel. They are
		/// null outside edit mode.
		/// </summary>
		private string oldName;
		public string OldName { get { return oldName; } }

		private string oldAddress;
		public string OldAddress { get { return oldAddress; } }

		/// <summary>
		/// True from entering edit mode until Save or CancelChanges.
		/// </summary>
		private bool changed;
		public bool Changed { get { return changed; } }

		#endregion

		#region Events Handlers

		private void BtnEditSave_Click(object sender, RoutedEventArgs e)
		{
			if (object.Equals(BtnEditSave.Tag, ButtonTag.Save))
			{//save
				changed = false;
				if (SaveClick != null)
					SaveClick(sender, e);
				SetEditState(false);
				oldName = oldAddress = null;
			}
			else
			{//edit
				changed = true;
				SetEditState(true);
				oldName = TxtBxName.Text;
				oldAddress = TxtBxAddress.Text;
			}
		}

		#endregion

		#region Other Methods

		/// <summary>
		/// Switches the button roles, captions, field enabling and bracket display between editing
		/// and viewing. In edit mode, Enter and Escape trigger Save and Cancel.
		/// </summary>
		private void SetEditState(bool editing)
		{
			if (editing)
			{
				BtnEditSave.Content = "SAVE";
				BtnEditSave.Tag = ButtonTag.Save;
				BtnEditSave.IsDefault = true;

				BtnDeleteCancel.Content = "CANCEL";
				BtnDeleteCancel.Tag = ButtonTag.Cancel;
				BtnDeleteCancel.IsCancel = true;

				TxtBxName.IsEnabled = TxtBxAddress.IsEnabled = true;
				// Puts the caret at the end of each field before focusing the name.
				TxtBxName.CaretIndex = TxtBxName.Text.Length;
				TxtBxAddress.CaretIndex = TxtBxAddress.Text.Length;
				TxtBxName.Focus();

				TxtBxName.Foreground = FindResource("MainWindowTextForeground") as Brush;
				TxtBxAddress.Foreground = FindResource("MainWindowTextForeground") as Brush;

				TxtBlkLeftBracket.Visibility = TxtBlkRightBracket.Visibility = Visibility.Collapsed;
				GrdAddressContent.HorizontalAlignment = HorizontalAlignment.Stretch;
			}
			else
			{
				BtnEditSave.Content = "EDIT";
				BtnEditSave.Tag = ButtonTag.Edit;
				BtnEditSave.IsDefault = false;

				BtnDeleteCancel.Content = "DELETE";
				BtnDeleteCancel.Tag = ButtonTag.Delete;
				BtnDeleteCancel.IsCancel = false;

				TxtBxName.IsEnabled = TxtBxAddress.IsEnabled = false;

				TxtBlkLeftBracket.Visibility = TxtBlkRightBracket.Visibility = Visibility.Visible;
				GrdAddressContent.HorizontalAlignment = HorizontalAlignment.Left;
			}
		}

		public void SetButtonsVisible(bool visible)
		{
			StkPnlButtons.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
		}

		/// <summary>
		/// Restores the old values only while an edit is in progress, then always returns to view
		/// mode.
		/// </summary>
		public void CancelChanges()
		{
			if (changed)
			{
				TxtBxName.Text = oldName;
				TxtBxAddress.Text = oldAddress;
				changed = false;
			}

			SetEditState(false);
		}

		#endregion

		private enum ButtonTag { Edit, Save, Delete, Cancel }

		private void BtnDeleteCancel_Click(object sender, RoutedEventArgs e)
		{
			if (object.Equals(BtnDeleteCancel.Tag, ButtonTag.Delete))
			{
				if (DeleteClick != null)
					DeleteClick(sender, e);
			}
			else //cancel
			{
				SetEditState(false);
				TxtBxName.Text = oldName;
				TxtBxAddress.Text = oldAddress;
			}
		}

		private void TxtBxContent_TextChanged(object sender, TextChangedEventArgs e)
		{
		}

		private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Double-clicking an entry that isn't being edited enters edit mode, the same as
			// clicking Edit. The null arguments are never read on that path.
			if (!TxtBxName.IsEnabled)
			{
				BtnEditSave_Click(null, null);
				e.Handled = true;
			}
		}
	}
}
