using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Net.NetworkInformation;
using System.Security.AccessControl;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using System.Xml.XPath;
using System.Data.Common;

using System.Windows.Controls.Primitives;
using System.Text.RegularExpressions;
using MailWasherPro;

namespace MailWasherPro
{
	/// <summary>
	/// Interaction logic for FilterSettings.xaml
	/// </summary>
	public partial class FilterSettings : System.Windows.Controls.UserControl
	{
		#region cLASS CharSetRuleItem : System.Windows.Controls.ListBoxItem, IRuleItem

		public partial class CharSetRuleItem : System.Windows.Controls.ListBoxItem, IRuleItem
		{
            #region OnMouseWheel

			/// <summary>
			/// Allow a mouse wheel on an override/child filter list to also close all the others and expand this on
			/// </summary>
			private void Rule_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
			{
				// The handler uses the sender rather than this, and does nothing if the sender is
				// not a CharSetRuleItem.
				CharSetRuleItem ruleItem = sender as CharSetRuleItem;
				if (ruleItem != null)
				{
					try
					{
						if (ruleItem.itemContent != null)
						{
							// While a combo box list is open, the wheel is left alone so it
							// scrolls the list, and the group is not expanded.
							if (ruleItem.itemContent.CmbBxLanguage.IsDropDownOpen || ruleItem.itemContent.CmbBxRuleOperator.IsDropDownOpen) return;
						}
					}
					catch { }
					// Any exception while checking the drop-downs is swallowed, and the wheel is
					// then taken over anyway. Marking it handled stops this item and its list from
					// scrolling with it.
					e.Handled = true;
					if (ruleItem.Group != null)
					{
						// A synthetic right mouse-down is raised on the group before the wheel
						// event, so the group expands or takes focus first and only then receives
						// the scroll.
						MouseButtonEventArgs mouseDownRightButton = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Right);
						mouseDownRightButton.RoutedEvent = Mouse.MouseDownEvent;
						ruleItem.Group.RaiseEvent(mouseDownRightButton);

						//now do the scrolling
						MouseWheelEventArgs mwea = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
						mwea.RoutedEvent = Mouse.MouseWheelEvent;
						ruleItem.Group.RaiseEvent(mwea);
					}
					// The parent group gets the same mouse-down-then-wheel pair after the child
					// group has been handled, so the outer list scrolls after the inner one.
					if (ruleItem.Group != null && ruleItem.Group.ParentGroup != null)
					{
						MouseButtonEventArgs mouseDownRightButton = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Right);
						mouseDownRightButton.RoutedEvent = Mouse.MouseDownEvent;
						ruleItem.Group.ParentGroup.RaiseEvent(mouseDownRightButton);

						//now do the scrolling
						MouseWheelEventArgs mwea = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
						mwea.RoutedEvent = Mouse.MouseWheelEvent;
						ruleItem.Group.ParentGroup.RaiseEvent(mwea);
					}
				}
			}
            #endregion OnMouseWheel

            private void BtnDelete_Click(object sender, RoutedEventArgs e)
			{
				// No subscriber means the click does nothing.
				if (this.DeleteClicked != null) this.DeleteClicked(this);
			}

			/// <summary>
			/// This property is write-only and pushes the value straight into the content control.
			/// </summary>
			public int RulePosition
			{
				set { itemContent.RulePosition = value; }
			}

			public string LanguageExpression
			{
				get { return itemContent.LanguageExpression; }
				set { itemContent.LanguageExpression = value; }
			}

			public FilterRule.RuleTypes RuleType
			{
				// This is fixed per item class, so it identifies the kind of rule without
				// inspecting the content.
				get { return FilterRule.RuleTypes.Language; }
			}
		}
		#endregion cLASS CharSetRuleItem : System.Windows.Controls.ListBoxItem, IRuleItem

		#region Class SpamToolRuleItem : System.Windows.Controls.ListBoxItem, IRuleItem
		/// <summary>
		/// will edit what's displayed in a ruleSpamToolr
		/// </summary>
		public class SpamToolRuleItem : System.Windows.Controls.ListBoxItem, IRuleItem
		{
			public event MWPEventDelegates.NoArgEventDelegate DeleteClicked;

			private FriendsAndBlacklistRule itemContent = new FriendsAndBlacklistRule();

			FilterGroup group;
			public FilterGroup Group
			{
				get { return group; }
				set { group = value; }
			}
			public string GroupOperator
			{
				get { return itemContent.GroupOperator; }
				set { itemContent.GroupOperator = value; }
			}

			#region public SpamToolRuleItem()

			public SpamToolRuleItem() : base()
			{
				// The edit control becomes the item's content, and its delete button is forwarded
				// as DeleteClicked, with this item as the argument.
				this.Content = itemContent;
				this.itemContent.BtnDelete.Click += new RoutedEventHandler(BtnDelete_Click);
				this.PreviewMouseWheel += new MouseWheelEventHandler(Rule_PreviewMouseWheel);

				this.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                // Dynamically set the style
                if (App.MWPMainWindow != null)
                    this.Style = this.FindResource("ListBoxItemSubSettings4") as Style;

            }
			#endregion public SpamToolRuleItem()

            #region OnMouseWheel

            /// <summary>
            /// Allow a mouse wheel on an override/child filter list to also close all the others and expand this on
            /// </summary>
            private void Rule_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
			{
				if ((sender as SpamToolRuleItem) != null)
				{
					SpamToolRuleItem SpamToolItem = (sender as SpamToolRuleItem);
					if (SpamToolItem != null)
					{
						try
						{
							if (SpamToolItem.itemContent != null)
							{
								// While a combo box list is open, the wheel is left alone so it
								// scrolls the list, and the group is not expanded.
								if (SpamToolItem.itemContent.CmbBxSpamTool.IsDropDownOpen || SpamToolItem.itemContent.CmbBxRuleOperator.IsDropDownOpen) return;
							}
						}
						catch { }

						// The wheel is taken over even if the drop-down check threw an exception.
						e.Handled = true;
						if (SpamToolItem.Group != null)
						{
							// Right mouse-down comes first so the group expands before it receives
							// the forwarded wheel.
							MouseButtonEventArgs mouseDownRightButton = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Right);
							mouseDownRightButton.RoutedEvent = Mouse.MouseDownEvent;
							SpamToolItem.Group.RaiseEvent(mouseDownRightButton);

							//now do the scrolling
							MouseWheelEventArgs mwea = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
							mwea.RoutedEvent = Mouse.MouseWheelEvent;
							SpamToolItem.Group.RaiseEvent(mwea);
						}
						// The parent group receives the same pair only after the child group.
						if (SpamToolItem.Group != null && SpamToolItem.Group.ParentGroup != null)
						{
							MouseButtonEventArgs mouseDownRightButton = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Right);
							mouseDownRightButton.RoutedEvent = Mouse.MouseDownEvent;
							SpamToolItem.Group.ParentGroup.RaiseEvent(mouseDownRightButton);

							//now do the scrolling
							MouseWheelEventArgs mwea = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
							mwea.RoutedEvent = Mouse.MouseWheelEvent;
							SpamToolItem.Group.ParentGroup.RaiseEvent(mwea);
						}
					}
				}
			}
            #endregion OnMouseWheel

            private void BtnDelete_Click(object sender, RoutedEventArgs e)
			{
				if (this.DeleteClicked != null) this.DeleteClicked(this);
			}

			public int RulePosition
			{
				set { itemContent.RulePosition = value; }
			}

			#region IRuleItem Members

			public FilterRule.RuleFields SpamTool
			{
				get { return this.itemContent.SelectedSpamTool; }
				set { this.itemContent.SelectedSpamTool = value; }
			}
			
			public FilterRule.RuleTypes RuleType
			{
				// This is fixed per item class, so it identifies the kind of rule without
				// inspecting the content.
				get { return FilterRule.RuleTypes.SpamToolMatch; }
			}

			#endregion
		}
		#endregion Class SpamToolRuleItem : System.Windows.Controls.ListBoxItem, IRuleItem

		#region Class FileTypeRuleItem : System.Windows.Controls.ListBoxItem, IRuleItem
		/// <summary>
		/// will edit what's displayed in a ruleFileTyper
		/// </summary>
		public class FileTypeRuleItem : System.Windows.Controls.ListBoxItem, IRuleItem
		{
			public event MWPEventDelegates.NoArgEventDelegate DeleteClicked;
			
			private FileTypeRule itemContent = new FileTypeRule();

			FilterGroup group;
			public FilterGroup Group
			{
				get { return group; }
				set { group = value; }
			}
			public string GroupOperator
			{
				get { return itemContent.GroupOperator; }
				set { itemContent.GroupOperator = value; }
			}
			public FileTypeRuleItem() : base()
			{
				// The edit control becomes the item's content, and its delete button is forwarded
				// as DeleteClicked, with this item as the argument.
				this.Content = itemContent;
				this.itemContent.BtnDelete.Click += new RoutedEventHandler(BtnDelete_Click);
				this.PreviewMouseWheel += new MouseWheelEventHandler(Rule_PreviewMouseWheel);

				this.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                // Dynamically set the style
                if (App.MWPMainWindow != null)
                    this.Style = this.FindResource("ListBoxItemSubSettings4") as Style;

            }
            #region OnMouseWheel

            /// <summary>
            /// Allow a mouse wheel on an override/child filter list to also close all the others and expand this on
            /// </summary>
            private void Rule_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
			{
				FileTypeRuleItem FileItem = sender as FileTypeRuleItem;
				if (FileItem != null)
				{
					try
					{
						if (FileItem.itemContent != null)
						{
							// While a combo box list is open, the wheel is left alone so it
							// scrolls the list, and the group is not expanded.
							if (FileItem.itemContent.CmbBxExtention.IsDropDownOpen || FileItem.itemContent.CmbBxRuleOperator.IsDropDownOpen) return;
						}
					}
					catch { }
					// The wheel is taken over even if the drop-down check threw an exception.
					e.Handled = true;
					if (FileItem.Group != null)
					{
						// Right mouse-down comes first so the group expands before it receives the
						// forwarded wheel.
						MouseButtonEventArgs mouseDownRightButton = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Right);
						mouseDownRightButton.RoutedEvent = Mouse.MouseDownEvent;
						FileItem.Group.RaiseEvent(mouseDownRightButton);

						//now do the scrolling
						MouseWheelEventArgs mwea = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
						mwea.RoutedEvent = Mouse.MouseWheelEvent;
						FileItem.Group.RaiseEvent(mwea);

						// The parent check sits inside the group check, so a parent is only
						// reached through a non-null group.
						if (FileItem.Group.ParentGroup != null)
						{
							MouseButtonEventArgs mouseDownRightButton2 = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Right);
							mouseDownRightButton2.RoutedEvent = Mouse.MouseDownEvent;
							FileItem.Group.ParentGroup.RaiseEvent(mouseDownRightButton2);

							//now do the scrolling
							MouseWheelEventArgs mwea2 = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
							mwea2.RoutedEvent = Mouse.MouseWheelEvent;
							FileItem.Group.ParentGroup.RaiseEvent(mwea2);
						}
					}
				}
			}
            #endregion OnMouseWheel

            private void BtnDelete_Click(object sender, RoutedEventArgs e)
			{
				if (this.DeleteClicked != null) this.DeleteClicked(this);
			}

			public int RulePosition
			{
				set { itemContent.RulePosition = value; }
			}
			
			public string ExtentionExpression
			{
				get { return this.itemContent.ExtentionExpression; }
				set { this.itemContent.ExtentionExpression = value; }
			}

			public FilterRule.RuleTypes RuleType
			{
				// This is fixed per item class, so it identifies the kind of rule without
				// inspecting the content.
				get { return FilterRule.RuleTypes.FileType; }
			}

		}
		#endregion Class FileTypeRuleItem : System.Windows.Controls.ListBoxItem, IRuleItem

		#region BOOLEAN LOGIC AND SNAPSHOT CLASSES.  
		/// <summary>Captures a read-only snapshot of one filter rule for faster rule processing and rule debugging.</summary>
		public class RuleSnapshot
		{
			/// <summary>The original READ-ONLY source of the rule — used by the debug system to read
			/// rule.IsMatched and rule.Occurences at debug time without modifying the snapshot.
			/// Stored as reference type so type must be cast by the caller.</summary>
			public object OriginalRuleUI { get; set; }
			public FilterRule.RuleTypes RuleType { get; set; }
			public FilterRule.RuleFields RuleField { get; set; }
			public FilterRule.RuleOperators RuleOperator { get; set; }
			public string Expression { get; set; }
			public LogicalOperator Operator { get; set; }
			public bool IsMatched { get; set; }
			public bool IsContributing { get; set; }
			/// <summary>
			/// This starts as an empty list, so readers can enumerate it without a null check.
			/// </summary>
			public List<Tuple<int, int>> Occurrences { get; set; } = new List<Tuple<int, int>>();
		}

		/// <summary>Represents a sub-group within a root group, which can contain rules and have its own logical operator.</summary>
		public class SubGroupSnapshot
		{
			/// <summary>The original read-only source group — used by the debug system to find
			/// the subgroup's bold header textblock, which holds the operator and can be expanded
			/// with a LineBreak to process its rules.
			/// Stored as reference type so type must be cast by the caller.</summary>
			public object OriginalSubGroupUI { get; set; }
			public LogicalOperator Operator { get; set; }
			public List<RuleSnapshot> Rules { get; set; } = new List<RuleSnapshot>();
			/// <summary>Evaluates a sub-group of rule snapshots based on its logical operator and determines whether any rules are contributing to the result.</summary>
			public bool Evaluate()
			{
				// An empty sub-group is false whatever its operator, so an empty NOT group never
				// counts as a match even though none of its rules matched.
				if (Rules.Count == 0) return false;

				// The sub-group result depends only on each rule's IsMatched flag. For example,
				// with rules matched as true, false: AND gives false, OR gives true, and NOT gives
				// false.
				switch (Operator)
				{
					case LogicalOperator.AND:
						// ALL rules in sub-group must be matched
						foreach (var rule in Rules)
							if (!rule.IsMatched)
								return false;
						return true;

					case LogicalOperator.OR:
						// AT LEAST ONE rule in sub-group must be matched
						foreach (var rule in Rules)
							if (rule.IsMatched)
								return true;
						return false;

					case LogicalOperator.NOT:
						// NO rule in sub-group can be matched
						foreach (var rule in Rules)
							if (rule.IsMatched)
								return false;
						return true;

					// An operator value outside the enum makes the sub-group false rather than
					// throwing.
					default:
						return false;
				}
			}
		}

		/// <summary>Represents a root group, which can contain rules, sub-groups, and its own logical operator.</summary>
		public class RootGroupSnapshot
		{
			/// <summary>The original read-only source group — used by the debug system to find
			/// the root group's bold header textblock, which holds the operator and can be expanded
			/// with a LineBreak to process its rules.
			/// Stored as reference type so type must be cast by the caller.</summary>
			public object OriginalRootGroupUI { get; set; }
			public List<RuleSnapshot> Rules { get; set; } = new List<RuleSnapshot>();
			public List<SubGroupSnapshot> SubGroups { get; set; } = new List<SubGroupSnapshot>();
			public LogicalOperator Operator { get; set; }

			/// <summary>Evaluates a root group of rule snapshots based on its logical operator and determines whether any rules are contributing to the result.</summary>
			public bool Evaluate()
			{
				// Evaluate the rules within the root group
				bool rootGroupResult = Rules.Count == 0 || (Operator == LogicalOperator.AND ? Rules.All(r => r.IsMatched == true)
					: Operator == LogicalOperator.NOT ? !Rules.Any(r => r.IsMatched == true)
					: Rules.Any(r => r.IsMatched == true));

				// If no sub-groups exist, the root group result is determined by the rules
				if (SubGroups.Count == 0) return rootGroupResult;

				// Evaluate each sub-group
				switch (Operator)
				{
					// Here the result is false as soon as any sub-group fails. If all sub-groups
					// pass, the root-rule result decides.
					case LogicalOperator.AND:
						// ALL sub-groups and rules in root group must match
						foreach (var group in SubGroups)
							if (!group.Evaluate())
								return false;

						return rootGroupResult;

					// A root-rule match short-circuits, so no sub-group is evaluated.
					case LogicalOperator.OR:
						// AT LEAST ONE rule OR sub-group in root group must match
						if (Rules.Count > 0 && rootGroupResult)
							return true;

						foreach (var group in SubGroups)
							if (group.Evaluate())
								return true;

						return false;

					// Any matching sub-group makes the root false. Otherwise the root-rule result,
					// which is already negated, decides.
					case LogicalOperator.NOT:
						// The result of the root group is the logical NOT of its combined rules and sub-groups
						// (ie. The lack of a match (for any of the rules / subgroups) here is a positive for the top level
						foreach (var group in SubGroups)
							if (group.Evaluate())
								return false;

						return rootGroupResult;

					// Any other operator value falls back to the root-rule result alone.
					default:
						return rootGroupResult;
				}
			}
		}

		/// <summary>
		/// Defines the logical operator used to combine rules and sub-groups
		/// in root groups and sub-groups.
		/// Represents how conditions are evaluated together (similar to AND, OR).
		/// </summary>
		public enum LogicalOperator
		{
			AND,    // All conditions must be true
			OR,     // At least one condition must be true
			NOT     // None of the conditions must be true
		}
		#endregion BOOLEAN LOGIC AND SNAPSHOT CLASSES.  
	}
}
