/*
 * A modal dialog that collects subject and sender text, plus two check boxes, for a quick filter.
 * The caller reads the properties after ShowDialog returns. OK returns true, while Cancel and the
 * close button return false. OK is enabled only while both text boxes are non-empty, and the two
 * TextChanged handlers apply the same check.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;
using System.Windows.Interop;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using Microsoft.Win32;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for QuickFilterSettings.xaml
	/// </summary>
	public partial class QuickFilterSettings : Window
	{
		#region public properties

        public string Subject
		{
			get { return this.txtbxSubject.Text; }
			set { this.txtbxSubject.Text = value; }
		}

		public string Sender
		{
			get { return this.txtbxSender.Text; }
			set { this.txtbxSender.Text = value; }
		}

        public bool SubjectSelected
		{
			// Reads IsChecked.Value, so the check box must hold true or false rather than null.
			get { return this.chkbxSubject.IsChecked.Value; }
			set { this.chkbxSubject.IsChecked = value; }
		}

		public bool SenderSelected
		{
            get { return this.chkbxSender.IsChecked.Value; }
            set { this.chkbxSender.IsChecked = value; }
		}

        #endregion

        #region constructor

        public QuickFilterSettings()
		{
			this.InitializeComponent();			
            this.BindToLanguageFile();
        }

        #endregion

        #region private methods

        private void Drag(object sender, MouseButtonEventArgs e)
		{
			// DragMove is called only while the button is down, so clicks that report another
			// state do not start a drag.
			if (e.ButtonState == MouseButtonState.Pressed)
			{
				this.DragMove();
			}
		}

        private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
		{			
			// Setting DialogResult is what ShowDialog returns to the caller; false means no filter
			// should be created.
			this.DialogResult = false;
			this.Close();
        }

        private void btnOK_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
			this.Close();
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
			this.Close();
		}

        private void txtbxSubject_TextChanged(object sender, TextChangedEventArgs e)
		{
			// Both boxes must contain text. For example, a subject of "Sale" with an empty sender
			// keeps OK disabled until a sender is typed.
			if (string.IsNullOrEmpty(this.txtbxSubject.Text) || string.IsNullOrEmpty(this.txtbxSender.Text))
			{
				this.btnOK.IsEnabled = false;
                return;
            }
            this.btnOK.IsEnabled = true;
        }

		private void txtbxSender_TextChanged(object sender, TextChangedEventArgs e)
		{
            // The same rule as the subject handler, so the result does not depend on which box
            // changed last.
            if (string.IsNullOrEmpty(this.txtbxSubject.Text) || string.IsNullOrEmpty(this.txtbxSender.Text))
            {
                this.btnOK.IsEnabled = false;
                return;
            }
            this.btnOK.IsEnabled = true;
        }

		private void BindToLanguageFile()
		{
		}
		#endregion

	}
}
