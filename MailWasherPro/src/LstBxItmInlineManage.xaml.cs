/*
 * A WPF user control that shows one text entry as a label and lets it be edited in place in a
 * textbox, with two buttons whose meaning flips between Edit/Delete and Save/Cancel according to
 * their Tag values. TextContent pushes its value into the textbox, and IsSelected shows or hides
 * the button panel. Entering edit mode records oldText and sets changed. Save copies the textbox
 * text into TextContent and the static newText, then raises SaveClick. Delete only raises
 * DeleteClick; the control removes nothing itself.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace MailWasherPro
{
    /// <summary>
    /// UserControl that represents a single item to add to a manage stackpanel
    /// </summary>
    public partial class LstBxItmInlineManage : UserControl
    {
        //Text Content to be displayed.
        public static readonly DependencyProperty TextContentProperty =
            DependencyProperty.Register("TextContent", typeof(string), typeof(LstBxItmInlineManage), new PropertyMetadata(null, OnTextContentChanged));

        public string TextContent
        {
            get => (string)GetValue(TextContentProperty);
            set => SetValue(TextContentProperty, value);
        }
        private static void OnTextContentChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (LstBxItmInlineManage)d;
            // A null value becomes an empty string, so the textbox never receives null from this
            // path.
            c.TextControl.Text = e.NewValue?.ToString() ?? string.Empty;
        }

        //Item selected flag.
        public static readonly DependencyProperty IsSelectedProperty =
             DependencyProperty.Register("IsSelected", typeof(bool), typeof(LstBxItmInlineManage), new UIPropertyMetadata(false, OnIsSelectedChanged));

        public bool IsSelected
        {
            get => (bool)GetValue(IsSelectedProperty);
            set => SetValue(IsSelectedProperty, value);
        }
        private static void OnIsSelectedChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var c = (LstBxItmInlineManage)d;

            // Selecting only reveals the buttons; it does not start editing.
            if ((bool)e.NewValue == true)
            {
                c.SetButtonsVisible(true);
            }
            else
            {
                // Deselecting while an edit is pending discards the unsaved text, so an item never
                // stays half-edited after losing selection.
                if (c.Changed == true)
                {
                    c.CancelChanges();
                }
                c.SetButtonsVisible(false);
            }
        }




        //Content textbox.
        public TextBox TextControl
        {
            get
            {
                return TxtBxContent;
            }
        }

        /// <summary>
        /// Holds the textbox text captured when editing began. It is null outside edit mode.
        /// </summary>
        private string oldText = null;
        /// <summary>
        /// Static, so it is shared by every instance and holds whatever text was saved last by any
        /// item.
        /// </summary>
        public static string newText;
        public string OldText
        {
            get
            {
                return oldText;
            }
        }

        /// <summary>
        /// True from the start of an edit until Save or CancelChanges clears it.
        /// </summary>
        private bool changed = false;
        public bool Changed
        {
            get
            {
                return changed;
            }
        }


        /// <summary>
        /// Save Click event.
        /// </summary>
        public event RoutedEventHandler SaveClick;

        /// <summary>
        /// Delete Click event.
        /// </summary>
        public event RoutedEventHandler DeleteClick;




        public LstBxItmInlineManage()
        {
            InitializeComponent();


#region Initialize button tag to default state
            //Edit/Save
            BtnEditSave.Tag = ButtonTag.Edit;

            //Delet/Cancel
            BtnDeleteCancel.Tag = ButtonTag.Delete;
#endregion
            // Starts with the button panel collapsed, so only the label shows until the item is
            // selected.
            this.SetButtonsVisible(false);
        }

        //Edit/Save button clicked.
        private void BtnEditSave_Click(object sender, RoutedEventArgs e)
        {
            // The Tag, not the button's caption, decides which action the click means.
            if (object.Equals(BtnEditSave.Tag, ButtonTag.Save))//Save click
            {
                changed = false;
                // Assigning TextContent writes the same text back into the textbox through
                // OnTextContentChanged, so the property and the textbox agree before subscribers
                // run.
                this.TextContent = TxtBxContent.Text;
                
                newText = TxtBxContent.Text;
                // Raised before leaving edit mode, so handlers still see the control in its
                // editing state.
                if (SaveClick != null) SaveClick(sender, e);

                SetEditState(false);
                oldText = null;
                LblContent.Content = TxtBxContent.Text;
            }
            else//Edit click
            {
                changed = true;
                SetEditState(true);
                TxtBxContent.IsEnabled = true;
                TxtBxContent.Visibility = Visibility.Visible;
                oldText = TxtBxContent.Text;
            }
        }

        /// <summary>
        /// Sets button to editable state or not.
        /// </summary>
        private void SetEditState(bool editing)
        {
            if (editing)//Edit state
            {
                //Edit/Save
                BtnEditSave.Content = "SAVE";
                BtnEditSave.Tag = ButtonTag.Save;
                // IsDefault and IsCancel let Enter trigger Save and Escape trigger Cancel while
                // editing.
                BtnEditSave.IsDefault = true;

                //Delet/Cancel
                BtnDeleteCancel.Content = "CANCEL";
                BtnDeleteCancel.Tag = ButtonTag.Cancel;
                BtnDeleteCancel.IsCancel = true;
                LblContent.Visibility = Visibility.Hidden;

                TxtBxContent.Visibility = Visibility.Visible;
                TxtBxContent.IsEnabled=true;
                // Puts the caret after the last character so typing continues the existing text.
                TxtBxContent.CaretIndex = TxtBxContent.Text.Length;
                TxtBxContent.Focus();
            }
            else//uneditable State
            {
                //Edit/Save
                BtnEditSave.Content = "EDIT";
                BtnEditSave.Tag = ButtonTag.Edit;
                BtnEditSave.IsDefault = false;
                //Delet/Cancel
                BtnDeleteCancel.Content = "DELETE";
                BtnDeleteCancel.Tag = ButtonTag.Delete;
                BtnDeleteCancel.IsCancel = false;
                TxtBxContent.IsEnabled = false;
                TxtBxContent.Visibility = Visibility.Hidden;
                LblContent.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Sets visibility of the action button
        /// </summary>
        public void SetButtonsVisible(bool visible)
        {
            StkPnlButtons.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
            // When the panel is shown, a Save tag means an edit is in progress, so the textbox
            // stays visible instead of the label. When the panel is hidden, the label is always
            // shown.
            if (StkPnlButtons.Visibility == Visibility.Visible)
            {
                if (object.Equals(BtnEditSave.Tag, ButtonTag.Save))//Save click
                {
                    LblContent.Visibility = Visibility.Hidden;
                    TxtBxContent.Visibility = Visibility.Visible;
                }
                else
                {
                    LblContent.Visibility = Visibility.Visible;
                    TxtBxContent.Visibility = Visibility.Hidden;
                }
            }
            else
            {
                LblContent.Visibility = Visibility.Visible;
                TxtBxContent.Visibility = Visibility.Hidden;
            }
        }


        /// <summary>
        /// Cancels pending changes.
        /// </summary>
        public void CancelChanges()
        {
            // The old text is restored only if an edit was started. Either way, the buttons return
            // to Edit/Delete.
            if (changed)
            {
                this.TxtBxContent.Text = oldText;
                changed = false;
            }
            SetEditState(false);
        }

        //Delete/Cancel buton clicked.
        private void BtnDeleteCancel_Click(object sender, RoutedEventArgs e)
        {
            if (object.Equals(BtnDeleteCancel.Tag, ButtonTag.Delete)) //Delete click
            {
                if (DeleteClick != null) DeleteClick(sender, e);
            }
            else //Cancel click
            {
                // Leaves edit mode first, then puts back the text captured when editing began.
                SetEditState(false);
                this.TxtBxContent.Text = oldText;
            }
        }

        private void TxtBxContent_TextChanged(object sender, TextChangedEventArgs e)
        {
           LblContent.Content = TxtBxContent.Text;
        }

        /// <summary>
        /// Edits a rule on double click
        /// </summary>
        private void UserControl_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Skips when already editing (textbox enabled) or when the pointer is over
            // Delete/Cancel, so double-clicking that button does not also start an edit. Null
            // sender and args are harmless because the Edit branch never reads them.
            if (TxtBxContent.IsEnabled == false && BtnDeleteCancel.IsMouseOver == false)
            {
                BtnEditSave_Click(null, null);
                e.Handled = true;
            }
        }

        private void LblContent_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Repeats the Edit branch of BtnEditSave_Click. Because it leaves the textbox enabled,
            // the control-level double-click guard then skips a second entry into edit mode.
            changed = true;
            SetEditState(true);
            TxtBxContent.IsEnabled = true;
            TxtBxContent.Visibility = Visibility.Visible;
            oldText = TxtBxContent.Text;
        }

        /// <summary>
        /// Stored in each button's Tag. Tag is an object, so comparisons use object.Equals on the
        /// boxed value.
        /// </summary>
        enum ButtonTag
        {
            Edit,
            Save,
            Delete,
            Cancel
        }
    }
}
