/*
 * A WPF control for one group of filter conditions: it owns two observable collections of
 * ListBoxItem, bound in the constructor to one list box for rule rows and one for nested groups.
 * Nested groups are FilterGroup controls held as the Content of those items, and ParentGroup and
 * ParentItem store a link back to the enclosing group. The buttons do not change either collection
 * here; each raises an event with the clicked button, and the subscriber adds or removes items.
 * After rule rows change, UpdateBorders restyles every row by its position, and Operator reads the
 * group's operator from its combo box.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using static MailWasherPro.MWPEventDelegates;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for FilterGroup.xaml
	/// </summary>
	public partial class FilterGroup : UserControl
	{
		// Group Control Fields
		string _Operator = "AND";
		/// <summary>
		/// Back-link to the enclosing group. This class never assigns it itself; it is set only
		/// through ParentGroup.
		/// </summary>
		FilterGroup parentGroup;
		ListBoxItem parentItem;
		/// <summary>
		/// Last value given to ControlsVisible. It is cached so the getter does not need to inspect
		/// the button panel.
		/// </summary>
		bool controlsVisible;
		/// <summary>
		/// Created once in the constructor and never replaced, so the binding to LstBxRules stays
		/// valid for the control's lifetime.
		/// </summary>
		ObservableCollection<ListBoxItem> ruleItems;
		ObservableCollection<ListBoxItem> groupItems;

		// Mouse Delegates
		public event NoArgEventDelegate AddConditionClicked;
		/// <summary>
		/// Each of these events is raised by the matching Click handler with the clicked button as
		/// its argument. With no subscriber, the click has no effect.
		/// </summary>
		public event NoArgEventDelegate AddSpamToolsConditionClicked;
		public event NoArgEventDelegate AddCharsetConditionClicked;
		public event NoArgEventDelegate AddFileTypeConditionClicked;
		public event NoArgEventDelegate AddGroupClicked;
		public event NoArgEventDelegate RemoveGroupClicked;

		/// <summary>
		/// Properties
	    /// </summary>
		public FilterGroup ParentGroup
		{
			get
			{
				return parentGroup;
			}
			set
			{
				parentGroup = value;
			}
		}
		public ListBoxItem ParentItem
		{
			get
			{
				return parentItem;
			}
			set
			{
				parentItem = value;
			}
		}
		/// <summary>
		/// Reading maps the combo index to a name and stores it in _Operator: 0 gives AND, 1 gives
		/// OR, 2 gives NOT, and any other index, including -1 for no selection, gives AND. A value
		/// written through the setter is returned unchanged only while cmbbxGroupOperator is null.
		/// </summary>
		public string Operator
		{
			get
			{
				if (cmbbxGroupOperator != null)
				{
					switch (cmbbxGroupOperator.SelectedIndex)
					{
						case 0:
							_Operator = "AND";
							break;
						case 1:
							_Operator = "OR";
							break;
						case 2:
							_Operator = "NOT";
							break;
						default:
							_Operator = "AND";
							break;
					}
				}

				return _Operator;
			}
			set
			{
				_Operator = value;
			}
		}

		/// <summary>
		/// Setting the value recurses into every entry of Groups whose Content is a FilterGroup.
		/// For a root holding one subgroup that holds another, setting false collapses all three
		/// button panels. Entries with other content are skipped.
		/// </summary>
		public bool ControlsVisible
		{
			get
			{
				return controlsVisible;
			}
			set
			{
				controlsVisible = value;
				if (controlsVisible == true)
					stkpnlButtons.Visibility = Visibility.Visible;
				else
					stkpnlButtons.Visibility = Visibility.Collapsed;

				// Apply to all child groups
				if (Groups.Count > 0)
				{
					for (int i = 0; i < Groups.Count; i++)
					{
						FilterGroup group = Groups[i].Content as FilterGroup;
						if (group != null)
							group.ControlsVisible = value;
					}
				}
			}
		}
		/// <summary>
		/// Returns the same instance bound to LstBxRules, so items added or removed through it
		/// appear in the list box through ObservableCollection change notifications. With no
		/// setter, callers cannot swap the instance and break the binding.
		/// </summary>
		public ObservableCollection<ListBoxItem> Rules
		{
			get
			{
				return ruleItems;
			}
		}
		public ObservableCollection<ListBoxItem> Groups
		{
			get
			{
				return groupItems;
			}
		}
		/// <summary>
		/// Constructors
		/// </summary>
		public FilterGroup()
		{
			// Named XAML elements are null until this runs, so it must come before the ItemsSource
			// assignments and the language-text binding below.
			InitializeComponent();

			// Create the rule items and bind them to the listbox items source
			ruleItems = new ObservableCollection<ListBoxItem>();
			LstBxRules.ItemsSource = ruleItems;

			// Create the group items and bind them to the listbox items source
			groupItems = new ObservableCollection<ListBoxItem>();
			LstBxGroups.ItemsSource = groupItems;

			// Bind visible strings to language file
			BindToLanguageFile();
		}


		/// <summary>
		/// Group Control Methods
		/// </summary>
		public void SetSubgroup()
		{
			// SubGroup specific ui settings
			grdSubOperator.Visibility = Visibility.Visible;
			// Switches the control to the nested-group look: it shows the sub-operator area and
			// the nested-group list, then repaints the panels with fixed colors.
			LstBxGroups.Visibility = Visibility.Visible;
			grdSubOperator.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF3F4F6"));
			grdLists.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE3E9EA"));

			// Add control panel properties
			outBorder.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE3E9EA"));
			// The outer border drops its top edge and rounds only its bottom corners, while the
			// sub border drops its bottom edge and rounds only its top corners. Together they draw
			// one outlined box with no double line at the joint.
			outBorder.BorderThickness = new Thickness(1, 0, 1, 1);
			outBorder.CornerRadius = new CornerRadius(0, 0, 4, 4);
			subBorder.BorderThickness = new Thickness(1, 1, 1, 0);
			subBorder.CornerRadius = new CornerRadius(4, 4, 0, 0);
			LayoutGrid.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFF3F4F6"));
			stkpnlButtons.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#FFE3E9EA"));
			// A subgroup offers Remove Group but hides Add Group, so its own buttons cannot add
			// another nested level.
			BtnAddGroup.Visibility = Visibility.Collapsed;
			BtnRemoveGroup.Visibility = Visibility.Visible;
			grdLists.Margin = new Thickness(10, 0, 10, 10);
		}

		/// <summary>
		/// Group Control Event Methods
		/// </summary>
		private void BtnAddCondition_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Raise Add Condition Clicked Event
			if (AddConditionClicked != null)
				AddConditionClicked(sender);
		}
		private void BtnAddSpamToolsCondition_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Raise Add Condition Clicked Event
			if (AddSpamToolsConditionClicked != null)
				AddSpamToolsConditionClicked(sender);
		}
		private void BtnAddCharsetCondition_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Raise Add Condition Clicked Event
			if (AddCharsetConditionClicked != null)
				AddCharsetConditionClicked(sender);
		}
		private void BtnAddFileTypeCondition_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Raise Add Condition Clicked Event
			if (AddFileTypeConditionClicked != null)
				AddFileTypeConditionClicked(sender);
		}
		/// <summary>
		/// The null check stops a click with no subscriber from throwing a NullReferenceException.
		/// </summary>
		private void BtnAddGroup_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Raise Add Group Clicked Event
			if (AddGroupClicked != null)
				AddGroupClicked(sender);
		}
		/// <summary>
		/// Nothing is removed here. Taking the group out of its parent's list is left to whatever
		/// handles RemoveGroupClicked.
		/// </summary>
		private void BtnRemoveGroup_Click(object sender, System.Windows.RoutedEventArgs e)
		{
			// Raise Remove Group Clicked Event
			if (RemoveGroupClicked != null)
				RemoveGroupClicked(sender);
		}

		/// <summary>
		/// Group Control Button Event Methods
		/// </summary>
		private void BtnAddCondition_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			(sender as Button).Background = this.FindResource("FSAddButtonMouseOverBackground") as Brush;
			(sender as Button).BorderBrush = this.FindResource("FSAddButtonMouseOverBorder") as Brush;
		}
		/// <summary>
		/// Restores the resting brushes that MouseEnter replaced. Both handlers expect sender to be
		/// a Button, and FindResource throws if a key is not found.
		/// </summary>
		private void BtnAddCondition_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			(sender as Button).Background = this.FindResource("FSAddButtonBackground") as Brush;
			(sender as Button).BorderBrush = this.FindResource("FSAddButtonBorder") as Brush;
		}
		private void BtnAddGroup_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			(sender as Button).Background = this.FindResource("FSAddButtonMouseOverBackground") as Brush;
			(sender as Button).BorderBrush = this.FindResource("FSAddButtonMouseOverBorder") as Brush;
		}
		private void BtnAddGroup_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			(sender as Button).Background = this.FindResource("FSAddButtonBackground") as Brush;
			(sender as Button).BorderBrush = this.FindResource("FSAddButtonBorder") as Brush;
		}
		/// <summary>
		/// Uses the red remove-button brushes instead of the add-button brushes that the other
		/// hover handlers use.
		/// </summary>
		private void BtnRemoveGroup_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
		{
			(sender as Button).Background = this.FindResource("FSRemoveButtonMouseOverBackground") as Brush;
			(sender as Button).BorderBrush = this.FindResource("FSRemoveButtonMouseOverBorder") as Brush;
		}
		private void BtnRemoveGroup_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
		{
			(sender as Button).Background = this.FindResource("FSRemoveButtonBackground") as Brush;
			(sender as Button).BorderBrush = this.FindResource("FSRemoveButtonBorder") as Brush;
		}

		/// <summary>
		/// XAML Rule Border property provider
		/// </summary>
		public void UpdateBorders()
		{
			// Update all rules in the RUles List.
			if (ruleItems.Count > 0)
			{
				// Restyles each rule row by its position, because a row's look depends on its
				// neighbours. Tag 1 marks the only row, 2 the first of several, 3 a middle row and
				// 4 the last row. Only the only and last rows keep a bottom border of 1, so
				// stacked rows share a single line. This method must be called again after rows
				// are added, removed or reordered. Rows of none of the three known types are
				// skipped but still count toward positions.
				for (int i = 0; i < ruleItems.Count(); i++)
				{
					// The position i, not the rule type, decides the branch. For example, 3 rows
					// get tags 2, 3 and 4, and only the first two keep an enabled rule-operator
					// combo.
					ListBoxItem item = ruleItems[i];

					// Char Set Item
					if (item is FilterSettings.CharSetRuleItem)
					{
						FilterSettings.CharSetRuleItem charsetListItem = item as FilterSettings.CharSetRuleItem;
						if (charsetListItem != null)
						{
							CharSetRule rule = charsetListItem.Content as CharSetRule;
							if (rule != null)
							{
								// The single-row test must come before the i == 0 test. Otherwise
								// a lone row would be styled as the first of several and keep an
								// enabled operator.
								if (i == 0 && ruleItems.Count() == 1)
								{
									rule.CmbBxLanguage.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxLanguage.Tag = "1";
									rule.BtnDelete.Tag = "1";
									rule.CmbBxRuleOperator.BorderThickness = new Thickness(1, 1, 0, 1);
									// The rule-operator combo links a row to the next one, so a
									// row with no successor has it cleared and disabled. If that
									// row later stops being last, it gets index 0 rather than its
									// earlier choice.
									rule.CmbBxRuleOperator.SelectedIndex = -1;
									rule.CmbBxRuleOperator.IsEnabled = false;
								}
								else if (i == 0)
								{
									rule.CmbBxLanguage.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.CmbBxLanguage.Tag = "2";
									rule.BtnDelete.Tag = "2";
									rule.CmbBxRuleOperator.BorderThickness = new Thickness(1, 1, 0, 0);
									// An existing choice is kept, and only an unset combo gets the
									// default index 0.
									if (rule.CmbBxRuleOperator.SelectedIndex == -1)
										rule.CmbBxRuleOperator.SelectedIndex = 0;
									rule.CmbBxRuleOperator.IsEnabled = true;
								}
								else if (i != ruleItems.Count() - 1)
								{
									rule.CmbBxLanguage.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.CmbBxLanguage.Tag = "3";
									rule.BtnDelete.Tag = "3";
									rule.CmbBxRuleOperator.BorderThickness = new Thickness(1, 1, 0, 0);
									if (rule.CmbBxRuleOperator.SelectedIndex == -1)
										rule.CmbBxRuleOperator.SelectedIndex = 0;
									rule.CmbBxRuleOperator.IsEnabled = true;
								}
								else
								{
									rule.CmbBxLanguage.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxLanguage.Tag = "4";
									rule.BtnDelete.Tag = "4";
									rule.CmbBxRuleOperator.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxRuleOperator.SelectedIndex = -1;
									rule.CmbBxRuleOperator.IsEnabled = false;
								}
							}
						}
					}

					// File Type Item
					if (item is FilterSettings.FileTypeRuleItem)
					{
						FilterSettings.FileTypeRuleItem fileTypeListItem = item as FilterSettings.FileTypeRuleItem;

						if (ruleItems != null)
						{
							// File-type rows follow the same four position cases as the
							// character-set rows, applied to the extension combo instead of the
							// language combo.
							FileTypeRule rule = fileTypeListItem.Content as FileTypeRule;
							if (rule != null)
							{
								if (i == 0 && ruleItems.Count() == 1)
								{
									rule.CmbBxExtention.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxExtention.Tag = "1";
									rule.BtnDelete.Tag = "1";
									rule.CmbBxRuleOperator.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxRuleOperator.SelectedIndex = -1;
									rule.CmbBxRuleOperator.IsEnabled = false;
								}
								else if (i == 0)
								{
									rule.CmbBxExtention.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.CmbBxExtention.Tag = "2";
									rule.BtnDelete.Tag = "2";
									rule.CmbBxRuleOperator.BorderThickness = new Thickness(1, 1, 0, 0);
									if (rule.CmbBxRuleOperator.SelectedIndex == -1)
										rule.CmbBxRuleOperator.SelectedIndex = 0;
									rule.CmbBxRuleOperator.IsEnabled = true;
								}
								else if (i != ruleItems.Count() - 1)
								{
									rule.CmbBxExtention.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.CmbBxExtention.Tag = "3";
									rule.BtnDelete.Tag = "3";
									rule.CmbBxRuleOperator.BorderThickness = new Thickness(1, 1, 0, 0);
									if (rule.CmbBxRuleOperator.SelectedIndex == -1)
										rule.CmbBxRuleOperator.SelectedIndex = 0;
									rule.CmbBxRuleOperator.IsEnabled = true;
								}
								else
								{
									rule.CmbBxExtention.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxExtention.Tag = "4";
									rule.BtnDelete.Tag = "4";
									rule.CmbBxRuleOperator.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxRuleOperator.SelectedIndex = -1;
									rule.CmbBxRuleOperator.IsEnabled = false;
								}
							}
						}
					}

					// Standard Rule Item
					if (item is FilterSettings.RulesListItem)
					{
						FilterSettings.RulesListItem standardListItem = item as FilterSettings.RulesListItem;
						if (standardListItem != null)
						{
							// Standard rows have more inputs: field, operator, expression, account
							// and TLD all get the same borders. Only the field combo and the
							// delete button carry the position Tag.
							RulesLstBxItmInlineManage rule = standardListItem.Content as RulesLstBxItmInlineManage;
							if (rule != null)
							{
								if (i == 0 && ruleItems.Count() == 1)
								{
									rule.CmbBxField.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxField.Tag = "1";
									rule.CmbBxOperator.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.BtnDelete.Tag = "1";
									rule.TxtBxExpression.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxRuleOperator.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxRuleOperator.SelectedIndex = -1;
									rule.CmbBxRuleOperator.IsEnabled = false;
									rule.CmbBxAccount.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxTLD.BorderThickness = new Thickness(1, 1, 0, 1);
								}
								else if (i == 0)
								{
									rule.CmbBxField.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.CmbBxField.Tag = "2";
									rule.CmbBxOperator.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.BtnDelete.Tag = "2";
									rule.TxtBxExpression.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.CmbBxRuleOperator.BorderThickness = new Thickness(1, 1, 0, 0);
									// Here the combo is enabled before a default index is filled
									// in. The end state is the same as in the other row types.
									rule.CmbBxRuleOperator.IsEnabled = true;
									if (rule.CmbBxRuleOperator.SelectedIndex == -1)
										rule.CmbBxRuleOperator.SelectedIndex = 0;
									rule.CmbBxAccount.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.CmbBxTLD.BorderThickness = new Thickness(1, 1, 0, 0);
								}
								else if (i != ruleItems.Count() - 1)
								{
									rule.CmbBxField.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.CmbBxField.Tag = "3";
									rule.CmbBxOperator.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.BtnDelete.Tag = "3";
									rule.TxtBxExpression.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.CmbBxRuleOperator.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.CmbBxRuleOperator.IsEnabled = true;
									if (rule.CmbBxRuleOperator.SelectedIndex == -1)
										rule.CmbBxRuleOperator.SelectedIndex = 0;
									rule.CmbBxAccount.BorderThickness = new Thickness(1, 1, 0, 0);
									rule.CmbBxTLD.BorderThickness = new Thickness(1, 1, 0, 0);
								}
								else
								{
									rule.CmbBxField.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxField.Tag = "4";
									rule.CmbBxOperator.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.BtnDelete.Tag = "4";
									rule.TxtBxExpression.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxRuleOperator.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxAccount.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxTLD.BorderThickness = new Thickness(1, 1, 0, 1);
									rule.CmbBxRuleOperator.IsEnabled = false;
									rule.CmbBxRuleOperator.SelectedIndex = -1;
								}
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// XAML Manual Expander Methods
		/// </summary>
		private void rectConditionArrow_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// Populate the expander list box with contents
			ItemCollection labelsItemCollection = lstbxConditions.Items;
			// The list is cleared and rebuilt each time it opens, so items and their Selected
			// handlers do not pile up across openings.
			labelsItemCollection.Clear();

			// Tags 0 to 3 match the values that the Selected handlers write into
			// BtnAddCondition.Tag.
			ListBoxItem standardRuleItem = new ListBoxItem();
			standardRuleItem.Content = "Standard Rule";
			standardRuleItem.Tag = "0";
			standardRuleItem.Style = this.FindResource("AccountListBoxItemStyle") as Style;
			standardRuleItem.Selected += new RoutedEventHandler(this.standardRule_Selected);
			labelsItemCollection.Add(standardRuleItem);

			ListBoxItem charSetRuleItem = new ListBoxItem();
			charSetRuleItem.Content = "Character Set Rule";
			charSetRuleItem.Tag = "1";
			charSetRuleItem.Style = this.FindResource("AccountListBoxItemStyle") as Style;
			charSetRuleItem.Selected += new RoutedEventHandler(this.characterSetRule_Selected);
			labelsItemCollection.Add(charSetRuleItem);

			ListBoxItem spamToolRuleItem = new ListBoxItem();
			spamToolRuleItem.Content = "Spam Tool Rule";
			spamToolRuleItem.Tag = "2";
			spamToolRuleItem.Style = this.FindResource("AccountListBoxItemStyle") as Style;
			spamToolRuleItem.Selected += new RoutedEventHandler(this.spamToolRule_Selected);
			labelsItemCollection.Add(spamToolRuleItem);

			ListBoxItem fileTypeRuleItem = new ListBoxItem();
			fileTypeRuleItem.Content = "File(s) Type Rule";
			fileTypeRuleItem.Tag = "3";
			fileTypeRuleItem.Style = this.FindResource("AccountListBoxItemStyle") as Style;
			fileTypeRuleItem.Selected += new RoutedEventHandler(this.fileTypeRule_Selected);
			labelsItemCollection.Add(fileTypeRuleItem);

			// Set the selected index to none
			lstbxConditions.SelectedIndex = -1;

			// Show the popup
			popupCondition.Visibility = Visibility.Visible;
			// SelectedIndex was reset to -1 above, so picking any item, even the previous choice,
			// raises Selected. Bottom placement with VerticalOffset 4 opens the popup 4 units
			// below the Add Condition button.
			popupCondition.PlacementTarget = BtnAddCondition;
			popupCondition.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
			popupCondition.VerticalOffset = 4;
			popupCondition.IsOpen = true;

			// Rotate the arrow
			rectConditionArrow.Fill = this.FindResource("CheckMailArrowWhite1") as Brush;
		}
		/// <summary>
		/// Records the chosen rule kind as "0" in BtnAddCondition.Tag, which is the only place this
		/// control keeps the choice. It then closes the popup and restores the arrow brush.
		/// </summary>
		private void standardRule_Selected(object sender, RoutedEventArgs e)
		{
			// Set add rule tag value to type of rule
			BtnAddCondition.Tag = "0";
			popupCondition.IsOpen = false;

			// Rotate the arrow
			rectConditionArrow.Fill = this.FindResource("CheckMailArrowWhite") as Brush;
		}
		/// <summary>
		/// Same as standardRule_Selected, but records "1" for the character-set kind.
		/// </summary>
		private void characterSetRule_Selected(object sender, RoutedEventArgs e)
		{
			// Set add rule tag value to type of rule
			BtnAddCondition.Tag = "1";
			popupCondition.IsOpen = false;

			// Rotate the arrow
			rectConditionArrow.Fill = this.FindResource("CheckMailArrowWhite") as Brush;
		}
		/// <summary>
		/// Records "2" for the spam-tool kind.
		/// </summary>
		private void spamToolRule_Selected(object sender, RoutedEventArgs e)
		{
			// Set add rule tag value to type of rule
			BtnAddCondition.Tag = "2";
			popupCondition.IsOpen = false;

			// Rotate the arrow
			rectConditionArrow.Fill = this.FindResource("CheckMailArrowWhite") as Brush;
		}
		/// <summary>
		/// Records "3" for the file-type kind.
		/// </summary>
		private void fileTypeRule_Selected(object sender, RoutedEventArgs e)
		{
			// Set add rule tag value to type of rule
			BtnAddCondition.Tag = "3";
			popupCondition.IsOpen = false;

			// Rotate the arrow
			rectConditionArrow.Fill = this.FindResource("CheckMailArrowWhite") as Brush;
		}
		/// <summary>
		/// Runs however the popup closes, including a click outside it with nothing chosen. This
		/// restores the arrow brush that was swapped when the popup opened.
		/// </summary>
		private void popupCondition_Closed(object sender, EventArgs e)
		{
			// Rotate the arrow
			rectConditionArrow.Fill = this.FindResource("CheckMailArrowWhite") as Brush;
		}

		/// <summary>
		/// Compact state: only the toggle button and the single Add Condition button remain, and
		/// its label switches to the generic add-condition text.
		/// </summary>
		private void CollapseButtons()
		{
			// Show the open close button
			BtnLPOpenClose.Visibility = Visibility.Visible;

			// Hide other buttons
			BtnAddSpamToolsCondition.Visibility = Visibility.Collapsed;
			BtnAddCharsetCondition.Visibility = Visibility.Collapsed;
			BtnAddFileTypeCondition.Visibility = Visibility.Collapsed;


			// Load Language File String
			txtblkAddCondition.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddCondition", "@Text");
		}
		/// <summary>
		/// Expanded state: the three extra add buttons appear and the toggle button is hidden, so
		/// this state is not left through that button. The label reverts to the standard-rule text.
		/// </summary>
		private void ExpandButtons()
		{
			// Hide the open close button
			BtnLPOpenClose.Visibility = Visibility.Collapsed;

			// Show other buttons
			BtnAddSpamToolsCondition.Visibility = Visibility.Visible;
			BtnAddCharsetCondition.Visibility = Visibility.Visible;
			BtnAddFileTypeCondition.Visibility = Visibility.Visible;

			// Load Language File String
			txtblkAddCondition.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddStandardRule", "@Text");
		}
		/// <summary>
		/// Fills each button label from the language file through App.FindLanguageStringUppercase.
		/// The Add Condition label starts with the standard-rule text, matching the expanded state
		/// that ExpandButtons sets.
		/// </summary>
		private void BindToLanguageFile()
		{
			// Bind the text element to the language file
			txtblkAddSpamToolsCondition.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddSpamToolsRule", "@Text");
			txtblkAddCharsetCondition.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddCharsetRule", "@Text");
			txtblkAddFileTypeCondition.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddFileTypeRule", "@Text");
			txtblkAddCondition.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddStandardRule", "@Text");
			BtnAddGroup.Content = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddRGroup", "@Text");
			BtnRemoveGroup.Content = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonRemoveGroup", "@Text");
		}
		/// <summary>
		/// The toggle reads the state from rectLPOpenClose.Tag: "0" collapses and "1" expands. A
		/// null, empty or other value does nothing. This handler does not change the Tag itself.
		/// </summary>
		private void BtnLPOpenClose_Click(object sender, RoutedEventArgs e)
		{
			if (rectLPOpenClose.Tag != null)
			{
				string tagger = rectLPOpenClose.Tag.ToString();
				if (!string.IsNullOrEmpty(tagger))
				{
					if (tagger == "0")
						CollapseButtons();
					else if (tagger == "1")
						ExpandButtons();
				}
			}
		}
	}
}
