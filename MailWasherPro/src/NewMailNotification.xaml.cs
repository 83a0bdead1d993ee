/*
 * Shows a list of new mail items under a header that states how many there are, and turns the
 * user's clicks into events. Clicking an item raises EmailItemClicked with that item's Uid.
 * Clicking the header raises the same event with a null key, and the close button raises
 * CloseRequest. Callers push data in through the write-only Items setter and the NewMailCount
 * setter. The count setter rebuilds the header text from language strings.
 */
using MailWasherPro.Models;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MailWasherPro
{
    public partial class NewMailNotification : UserControl
    {
        /// <summary>
        /// Backing value for the hidden Background property; it starts transparent, and
        /// RectBackground's fill changes only when the property is assigned.
        /// </summary>
        private Brush background = Brushes.Transparent;
        private int newMailCount = 0;

        public event MWPEventDelegates.StringEventDelegate EmailItemClicked;
        public event MWPEventDelegates.NoArgEventDelegate CloseRequest;

        public NewMailNotification()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Write-only; clearing ItemsSource before rebinding makes the list redraw even when the
        /// same collection instance is assigned again.
        /// </summary>
        public IEnumerable Items
        {
            set
            {
                // reset items - otherwise it's not re-drawing
                this.LstBxItems.ItemsSource = null;
                // bind new items
                this.LstBxItems.ItemsSource = value;
            }
        }
        public int NewMailCount
        {
            get { return this.newMailCount; }
            set
            {
                // Only a count of exactly 1 uses the singular caption; 0 or 3 use "Header", with
                // [$Count] replaced by "0" or "3".
                string caption = (value == 1) ? "HeaderSingular" : "Header";
                this.TxtBlkHeader.Text = App.FindLanguageString("Language/NewMailNotfication", caption).Replace("[$Count]", value.ToString());
                this.newMailCount = value;
            }
        }

        private void ListBoxItem_Clicked(object sender, MouseButtonEventArgs e)
        {
            if (this.EmailItemClicked != null)
            {
                // get clicked item
                var clickedItem = (ListBoxItem)sender;
                // Stays null when the item's data is not a TrayNotificationMessage, so the handler
                // then gets the same null key as a header click.
                string storedKey = null;
                if (clickedItem.DataContext is TrayNotificationMessage msg)
                {
                    // get Uid and hand it over
                    storedKey = msg.Uid;
                }
                this.EmailItemClicked(this, storedKey);
            }
        }

        private void BtnClosePreviewPane_Click(object sender, RoutedEventArgs e)
        {
            if (this.CloseRequest != null)
            {
                this.CloseRequest(this);
            }
        }

        /// <summary>
        /// Hides the inherited Background so the colour is painted on RectBackground rather than on
        /// the control itself.
        /// </summary>
        public new Brush Background
        {
            get { return this.background; }
            set
            {
                if (this.RectBackground.Fill != value)
                {
                    this.RectBackground.Fill = value;
                }
                this.background = value;
            }
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A null key lets listeners tell a header click apart from an item click, which
            // carries a Uid.
            if (this.EmailItemClicked != null)
            {
                this.EmailItemClicked(this, null);
            }
        }
    }
}
