/*
 * Handles the editing side of the filter settings control. The add-rule buttons create top-level
 * FilterGroup entries, each seeded with one rule. Each group's own buttons then add conditions or
 * nested subgroups, or remove a subgroup, through handlers that find their group through the
 * clicked button's Tag. Selection handlers show editing controls on the chosen entry and hide them
 * elsewhere, one subgroup level deep. The save handlers rebuild a Filter, validate it, and add or
 * update it. The rest drive the condition-type popup, the collapsible add buttons, display scaling
 * and the default TLD list.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Xml;

namespace MailWasherPro
{
	/// <summary>
	/// <b>FilterSettings</b> is a user control for editing a filter
	/// in the Spam Tools settings.
	/// </summary>
	public partial class FilterSettings : UserControl
	{
        /// <summary>
        /// Adds a new top-level group holding a single spam-tool rule and makes it the selected
        /// entry. The charset and file-type handlers below follow the same steps, and only the rule
        /// factory differs.
        /// </summary>
        private void BtnAddSpamToolsRule_Click(object sender, RoutedEventArgs e)
        {
            // Hides the extra add buttons first, so the add area returns to its collapsed state
            // whichever add button was used.
            CollapseButtons();

            FilterGroup group = new FilterGroup();
            SpamToolRuleItem item = CreateNewSpamToolRule();
            // Setting Group before adding links the rule to its owning group, the same pairing
            // every other add path in this class keeps.
            item.Group = group;
            group.Rules.Add(item);

            ListBoxItem newItem = new ListBoxItem();
            // A transparent brush and zero thickness leave the wrapper borderless, so only the
            // group's own visuals show.
            newItem.BorderBrush = System.Windows.Media.Brushes.Transparent;
            newItem.BorderThickness = new Thickness();
            newItem.Content = group;

            // These handlers collapse or restore the group's canvas and toggle its controls, along
            // with those of its direct subgroups, as the entry gains or loses selection.
            newItem.Selected += new RoutedEventHandler(mainItem_Selected);
            newItem.Unselected += new RoutedEventHandler(mainItem_Unselected);
            groupItems.Add(newItem);

            // The GroupItem_* handlers recover their group by casting the clicked button's Tag to
            // FilterGroup. Each button must carry its own group here for its clicks to reach it.
            group.BtnAddCondition.Tag = group;
            group.BtnAddSpamToolsCondition.Tag = group;
            group.BtnAddCharsetCondition.Tag = group;
            group.BtnAddFileTypeCondition.Tag = group;
            group.BtnAddGroup.Tag = group;
            group.BtnRemoveGroup.Tag = group;

            // The handlers act only when the sender passed with these events is a Button whose Tag
            // is a FilterGroup, which the Tag assignments above supply.
            group.AddConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddConditionClicked);
            group.AddSpamToolsConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddSpamToolsConditionClicked);
            group.AddCharsetConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddCharsetConditionClicked);
            group.AddFileTypeConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddFileTypeConditionClicked);
            group.AddGroupClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddGroupClicked);
            group.RemoveGroupClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_RemoveGroupClicked);

            // Selecting the last index assumes the entry just added to groupItems appears last in
            // LstBxRules. ScrollIntoView then brings it on screen.
            LstBxRules.SelectedIndex = LstBxRules.Items.Count - 1;
            LstBxRules.ScrollIntoView(LstBxRules.SelectedItem);
        }

        /// <summary>
        /// Same sequence as the spam-tool variant, but the seed rule is a character-set rule.
        /// </summary>
        private void BtnAddCharsetRule_Click(object sender, RoutedEventArgs e)
        {
            CollapseButtons();

            FilterGroup group = new FilterGroup();
            CharSetRuleItem item = CreateNewCharSetRule();
            item.Group = group;
            group.Rules.Add(item);

            ListBoxItem newItem = new ListBoxItem();
            newItem.BorderBrush = System.Windows.Media.Brushes.Transparent;
            newItem.BorderThickness = new Thickness();
            newItem.Content = group;

            newItem.Selected += new RoutedEventHandler(mainItem_Selected);
            newItem.Unselected += new RoutedEventHandler(mainItem_Unselected);
            groupItems.Add(newItem);

            group.BtnAddCondition.Tag = group;
            group.BtnAddSpamToolsCondition.Tag = group;
            group.BtnAddCharsetCondition.Tag = group;
            group.BtnAddFileTypeCondition.Tag = group;
            group.BtnAddGroup.Tag = group;
            group.BtnRemoveGroup.Tag = group;

            group.AddConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddConditionClicked);
            group.AddSpamToolsConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddSpamToolsConditionClicked);
            group.AddCharsetConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddCharsetConditionClicked);
            group.AddFileTypeConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddFileTypeConditionClicked);
            group.AddGroupClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddGroupClicked);
            group.RemoveGroupClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_RemoveGroupClicked);

            LstBxRules.SelectedIndex = LstBxRules.Items.Count - 1;
            LstBxRules.ScrollIntoView(LstBxRules.SelectedItem);
        }

        /// <summary>
        /// Same sequence again, seeding the new group with a file-type rule.
        /// </summary>
        private void BtnAddFileTypeRule_Click(object sender, RoutedEventArgs e)
        {
            CollapseButtons();

            FilterGroup group = new FilterGroup();
            FileTypeRuleItem item = CreateNewFileTypeRule();
            item.Group = group;
            group.Rules.Add(item);

            ListBoxItem newItem = new ListBoxItem();
            newItem.BorderBrush = System.Windows.Media.Brushes.Transparent;
            newItem.BorderThickness = new Thickness();
            newItem.Content = group;

            newItem.Selected += new RoutedEventHandler(mainItem_Selected);
            newItem.Unselected += new RoutedEventHandler(mainItem_Unselected);
            groupItems.Add(newItem);

            group.BtnAddCondition.Tag = group;
            group.BtnAddSpamToolsCondition.Tag = group;
            group.BtnAddCharsetCondition.Tag = group;
            group.BtnAddFileTypeCondition.Tag = group;
            group.BtnAddGroup.Tag = group;
            group.BtnRemoveGroup.Tag = group;

            group.AddConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddConditionClicked);
            group.AddSpamToolsConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddSpamToolsConditionClicked);
            group.AddCharsetConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddCharsetConditionClicked);
            group.AddFileTypeConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddFileTypeConditionClicked);
            group.AddGroupClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddGroupClicked);
            group.RemoveGroupClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_RemoveGroupClicked);

            LstBxRules.SelectedIndex = LstBxRules.Items.Count - 1;
            LstBxRules.ScrollIntoView(LstBxRules.SelectedItem);
        }

        /// <summary>
        /// Appends a standard rule to the group behind the clicked button. An empty group gets
        /// fixed defaults. A non-empty one gets a rule copying the field, operator and type of its
        /// last rule, with an empty expression.
        /// </summary>
        private void GroupItem_AddConditionClicked(object sender)
        {
            if (sender is Button)
            {
                // Casting the Tag with as yields null when it is not a FilterGroup, and the check
                // below then skips the whole handler.
                FilterGroup itemGroup = (sender as Button).Tag as FilterGroup;
                if (itemGroup != null)
                {
                    // A first rule gets EntireMessage, Contains, PlainText and an empty
                    // expression. GroupItem_AddGroupClicked seeds nested groups with the same
                    // values.
                    if (itemGroup.Rules.Count == 0)
                    {
                        RulesListItem item = CreateNewRule();
                        item.RuleField = FilterRule.RuleFields.EntireMessage;
                        item.RuleOperator = FilterRule.RuleOperators.Contains;
                        item.RuleType = FilterRule.RuleTypes.PlainText;
                        item.Expression = "";

                        item.Group = itemGroup;
                        itemGroup.Rules.Add(item);
                    }
                    else
                    {
                        // Rules holds ListBoxItem entries, and only the last one is consulted. For
                        // example, after a rule set to EntireMessage, Contains and PlainText, the
                        // new rule gets those three values too.
                        ListBoxItem rulesItem = itemGroup.Rules[itemGroup.Rules.Count - 1];
                        if (rulesItem != null)
                        {
                            // When the last entry is not a RulesListItem, no rule is added, though
                            // UpdateBorders still runs below.
                            if (rulesItem is RulesListItem)
                            {
                                RulesListItem lastRule = rulesItem as RulesListItem;
                                RulesListItem item = CreateNewRule();
                                item.RuleField = lastRule.RuleField;
                                item.RuleOperator = lastRule.RuleOperator;
                                item.RuleType = lastRule.RuleType;
                                item.Expression = "";

                                item.Group = itemGroup;
                                itemGroup.Rules.Add(item);
                            }
                        }
                    }

                    // Runs after either branch, so the borders are refreshed whether or not a rule
                    // was added.
                    itemGroup.UpdateBorders();
                }
            }
        }

        /// <summary>
        /// Appends a new spam-tool rule to the end of the group behind the clicked button, whatever
        /// the group already holds, then refreshes its borders.
        /// </summary>
        private void GroupItem_AddSpamToolsConditionClicked(object sender)
        {
            if (sender is Button)
            {
                FilterGroup itemGroup = (sender as Button).Tag as FilterGroup;
                if (itemGroup != null)
                {
                    SpamToolRuleItem item = CreateNewSpamToolRule();

                    item.Group = itemGroup;
                    itemGroup.Rules.Add(item);
                    itemGroup.UpdateBorders();
                }
            }
        }

        /// <summary>
        /// Same as the spam-tool handler, appending a character-set rule instead.
        /// </summary>
        private void GroupItem_AddCharsetConditionClicked(object sender)
        {
            if (sender is Button)
            {
                FilterGroup itemGroup = (sender as Button).Tag as FilterGroup;
                if (itemGroup != null)
                {
                    CharSetRuleItem item = CreateNewCharSetRule();

                    item.Group = itemGroup;
                    itemGroup.Rules.Add(item);
                    itemGroup.UpdateBorders();
                }
            }
        }

        /// <summary>
        /// Same pattern again, appending a file-type rule.
        /// </summary>
        private void GroupItem_AddFileTypeConditionClicked(object sender)
        {
            if (sender is Button)
            {
                FilterGroup itemGroup = (sender as Button).Tag as FilterGroup;
                if (itemGroup != null)
                {
                    FileTypeRuleItem item = CreateNewFileTypeRule();

                    item.Group = itemGroup;
                    itemGroup.Rules.Add(item);
                    itemGroup.UpdateBorders();
                }
            }
        }

        /// <summary>
        /// Creates a nested group under the group behind the clicked button and seeds it with one
        /// standard rule. It is wired like a top-level group, so its own buttons can add
        /// conditions, add deeper groups or remove it through these same handlers.
        /// </summary>
        private void GroupItem_AddGroupClicked(object sender)
        {
            if (sender is Button)
            {
                FilterGroup itemGroup = (sender as Button).Tag as FilterGroup;

                // Create new item group
                FilterGroup newGroup = new FilterGroup();
                // Starts in the state that mainItem_Selected gives the subgroups of a selected
                // entry: canvas collapsed and controls shown.
                newGroup.cnvLayoutRoot.Visibility = Visibility.Collapsed;
                newGroup.ControlsVisible = true;
                newGroup.ParentGroup = itemGroup;

                // Same defaults as the first rule added by GroupItem_AddConditionClicked.
                RulesListItem newRulesItem = CreateNewRule();
                newRulesItem.RuleField = FilterRule.RuleFields.EntireMessage;
                newRulesItem.RuleOperator = FilterRule.RuleOperators.Contains;
                newRulesItem.RuleType = FilterRule.RuleTypes.PlainText;
                newRulesItem.Expression = "";

                // These are the handlers the top-level entries use. They act only on items whose
                // Content is a FilterGroup.
                newRulesItem.Selected += new RoutedEventHandler(mainItem_Selected);
                newRulesItem.Unselected += new RoutedEventHandler(mainItem_Unselected);

                newRulesItem.Group = newGroup;
                newGroup.Rules.Add(newRulesItem);


                // Add subgroup to item group
                ListBoxItem newItem = new ListBoxItem();
                newItem.BorderBrush = System.Windows.Media.Brushes.Transparent;
                newItem.BorderThickness = new Thickness();
                newItem.Content = newGroup;
                // The wrapper gets subItem_Selected but no Unselected handler. Hiding a subgroup's
                // controls is left to its parent's mainItem_Unselected and to
                // LstBxRules_SelectionChanged.
                newItem.Selected += new RoutedEventHandler(subItem_Selected);

                // The parent's Groups list is what the selection and removal handlers walk when
                // they look one level below a top-level entry.
                itemGroup.Groups.Add(newItem);

                // The Tags point to the new group itself, not its parent, so its buttons act on
                // the nested level.
                newGroup.BtnAddCondition.Tag = newGroup;
                newGroup.BtnAddSpamToolsCondition.Tag = newGroup;
                newGroup.BtnAddCharsetCondition.Tag = newGroup;
                newGroup.BtnAddFileTypeCondition.Tag = newGroup;
                newGroup.BtnAddGroup.Tag = newGroup;
                newGroup.BtnRemoveGroup.Tag = newGroup;

                newGroup.AddConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddConditionClicked);
                newGroup.AddSpamToolsConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddSpamToolsConditionClicked);
                newGroup.AddCharsetConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddCharsetConditionClicked);
                newGroup.AddFileTypeConditionClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddFileTypeConditionClicked);
                newGroup.AddGroupClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_AddGroupClicked);
                newGroup.RemoveGroupClicked += new MWPEventDelegates.NoArgEventDelegate(GroupItem_RemoveGroupClicked);

                newGroup.SetSubgroup();
            }
        }

        /// <summary>
        /// Empties the group behind the clicked button, then detaches it by scanning each top-level
        /// entry in groupItems for a direct subgroup that is this group. The search goes one level
        /// deep. A group nested deeper is emptied but its wrapper stays in its parent. A top-level
        /// group is emptied while its own entry remains in groupItems.
        /// </summary>
        private void GroupItem_RemoveGroupClicked(object sender)
        {
            if (sender is Button)
            {
                FilterGroup itemGroup = (sender as Button).Tag as FilterGroup;
                if (itemGroup != null)
                {
                    // Clearing happens first, so the rules and nested groups are removed however
                    // the search below ends.
                    itemGroup.Rules.Clear();            // Removes all rules of the filter group
                    itemGroup.Groups.Clear();           // Removes all subgroups of the filter group

                    int itemIndex = -1;
                    foreach (ListBoxItem item in groupItems)
                    {
                        // Reset for each top-level entry, so a match found under one entry is not
                        // carried into the next.
                        itemIndex = -1;
                        FilterGroup g = item.Content as FilterGroup;
                        if (g.Groups.Count > 0)
                        {
                            for (int i = 0; i < g.Groups.Count; i++)
                            {
                                FilterGroup grp = g.Groups[i].Content as FilterGroup;
                                if (grp != null)
                                {
                                    if (grp.Equals(itemGroup))
                                    {
                                        itemIndex = i;
                                        break;
                                    }
                                }
                            }
                            if (itemIndex != -1)
                            {
                                if (itemIndex < g.Groups.Count)
                                {
                                    // Removing from g.Groups rather than from groupItems keeps the
                                    // foreach over groupItems valid. The scan continues through
                                    // the remaining top-level entries.
                                    g.Groups.RemoveAt(itemIndex);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Swaps in the hover background resource while the pointer is over an add button.
        /// MouseLeave puts the resting background back.
        /// </summary>
        private void BtnAddRule_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            (sender as Button).Background = FindResource("FSAddButtonMouseOverBackground") as System.Windows.Media.Brush;
        }

        private void BtnAddRule_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            (sender as Button).Background = FindResource("FSAddButtonBackground") as System.Windows.Media.Brush;
        }

        /// <summary>
        /// Closes the filter editor, then validates the edited filter and either reports the first
        /// problem or stores the filter. The editor is hidden before validation, so a warning
        /// appears with the editor already collapsed, and nothing is stored on those paths.
        /// </summary>
        private void BtnOptionsSave_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.FilterSettingsVisible = false;
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.Visibility = Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);

                // GetUpdatedFilter builds the candidate from the current editor contents. It is
                // only stored through AddFilter or UpdateFilter below.
                Filter tempFilter = GetUpdatedFilter();
                bool languageEmpty = false;
                // Stops at the first Language rule with an empty expression, since one such rule
                // is enough to block the save.
                foreach (FilterRule rule in tempFilter.Rules)
                {
                    if ((rule.RuleType == FilterRule.RuleTypes.Language) &&
                         string.IsNullOrEmpty(rule.Expression))
                    {
                        languageEmpty = true;
                        break;
                    }
                }
                // The checks run in a fixed order and only the first failure is reported. A filter
                // with no name and no rules shows only the empty-name prompt.
                if (string.IsNullOrEmpty(tempFilter.Name))
                {
                    // The prompt's message and OK caption are both looked up under this language
                    // path.
                    string tempString = "Language/SettingsTab/SpamTools/Filters/Feedback/MessagePrompts/EmptyFilterName";
                    MessagePrompt tempPrompt = new MessagePrompt(App.MWPMainWindow,
                                                                 App.FindLanguageString(tempString, "Message"),
                                                                 null,
                                                                 App.FindLanguageString(tempString, "@OKText"),
                                                                 null,
                                                                 null,
                                                                 MessagePrompt.MessagePromptIcon.Warning);
                    tempPrompt.ShowDialog();
                }
                else if (tempFilter.Count < 1)
                {
                    string tempString = "Language/SettingsTab/SpamTools/Filters/Feedback/MessagePrompts/NoRulesError";
                    MessagePrompt tempPrompt = new MessagePrompt(App.MWPMainWindow,
                                                                 App.FindLanguageString(tempString, "Message"),
                                                                 null,
                                                                 App.FindLanguageString(tempString, "@OKText"),
                                                                 null,
                                                                 null,
                                                                 MessagePrompt.MessagePromptIcon.Warning);
                    tempPrompt.ShowDialog();
                }
                else if (languageEmpty == true)
                {
                    string tempString = "Language/SettingsTab/SpamTools/Filters/Feedback/MessagePrompts/EmptyLanguage";
                    MessagePrompt tempPrompt = new MessagePrompt(App.MWPMainWindow,
                                                                 App.FindLanguageString(tempString, "Message"),
                                                                 null,
                                                                 App.FindLanguageString(tempString, "@OKText"),
                                                                 null,
                                                                 null,
                                                                 MessagePrompt.MessagePromptIcon.Warning);
                    tempPrompt.ShowDialog();
                }
                else
                {
                    // A null LoadedFilter is handled as a new filter. Otherwise the rebuilt filter
                    // replaces LoadedFilter.
                    Filter originalFilter = LoadedFilter;
                    // An index above -1 is treated as meaning some stored filter already has this
                    // name.
                    int duplicateIndex = Filters.GetFilterIndex(tempFilter.Name);
                    if (originalFilter == null)
                    {
                        // A new filter may not reuse any existing name.
                        if (duplicateIndex > -1)
                        {
                            DisplayDuplicateFilterPrompt();
                        }
                        else
                        {
                            SpamTools.FilterSettings.AddFilter(tempFilter);
                        }
                    }
                    else if (duplicateIndex > -1 && (Filters.GetFilter(duplicateIndex) != originalFilter))
                    {
                        // An edited filter is rejected only when its name belongs to a different
                        // filter. For example, saving an edited filter under its own name finds
                        // LoadedFilter itself at duplicateIndex, so the update goes ahead.
                        DisplayDuplicateFilterPrompt();
                    }
                    else
                    {
                        // Replaces LoadedFilter with the rebuilt filter.
                        SpamTools.FilterSettings.UpdateFilter(LoadedFilter, tempFilter);
                    }
                }
            }
        }

        /// <summary>
        /// Closes the editor without calling GetUpdatedFilter or storing anything.
        /// </summary>
        private void BtnOptionsCancel_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.FilterSettingsVisible = false;
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.Visibility = Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);
            }
        }

        /// <summary>
        /// Shared warning for both save handlers when the chosen name is taken by another filter.
        /// </summary>
        private void DisplayDuplicateFilterPrompt()
        {
            string tempString = "Language/SettingsTab/SpamTools/Filters/Feedback/MessagePrompts/DuplicateFilterName";
            MessagePrompt tempPrompt = new MessagePrompt(App.MWPMainWindow,
                                                            App.FindLanguageString(tempString, "Message"),
                                                            null,
                                                            App.FindLanguageString(tempString, "@OKText"),
                                                            null,
                                                            null,
                                                            MessagePrompt.MessagePromptIcon.Warning);
            tempPrompt.ShowDialog();
        }

        /// <summary>
        /// Follows the same validation and store sequence as BtnOptionsSave_Click, except that a
        /// duplicate name returns early. Every other path ends by calling SendTestFilterToApp.
        /// </summary>
        private void BtnSave_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.FilterSettingsVisible = false;
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.Visibility = Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);

                Filter tempFilter = GetUpdatedFilter();
                bool languageEmpty = false;
                foreach (FilterRule rule in tempFilter.Rules)
                {
                    if ((rule.RuleType == FilterRule.RuleTypes.Language) &&
                         string.IsNullOrEmpty(rule.Expression))
                    {
                        languageEmpty = true;
                        break;
                    }
                }
                if (string.IsNullOrEmpty(tempFilter.Name))
                {
                    string tempString = "Language/SettingsTab/SpamTools/Filters/Feedback/MessagePrompts/EmptyFilterName";
                    MessagePrompt tempPrompt = new MessagePrompt(App.MWPMainWindow,
                                                                 App.FindLanguageString(tempString, "Message"),
                                                                 null,
                                                                 App.FindLanguageString(tempString, "@OKText"),
                                                                 null,
                                                                 null,
                                                                 MessagePrompt.MessagePromptIcon.Warning);
                    tempPrompt.ShowDialog();
                }
                else if (tempFilter.Count < 1)
                {
                    string tempString = "Language/SettingsTab/SpamTools/Filters/Feedback/MessagePrompts/NoRulesError";
                    MessagePrompt tempPrompt = new MessagePrompt(App.MWPMainWindow,
                                                                 App.FindLanguageString(tempString, "Message"),
                                                                 null,
                                                                 App.FindLanguageString(tempString, "@OKText"),
                                                                 null,
                                                                 null,
                                                                 MessagePrompt.MessagePromptIcon.Warning);
                    tempPrompt.ShowDialog();
                }
                else if (languageEmpty == true)
                {
                    string tempString = "Language/SettingsTab/SpamTools/Filters/Feedback/MessagePrompts/EmptyLanguage";
                    MessagePrompt tempPrompt = new MessagePrompt(App.MWPMainWindow,
                                                                 App.FindLanguageString(tempString, "Message"),
                                                                 null,
                                                                 App.FindLanguageString(tempString, "@OKText"),
                                                                 null,
                                                                 null,
                                                                 MessagePrompt.MessagePromptIcon.Warning);
                    tempPrompt.ShowDialog();
                }
                else
                {
                    Filter originalFilter = LoadedFilter;
                    int duplicateIndex = Filters.GetFilterIndex(tempFilter.Name);
                    if (originalFilter == null)
                    {
                        if (duplicateIndex > -1)
                        {
                            DisplayDuplicateFilterPrompt();
                            // Returning here skips SendTestFilterToApp. The empty-name, no-rules
                            // and empty-language paths do not return and still reach it.
                            return;
                        }
                        else
                        {
                            SpamTools.FilterSettings.AddFilter(tempFilter);
                        }
                    }
                    else if (duplicateIndex > -1 && (Filters.GetFilter(duplicateIndex) != originalFilter))
                    {
                        DisplayDuplicateFilterPrompt();
                        return;
                    }
                    else
                    {
                        SpamTools.FilterSettings.UpdateFilter(LoadedFilter, tempFilter);

                    }
                }
            }
            // Runs after the filter is stored. It also runs after any of the three validation
            // warnings and when App.MWPSettings is null.
            SendTestFilterToApp();
        }

        /// <summary>
        /// Same as BtnOptionsCancel_Click. Being public, it can also be called from outside this
        /// control.
        /// </summary>
        public void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (App.MWPSettings != null)
            {
                App.MWPSettings.MWPSpamTools.FilterSettingsVisible = false;
                App.MWPSettings.MWPSpamTools.MWPFilterSettings.Visibility = Visibility.Collapsed;
                App.MWPSettings.MWPSpamTools.ShowExtraGrid(false);
            }
        }

		#region Methods
        /// <summary>
        /// Keeps editing controls visible only on the selected entry. Its group and that group's
        /// direct subgroups get ControlsVisible true, and every other entry's group and direct
        /// subgroups get false. Canvas visibility is left to mainItem_Selected and
        /// mainItem_Unselected.
        /// </summary>
        private void LstBxRules_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            ListBoxItem item = LstBxRules.SelectedItem as ListBoxItem;
            if (item != null)
            {
                FilterGroup group = item.Content as FilterGroup;
                if (group != null)
                {
                    group.ControlsVisible = true;
                    if (group.Groups.Count > 0)
                    {
                        for (int i = 0; i < group.Groups.Count; i++)
                        {
                            if (group.Groups[i].Content != null)
                            {
                                FilterGroup g = group.Groups[i].Content as FilterGroup;
                                if (g != null)
                                {
                                    g.ControlsVisible = true;
                                }
                            }
                        }
                    }
                }

                for (int i = 0; i < LstBxRules.Items.Count; i++)
                {
                    // Skips the selected entry by comparing each list item with it.
                    if (!LstBxRules.Items[i].Equals(item))
                    {
                        ListBoxItem lbItem = LstBxRules.Items[i] as ListBoxItem;
                        if (lbItem != null)
                        {
                            FilterGroup g = lbItem.Content as FilterGroup;
                            if (g != null)
                            {
                                g.ControlsVisible = false;
                                if (g.Groups.Count > 0)
                                {
                                    for (int j = 0; j < g.Groups.Count; j++)
                                    {
                                        if (g.Groups[j].Content != null)
                                        {
                                            FilterGroup gr = g.Groups[j].Content as FilterGroup;
                                            if (gr != null)
                                            {
                                                gr.ControlsVisible = false;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Handles an entry gaining selection: the group's cnvLayoutRoot is collapsed and its
        /// controls are shown. Each direct subgroup gets the same two settings.
        /// </summary>
        private void mainItem_Selected(object sender, RoutedEventArgs e)
        {
            if (sender is ListBoxItem)
            {
                ListBoxItem item = sender as ListBoxItem;
                if (item != null)
                {
                    FilterGroup group = item.Content as FilterGroup;
                    if (group != null)
                    {
                        group.cnvLayoutRoot.Visibility = Visibility.Collapsed;
                        group.ControlsVisible = true;
                        if (group.Groups.Count > 0)
                        {
                            for (int i = 0; i < group.Groups.Count; i++)
                            {
                                if (group.Groups[i].Content != null)
                                {
                                    FilterGroup g = group.Groups[i].Content as FilterGroup;
                                    if (g != null)
                                    {
                                        g.ControlsVisible = true;
                                        g.cnvLayoutRoot.Visibility = Visibility.Collapsed;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Reverses mainItem_Selected for the top-level group, whose canvas becomes visible and
        /// whose controls are hidden. Direct subgroups have their controls hidden but their canvas
        /// stays collapsed, so only the top-level canvas reappears on an unselected entry.
        /// </summary>
        private void mainItem_Unselected(object sender, RoutedEventArgs e)
        {
            if (sender is ListBoxItem)
            {
                ListBoxItem item = sender as ListBoxItem;
                if (item != null)
                {
                    FilterGroup group = item.Content as FilterGroup;
                    if (group != null)
                    {
                        group.cnvLayoutRoot.Visibility = Visibility.Visible;
                        group.ControlsVisible = false;
                        if (group.Groups.Count > 0)
                        {
                            for (int i = 0; i < group.Groups.Count; i++)
                            {
                                if (group.Groups[i].Content != null)
                                {
                                    FilterGroup g = group.Groups[i].Content as FilterGroup;
                                    if (g != null)
                                    {
                                        g.ControlsVisible = false;
                                        g.cnvLayoutRoot.Visibility = Visibility.Collapsed;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        private void lstbxConditions_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
        }

        #endregion

        /// <summary>
        /// Opens the condition-type popup under BtnAddRule. The list is cleared and rebuilt on
        /// every open, so entries never accumulate. Each entry's Selected handler records its
        /// choice in BtnAddRule.Tag.
        /// </summary>
        private void rectConditionArrow_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Switches the arrow to an alternate brush. The Selected handlers and
            // popupCondition_Closed put CheckMailArrowWhite back.
            rectConditionArrow.Fill = FindResource("CheckMailArrowWhite1") as System.Windows.Media.Brush;

            ItemCollection items = lstbxConditions.Items;
            items.Clear();

            ListBoxItem newItem;

            // Standard Rule

            newItem = new ListBoxItem();
            newItem.Content = "Standard Rule";
            // Tags "0" to "3" equal the strings the matching Selected handlers write into
            // BtnAddRule.Tag.
            newItem.Tag = "0" ;
            newItem.Style = FindResource("AccountListBoxItemStyle") as Style;
            newItem.Selected += new RoutedEventHandler(standardRule_Selected);
            items.Add(newItem);

            // Character Set Rule

            newItem = new ListBoxItem();
            newItem.Content = "Character Set Rule";
            newItem.Tag = "1";
            newItem.Style = FindResource("AccountListBoxItemStyle") as Style;
            newItem.Selected += new RoutedEventHandler(characterSetRule_Selected);
            items.Add(newItem);

            // Spam Tool Rule

            newItem = new ListBoxItem();
            newItem.Content = "Spam Tool Rule";
            newItem.Tag = "2";
            newItem.Style = FindResource("AccountListBoxItemStyle") as Style;
            newItem.Selected += new RoutedEventHandler(spamToolRule_Selected);
            items.Add(newItem);

            // File Type Rule

            newItem = new ListBoxItem();
            newItem.Content = "File(s) Type Rule";
            newItem.Tag = "3";
            newItem.Style = FindResource("AccountListBoxItemStyle") as Style;
            newItem.Selected += new RoutedEventHandler(fileTypeRule_Selected);
            items.Add(newItem);

            // No entry is preselected, so a Selected handler fires only when the user picks one.
            // Because the list is new on every open, picking the same type as last time still
            // raises Selected.
            lstbxConditions.SelectedIndex = -1;
            popupCondition.Visibility = Visibility.Visible;
            // The popup sits below BtnAddRule with a 4-unit vertical gap.
            popupCondition.PlacementTarget = BtnAddRule;
            popupCondition.Placement = PlacementMode.Bottom;
            popupCondition.VerticalOffset = 4;
            popupCondition.IsOpen = true;
        }

        /// <summary>
        /// Records the standard-rule choice "0" in BtnAddRule.Tag, closes the popup and restores
        /// the arrow brush. The next three handlers do the same with "1", "2" and "3".
        /// </summary>
        private void standardRule_Selected(object sender, RoutedEventArgs e)
        {
            BtnAddRule.Tag = "0";
            popupCondition.IsOpen = false;
            rectConditionArrow.Fill = FindResource("CheckMailArrowWhite") as System.Windows.Media.Brush;
        }

        private void characterSetRule_Selected(object sender, RoutedEventArgs e)
        {
            BtnAddRule.Tag = "1";
            popupCondition.IsOpen = false;
            rectConditionArrow.Fill = FindResource("CheckMailArrowWhite") as System.Windows.Media.Brush;
        }

        private void spamToolRule_Selected(object sender, RoutedEventArgs e)
        {
            BtnAddRule.Tag = "2";
            popupCondition.IsOpen = false;
            rectConditionArrow.Fill = FindResource("CheckMailArrowWhite") as System.Windows.Media.Brush;
        }

        private void fileTypeRule_Selected(object sender, RoutedEventArgs e)
        {
            BtnAddRule.Tag = "3";
            popupCondition.IsOpen = false;
            rectConditionArrow.Fill = FindResource("CheckMailArrowWhite") as System.Windows.Media.Brush;
        }

        /// <summary>
        /// Restores the arrow on every close, including closes that do not come from picking an
        /// entry.
        /// </summary>
        private void popupCondition_Closed(object sender, EventArgs e)
        {
            rectConditionArrow.Fill = FindResource("CheckMailArrowWhite") as System.Windows.Media.Brush;
        }

        /// <summary>
        /// Puts the add area in its collapsed state: BtnLPOpenClose shown, the three extra add
        /// buttons hidden, and the main label set to the uppercased add-condition text.
        /// </summary>
        private void CollapseButtons()
        {
            BtnLPOpenClose.Visibility = Visibility.Visible;
            BtnAddSpamToolRule.Visibility = Visibility.Collapsed;
            BtnAddCharsetRule.Visibility = Visibility.Collapsed;
            BtnAddFileTypeRule.Visibility = Visibility.Collapsed;

            txtblkAddRule.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddCondition", "@Text");
        }

        /// <summary>
        /// The inverse of CollapseButtons: the three extra add buttons shown, BtnLPOpenClose
        /// hidden, and the label switched to the uppercased add-standard-rule text.
        /// </summary>
        private void ExpandButtons()
        {
            BtnLPOpenClose.Visibility = Visibility.Collapsed;
            BtnAddSpamToolRule.Visibility = Visibility.Visible;
            BtnAddCharsetRule.Visibility = Visibility.Visible;
            BtnAddFileTypeRule.Visibility = Visibility.Visible;

            txtblkAddRule.Text = App.FindLanguageStringUppercase("Language/SettingsTab/SpamTools/Filters/FilterTab/ButtonAddStandardRule", "@Text");
        }

        /// <summary>
        /// Chooses the state from rectLPOpenClose.Tag: "0" collapses and "1" expands. A missing,
        /// empty or other tag does nothing, and the Tag itself is not changed here.
        /// </summary>
        private void BtnLPOpenClose_Click(object sender, RoutedEventArgs e)
        {
            if (rectLPOpenClose.Tag != null)
            {
                string tag = rectLPOpenClose.Tag.ToString();
                if (!string.IsNullOrEmpty(tag))
                {
                    if (tag == "0")
                    {
                        CollapseButtons();
                    }
                    else if (tag == "1")
                    {
                        ExpandButtons();
                    }
                }
            }
        }

        /// <summary>
        /// Scales the whole control by the main window's display-scale slider. It uses
        /// LayoutTransform so the surrounding layout makes room for the new size. A slider value of
        /// 1.25 enlarges the content by a quarter in both directions.
        /// </summary>
        public void UpdateScale()
        {
            // Any exception from reaching the slider or applying the transform is swallowed by the
            // empty catch, leaving the previous transform in place.
            try
            {
                System.Windows.Media.ScaleTransform st = new System.Windows.Media.ScaleTransform();

                double tempScale = App.MWPMainWindow.MWPQuickDisplay.DisplayScaleSlider.Value;

                st.ScaleX = tempScale;
                st.ScaleY = tempScale;

                System.Windows.Media.TransformGroup tg = new System.Windows.Media.TransformGroup();
                tg.Children.Add(st);

                LayoutRoot.LayoutTransform = tg;
            }
            catch 
            {
            }
        }

        /// <summary>
        /// Fills defaultTLDs from the Text attribute of the DefaultTLDList element under the
        /// FilterList root of FiltersFile. It splits the value on commas and trims each piece, so
        /// "com, net ,org" yields com, net and org.
        /// </summary>
        private void GetDefaultTLDs()
        {
            XmlDocument doc = App.GetDocumentFromFile(FiltersFile);

            if (doc != null)
            {
                XmlNode rootNode = doc.SelectSingleNode("FilterList");
                if (rootNode != null)
                {
                    // The list is cleared only once the root element is found. A missing file or
                    // root keeps the previous list, while a found root with no usable TLD list
                    // leaves it empty.
                    defaultTLDs.Clear();

                    XmlNode defaultTLDListNode = rootNode.SelectSingleNode("DefaultTLDList");
                    if (defaultTLDListNode != null)
                    {
                        XmlAttributeCollection attribs = defaultTLDListNode.Attributes;
                        if (attribs.Count > 0)
                        {
                            // An XML element carries at most one attribute of a given name, so at
                            // most one Text attribute is read.
                            foreach (XmlAttribute attrib in attribs)
                            {
                                if (attrib.Name == "Text")
                                {
                                    string tempString = attrib.Value;

                                    // An empty attribute leaves the just-cleared list empty and
                                    // ends the scan.
                                    if (string.IsNullOrEmpty(tempString))
                                    {
                                        break;
                                    }

                                    // Split keeps empty pieces, so "com,,net" adds an empty string
                                    // between com and net.
                                    foreach (string tld in tempString.Split(','))
                                    {
                                        defaultTLDs.Add(tld.Trim());
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
	}

}
