/*
 * Stores where the user's filter definitions are saved, and defines list-box items that each host
 * an inline editor control for one filter rule: a field/operator/type rule, a language rule or a
 * character-set rule. Each item places its editor as its Content, passes its properties straight
 * through to that editor, and raises DeleteClicked with itself when the editor's delete button is
 * clicked. In the field and language items, mouse-wheel input over the rule is marked handled and
 * re-raised on the owning FilterGroup and on that group's ParentGroup, unless one of the editor's
 * drop-downs is open. That forwarding only happens after a caller has assigned Group.
 */
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using EAGetMail;
using MailWasherPro.SettingsControls.SpamTools.Filters;
using Xceed.Wpf.DataGrid;
using System.Windows.Threading;

namespace MailWasherPro
{
    /// <summary>
    /// This class manages the logic for all manners of filters based on user provided patterns.
    /// </summary>
    public partial class FilterSettings : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Assigned once in the static constructor and read-only afterwards, so every reader sees
        /// the same path.
        /// </summary>
        public static readonly string FiltersFile;

        /// <summary>
        /// Runs once, before the first use of any static member, so FiltersFile is never null when
        /// read.
        /// </summary>
        static FilterSettings()
        {
            // This is the outer class's static list and starts empty; each RulesListItem keeps its
            // own separate defaultTLDs list.
            defaultTLDs = new List<string>();
            // Joins the app data directory and the file name with the platform separator, e.g. a
            // directory "C:\Data\MWP" gives "C:\Data\MWP\Filters.xml" on Windows.
            FiltersFile = App.MWPUserAppDataDirectory + System.IO.Path.DirectorySeparatorChar + "Filters.xml";
        }
        /// <summary>A spam filter list item.</summary>
        public class RulesListItem : System.Windows.Controls.ListBoxItem, IRuleItem
        {
            public event MWPEventDelegates.NoArgEventDelegate DeleteClicked;
            /// <summary>
            /// Created at field initialisation, so it already exists when the constructor runs;
            /// every rule value shown by this item is read from and written to this editor.
            /// </summary>
            private RulesLstBxItmInlineManage itemContent = new RulesLstBxItmInlineManage();
            private List<string> defaultTLDs = new List<string>();
            private FilterGroup group;
            /// <summary>
            /// Setting this hands the same list object to the editor and has it reload its TLD
            /// choices, so assigning a list is enough to refresh what the user can pick.
            /// </summary>
            public List<string> DefaultTLDs
            {
                set
                {
                    defaultTLDs = value;
                    if (itemContent != null)
                    {
                        this.itemContent.DefaultTLDs = defaultTLDs;
                        this.itemContent.LoadTLDs(null);
                    }
                }
                
                get
                {
                    return defaultTLDs;
                }
            }
            /// <summary>
            /// Used by the wheel handler as the element that receives the forwarded scroll; while
            /// it is null the wheel is swallowed without scrolling anything.
            /// </summary>
            public FilterGroup Group
            {
                get
                {
                    return group;
                }
                set
                {
                    group = value;
                }
            }

            public string Expression
            {
                get
                {
                    return itemContent.Expression;
                }
                set
                {
                    itemContent.Expression = value;
                }
            }
            public string GroupOperator
            {
                get
                {
                    return itemContent.GroupOperator;
                }
                set
                {
                    itemContent.GroupOperator = value;
                }
            }

            /// <summary>
            /// The editor becomes Content before its delete button is wired, and the wheel handler
            /// is attached in the tunnelling Preview phase so it runs before the nested controls
            /// see the event.
            /// </summary>
            public RulesListItem()
            {
                this.Content = itemContent;

                this.itemContent.BtnDelete.Click += BtnDelete_Click;
                this.PreviewMouseWheel += new MouseWheelEventHandler(Rule_PreviewMouseWheel);

                this.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                // The style lookup is skipped when no main window exists; FindResource throws if
                // the key cannot be resolved from this element.
                if (App.MWPMainWindow != null) // We're in the main window.
                {
                    this.Style = this.FindResource("ListBoxItemSubSettings4") as Style;
                }
            }


            /// <summary>
            /// Handles wheel input for this item: it leaves the event alone while a combo box list
            /// is open, otherwise stops it here and replays it on the group hierarchy.
            /// </summary>
            void Rule_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
            {
                if (sender is RulesListItem)
                {
                    MailWasherPro.FilterSettings.RulesListItem item_ = (RulesListItem)sender;
                    if (item_ != null)
                    {
                        RulesLstBxItmInlineManage inlineManage = item_.itemContent;

                        try
                        {
                            if (inlineManage != null)
                            {
                                // Returning without setting Handled lets an open drop-down scroll
                                // its own list; any exception while reading these states is
                                // swallowed and treated as closed.
                                if (inlineManage.CmbBxField.IsDropDownOpen
                                    || inlineManage.CmbBxOperator.IsDropDownOpen
                                    || inlineManage.CmbBxType.IsDropDownOpen)
                                {
                                    return;
                                }
                            }
                        }
                        catch
                        {
                            // Ignore
                        }

                        // Marking the event handled keeps the nested editor controls from
                        // consuming the wheel.
                        e.Handled = true;


                        if (item_.Group != null)
                        {
                            // A right-button mouse-down is raised on the group first, then a wheel
                            // event carrying the original Delta, device and timestamp.
                            MouseButtonEventArgs newEventArgs = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Right);
                            newEventArgs.RoutedEvent = UIElement.MouseDownEvent;
                            item_.Group.RaiseEvent(newEventArgs);

                            MouseWheelEventArgs wheelEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                            wheelEvent.RoutedEvent = UIElement.MouseWheelEvent;
                            item_.Group.RaiseEvent(wheelEvent);
                        }

                        // For a rule in a nested group the same pair of events is raised again on
                        // the parent, so both the group and its parent each receive a mouse-down
                        // and a wheel event.
                        if (item_.Group != null && item_.Group.ParentGroup != null)
                        {
                            MouseButtonEventArgs newEventArgs = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Right);
                            newEventArgs.RoutedEvent = UIElement.MouseDownEvent;
                            item_.Group.ParentGroup.RaiseEvent(newEventArgs);

                            MouseWheelEventArgs wheelEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                            wheelEvent.RoutedEvent = UIElement.MouseWheelEvent;
                            item_.Group.ParentGroup.RaiseEvent(wheelEvent);
                        }
                    }
                }
            }
            /// <summary>
            /// Passes this item, not the button, to subscribers; with no subscriber nothing
            /// happens.
            /// </summary>
            private void BtnDelete_Click(object sender, RoutedEventArgs e)
            {
                DeleteClicked?.Invoke(this);
            }
            /// <summary>
            /// Write-only here; the value is only passed to the editor.
            /// </summary>
            public int RulePosition
            {
                set
                {
                    itemContent.RulePosition = value;
                }
            }

            /// <summary>
            /// Field, operator and type live only in the editor, so reading them returns whatever
            /// the user last selected there.
            /// </summary>
            public FilterRule.RuleFields RuleField
            {
                get
                {
                    return itemContent.RuleField;
                }
                set
                {
                    itemContent.RuleField = value;
                }
            }

            public FilterRule.RuleOperators RuleOperator
            {
                get
                {
                    return itemContent.RuleOperator;
                }
                set
                {
                    itemContent.RuleOperator = value;
                }
            }

            public FilterRule.RuleTypes RuleType
            {
                get
                {
                    return itemContent.RuleType;
                }
                set
                {
                    itemContent.RuleType = value;
                }

            }

        }
        /// <summary>
        /// The language counterpart of RulesListItem, with the same delete, group and wheel
        /// handling around a LanguageRule editor.
        /// </summary>
        public class LanguageRuleItem : System.Windows.Controls.ListBoxItem, IRuleItem
        {
            public event MWPEventDelegates.NoArgEventDelegate DeleteClicked;
            private LanguageRule itemContent = new LanguageRule();
            private FilterGroup group;
            public FilterGroup Group
            {
                get
                {
                    return group;
                }
                set
                {
                    group = value;
                }
            }
            public string GroupOperator
            {
                get
                {
                    return itemContent.GroupOperator;
                }
                set
                {
                    itemContent.GroupOperator = value;
                }
            }

            /// <summary>
            /// Same wiring order as RulesListItem: content first, then the delete click and the
            /// Preview wheel handler, then stretch and the optional style.
            /// </summary>
            public LanguageRuleItem()
            {
                this.Content = itemContent;

                this.itemContent.BtnDelete.Click += BtnDelete_Click;
                this.PreviewMouseWheel += new MouseWheelEventHandler(Rule_PreviewMouseWheel);

                this.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                if (App.MWPMainWindow != null) // We're in the main window.
                {
                    this.Style = this.FindResource("ListBoxItemSubSettings4") as Style;
                }
            }



            void Rule_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
            {
                if (sender is LanguageRuleItem)
                {
                    MailWasherPro.FilterSettings.LanguageRuleItem item_ = (LanguageRuleItem)sender;
                    if (item_ != null)
                    {
                        // Unlike RulesListItem, the try sits inside the null check, and only the
                        // language and operator drop-downs are checked.
                        LanguageRule inlineManage = item_.itemContent;

                        if (inlineManage != null)
                        {
                            try
                            {
                                if (inlineManage.CmbBxLanguage.IsDropDownOpen || inlineManage.CmbBxRuleOperator.IsDropDownOpen)
                                {
                                    return;
                                }
                            }
                            catch
                            {
                                // Ignore
                            }
                        }

                        // From here the forwarding matches RulesListItem: handled, then a right
                        // mouse-down and a wheel event on the group and then on its parent.
                        e.Handled = true;

                        if (item_.Group != null)
                        {
                            MouseButtonEventArgs newEventArgs = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Right);
                            newEventArgs.RoutedEvent = UIElement.MouseDownEvent;
                            item_.Group.RaiseEvent(newEventArgs);

                            MouseWheelEventArgs wheelEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                            wheelEvent.RoutedEvent = UIElement.MouseWheelEvent;
                            item_.Group.RaiseEvent(wheelEvent);
                        }

                        if (item_.Group != null && item_.Group.ParentGroup != null)
                        {
                            MouseButtonEventArgs newEventArgs = new MouseButtonEventArgs(e.MouseDevice, e.Timestamp, MouseButton.Right);
                            newEventArgs.RoutedEvent = UIElement.MouseDownEvent;
                            item_.Group.ParentGroup.RaiseEvent(newEventArgs);

                            MouseWheelEventArgs wheelEvent = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta);
                            wheelEvent.RoutedEvent = UIElement.MouseWheelEvent;
                            item_.Group.ParentGroup.RaiseEvent(wheelEvent);
                        }
                    }
                }
            }
            private void BtnDelete_Click(object sender, RoutedEventArgs e)
            {
                DeleteClicked?.Invoke(this);
            }
            /// <summary>
            /// Write-only; stored only in the LanguageRule editor.
            /// </summary>
            public int RulePosition
            {
                set
                {
                    itemContent.RulePosition = value;
                }
            }

            /// <summary>
            /// The language rule's value is held by the editor; this property only reads and writes
            /// it there.
            /// </summary>
            public string LanguageExpression
            {
                get
                {
                    return itemContent.LanguageExpression;
                }
                set
                {
                    itemContent.LanguageExpression = value;
                }
            }

            /// <summary>
            /// Fixed to Language with no setter, so callers cannot change this item's rule type.
            /// </summary>
            public FilterRule.RuleTypes RuleType => FilterRule.RuleTypes.Language;
        }
        public partial class CharSetRuleItem : System.Windows.Controls.ListBoxItem, IRuleItem
        {
            public event MWPEventDelegates.NoArgEventDelegate DeleteClicked;
            /// <summary>
            /// Created at field initialisation so the constructor can set it as Content and wire
            /// its delete button right away.
            /// </summary>
            private CharSetRule itemContent = new CharSetRule();
            private FilterGroup group;
            public FilterGroup Group
            {
                get
                {
                    return group;
                }
                set
                {
                    group = value;
                }
            }
            public string GroupOperator
            {
                get
                {
                    return itemContent.GroupOperator;
                }
                set
                {
                    itemContent.GroupOperator = value;
                }
            }

            /// <summary>
            /// Same wiring order as the other two items, around a CharSetRule editor.
            /// </summary>
            public CharSetRuleItem()
            {
                this.Content = itemContent;

                this.itemContent.BtnDelete.Click += BtnDelete_Click;
                this.PreviewMouseWheel += new MouseWheelEventHandler(Rule_PreviewMouseWheel);

                this.HorizontalContentAlignment = HorizontalAlignment.Stretch;
                if (App.MWPMainWindow != null) // We're in the main window.
                {
                    this.Style = this.FindResource("ListBoxItemSubSettings4") as Style;
                }
            }
        }
    }
}
