/*
 * Builds a mail filter from the settings form and manages the form's editing and test tabs.
 * GetUpdatedFilter reads the name, rating, delete, colour and hide controls into a new Filter. It
 * then walks the group list boxes two levels deep, copying each rule into the shared ruleItems
 * list and recording its index in FilterGroupItem trees, and finally turns ruleItems into
 * FilterRule entries. The handlers do the following: move the shared rule list box and add-rule
 * buttons between the edit and test tabs, position and close the colour pickers, set slider
 * presets, and open a preview popup for the selected test email. The static span finder and the
 * Append helpers support the test rich text box.
 */
using MailWasherPro.Data;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Xceed.Wpf.DataGrid;
using System.Windows.Documents;
using MessageBox = System.Windows.MessageBox;
using System.Linq.Expressions;

namespace MailWasherPro
{
	public partial class FilterSettings : UserControl
	{
		/// <summary>
		/// Returns a new Filter and never changes loadedFilter. When groupItems is not empty, it
		/// also replaces the contents of ruleItems, so any code reading ruleItems afterwards sees
		/// the rebuilt copies.
		/// </summary>
		public Filter GetUpdatedFilter()
		{
			Filter filter = new Filter(TxtBxName.Text);
			filter.Description = TxtBxDescription.Text;
			filter.Rating = EmlRtSldrRating.SliderValue;
			// Any other selection, including none, gives false, so the filter matches on any rule.
			filter.MatchAll = CmbBxMatchLogic.SelectedItem == CmbBxItmMatchAll;
			ComboBoxItem selectedItem = CmbBxDeleteAction.SelectedItem as ComboBoxItem;
			// Auto-delete sets only AutoDelete and leaves OverrideDelete as the Filter constructor
			// set it. Always-delete gives true, never-delete gives false, and every other choice
			// gives null.
			if (selectedItem == CmbBxItmAutoDelete)
			{
				filter.AutoDelete = true;
			}
			else if (selectedItem == CmbBxItmAlwaysDelete)
			{
				filter.OverrideDelete = true;
			}
			else if (selectedItem == CmbBxItmNeverDelete)
			{
				filter.OverrideDelete = false;
			}
			else
			{
				filter.OverrideDelete = null;
			}
			// For a SolidColorBrush, ToString yields the colour as #AARRGGBB text, which is what
			// Colour stores.
			Brush fill = RectFilterColourSelected.Fill;
			filter.Colour = fill.ToString();
			// White is used whenever the black option is not checked.
			filter.TextColour = ((RdoBtnTxtColourBlack.IsChecked.Value) ? Filter.FilterTextColour.Black : Filter.FilterTextColour.White);
			filter.HideEmail = ChkBxHideEmails.IsChecked.Value;
			// Any selection other than the two named items, including none, maps to All.
			if (CmbBxHideEmailsOption.SelectedItem == CmbBxItmHideDeleted)
			{
				filter.HideEmailOption = MailGridAndPreview.HideEmailOptions.MarkedForDelete;
			}
			else if (CmbBxHideEmailsOption.SelectedItem == CmbBxItmHideNotDeleted)
			{
				filter.HideEmailOption = MailGridAndPreview.HideEmailOptions.NotMarkedForDelete;
			}
			else
			{
				filter.HideEmailOption = MailGridAndPreview.HideEmailOptions.All;
			}
			// The form has no control for Enabled, so it is carried over from the filter being
			// edited. A brand-new filter keeps the Filter default.
			if (loadedFilter != null)
			{
				filter.Enabled = loadedFilter.Enabled;
			}
			// ruleIndex counts rules across all groups in visit order. Each FilterGroupRuleItem.Index
			// holds the position of its copied rule in ruleItems.
			int ruleIndex = 0;
			// Only when groups exist is ruleItems cleared and refilled from the groups' rules.
			// With no groups, ruleItems is left untouched and used as is by the conversion loop
			// below.
			if (groupItems.Count > 0)
			{
				ruleItems.Clear();
				// rulePosition numbers the newly created rule items from 1, while ruleIndex indexes from 0.
				int rulePosition = 1;
				// Each top-level entry adds one FilterGroupItem with operator And to
				// filter.Groups. If its Content is not a FilterGroup, the added group stays empty.
				foreach (ListBoxItem current in groupItems)
				{
					FilterGroup filterGroup = current.Content as FilterGroup;
					FilterGroupItem filterGroupItem = new FilterGroupItem();
					filterGroupItem.Operator = FilterGroupOperator.And;
					filterGroupItem.FilterName = filter.Name;
					if (filterGroup != null)
					{
						if (filterGroup.Rules.Count > 0)
						{
							foreach (ListBoxItem current2 in filterGroup.Rules)
							{
								// Each kind of rule is copied into a fresh item from its Create
								// method, numbered by rulePosition. A FilterGroupRuleItem pointing
								// at the copy's slot is added to the current group.
								if (current2 is FileTypeRuleItem)
								{
									FileTypeRuleItem fileTypeRuleItem = current2 as FileTypeRuleItem;
									if (fileTypeRuleItem != null)
									{
										FileTypeRuleItem fileTypeRuleItem2 = CreateNewFileTypeRule(rulePosition++);
										// A null or empty extension becomes "", so the copy never
										// holds null.
										if (string.IsNullOrEmpty(fileTypeRuleItem.ExtentionExpression))
										{
											fileTypeRuleItem2.ExtentionExpression = "";
										}
										else
										{
											fileTypeRuleItem2.ExtentionExpression = fileTypeRuleItem.ExtentionExpression;
										}
										ruleItems.Add(fileTypeRuleItem2);
										FilterGroupRuleItem filterGroupRuleItem = new FilterGroupRuleItem();
										filterGroupRuleItem.Index = ruleIndex;
										// Preset to And. Only "None", "Or" and "Not" change it, so
										// "And", null or any other string stays And.
										filterGroupRuleItem.Operator = FilterGroupOperator.And;
										switch (fileTypeRuleItem.GroupOperator)
										{
										case "None":
											filterGroupRuleItem.Operator = FilterGroupOperator.None;
											break;
										case "Or":
											filterGroupRuleItem.Operator = FilterGroupOperator.Or;
											break;
										case "Not":
											filterGroupRuleItem.Operator = FilterGroupOperator.Not;
											break;
										}
										filterGroupItem.Rules.Add(filterGroupRuleItem);
										ruleIndex++;
									}
								}
								if (current2 is CharSetRuleItem)
								{
									CharSetRuleItem charSetRuleItem = current2 as CharSetRuleItem;
									if (charSetRuleItem != null)
									{
										CharSetRuleItem charSetRuleItem2 = CreateNewCharSetRule(rulePosition++);
										if (string.IsNullOrEmpty(charSetRuleItem.LanguageExpression))
										{
											charSetRuleItem2.LanguageExpression = "";
										}
										else
										{
											charSetRuleItem2.LanguageExpression = charSetRuleItem.LanguageExpression;
										}
										ruleItems.Add(charSetRuleItem2);
										FilterGroupRuleItem filterGroupRuleItem2 = new FilterGroupRuleItem();
										filterGroupRuleItem2.Index = ruleIndex;
										filterGroupRuleItem2.Operator = FilterGroupOperator.And;
										// Same mapping as the file-type case. Because of the
										// preset above, unrecognised strings keep And.
										string groupOperator = charSetRuleItem.GroupOperator;
										switch (groupOperator)
										{
										case "None":
											filterGroupRuleItem2.Operator = FilterGroupOperator.None;
											break;
										case "And":
											filterGroupRuleItem2.Operator = FilterGroupOperator.And;
											break;
										case "Or":
											filterGroupRuleItem2.Operator = FilterGroupOperator.Or;
											break;
										case "Not":
											filterGroupRuleItem2.Operator = FilterGroupOperator.Not;
											break;
										}
										filterGroupItem.Rules.Add(filterGroupRuleItem2);
										ruleIndex++;
									}
								}
								if (current2 is SpamToolRuleItem)
								{
									SpamToolRuleItem spamToolRuleItem = current2 as SpamToolRuleItem;
									if (spamToolRuleItem != null)
									{
										SpamToolRuleItem spamToolRuleItem2 = CreateNewSpamToolRule(rulePosition++);
										// The spam tool selection is copied unchanged. It has no
										// expression to normalise.
										spamToolRuleItem2.SpamTool = spamToolRuleItem.SpamTool;
										ruleItems.Add(spamToolRuleItem2);
										FilterGroupRuleItem filterGroupRuleItem3 = new FilterGroupRuleItem();
										filterGroupRuleItem3.Index = ruleIndex;
										filterGroupRuleItem3.Operator = FilterGroupOperator.And;
										string groupOperator = spamToolRuleItem.GroupOperator;
										switch (groupOperator)
										{
										case "None":
											filterGroupRuleItem3.Operator = FilterGroupOperator.None;
											break;
										case "And":
											filterGroupRuleItem3.Operator = FilterGroupOperator.And;
											break;
										case "Or":
											filterGroupRuleItem3.Operator = FilterGroupOperator.Or;
											break;
										case "Not":
											filterGroupRuleItem3.Operator = FilterGroupOperator.Not;
											break;
										}
										filterGroupItem.Rules.Add(filterGroupRuleItem3);
										ruleIndex++;
									}
								}
								if (current2 is RulesListItem)
								{
									RulesListItem rulesListItem = current2 as RulesListItem;
									if (rulesListItem != null)
									{
										// The expression is copied raw here. Trimming and regex
										// space handling happen in the conversion loop below.
										RulesListItem rulesListItem2 = CreateNewRule(rulePosition++);
										rulesListItem2.RuleField = rulesListItem.RuleField;
										rulesListItem2.RuleOperator = rulesListItem.RuleOperator;
										rulesListItem2.RuleType = rulesListItem.RuleType;
										rulesListItem2.Expression = rulesListItem.Expression;
										ruleItems.Add(rulesListItem2);
										// Unlike the three kinds above, no operator is preset
										// here. An unrecognised string leaves the
										// FilterGroupRuleItem default.
										FilterGroupRuleItem filterGroupRuleItem4 = new FilterGroupRuleItem();
										filterGroupRuleItem4.Index = ruleIndex;
										string groupOperator = rulesListItem.GroupOperator;
										switch (groupOperator)
										{
										case "None":
											filterGroupRuleItem4.Operator = FilterGroupOperator.None;
											break;
										case "And":
											filterGroupRuleItem4.Operator = FilterGroupOperator.And;
											break;
										case "Or":
											filterGroupRuleItem4.Operator = FilterGroupOperator.Or;
											break;
										case "Not":
											filterGroupRuleItem4.Operator = FilterGroupOperator.Not;
											break;
										}
										filterGroupItem.Rules.Add(filterGroupRuleItem4);
										ruleIndex++;
									}
								}
							}
						}
						// Child groups become FilterGroupItems under the parent's Groups. Only
						// each child's Rules are read. Its rules are numbered after all of the
						// parent's rules: a parent with two rules and one child with one rule
						// gives Index 0, 1, then 2, and positions 1, 2, 3.
						if (filterGroup.Groups.Count > 0)
						{
							foreach (ListBoxItem current3 in filterGroup.Groups)
							{
								FilterGroup filterGroup2 = current3.Content as FilterGroup;
								FilterGroupItem filterGroupItem2 = new FilterGroupItem();
								filterGroupItem2.Operator = FilterGroupOperator.And;
								filterGroupItem2.FilterName = filter.Name;
								if (filterGroup2 != null)
								{
									// Combo index 0 maps to And, 1 to Or and 2 to Not. Any other
									// index, such as -1 with nothing selected, keeps the And
									// preset.
									if (filterGroup2.cmbbxGroupOperator.SelectedIndex == 0)
									{
										filterGroupItem2.Operator = FilterGroupOperator.And;
									}
									if (filterGroup2.cmbbxGroupOperator.SelectedIndex == 1)
									{
										filterGroupItem2.Operator = FilterGroupOperator.Or;
									}
									if (filterGroup2.cmbbxGroupOperator.SelectedIndex == 2)
									{
										filterGroupItem2.Operator = FilterGroupOperator.Not;
									}
									if (filterGroup2.Rules.Count > 0)
									{
										foreach (ListBoxItem current4 in filterGroup2.Rules)
										{
											if (current4 is FileTypeRuleItem)
											{
												FileTypeRuleItem fileTypeRuleItem3 = current4 as FileTypeRuleItem;
												if (fileTypeRuleItem3 != null)
												{
													FileTypeRuleItem fileTypeRuleItem4 = CreateNewFileTypeRule(rulePosition++);
													if (string.IsNullOrEmpty(fileTypeRuleItem3.ExtentionExpression))
													{
														fileTypeRuleItem4.ExtentionExpression = "";
													}
													else
													{
														fileTypeRuleItem4.ExtentionExpression = fileTypeRuleItem3.ExtentionExpression;
													}
													ruleItems.Add(fileTypeRuleItem4);
													// No preset here, so unrecognised operator strings
													// leave the FilterGroupRuleItem default.
													FilterGroupRuleItem filterGroupRuleItem5 = new FilterGroupRuleItem();
													filterGroupRuleItem5.Index = ruleIndex;
													string groupOperator = fileTypeRuleItem3.GroupOperator;
													switch (groupOperator)
													{
													case "None":
														filterGroupRuleItem5.Operator = FilterGroupOperator.None;
														break;
													case "And":
														filterGroupRuleItem5.Operator = FilterGroupOperator.And;
														break;
													case "Or":
														filterGroupRuleItem5.Operator = FilterGroupOperator.Or;
														break;
													case "Not":
														filterGroupRuleItem5.Operator = FilterGroupOperator.Not;
														break;
													}
													filterGroupItem2.Rules.Add(filterGroupRuleItem5);
													ruleIndex++;
												}
											}
											if (current4 is CharSetRuleItem)
											{
												CharSetRuleItem charSetRuleItem3 = current4 as CharSetRuleItem;
												if (charSetRuleItem3 != null)
												{
													CharSetRuleItem charSetRuleItem4 = CreateNewCharSetRule(rulePosition++);
													if (string.IsNullOrEmpty(charSetRuleItem3.LanguageExpression))
													{
														charSetRuleItem4.LanguageExpression = "";
													}
													else
													{
														charSetRuleItem4.LanguageExpression = charSetRuleItem3.LanguageExpression;
													}
													ruleItems.Add(charSetRuleItem4);
													FilterGroupRuleItem filterGroupRuleItem6 = new FilterGroupRuleItem();
													filterGroupRuleItem6.Index = ruleIndex;
													string groupOperator = charSetRuleItem3.GroupOperator;
													switch (groupOperator)
													{
													case "None":
														filterGroupRuleItem6.Operator = FilterGroupOperator.None;
														break;
													case "And":
														filterGroupRuleItem6.Operator = FilterGroupOperator.And;
														break;
													case "Or":
														filterGroupRuleItem6.Operator = FilterGroupOperator.Or;
														break;
													case "Not":
														filterGroupRuleItem6.Operator = FilterGroupOperator.Not;
														break;
													}
													filterGroupItem2.Rules.Add(filterGroupRuleItem6);
													ruleIndex++;
												}
											}
											if (current4 is SpamToolRuleItem)
											{
												SpamToolRuleItem spamToolRuleItem3 = current4 as SpamToolRuleItem;
												if (spamToolRuleItem3 != null)
												{
													SpamToolRuleItem spamToolRuleItem4 = CreateNewSpamToolRule(rulePosition++);
													spamToolRuleItem4.SpamTool = spamToolRuleItem3.SpamTool;
													ruleItems.Add(spamToolRuleItem4);
													FilterGroupRuleItem filterGroupRuleItem7 = new FilterGroupRuleItem();
													filterGroupRuleItem7.Index = ruleIndex;
													string groupOperator = spamToolRuleItem3.GroupOperator;
													switch (groupOperator)
													{
													case "None":
														filterGroupRuleItem7.Operator = FilterGroupOperator.None;
														break;
													case "And":
														filterGroupRuleItem7.Operator = FilterGroupOperator.And;
														break;
													case "Or":
														filterGroupRuleItem7.Operator = FilterGroupOperator.Or;
														break;
													case "Not":
														filterGroupRuleItem7.Operator = FilterGroupOperator.Not;
														break;
													}
													filterGroupItem2.Rules.Add(filterGroupRuleItem7);
													ruleIndex++;
												}
											}
											if (current4 is RulesListItem)
											{
												RulesListItem rulesListItem3 = current4 as RulesListItem;
												if (rulesListItem3 != null)
												{
													RulesListItem rulesListItem4 = CreateNewRule(rulePosition++);
													rulesListItem4.RuleField = rulesListItem3.RuleField;
													rulesListItem4.RuleOperator = rulesListItem3.RuleOperator;
													rulesListItem4.RuleType = rulesListItem3.RuleType;
													rulesListItem4.Expression = rulesListItem3.Expression;
													ruleItems.Add(rulesListItem4);
													FilterGroupRuleItem filterGroupRuleItem8 = new FilterGroupRuleItem();
													filterGroupRuleItem8.Index = ruleIndex;
													string groupOperator = rulesListItem3.GroupOperator;
													switch (groupOperator)
													{
													case "None":
														filterGroupRuleItem8.Operator = FilterGroupOperator.None;
														break;
													case "And":
														filterGroupRuleItem8.Operator = FilterGroupOperator.And;
														break;
													case "Or":
														filterGroupRuleItem8.Operator = FilterGroupOperator.Or;
														break;
													case "Not":
														filterGroupRuleItem8.Operator = FilterGroupOperator.Not;
														break;
													}
													filterGroupItem2.Rules.Add(filterGroupRuleItem8);
													ruleIndex++;
												}
											}
										}
									}
								}
								// The child group is attached even when its Content is not a
								// FilterGroup, in which case it has no rules.
								filterGroupItem.Groups.Add(filterGroupItem2);
							}
						}
					}
					filter.Groups.Add(filterGroupItem);
				}
			}
			// Second pass: ruleItems is walked in order and each entry adds at most one
			// FilterRule. Skipped entries add nothing, so the rules list keeps ruleItems order
			// minus those entries.
			List<FilterRule> rules = filter.Rules;
			foreach (ListBoxItem current5 in ruleItems)
			{
				IRuleItem ruleItem;
				// Entries that do not implement IRuleItem are ignored.
				if ((ruleItem = (current5 as IRuleItem)) != null)
				{
					FilterRule filterRule = new FilterRule();
					filterRule.RuleType = ruleItem.RuleType;
					FileTypeRuleItem fileTypeRuleItem5;
					// The class test and the RuleType must both agree. A file-type rule sets
					// HasLanguageRule, just as the language branch does.
					if (ruleItem.RuleType == FilterRule.RuleTypes.FileType && (fileTypeRuleItem5 = (ruleItem as FileTypeRuleItem)) != null)
					{
						filterRule.Expression = fileTypeRuleItem5.ExtentionExpression;
						filter.HasLanguageRule = true;
					}
					else
					{
						CharSetRuleItem charSetRuleItem5;
						if (ruleItem.RuleType == FilterRule.RuleTypes.Language && (charSetRuleItem5 = (ruleItem as CharSetRuleItem)) != null)
						{
							filterRule.Expression = charSetRuleItem5.LanguageExpression;
							filter.HasLanguageRule = true;
						}
						else
						{
							SpamToolRuleItem spamToolRuleItem5;
							// The spam tool is stored in RuleField and no Expression is set.
							if (ruleItem.RuleType == FilterRule.RuleTypes.SpamToolMatch && (spamToolRuleItem5 = (ruleItem as SpamToolRuleItem)) != null)
							{
								filterRule.RuleField = spamToolRuleItem5.SpamTool;
							}
							else
							{
								RulesListItem rulesListItem5;
								// An entry of any other kind, or one whose RuleType does not match
								// its class, is skipped.
								if ((rulesListItem5 = (ruleItem as RulesListItem)) == null)
								{
									continue;
								}
								filterRule.RuleField = rulesListItem5.RuleField;
								filterRule.RuleOperator = rulesListItem5.RuleOperator;
								// A rule with a null or empty expression produces no FilterRule.
								if (string.IsNullOrEmpty(rulesListItem5.Expression))
								{
									continue;
								}
								// Regex expressions are normalised. Trailing pipes are dropped,
								// any run of leading spaces becomes one \x20, and trailing spaces
								// become one \x20. For example, "  foo |" becomes "  foo ", then
								// "\x20foo ", then "\x20foo\x20".
								if (filterRule.RuleType == FilterRule.RuleTypes.RegEx && rulesListItem5.Expression != null)
								{
									filterRule.Expression = rulesListItem5.Expression.TrimEnd(new char[]
									{
										'|'
									});
									if (filterRule.Expression.StartsWith(" "))
									{
										filterRule.Expression = "\\x20" + filterRule.Expression.TrimStart(new char[]
										{
											' '
										});
									}
									// The escaped-space check must come first. "foo\ " also ends
									// with a space, and trimming it would leave "foo\" followed by
									// \x20, which reads as an escaped backslash.
									if (filterRule.Expression.EndsWith("\\ "))
									{
										filterRule.Expression = filterRule.Expression.Substring(0, filterRule.Expression.Length - 2) + "\\x20";
									}
									else if (filterRule.Expression.EndsWith(" "))
									{
										filterRule.Expression = filterRule.Expression.TrimEnd(new char[]
										{
											' '
										}) + "\\x20";
									}
								}
								else
								{
									// Non-regex expressions are trimmed of whitespace at both
									// ends.
									filterRule.Expression = rulesListItem5.Expression.Trim();
								}
							}
						}
					}
					rules.Add(filterRule);
				}
			}
			return filter;
		}

		/// <summary>
		/// Sets the rating slider to the spam preset of -100. The null check covers calls that
		/// arrive before the slider field is set, and AllowChange lets the slider refuse the
		/// change.
		/// </summary>
		private void CmbBxItmSpam_Selected(object sender, RoutedEventArgs e)
		{
			if (EmlRtSldrRating != null)
			{
				if (EmlRtSldrRating.AllowChange)
				{
					EmlRtSldrRating.SliderValue = -100;
				}
			}
		}

		/// <summary>
		/// Sets the good preset of 100, with the same guards as the spam preset.
		/// </summary>
		private void CmbBxItmGood_Selected(object sender, RoutedEventArgs e)
		{
			if (EmlRtSldrRating != null)
			{
				if (EmlRtSldrRating.AllowChange)
				{
					EmlRtSldrRating.SliderValue = 100;
				}
			}
		}

		/// <summary>
		/// Sets the unknown preset of 0, with the same guards.
		/// </summary>
		private void CmbBxItmUnknown_Selected(object sender, RoutedEventArgs e)
		{
			if (EmlRtSldrRating != null)
			{
				if (EmlRtSldrRating.AllowChange)
				{
					EmlRtSldrRating.SliderValue = 0;
				}
			}
		}

		/// <summary>
		/// Places the filter-colour picker 5 pixels below the swatch, aligned from the grid's right
		/// edge. With a grid width of 600, swatch X of 300, swatch width 20, button width 30 and no
		/// filter-type widths, offset is 20 - 30 + 12 = 2 and the right margin is 600 - 302 = 298.
		/// </summary>
		private void TglBtnFilterColourPicker_Checked(object sender, RoutedEventArgs e)
		{
			Point point = RectFilterColourSelected.TranslatePoint(default(Point), GrdFilterSettings);
			double offset = RectFilterColourSelected.ActualWidth - TglBtnFilterColourPicker.ActualWidth + 12.0;
			if (CmbBxFilterType.ActualWidth > 0.0)
			{
				offset += CmbBxFilterType.ActualWidth;
			}
			if (TxtBlkFilterTypeLabel.ActualWidth > 0.0)
			{
				offset += TxtBlkFilterTypeLabel.ActualWidth;
			}
			double rightMargin = GrdFilterSettings.ActualWidth - (point.X + offset);
			GrdFilterColourPicker.Margin = new Thickness(0.0, point.Y + RectFilterColourSelected.ActualHeight + 5.0, rightMargin, 0.0);
		}

		private void TglBtnTxtColourPicker_Checked(object sender, RoutedEventArgs e)
		{
			// The text-colour picker is anchored from the left instead, 7 pixels left of its
			// swatch and 5 below it.
			Point point = RectTxtColourSelected.TranslatePoint(default(Point), GrdFilterSettings);
			GrdTxtColourPicker.Margin = new Thickness(point.X - 7.0, point.Y + RectTxtColourSelected.ActualHeight + 5.0, 0.0, 0.0);
		}

		private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			// NewValue is a boxed bool. Closing both pickers when the control hides means they are
			// not left open when it shows again.
			if (e.NewValue.Equals(false))
			{
				TglBtnFilterColourPicker.IsChecked = false;
				TglBtnTxtColourPicker.IsChecked = false;
			}
		}

		private void CmbBxAddRule_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Marks the routed SelectionChanged as handled so it stops bubbling to handlers on
			// ancestor elements.
			e.Handled = true;
		}

		private void UserControl_PreviewKeyDown(object sender, KeyEventArgs e)
		{
			// Reacts only on the test tab in test-existing mode, with the mouse over the grid,
			// Space or Enter pressed, and a row selected.
			if (TabItmTest.IsSelected && RdoTestExisting.IsChecked.Value)
			{
				if (dataGrid.IsMouseOver)
				{
					if (e.Key == Key.Space || e.Key == Key.Return)
					{
						if (dataGrid.SelectedItem != null)
						{
							// The grid is bound through a DataGridCollectionView over the table's
							// DefaultView, so its items are DataRowViews.
							EmailDataSet.EmailTableRow emailTableRow = (EmailDataSet.EmailTableRow)((DataRowView)dataGrid.SelectedItem).Row;
							PreviewPopup previewPopup = App.MWPMainWindow.GetPreviewPopup();
							// The preview's rule list and colour are replaced only when there are
							// test rules. Otherwise the popup keeps what it had. Only
							// RulesListItem entries are passed, and the same instances are added
							// rather than copies.
							if (testRuleItems.Count > 0)
							{
								previewPopup.MWPMailPreview.ruleItems.Clear();
								if (testRuleItems.Count > 0)
								{
									foreach (ListBoxItem current in testRuleItems)
									{
										if (current is RulesListItem)
										{
											previewPopup.MWPMailPreview.ruleItems.Add(current);
										}
									}
								}
								Brush fill = RectFilterColourSelected.Fill;
								previewPopup.MWPMailPreview.FilterColour = fill.ToString();
							}
							previewPopup.LoadedRow = emailTableRow;
							previewPopup.SelectedTab = MailPreview.PreviewTab.Source;
							previewPopup.Show();
							previewPopup.Activate();
							// Setting Handled keeps the key from also reaching the grid.
							e.Handled = true;
						}
					}
				}
			}
		}

		/// <summary>
		/// Focus leaving the toggle closes the picker unless the mouse is over the picker itself,
		/// so a click inside the picker does not close it first.
		/// </summary>
		private void TglBtnTxtColourPicker_LostFocus(object sender, RoutedEventArgs e)
		{
			if (!GrdTxtColourPicker.IsMouseOver)
			{
				TglBtnTxtColourPicker.IsChecked = false;
			}
		}

		private void TglBtnFilterColourPicker_LostFocus(object sender, RoutedEventArgs e)
		{
			if (!GrdFilterColourPicker.IsMouseOver)
			{
				TglBtnFilterColourPicker.IsChecked = false;
			}
		}

		private void TabItmFilter_Selected(object sender, RoutedEventArgs e)
		{
			// Entering the edit tab rebuilds ruleItems from testRuleItems as fresh items with their
			// own GotFocus and DeleteClicked handlers. Each new item keeps its index i in
			// testRuleItems as both RulePosition and list slot.
			if (testRuleItems != null)
			{
				if (testRuleItems.Count > 0)
				{
					ruleItems.Clear();
					for (int i = 0; i < testRuleItems.Count; i++)
					{
						if (testRuleItems[i] is RulesListItem)
						{
							// Only the five listed rule kinds are copied. An entry of any other
							// kind gets no new item.
							RulesListItem rulesListItem = new RulesListItem();
							rulesListItem.RulePosition = i;
							rulesListItem.GotFocus += RuleItem_GotFocus;
							rulesListItem.DeleteClicked += RuleItem_DeleteClicked;
							rulesListItem.RuleField = (testRuleItems[i] as RulesListItem).RuleField;
							rulesListItem.RuleOperator = (testRuleItems[i] as RulesListItem).RuleOperator;
							rulesListItem.RuleType = (testRuleItems[i] as RulesListItem).RuleType;
							rulesListItem.Expression = (testRuleItems[i] as RulesListItem).Expression;
							AddListItem(rulesListItem, i);
						}
						if (testRuleItems[i] is LanguageRuleItem)
						{
							LanguageRuleItem languageRuleItem = new LanguageRuleItem();
							languageRuleItem.RulePosition = i;
							languageRuleItem.GotFocus += RuleItem_GotFocus;
							languageRuleItem.DeleteClicked += RuleItem_DeleteClicked;
							languageRuleItem.LanguageExpression = (testRuleItems[i] as LanguageRuleItem).LanguageExpression;
							AddListItem(languageRuleItem, i);
						}
						if (testRuleItems[i] is CharSetRuleItem)
						{
							CharSetRuleItem charSetRuleItem = new CharSetRuleItem();
							charSetRuleItem.RulePosition = i;
							charSetRuleItem.GotFocus += RuleItem_GotFocus;
							charSetRuleItem.DeleteClicked += RuleItem_DeleteClicked;
							charSetRuleItem.LanguageExpression = (testRuleItems[i] as CharSetRuleItem).LanguageExpression;
							AddListItem(charSetRuleItem, i);
						}
						if (testRuleItems[i] is SpamToolRuleItem)
						{
							SpamToolRuleItem spamToolRuleItem = new SpamToolRuleItem();
							spamToolRuleItem.RulePosition = i;
							spamToolRuleItem.GotFocus += RuleItem_GotFocus;
							spamToolRuleItem.DeleteClicked += RuleItem_DeleteClicked;
							spamToolRuleItem.SpamTool = (testRuleItems[i] as SpamToolRuleItem).SpamTool;
							AddListItem(spamToolRuleItem, i);
						}
						if (testRuleItems[i] is FileTypeRuleItem)
						{
							FileTypeRuleItem fileTypeRuleItem = new FileTypeRuleItem();
							fileTypeRuleItem.RulePosition = i;
							fileTypeRuleItem.GotFocus += RuleItem_GotFocus;
							fileTypeRuleItem.DeleteClicked += RuleItem_DeleteClicked;
							fileTypeRuleItem.ExtentionExpression = (testRuleItems[i] as FileTypeRuleItem).ExtentionExpression;
							AddListItem(fileTypeRuleItem, i);
						}
					}
				}
			}
		}

		private void TabItmFilter_Unselected(object sender, RoutedEventArgs e)
		{
		}

		private void TabItmOverrides_Selected(object sender, RoutedEventArgs e)
		{
		}

		private void TabItmOverrides_Unselected(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Moves the rule list box and the five add buttons back to the edit tab's containers. A
		/// WPF element can have only one parent, so each old container is cleared before the
		/// elements are added again.
		/// </summary>
		private void TabItmTest_Unselected(object sender, RoutedEventArgs e)
		{
			grdFilter.Children.Clear();
			grdFilterTest.Children.Clear();
			grdFilter.Children.Add(LstBxRules);
			grdFilterTestAddButton.Children.Clear();
			stkpnlFilterTestAddButton.Children.Clear();
			stkpnlAddButton.Children.Add(BtnAddSpamToolRule);
			stkpnlAddButton.Children.Add(BtnAddCharsetRule);
			stkpnlAddButton.Children.Add(BtnAddFileTypeRule);
			stkpnlAddButton.Children.Add(BtnLPOpenClose);
			stkpnlAddButton.Children.Add(BtnAddRule);
			GrdFilterAddButton.Children.Add(stkpnlAddButton);
		}

		/// <summary>
		/// Mirror of the unselect handler: the list box and buttons are detached from the edit
		/// tab's containers and placed in the test tab's containers.
		/// </summary>
		private void TabItmTest_Selected(object sender, RoutedEventArgs e)
		{
			grdFilter.Children.Clear();
			grdFilterTest.Children.Clear();
			grdFilterTest.Children.Add(LstBxRules);
			GrdFilterAddButton.Children.Clear();
			stkpnlAddButton.Children.Clear();
			grdFilterTestAddButton.Children.Clear();
			stkpnlFilterTestAddButton.Children.Add(BtnAddSpamToolRule);
			stkpnlFilterTestAddButton.Children.Add(BtnAddCharsetRule);
			stkpnlFilterTestAddButton.Children.Add(BtnAddFileTypeRule);
			stkpnlFilterTestAddButton.Children.Add(BtnLPOpenClose);
			stkpnlFilterTestAddButton.Children.Add(BtnAddRule);
			grdFilterTestAddButton.Children.Add(stkpnlFilterTestAddButton);
			ReloadScrollbarTheme();
		}

		private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
		{
		}

		private void UserControl_Loaded(object sender, RoutedEventArgs e)
		{
			// The email table and grid binding are created only on the first load. Later Loaded
			// events reuse the existing table.
			if (inboxTable == null)
			{
				inboxTable = new EmailDataSet.EmailTableDataTable();
				AttachEmailDataSource(inboxTable);
			}
			// The semibold font is applied to the match-logic text and progress caption only when
			// the main window uses the Inter UI family.
			FontFamily fontFamily = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
			if (App.MWPMainWindow != null)
			{
				if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
				{
					TxtBlkMatchLogicPrefix.FontFamily = fontFamily;
					CmbBxMatchLogic.FontFamily = fontFamily;
					CmbBxItmMatchAny.FontFamily = fontFamily;
					CmbBxItmMatchAll.FontFamily = fontFamily;
					TxtBlkMatchLogicSuffix.FontFamily = fontFamily;
					TxtBlcProgressCaption.FontFamily = fontFamily;
				}
			}
		}

		public void AttachEmailDataSource(EmailDataSet.EmailTableDataTable table)
		{
			// Wraps the table's DefaultView for the grid. dataGridSource keeps the same view
			// object that the grid is bound to.
			DataGridCollectionView source = new DataGridCollectionView(table.DefaultView);
			dataGrid.ItemsSource = source;
			dataGridSource = source;
		}

		private void UserControl_GotFocus(object sender, RoutedEventArgs e)
		{
		}

		/// <summary>
		/// Returns spans as Points, with X as the start index and Y as the end index. A stack pairs
		/// openers with closers, so inner spans come first: "(a(b))" gives (2,5) then (0,6).
		/// Without signs, "a(b)c" gives (2,3), covering only "b". Unmatched openers or closers add
		/// nothing.
		/// </summary>
		public static List<Point> GetAllWordsIndecesBetween(string intoText, string fromThis, string toThis, bool withSigns = true)
		{
			List<Point> list = new List<Point>();
			Stack<int> stack = new Stack<int>();
			bool flag = false;
			for (int i = 0; i < intoText.Length; i++)
			{
				string text = intoText.Substring(i);
				// When both delimiters are the same, the flag alternates open and close. When the
				// text also starts with the closer, closing wins. With a quote as both delimiters,
				// "x\"ab\"y" gives (1,5).
				if (text.StartsWith(fromThis) && ((fromThis == toThis && !flag) || !text.StartsWith(toThis)))
				{
					if (!withSigns)
					{
						i += fromThis.Length;
					}
					flag = true;
					stack.Push(i);
				}
				else if (text.StartsWith(toThis))
				{
					if (withSigns)
					{
						// With signs, the end index is moved past the closer. For "a(b)c" with "("
						// and ")", this gives (1, 4). The loop then resumes at the character right
						// after the closer.
						i += toThis.Length;
					}
					flag = false;
					if (stack.Count > 0)
					{
						int index = stack.Pop();
						list.Add(new Point(index, i));
					}
					// The length check matters for an empty closer. Without it, the index would
					// step back without having moved forward, and the same position would be
					// revisited forever.
					if (withSigns && toThis.Length > 0)
					{
						i--;
					}
				}
			}
			return list;
		}

		// Basic, reusable helpers
		private void AppendNormalText(string text)
		{
			// Null or empty text is skipped, so no empty run gets styled.
			if (string.IsNullOrEmpty(text))
				return;

			// Setting Text on the empty range at the document end inserts the text there, and the
			// formatting calls below then apply to that inserted run.
			var range = new TextRange(richBoxTest.Document.ContentEnd, richBoxTest.Document.ContentEnd)
			{
				Text = text
			};
			range.ApplyPropertyValue(TextElement.ForegroundProperty, System.Windows.Media.Brushes.DarkGray);
			range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Regular);
			range.ApplyPropertyValue(TextElement.BackgroundProperty, System.Windows.Media.Brushes.White);
		}

		private void AppendNormalTextBlack(string text)
		{
			// Same as the gray helper except for the black foreground.
			if (string.IsNullOrEmpty(text))
				return;

			var range = new TextRange(richBoxTest.Document.ContentEnd, richBoxTest.Document.ContentEnd)
			{
				Text = text
			};
			range.ApplyPropertyValue(TextElement.ForegroundProperty, System.Windows.Media.Brushes.Black);
			range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Regular);
			range.ApplyPropertyValue(TextElement.BackgroundProperty, System.Windows.Media.Brushes.White);
		}

		/// <summary>
		/// Appends a run with a white foreground and the caller's brush as its background.
		/// </summary>
		private void AppendHighlightedText(string text, Brush brush)
		{
			if (!string.IsNullOrEmpty(text))
			{
				var range = new TextRange(richBoxTest.Document.ContentEnd, richBoxTest.Document.ContentEnd)
				{
					Text = text
				};

				// Always force white text for contrast on highlight
				range.ApplyPropertyValue(TextElement.ForegroundProperty, System.Windows.Media.Brushes.White);

				range.ApplyPropertyValue(TextElement.FontWeightProperty, FontWeights.Regular);
				range.ApplyPropertyValue(TextElement.BackgroundProperty, brush);
			}
		}
	}
}
