/*
 * Loads a Filter into the filter settings editor and resets it again. LoadFilter copies the
 * filter's name, description, rating, delete action, match logic, colours and hide-email option
 * into the controls. It then rebuilds the rule tree: each top-level group becomes a ListBoxItem
 * holding a FilterGroup, built by BuildGroupContent, which calls AddRulesToGroup and
 * CreateRuleItem. WireGroupContent attaches the button events, and loadedFilter is set only once
 * the tree is built. CountAllRules is then checked against RuleLimit to enable or disable adding
 * rules, while the move buttons reorder ruleItems and keep their one-based RulePosition in step.
 */
namespace MailWasherPro
{
  using System;
  using System.ComponentModel;
  using System.Collections.Generic;
  using System.Collections.ObjectModel;
  using System.Data.SQLite;
  using System.Diagnostics;
  using System.Linq;
  using System.Windows;
  using System.Windows.Controls;
  using System.Windows.Documents;
  using System.Windows.Input;
  using System.Windows.Media;
  using System.Windows.Markup;
  using System.Windows.Media.Animation;
  using System.Windows.Shapes;

  using Xceed.Wpf.DataGrid;
  using Xceed.Wpf.DataGrid.Converters;
  using Xceed.Wpf.DataGrid.Printing;
  using Xceed.Wpf.DataGrid.Export;
  using Xceed.Wpf.DataGrid.Stats;
  using Xceed.Wpf.DataGrid.Settings;
  using Xceed.Wpf.DataGrid.Views;
  using Xceed.Wpf.DataGrid.Automation;
  using Xceed.Wpf.DataGrid.Markup;
  using Xceed.Utils.Collections;

  using FTBridge;
  using System.Diagnostics.Contracts;
  using System.Windows.Threading;
  using System.Security.Cryptography;

  /// <summary>
  /// Interaction logic for FilterSettings.xaml
  /// </summary>
  public partial class FilterSettings : UserControl
  {
    #region Variables

    /// <summary>
    /// Cap on the rule count from CountAllRules; at or above it LoadFilter disables BtnAddRule and
    /// shows TxtBlkFeedback.
    /// </summary>
    private const int RuleLimit = 500;

    /// <summary>
    /// Rows reordered by the move buttons; their zero-based indexes map to one-based RulePosition
    /// values.
    /// </summary>
    private ObservableCollection<ListBoxItem> ruleItems;

    /// <summary>
    /// Top-level group rows, each with a FilterGroup as Content; LoadFilter clears and refills
    /// them, and CountAllRules walks them.
    /// </summary>
    private ObservableCollection<ListBoxItem> groupItems;

    /// <summary>
    /// Shared by every instance; handed to each generic rule item built by CreateRuleItem.
    /// </summary>
    private static List<string> defaultTLDs;

    #endregion

    /// <summary>
    /// Set at the end of LoadFilter and nulled by ClearAll; read through LoadedFilter.
    /// </summary>
    private Filter loadedFilter;

    /// <summary>
    /// Swaps the selected rule with the one above it. Example: at index 3 the item moves to index 2
    /// and gets RulePosition 3, and the displaced item gets RulePosition 4.
    /// </summary>
    private void BtnMoveUp_Click(object sender, RoutedEventArgs e)
    {
      ListBoxItem item = this.LstBxRules.SelectedItem as ListBoxItem;
      if (item != null)
      {
        // get the index of the selected item
        int index = this.ruleItems.IndexOf(item);
        // Index 0 is already at the top, and -1 (item not in ruleItems) is excluded by the same
        // test.
        if (index > 0)
        {
          ListBoxItem item2 = ruleItems[index - 1] as ListBoxItem;

          // ensure the rule position changes too
          if (item is IRuleItem && item2 is IRuleItem)
          {
            (item2 as IRuleItem).RulePosition = index + 1;
            (item as IRuleItem).RulePosition = index;
          }

          // remove the item
          this.ruleItems.RemoveAt(index);

          // insert it higher up
          this.ruleItems.Insert(index - 1, item);

          // make it the selected item so that it does not bounce back
          this.LstBxRules.SelectedItem = item;

          // scroll up
          if ((index - 2) >= 0)
          {
            // Brings the row above the new position into view so the moved item is not pinned to
            // the top edge.
            this.LstBxRules.ScrollIntoView(this.ruleItems[index - 2]);
          }
          else
          {
            this.LstBxRules.ScrollIntoView(item);
          }
        }
      }
    }

    /// <summary>
    /// Expects the list box's first visual child to be a Border wrapping a ScrollViewer and returns
    /// null otherwise; VisualTreeHelper.GetChild throws if there is no child yet, so the template
    /// must already be applied.
    /// </summary>
    private ScrollViewer FindListBoxScroll(DependencyObject listBox)
    {
      Border child = VisualTreeHelper.GetChild(listBox, 0) as Border;
      if (child == null) { return null; }
      return child.Child as ScrollViewer;
    }

    /// <summary>
    /// Mirror of BtnMoveUp_Click. Example: at index 1 the item moves to index 2 and gets
    /// RulePosition 3, and the item that was below gets RulePosition 2.
    /// </summary>
    private void BtnMoveDown_Click(object sender, RoutedEventArgs e)
    {
      ListBoxItem item = this.LstBxRules.SelectedItem as ListBoxItem;
      if (item != null)
      {
        int index = this.ruleItems.IndexOf(item);
        // The last row cannot move down, and -1 (not found) is also rejected.
        if (index >= 0 && index < (ruleItems.Count - 1))
        {
          ListBoxItem item2 = ruleItems[index + 1] as ListBoxItem;

          // ensure the rule position changes too
          if (item is IRuleItem && item2 is IRuleItem)
          {
            (item2 as IRuleItem).RulePosition = index + 1;
            (item as IRuleItem).RulePosition = index + 2;
          }

          this.ruleItems.RemoveAt(index);
          this.ruleItems.Insert(index + 1, item);

          this.LstBxRules.SelectedItem = item;
          // Scrolls to the row after the moved item when one exists, otherwise to the item itself.
          if ((index + 2) < ruleItems.Count)
          {
            this.LstBxRules.ScrollIntoView(this.ruleItems[index + 2]);
          }
          else
          {
            this.LstBxRules.ScrollIntoView(item);
          }

        }
      }
    }



    /// <summary>
    /// Returns every control to its empty state and nulls loadedFilter, so LoadedFilter reports
    /// that nothing is loaded.
    /// </summary>
    public void ClearAll()
    {
      // reset all the controls
      this.TabItmFilter.IsSelected = true;
      loadedFilter = null;
      this.TxtBxName.Clear();
      this.TxtBxDescription.Clear();
      this.ruleItems.Clear();
      this.EmlRtSldrRating.SliderValue = 0;
      this.ChkBxBlinkIcon.IsChecked = false;
      this.ChkBxPlaySound.IsChecked = false;
      this.ChkBxHideEmails.IsChecked = false;
      this.CmbBxHideEmailsOption.SelectedIndex = 0;
      this.CmbBxFilterType.SelectedIndex = 0;
      this.CmbBxDeleteAction.SelectedIndex = 0;
      this.CmbBxMatchLogic.SelectedIndex = 0;

      // Set to default colours 
      RectFilterColourSelected.Fill = RectDefaultColour.Fill;
      // With the default colour the border uses the same brush as the fill, unlike a custom colour
      // in LoadFilter.
      RectFilterColourSelected.Stroke = RectDefaultColour.Fill;
      RectFilterColourSelected1.Fill = RectFilterColourSelected.Fill;
      RectFilterColourSelected1.Stroke = RectFilterColourSelected.Fill;
      this.txtbxPreview.Background = RectFilterColourSelected.Fill;
      this.RdoBtnFilterColourDefault.IsChecked = true;

      this.RectTxtColourSelected.Fill = System.Windows.Media.Brushes.White;
      this.RdoBtnTxtColourWhite.IsChecked = true;

      this.TxtBlcProgress.Text = "";

      // Emptying groupItems also makes CountAllRules return 0.
      this.groupItems.Clear();
      this.GrdFilterAddButton.Visibility = Visibility.Visible;
    }

   /// <summary>
   /// A negative factor darkens by scaling each channel by 1 + factor, e.g. 100 with -0.25 gives
   /// 75. A positive factor moves each channel toward 255 and then adds 2 to green and 14 to blue.
   /// Example: (100,100,100) with 0.5 gives 177.5, 179.5 and 191.5, which become 177, 179 and 191.
   /// </summary>
   public Color ChangeLPContentBrightness(Color color, float correctionFactor)
    {
      float red = color.R;
      float green = color.G;
      float blue = color.B;

      if (correctionFactor < 0)
      {
        correctionFactor = 1 + correctionFactor;
        red *= correctionFactor;
        green *= correctionFactor;
        blue *= correctionFactor;
      }
      else
      {
        red = (255 - red) * correctionFactor + red;
        green = (255 - green) * correctionFactor + green;
        green += 2;
        blue = (255 - blue) * correctionFactor + blue;
        blue += 14;
      }

      // Math.Min caps each channel at 255 before the byte cast, so the green and blue offsets
      // cannot wrap; the byte cast truncates fractions, and alpha is kept.
      return Color.FromArgb(color.A, (byte)Math.Min(red, 255f), (byte)Math.Min(green, 255f), (byte)Math.Min(blue, 255f));
    }


    private LinearGradientBrush GetFilterBrush(Color basicColor)
    {
  
      return null;
    }


    
    /// <summary>
    /// A null filter clears the editor and re-enables the test controls. Otherwise the controls are
    /// filled and the group tree rebuilt. When the filter has no groups, a default group is added
    /// to filter.Groups itself, so the caller's object is changed.
    /// </summary>
    public void LoadFilter(Filter filter)
    {
      Stopwatch timer = System.Diagnostics.Stopwatch.StartNew();

      if (filter == null)
      {
        this.ClearAll();
        this.TxtBlcProgress.Text = "";
        BtnRunTest.IsEnabled = true;
        RdoTestAny.IsEnabled = true;
        RdoTestExisting.IsEnabled = true;
        dataGrid.IsEnabled = true;
        richBoxTest.IsEnabled = true;
        return;
      }

      this.TabItmFilter.IsSelected = true;

      this.TxtBxName.Text = filter.Name;
      this.TxtBxDescription.Text = filter.Description;

      this.EmlRtSldrRating.SliderValue = filter.Rating;

      // The filter's own type is not read here; Unknown is chosen only when nothing is selected
      // yet.
      if (this.CmbBxFilterType.SelectedItem == null)
      {
        this.CmbBxFilterType.SelectedItem = this.CmbBxItmUnknown;
      }

      // AutoDelete takes priority. Otherwise a null OverrideDelete maps to None, true to
      // AlwaysDelete and false to NeverDelete.
      bool? overrideDelete = filter.OverrideDelete;
      if (filter.AutoDelete)
      {
        this.CmbBxDeleteAction.SelectedItem = this.CmbBxItmAutoDelete;
      }
      else
      {
        if (overrideDelete == null)
        {
          this.CmbBxDeleteAction.SelectedItem = this.CmbBxItmNone;
        }
        else
        {
          if (overrideDelete == true)
          {
            this.CmbBxDeleteAction.SelectedItem = this.CmbBxItmAlwaysDelete;
          }
          else
          {
            this.CmbBxDeleteAction.SelectedItem = this.CmbBxItmNeverDelete;
          }
        }
      }

      this.CmbBxMatchLogic.SelectedItem = filter.MatchAll
        ? this.CmbBxItmMatchAll
        : this.CmbBxItmMatchAny;
          
      // if the colour is not empty (not a default colour)
      if (!string.IsNullOrEmpty(filter.Colour))
      {
        // use default colour converter
        BrushConverter bc = new BrushConverter();
        
        // BrushConverter parses the stored colour text; the SolidColorBrush casts below rely on it
        // producing a solid colour brush.
        RectFilterColourSelected.Fill = (System.Windows.Media.Brush)(bc.ConvertFromString(filter.Colour));
        RectFilterColourSelected.Stroke = new SolidColorBrush(ChangeLightness(((SolidColorBrush)RectFilterColourSelected.Fill).Color, 0.9f));
        RectFilterColourSelected1.Fill = RectFilterColourSelected.Fill;
        RectFilterColourSelected1.Stroke = RectFilterColourSelected.Fill;
        this.txtbxPreview.Background = RectFilterColourSelected.Fill;
        
        // check which colour the user selected
        SelectFilterColour(((SolidColorBrush)RectFilterColourSelected.Fill).Color);
      }
      else
      {
        // use the default colour
        RectFilterColourSelected.Fill = RectDefaultColour.Fill;
        RectFilterColourSelected.Stroke = RectFilterColourSelected.Fill;
        RectFilterColourSelected1.Fill = RectFilterColourSelected.Fill;
        RectFilterColourSelected1.Stroke = RectFilterColourSelected.Fill;
        this.txtbxPreview.Background = RectFilterColourSelected.Fill;
        this.TxtBxName.BorderBrush = GetFilterBrush(((SolidColorBrush)RectFilterColourSelected.Fill).Color);
      }
          

      // Any text colour other than White selects the black option.
      if (filter.TextColour == Filter.FilterTextColour.White)
      {
        this.RdoBtnTxtColourWhite.IsChecked = true;
      }
      else
      {
        this.RdoBtnTxtColourBlack.IsChecked = true;
      }
      this.ChkBxHideEmails.IsChecked = filter.HideEmail;
      // Any option not matched here falls back to hiding all emails.
      switch (filter.HideEmailOption)
      {
        case MailGridAndPreview.HideEmailOptions.MarkedForDelete:
          this.CmbBxHideEmailsOption.SelectedItem = this.CmbBxItmHideDeleted;
          break;
        case MailGridAndPreview.HideEmailOptions.NotMarkedForDelete:
          this.CmbBxHideEmailsOption.SelectedItem = this.CmbBxItmHideNotDeleted;
          break;
        default:
          this.CmbBxHideEmailsOption.SelectedItem = this.CmbBxItmHideAll;
          break;
      }
            
      // Both lists are emptied first so that loading another filter replaces the tree instead of
      // adding to it.
      ruleItems.Clear();
      groupItems.Clear();

      // If there are no groups, create the default top level group
      if (filter.Groups.Count == 0)
      {
        // Builds one group that references every rule by index, using And when MatchAll is set and
        // Or otherwise. Example: three rules with MatchAll give indexes 0, 1 and 2, each with And.
        // Because the group is stored in filter.Groups, a later load of the same filter skips this
        // step.
        if (filter.MatchAll)
        {
          // Create the group item
          FilterGroupItem groupItem = new FilterGroupItem()
          {
            FilterName = filter.Name,
            Operator = FilterGroupOperator.And
          };

          // Populate it with a list of rules
          for (int idx = 0; idx < filter.Rules.Count; idx++)
          {
            groupItem.Rules.Add(new FilterGroupRuleItem() { Index = idx, Operator = FilterGroupOperator.And });
          }

          // Add it as our group
          filter.Groups.Add(groupItem);
        }
        else
        {
          // Create the group item
          FilterGroupItem groupItem = new FilterGroupItem()
          {
            FilterName = filter.Name,
            Operator = FilterGroupOperator.Or
          };

          // Populate it with a list of rules
          for (int idx = 0; idx < filter.Rules.Count; idx++)
          {
            groupItem.Rules.Add(new FilterGroupRuleItem() { Index = idx, Operator = FilterGroupOperator.Or });
          }

          // Add it as our group
          filter.Groups.Add(groupItem);
        }
      }

      // The list stays hidden while rows are built and is shown again in the deferred callback
      // below.
      LstBxRules.Visibility = Visibility.Collapsed;

      // Walk through each of our top level group nodes
      foreach (FilterGroupItem item in filter.Groups)
      {
        // Rebuild our content as a tree
        FilterGroup content = BuildGroupContent(filter, item);

        // Setup the events we bubble up
        WireGroupContent(content);

        // Insert it into our tree
        ListBoxItem lbItem = new ListBoxItem() { BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0, 0, 0, 0), Content = content };
        lbItem.Selected += mainItem_Selected;
        lbItem.Unselected += mainItem_Unselected;

        // Back reference from the group content to its row.
        content.ParentItem = lbItem;
        content.cnvLayoutRoot.Visibility = System.Windows.Visibility.Visible;
        // Lets a click anywhere on the group select its row before child controls handle the
        // press.
        content.PreviewMouseLeftButtonDown += new MouseButtonEventHandler(groupContent_PreviewMouseLeftButtonDown);
        groupItems.Add(lbItem);
      }

      // Set only after the tree is complete, so LoadedFilter never returns a half-loaded filter.
      loadedFilter = filter;

      TxtBlcProgress.Text = "";
      BtnRunTest.IsEnabled = true;
      RdoTestAny.IsEnabled = true;
      RdoTestExisting.IsEnabled = true;
      dataGrid.IsEnabled = true;
      richBoxTest.IsEnabled = true;

      // Set new rule limit and show feedback if max reached
      bool limitRules = CountAllRules() >= RuleLimit;
      // Example: 500 or more rules across all groups disables adding rules and shows the feedback
      // text.
      BtnAddRule.IsEnabled = !limitRules;     // set the rule button accordingly
      TxtBlkFeedback.Visibility = (limitRules) ? Visibility.Visible : Visibility.Collapsed;

      // DONE
      GrdFilterAddButton.Visibility = Visibility.Hidden;
      // Runs at Loaded priority, after layout has generated the rows, so selecting and scrolling
      // to the first group works on realised items.
      Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
      {
        LstBxRules.Visibility = Visibility.Visible;

        // Show that the rules loaded
        if (groupItems.Count > 0)
        {
          groupItems[0].IsSelected = true;
          LstBxRules.ScrollIntoView(groupItems[0]);
        }
      }));

      timer.Stop();
    }

    /// <summary>
    /// Counts the rules of each top-level group plus those of its direct child groups; this is the
    /// same depth that BuildGroupContent builds.
    /// </summary>
    private int CountAllRules()
    {
      int count = 0;
      foreach (ListBoxItem item in this.groupItems)
      {
        FilterGroup group = item.Content as FilterGroup;
        if (group != null)
        {
          // Add rules for 1st level group
          count += group.Rules.Count;

          // Add rules for any child groups
          foreach (ListBoxItem subItem in group.Groups)
          {
            FilterGroup childGroup = subItem.Content as FilterGroup;
            if (childGroup != null)
            {
              count += childGroup.Rules.Count;
            }
          }
        }
      }
      return count;
    }

    /// <summary>
    /// The ref counter pos runs across the group and all its subgroups, so positions are
    /// consecutive. Example: two top rules get 1 and 2, and a subgroup's three rules get 3, 4 and
    /// 5. Each top-level group restarts at 1.
    /// </summary>
    private FilterGroup BuildGroupContent(Filter filter, FilterGroupItem group)
    {
      // Build the top level group itself
      FilterGroup groupContent = new FilterGroup();

      // Add all its rules
      int pos = 1;
      AddRulesToGroup(filter, group.Rules, groupContent, ref pos);

      // Recurse it's subgroups adding them to this group as sub-groups
      foreach (FilterGroupItem subGroup in group.Groups)
      {
        // Build a new group for this sub-group
        FilterGroup subContent = new FilterGroup();

        // Set the logic for the group
        switch (subGroup.Operator)
        {
          // Combo box order is And = 0, Or = 1, Not = 2; any other operator leaves the default
          // selection.
          case FilterGroupOperator.And:
            subContent.cmbbxGroupOperator.SelectedIndex = 0;
            break;
          case FilterGroupOperator.Or:
            subContent.cmbbxGroupOperator.SelectedIndex = 1;
            break;
          case FilterGroupOperator.Not:
            subContent.cmbbxGroupOperator.SelectedIndex = 2;
            break;
        }
        // Marks the content as a subgroup before its rules are added.
        subContent.SetSubgroup();

        AddRulesToGroup(filter, subGroup.Rules, subContent, ref pos);
        subContent.UpdateBorders();
        WireGroupContent(subContent);
        // ParentGroup is what subItem_Selected uses to reach the owning group.
        subContent.ParentGroup = groupContent;

        // Add the sub group to the master group
        ListBoxItem subItem = new ListBoxItem() { BorderBrush = Brushes.Transparent, BorderThickness = new Thickness(0, 0, 0, 0), Content = subContent };
        subItem.Selected += subItem_Selected;
        groupContent.Groups.Add(subItem);
      }

      // Borders are refreshed once all subgroup rows exist.
      groupContent.UpdateBorders();

      // Return our fully built group
      return groupContent;
    }

    private void AddRulesToGroup(Filter filter, IList<FilterGroupRuleItem> fgRules, FilterGroup groupContent, ref int pos)
    {
      // Add in all of the rules for this group
      foreach (FilterGroupRuleItem ruleRef in fgRules)
      {
        // Indexes outside filter.Rules are skipped without error, and pos advances only for rules
        // that are actually added.
        if (ruleRef.Index >= 0 && ruleRef.Index < filter.Rules.Count)
        {
          FilterRule rule = filter.Rules[ruleRef.Index];
          // The group operator is passed on as its enum name text.
          ListBoxItem rulesListItem = CreateRuleItem(rule, pos++, ruleRef.Operator.ToString(), groupContent);
          if (rulesListItem != null)
          {
            groupContent.Rules.Add(rulesListItem);
          }
        }
      }
    }

    /// <summary>
    /// Picks the rule item kind from rule.RuleType: language, spam tool and file type get dedicated
    /// items, and everything else a generic item. The expression is copied only when it is
    /// non-empty, leaving the item's own default otherwise.
    /// </summary>
    private ListBoxItem CreateRuleItem(FilterRule rule, int pos, string groupOperator, FilterGroup groupContent)
    {
      switch (rule.RuleType)
      {
        case FilterRule.RuleTypes.Language:
          FilterSettings.CharSetRuleItem cruleItem = CreateNewCharSetRule(pos);
          if (!string.IsNullOrEmpty(rule.Expression)) { cruleItem.LanguageExpression = rule.Expression; }
          cruleItem.GroupOperator = groupOperator;
          cruleItem.Group = groupContent;
          return cruleItem;

        case FilterRule.RuleTypes.SpamToolMatch:
          FilterSettings.SpamToolRuleItem sruleItem = CreateNewSpamToolRule(pos);
          // For spam tool rules the tool is stored in RuleField.
          sruleItem.SpamTool = rule.RuleField;
          sruleItem.GroupOperator = groupOperator;
          sruleItem.Group = groupContent;
          return sruleItem;

        case FilterRule.RuleTypes.FileType:
          FilterSettings.FileTypeRuleItem filruleItem = CreateNewFileTypeRule(pos);
          if (!string.IsNullOrEmpty(rule.Expression)) { filruleItem.ExtentionExpression = rule.Expression; }
          filruleItem.GroupOperator = groupOperator;
          filruleItem.Group = groupContent;
          return filruleItem;

        default:
          FilterSettings.RulesListItem ruleItem = CreateNewRule(pos);
          ruleItem.DefaultTLDs = defaultTLDs;
          ruleItem.RuleField = rule.RuleField;
          ruleItem.RuleOperator = rule.RuleOperator;
          ruleItem.RuleType = rule.RuleType;
          ruleItem.GroupOperator = groupOperator;
          ruleItem.Group = groupContent;
          if (!string.IsNullOrEmpty(rule.Expression)) { ruleItem.Expression = rule.Expression; }
          return ruleItem;
      }
    }

    /// <summary>
    /// The Tag on each button lets a shared handler find which group was clicked. Each call adds
    /// another set of event subscriptions, so it should be made once per group.
    /// </summary>
    private void WireGroupContent(FilterGroup groupContent)
    {
      // Tag the controls with a reference since we dont have a named reference to this control
      groupContent.BtnAddCondition.Tag = groupContent;
      groupContent.BtnAddSpamToolsCondition.Tag = groupContent;
      groupContent.BtnAddCharsetCondition.Tag = groupContent;
      groupContent.BtnAddFileTypeCondition.Tag = groupContent;
      groupContent.BtnAddGroup.Tag = groupContent;
      groupContent.BtnRemoveGroup.Tag = groupContent;

      // Setup events for rule button clicks
      groupContent.AddConditionClicked += GroupItem_AddConditionClicked;
      groupContent.AddSpamToolsConditionClicked += GroupItem_AddSpamToolsConditionClicked;
      groupContent.AddCharsetConditionClicked += GroupItem_AddCharsetConditionClicked;
      groupContent.AddFileTypeConditionClicked += GroupItem_AddFileTypeConditionClicked;
      groupContent.AddGroupClicked += GroupItem_AddGroupClicked;
      groupContent.RemoveGroupClicked += GroupItem_RemoveGroupClicked;
    }

    /// <summary>
    /// Selects the ListBoxItem that owns the clicked group. A FilterGroup sender first deselects
    /// every top-level row. A Canvas sender climbs Canvas, Grid, FilterGroup and ListBoxItem
    /// through logical parents, and any missing link ends the walk.
    /// </summary>
    void groupContent_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
      if (sender is FilterGroup)
      {
        FilterGroup fg = sender as FilterGroup;
        if (fg != null && fg.Parent != null)
        {
          ListBoxItem lbi = fg.Parent as ListBoxItem;
          // Deselecting all rows first leaves only one top-level group selected.
          foreach (ListBoxItem item in groupItems)
          {
            item.IsSelected = false;
          }
          if (lbi != null) { lbi.IsSelected = true; }
        }
      }

      if (sender is Canvas)
      {
        Canvas cnv = sender as Canvas;
        if (cnv.Parent != null)
        {
          Grid grd = cnv.Parent as Grid;
          if (grd != null && grd.Parent != null)
          {
            FilterGroup fg = grd.Parent as FilterGroup;
            if (fg != null && fg.Parent != null)
            {
              ListBoxItem lbi = fg.Parent as ListBoxItem;
              if (lbi != null) { lbi.IsSelected = true; }
            }
          }
        }
      }
    }

    /// <summary>
    /// When a subgroup row is selected, its parent group's controls are made visible.
    /// </summary>
    void subItem_Selected(object sender, RoutedEventArgs e)
    {
      // Turn on the buttons if they are off
      ListBoxItem lbi = sender as ListBoxItem;
      if (lbi != null)
      {
        FilterGroup content = lbi.Content as FilterGroup;
        if (content != null)
        {
          FilterGroup parent = content.ParentGroup;
          if (parent != null)
          {
            parent.ControlsVisible = true;
          }
        }
      }
    }

    /// <summary>
    /// Checks the picker button whose rectangle colour exactly equals the given colour, including
    /// alpha, and stops at the first match. With no match no button changes. Each child must be a
    /// StackPanel of RadioButtons holding a solid-filled Rectangle, or the casts throw.
    /// </summary>
    void SelectFilterColour(Color color)
    {
      foreach (StackPanel parentPanel in this.StkPnlColourPicker.Children)
      {
        foreach (RadioButton btn in parentPanel.Children)
        {
          Color buttonColour = ((SolidColorBrush)((Rectangle)btn.Content).Fill).Color;
          if (buttonColour.Equals(color))
          {
            btn.IsChecked = true;
            return;
          }
        }
      }
    }

    /// <summary>
    /// Null until LoadFilter finishes with a non-null filter, and again after ClearAll.
    /// </summary>
    public Filter LoadedFilter { get { return loadedFilter; } }
  }
}
