/*
 * Hosts the mail grid, the mail preview pane and the spam tool sidebar inside one user control,
 * and moves them between grid rows and columns so the preview can sit below the grid, beside it,
 * or be taken out of the layout. Action buttons in the preview's header info raise events that are
 * turned into changes on the selected grid row (classification, delete, bounce) or passed on
 * through this control's own events. Switching between layouts keeps the last preview row height,
 * column width and margin in the Tag properties of those layout elements, and brings them back
 * when the layout is selected again. A collapsed-group path set, three thread-pool timers and a
 * dispatcher timer are shared state across these members. DragAdorner draws a drag image over an
 * element, and when its opacity is below 1 it renders the image again into a new bitmap.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Automation.Peers;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Threading;
using System.Data;
using Xceed.Wpf.DataGrid;
using Xceed.Wpf.DataGrid.Converters;
using Xceed.Wpf.DataGrid.Automation;
using System.ComponentModel;

using MailWasherPro.Data;
using MailWasherPro;
using EmailTableRow = MailWasherPro.Data.EmailDataSet.EmailTableRow;

namespace MailWasherPro
{
	public partial class MailGridAndPreview : UserControl
	{
		#region Security Declarations

		#endregion

		#region Controls
		#endregion

		#region Fields
		/// <summary>
		/// Starting value of previewRowRatio, the share between grid and preview in the horizontal
		/// layout.
		/// </summary>
		private const double DefaultPreviewPaneRatio = 0.62;
		/// <summary>
		/// Measured size of the preview after a layout switch: the preview row's ActualHeight in
		/// horizontal layout, the preview column's ActualWidth in vertical layout. It is only
		/// overwritten when that measurement is above zero.
		/// </summary>
		private double previewRowSize;
		private double visibleColumnWidth;
		private EmailDataSet.EmailTableDataTable table;
		private ContextMenu dataGridContextMenu;
		private GroupByControl groupBar;
		private Dictionary<string, Rectangle> columnSortIcons;
		private bool multiSelected;
		private bool hasSizeChanged;
		private bool hasLoaded;
		private Point dragStartPoint;
		private DragAdorner _adorner;
		private AdornerLayer _layer;
		private ColumnManagerRow columnManagerRow;
		private FrameworkElement _dragScope;
		private bool groupBarVisible;
		private bool columnHeaderVisible;
		private const int FBLCollapsedColumnMin = 52;
		private const int FBLExpandedColumnMin = 225;
		private const int FBLDetailedColumnMin = 450;
		private const int GridScrollAnimationDuration = 750;
		private const int GridRowFadeDuration = 300;
		private DateTime lastSelection;
		private bool isProcessingMultiSelect;
		private double? newWidth;
		private EmailTableRow viewingRow;
		private System.Threading.Timer readTimer;
		private EmailTableRow selectedRow;
		private ScrollViewer svDatagrid;
		private bool stopMultiSelect;
		private const double MinRowHeight = 21d;
		private TextBox txtBxSearchFrom;
		private TextBox txtBxSearchSubject;
		private DataGridCollectionViewBase dataGridSource;
		private string dataViewSortString;
		private PreviewLayoutTypes previousLayout;
		private PreviewLayoutTypes currentLayout;
		private GridTheme currentTheme;
		private SidbarPosition currentSidebarPosition;
		private bool suspendSelectionChanged;
		private System.Threading.Timer scrollToPreviousTimer;
		private bool sidebarDragging;
		private bool usingMiniSidebarTab;
		/// <summary>
		/// Negative top margin used while the sidebar shows its mini tab. Only the top edge
		/// changes; left, right and bottom come from the margin for the sidebar's current side.
		/// </summary>
		private const double sidebarMiniTopMargin = -27d;
		private string groupByText;
		private string removeGroupText;
		private string sortByText;
		private bool preserveAddXML;
		private System.Threading.Timer toolTipTimer;
		private CheckBox chkBxToggleDeleteHeader;
		private CheckBox chkBxToggleReadHeader;
		public SortDescriptionCollection InboxDGBeforeClearCollection;
		private bool UseDeleteIcon;
		private System.Windows.Threading.DispatcherTimer statusPopupTimer;
		private const int StatusPopupInterval = 5000;
		private const int StatusPopupMouseLeaveInterval = 1000;
		private bool _dragHasLeftScope;
		private bool hasRefreshed = true;
		/// <summary>
		/// Created signalled, so any wait on it passes straight through until something calls
		/// Reset.
		/// </summary>
		private ManualResetEvent allowMultiSelectEvent = new ManualResetEvent(true);
		private bool useManualSortColumns = true;
		private bool usePreviewPopup = true;
		private double scrollVerticalOffset = -1d;
		private bool canMarkRead = true;
		private int CurrentDataRowIndex = -1;
		private List<TextBlock> headerTextblocks = new List<TextBlock>();
		/// <summary>
		/// Compares keys with OrdinalIgnoreCase, so paths that differ only in letter case count as
		/// one entry. The field is readonly, so the property setter refills this same instance
		/// rather than swapping it.
		/// </summary>
		private readonly HashSet<string> _savedCollapsedGroupPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
		private HashSet<string> disallowedGroups = new HashSet<string>() { "Size" };
		#endregion

		#region Events
		public event SpamToolSideBar.DisplaySpamToolDelegate DisplaySpamToolEvent;
		public event MWPEventDelegates.NoArgEventDelegate PreviewClosed;
		public event MWPEventDelegates.NoArgEventDelegate SpecialColumnSorted;
		public event MWPEventDelegates.AccountEventDelegate IncompleteSettings;
		public event MWPEventDelegates.BooleanEventDelegate AddRemoveFriend;
		public event MWPEventDelegates.BooleanEventDelegate AddRemoveBlacklist;
		public event MWPEventDelegates.NoArgEventDelegate SidebarLeftSizeChanged;
		public event MWPEventDelegates.NoArgEventDelegate RequireDeleteCountUpdate;
		public event MWPEventDelegates.NoArgEventDelegate BounceChanged;
		#endregion

		/// <summary>
		/// The setter clears the set and copies the given paths into it, leaving out null and empty
		/// strings. A null value just leaves the set empty. Example: assigning {"Inbox", "INBOX",
		/// ""} leaves a single entry because of the case-insensitive comparer.
		/// </summary>
		public HashSet<string> SavedCollapsedGroupPaths
		{
			get { return _savedCollapsedGroupPaths; }
			set
			{
				_savedCollapsedGroupPaths.Clear();
				if (value != null)
				{
					foreach (string path in value)
					{
						if (!string.IsNullOrEmpty(path))
							_savedCollapsedGroupPaths.Add(path);
					}
				}
			}
		}

		#region Constructor
		public MailGridAndPreview()
		{
			// Must run first: every later line uses elements it creates, such as dataGrid,
			// MWPMailPreview and LayoutRoot.
			this.InitializeComponent();
			this.dragStartPoint = new Point();
			this.dataGridContextMenu = new ContextMenu();
			// FindResource throws if the key cannot be found. The "as" cast only guards against a
			// resource of the wrong type.
			this.dataGridContextMenu.Style = FindResource("ContextMenuStyle1") as Style;
			this.groupBarVisible = false;
			this.columnHeaderVisible = true;
			this.multiSelected = false;
			this.columnSortIcons = new Dictionary<string, Rectangle>();
			// The Timer(TimerCallback) constructor leaves the timer stopped until Change is
			// called. The same holds for scrollToPreviousTimer and toolTipTimer below, and their
			// callbacks run on thread-pool threads.
			this.readTimer = new System.Threading.Timer(new TimerCallback(this.ReadTimerHandler));
			this.dataGrid.SelectionException += new MWPEventDelegates.NoArgEventDelegate(dataGrid_SelectionException);
			this.dataGrid.GroupCollapsed += (sender, e) => HandleGroupCollapsed(e);
			this.dataGrid.GroupExpanded += (sender, e) => HandleGroupExpanded(e);
			this.MWPMailPreview.NextEmailRequest += new MWPEventDelegates.NoArgEventDelegate(MWPMailPreview_NextEmailRequest);
			this.MWPMailPreview.PreviousEmailRequest += new MWPEventDelegates.NoArgEventDelegate(MWPMailPreview_PreviousEmailRequest);
			// The header with the action buttons sits inside the preview.
			this.MWPMailPreview.MWPEmailHeaderInfo.ClassificationRequest += EmailHeaderInfo_ClassificationRequest;
			this.MWPMailPreview.MWPEmailHeaderInfo.AddRemoveFriend += EmailHeaderInfo_AddRemoveFriend;
			this.MWPMailPreview.MWPEmailHeaderInfo.AddRemoveBlacklist += EmailHeaderInfo_AddRemoveBlacklist;
			this.MWPMailPreview.MWPEmailHeaderInfo.DeleteRequest += EmailHeaderInfo_DeleteRequest;
			this.MWPMailPreview.MWPEmailHeaderInfo.IncompleteSettings += EmailHeaderInfo_IncompleteSettings;
			// The control starts with no preview column, so the vertical splitters are placed in
			// column 1, next to the grid column. SetLayoutVertical inserts the column again when
			// it is needed.
			this.LayoutRoot.ColumnDefinitions.Remove(this.ClmDefPreview);
			Grid.SetColumn(this.GrdSpltrVertGrid, 1);
			Grid.SetColumn(this.GrdSpltrVertPreview, 1);
			this.scrollToPreviousTimer = new System.Threading.Timer(new TimerCallback(this.ScrollToPreviousTimeoutHandler));
			this.toolTipTimer = new System.Threading.Timer(new TimerCallback(ToolTipTimerCallback));
			// Unlike the threading timers, a DispatcherTimer raises Tick on the UI thread. Its
			// interval is 5000 ms, but it only ticks after Start is called.
			this.statusPopupTimer = new System.Windows.Threading.DispatcherTimer();
			this.statusPopupTimer.Interval = TimeSpan.FromMilliseconds(StatusPopupInterval);
			this.statusPopupTimer.Tick += new System.EventHandler(StatusPopupTimer_Tick);
		}

		/// <summary>
		/// Picks the delete-cell template from GrdMailGrid's resources. The dictionary indexer
		/// returns null for a missing key, and in that case the DeleteFlag column keeps its current
		/// template. The header checkbox is only restyled if it already exists. RefreshGrid then
		/// redraws the rows with the new look.
		/// </summary>
		public void SetDeleteStyle(bool useIcon)
		{
			this.UseDeleteIcon = useIcon;

			var deleteTemplate = useIcon
				? GrdMailGrid.Resources["IconDeleteTemplate"] as DataTemplate
				: GrdMailGrid.Resources["DefaultDeleteTemplate"] as DataTemplate;

			var deleteColumn = dataGrid.Columns["DeleteFlag"];
			if (deleteColumn != null && deleteTemplate != null)
			{
				deleteColumn.CellContentTemplate = deleteTemplate;
			}

			if (chkBxToggleDeleteHeader != null)
			{
				// FindResource is used here, unlike the indexer above, so a missing style key
				// throws instead of being skipped.
				var deleteHeaderStyle = useIcon
					? FindResource("CheckBoxDeleteDarkHeader") as Style
					: FindResource("CheckBoxStyle") as Style;
				if (deleteHeaderStyle != null)
				{
					chkBxToggleDeleteHeader.Style = deleteHeaderStyle;
				}
			}

			RefreshGrid();
		}
		#endregion

		#region Svc/Mws Classification
		/// <summary>
		/// The comparison is ordinal and case-sensitive: only "Spam" and "Good" change the
		/// selection. Any other string, "spam" included, just refreshes the header.
		/// </summary>
		private void EmailHeaderInfo_ClassificationRequest(object sender, string str)
		{
			if (string.Equals("Spam", str, StringComparison.Ordinal))
				MarkSelectedAsSpam();
			else if (string.Equals("Good", str, StringComparison.Ordinal))
				MarkSelectedAsGood(null);

			MWPMailPreview.RefreshHeader();
		}
		#endregion

		#region MailPreview RequestedEvents
		/// <summary>
		/// Forwards the header's sender and flag unchanged, so listeners receive the header control
		/// as sender, not this control.
		/// </summary>
		private void EmailHeaderInfo_AddRemoveBlacklist(object sender, bool flag)
		{
			if (AddRemoveBlacklist != null)
				AddRemoveBlacklist(sender, flag);
		}

		private void EmailHeaderInfo_AddRemoveFriend(object sender, bool flag)
		{
			if (AddRemoveFriend != null)
				AddRemoveFriend(sender, flag);
		}

		/// <summary>
		/// Applies the bounce flag to the selected messages first, then refreshes the header so it
		/// shows the new state.
		/// </summary>
		private void EmailHeaderInfo_BounceRequest(object sender, bool flag)
		{
			BounceSelected(flag);
			MWPMailPreview.RefreshHeader();
		}

		/// <summary>
		/// SetSelectedDelete runs before RefreshHeader so the header reads the updated delete
		/// state.
		/// </summary>
		private void EmailHeaderInfo_DeleteRequest(object sender, bool flag)
		{
			SetSelectedDelete(flag);
			MWPMailPreview.RefreshHeader();
		}

        public bool IsPreviewSplashVisible
        {
			// Reports whether the splash is shown, judged only by the splash viewer's own
			// Visibility.
			get { return ScrlVwrPreviewSplash.Visibility == Visibility.Visible; }
			set
			{
				// make preview splash Visible or Collapsed
				ScrlVwrPreviewSplash.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
				// Changes to the splitter and web views are skipped while App.MWPMainWindow is
				// null, so before that point only the splash visibility changes.
				if (App.MWPMainWindow != null)
				{
					// when starting main preview pane is Visible (at least it was), so preview splash screen would overlay it, making it..
					// seem not visible, but the other controls behind splash (scrollbars, niotification etc) would be there; so when..
					// Closing Splash make main preview Visibility go Collapsed to remove it from UI along with it's background etc
					// change background of Preview splitter:- when showing splash screen & grid-preview splitter, no background so we..
					// are not able to see a dividing line between Grid & splash screen, so set background of splitter to Trasparent..
					// and when preview is Visible again then set background to color specified in resource; Note:- earlier original code..
					// had two seperate grid splitters, and when splash screen was to be shown then that second splitter was Collapsed..
					// and Grid Splitter for grid & preview WITH background would be visible, but now with new single grid splitter for..
					// both of above (and two copies of same xaml in code) it became easier to change background of that one visible splitter
					if (value)
					{
						GrdSpltrPreview.Background = Brushes.Transparent;
						// these two, webView & webView are for older embedded browser; these are needed to be collapsed sometimes specially when preview
						// is not shown & is closed directly; but still web broswer pane is still visible in old preview (except vertical layout) where even
						// though clean up of embedded broswer does not leave enough for it to be closed & remove, sometimes its still visibble
						if (MWPMailPreview.webView != null)
							MWPMailPreview.webView.Visibility = Visibility.Collapsed;
						if (MWPMailPreview.webViewWI != null)
							MWPMailPreview.webViewWI.Visibility = Visibility.Collapsed;
					}
					else
						GrdSpltrPreview.Background = FindResource("MainTabControlBackground") as SolidColorBrush;	// original (old Preview) background
				}
            }
        }

        public bool IsBounceVisible { set { this.MWPMailPreview.IsBounceVisible = value; } }
		public bool ShowEmailHeader { get { return MWPMailPreview.ShowEmailHeader; } set { this.MWPMailPreview.ShowEmailHeader = value; } }
		public bool ShowActionButtons { get { return MWPMailPreview.ShowActionButtons; } set { this.MWPMailPreview.ShowActionButtons = value; } }
		public bool IsEvaluationPreviewVisible { get { return MWPMailPreview.ShowEvaluationPreview; } set { this.MWPMailPreview.ShowEvaluationPreview = value; } }
		#endregion

		#region ToolTip
		private static string actionedToolTipText = null;

		private const int ToolTipCheckTime = 1000;

		/// <summary>
		/// Called on a thread-pool thread. The popup belongs to the UI thread, so CloseToolTip is
		/// passed to MWPXThreadUtils.XThreadNoArgsInvoke instead of being called directly.
		/// </summary>
		private void ToolTipTimerCallback(object state)
		{
			MWPXThreadUtils.XThreadNoArgsInvoke(new MWPEventDelegates.XThreadNoArgsDelegate(CloseToolTip));
		}

		/// <summary>
		/// While the pointer is still over the placement target, the timer is set again as a
		/// one-shot of 1000 ms (period Infinite), so the check repeats every second. The popup
		/// closes at the first check that finds the pointer gone, or when there is no target.
		/// </summary>
		private void CloseToolTip()
		{
			if (PopupToolTip.IsOpen)
			{
				UIElement placeTarget = PopupToolTip.PlacementTarget;
				if (placeTarget != null && placeTarget.IsMouseOver)
					toolTipTimer.Change(ToolTipCheckTime, System.Threading.Timeout.Infinite);
				else
					PopupToolTip.IsOpen = false;
			}

		}

		#endregion

		private void EmailHeaderInfo_IncompleteSettings(object sender, EmailAccount account)
		{
			if (IncompleteSettings != null)
				IncompleteSettings(sender, account);
		}

		#region Properties
		public bool PreserveAddXML { set { this.preserveAddXML = value; } }
		public bool CanMarkRead { set { this.canMarkRead = value; } }

		public MailPreview.PreviewTab SelectedPreviewTab { get { return MWPMailPreview.SelectedTab; } set { MWPMailPreview.SelectedTab = value; } }

		/// <summary>
		/// Does nothing when the value is unchanged. Otherwise it sets the sidebar's mini tab and
		/// its margin. Example: a side margin of (L, T, R, B) becomes (L, -27, R, B) with the mini
		/// tab, and goes back to (L, T, R, B) without it.
		/// </summary>
		public bool UseMiniSidebarTab
		{ get { return this.usingMiniSidebarTab; }
			set
			{
				if (value != this.usingMiniSidebarTab)
				{
					MWPSpamToolSidebar.UseMiniTab = value;
					Thickness margin = (currentSidebarPosition == SidbarPosition.Left) ? MailGridAndPreview.sidebarLeftMargin : MailGridAndPreview.sidebarRightMargin;
					if (value)
					{
						MWPSpamToolSidebar.Margin = new Thickness(margin.Left, sidebarMiniTopMargin, margin.Right, margin.Bottom);
						this.usingMiniSidebarTab = true;
					}
					else
					{
						MWPSpamToolSidebar.Margin = margin;
						usingMiniSidebarTab = false;
					}
				}
			}
		}

		public bool IsGroupInitiallyExpanded { set { this.datagridGroupConfig.InitiallyExpanded = value; } }
		#endregion

		#region Sidebar
		private void MWPSpamToolSidebar_SidebarStateChanging(object sender)
		{
			// The sidebar column's current width decides the chrome: at zero width the margins and
			// border are removed, otherwise a one-unit border is drawn.
			double width = this.ClmDefSidebar.ActualWidth;
			if (width == 0)
			{
				this.MWPSpamToolSidebar.LayoutRoot.Margin = new Thickness(0, 0, 0, 0);
				this.MWPSpamToolSidebar.sidebarBorder.BorderThickness = new Thickness(0, 0, 0, 0);
			}
			else
			{
				this.MWPSpamToolSidebar.sidebarBorder.BorderThickness = new Thickness(1, 1, 1, 1);
			}

			// Only widths above 265 are recorded while expanded, so expandedSidebarWidth never
			// drops below its starting 265. Example: expanded at 300 stores 300; expanded at 200
			// keeps the earlier value.
			const double SidebarThreshold = 265.0;
			if ((this.MWPSpamToolSidebar.ClassificationInfoState == SpamToolSideBar.InfoState.Expanded) && (width > SidebarThreshold))
				this.expandedSidebarWidth = width;
		}

		private void MWPSpamToolSidebar_SidebarStateChanged(object sender)
		{
			// No resizing while the sidebar is being dragged, so the column width is not reset
			// under the user's drag.
			if (!this.sidebarDragging)
			{
				AdjustSidebarColumn();
			}
		}

		/// <summary>
		/// Hidden and Sidebar both go back to the reset width. Expanded restores the last width
		/// recorded by SidebarStateChanging. Any other state leaves the column as it is.
		/// </summary>
		private void AdjustSidebarColumn()
		{
			switch (this.MWPSpamToolSidebar.ClassificationInfoState)
			{
				default:
					break;
				case SpamToolSideBar.InfoState.Hidden:
					ResetSidebarColumnWidth();
					break;
				case SpamToolSideBar.InfoState.Sidebar:
					ResetSidebarColumnWidth();
					break;
				case SpamToolSideBar.InfoState.Expanded:
					SetSidebarWidth(this.expandedSidebarWidth);
					break;
			}
		}
		#endregion

		#region Collapse Load Content Pane
		bool canLoadPreview = true;

		/// <summary>
		/// Write-only and acts only on a change. Turning loading off shifts the loading overlay
		/// down by the preview header's height; this setter does not show the overlay itself.
		/// Turning loading on hides the overlay if it is visible and reloads the preview content.
		/// </summary>
		public bool CanLoadPreview
		{
			set
			{
				if (value != this.canLoadPreview)
				{
					canLoadPreview = value;
					this.MWPMailPreview.CanLoadContent = value;
					if (value)
					{
						if (GrdPreviewLoading.Visibility == Visibility.Visible)
						{
							GrdPreviewLoading.Visibility = Visibility.Collapsed;
							this.MWPMailPreview.RefreshContent(false);	// refresh content as scrollbar theme lost for embedded broswer
						}
					}
					else
						GrdPreviewLoading.Margin = new Thickness(0, MWPMailPreview.HeaderInfoHeight, 0, 0);
				}
			}
		}
		#endregion

		#region Theme
		/// <summary>
		/// Acts only when the theme changes. Both known themes copy the main window's font, so
		/// App.MWPMainWindow must be set at that point. Any other value only updates the layout and
		/// reloads the scrollbar theme.
		/// </summary>
		public GridTheme Theme
		{
			set
			{
				if (value != currentTheme)
				{
					currentTheme = value;
					switch (value)
					{
						case GridTheme.Theme3D:
						{
							FontFamily = App.MWPMainWindow.FontFamily;
							break;
						}
						case GridTheme.ThemeFlat:
						{
							FontFamily = App.MWPMainWindow.FontFamily;

							break;
						}
					}
					this.dataGrid.UpdateLayout();
					ReloadScrollbarTheme();	// required due to grid loading, fix scrollbar invalidations
				}
			}
		}
		#endregion

		#region Internal Methods
		/// <summary>
		/// Null or empty classifications are ignored. The selected item is cast with a plain cast,
		/// not "as", so a selection that is not a DataRowView throws here.
		/// </summary>
		public void SetSelectedMessageClassification(string classification)
		{
			if (!string.IsNullOrEmpty(classification))
			{
				if (this.dataGrid.SelectedItem != null)
				{
					EmailTableRow row = ((DataRowView)this.dataGrid.SelectedItem).Row as EmailTableRow;
					
					// Detached and deleted rows are skipped, because reading or writing a deleted
					// DataRow's fields throws.
					if (row != null)
						if (row.RowState != DataRowState.Detached && row.RowState != DataRowState.Deleted)
							SetRowSpamFlag(row, classification);
				}
			}
		}

		public bool IsPreviewHeaderExpanded { get; set; }

		/// <summary>
		/// Returns null when nothing is selected, when the selection is not a DataRowView, or when
		/// its row is not an EmailTableRow.
		/// </summary>
		public EmailTableRow GetSelectedRow()
		{
			EmailTableRow row = null;

			DataRowView rowView = dataGrid.SelectedItem as DataRowView;
			if (rowView != null)
				row = rowView.Row as EmailTableRow;

			return row;
		}

		/// <summary>
		/// Sets the classification and, unless UserDelete is set, derives DeleteFlag from it and
		/// raises RequireDeleteCountUpdate. When UserDelete is set, DeleteFlag stays as it is and
		/// no count event is raised. The row is always marked UserActioned afterwards.
		/// </summary>
		private void SetRowSpamFlag(EmailTableRow row, string spamFlag)
		{
			row.SpamFlag = spamFlag;
			if (!row.UserDelete)
			{
				// The match is ordinal and case-sensitive. Example: "Spam" sets DeleteFlag to
				// true. "Good" clears it unless IMAPDeleted is true, in which case DeleteFlag
				// keeps its value.
				if (string.Equals(row.SpamFlag, "Spam"))
					row.DeleteFlag = true;
				else if (!row.IMAPDeleted)
					row.DeleteFlag = false;

				if (RequireDeleteCountUpdate != null)
					RequireDeleteCountUpdate(this);
			}

			if (!row.UserActioned)
				row.UserActioned = true;

            this.MWPMailPreview.RefreshHeader();
		}
		#endregion

		#region PreviewNavigation
		void MWPMailPreview_NextEmailRequest(object sender)
		{
			this.MoveToNextMessage();
		}

		void MWPMailPreview_PreviousEmailRequest(object sender)
		{
			this.MoveToPreviousMessage();
		}

		/// <summary>
		/// Steps forward only while a later item exists. With no selection (index -1) and some
		/// rows, -1 &lt; Count-1, so the first row is selected. With an empty grid, -1 &lt; -1 is
		/// false and nothing happens.
		/// </summary>
		public void MoveToNextMessage()
		{
			if (dataGrid.SelectedIndex < dataGrid.Items.Count - 1)
			{
				dataGrid.SelectedIndex++;
				dataGrid.BringItemIntoView(dataGrid.SelectedItem);
			}
		}

		public void MoveToPreviousMessage()
		{
			// At index 0, or with no selection at all (-1), there is nothing earlier to move to,
			// so this does nothing.
			if (dataGrid.SelectedIndex > 0)
			{
				dataGrid.SelectedIndex--;
				dataGrid.BringItemIntoView(dataGrid.SelectedItem);
			}
		}
		#endregion

		#region PreviewLayouts
		private double previewRowRatio = DefaultPreviewPaneRatio;	// horizontal layout - ratio for grid & preview
		/// <summary>
		/// Starting width for the expanded sidebar, equal to the 265 threshold that
		/// SidebarStateChanging uses.
		/// </summary>
		private double expandedSidebarWidth = 265d;

		/// <summary>
		/// Moves the preview under the grid. It restores the row height that SetLayoutVertical or
		/// SetLayoutPopup kept in RowDefPreviewPane.Tag, or uses one star if none was kept. It also
		/// saves the current preview column width into ClmDefPreview.Tag before setting the column
		/// to Auto.
		/// </summary>
		private void SetLayoutHorizontal()
		{
			GrdSpltrPreview2.Visibility = Visibility.Collapsed;
			GrdSpltrPreview.Visibility = Visibility.Visible;
			GrdSpltrVertPreview.Visibility = Visibility.Collapsed;
			GrdPreview.Visibility = Visibility.Visible;
			LayoutRoot.ColumnDefinitions.Remove(this.ClmDefPreview);
			GrdSpltrVertGrid.Visibility = Visibility.Collapsed;
			// The preview row is inserted at index 2 only when it is missing, so calling this
			// twice does not add it twice. Insert throws if fewer than two row definitions exist.
			if (!LayoutRoot.RowDefinitions.Contains(this.RowDefPreviewPane))
				LayoutRoot.RowDefinitions.Insert(2, this.RowDefPreviewPane);
			Grid.SetRow(this.GrdSpltrPreview, 2);
			Grid.SetRow(this.GrdPreview, 2);
			Grid.SetColumn(this.GrdPreview, 0);
			// GrdPreview.Tag holds the margin saved by SetLayoutVertical before it applied its own
			// 5-unit side margins.
			if (GrdPreview.Tag != null)
				GrdPreview.Margin = (Thickness)GrdPreview.Tag;

			GridLength previewRowLength = ((RowDefPreviewPane.Tag != null) ? (GridLength)RowDefPreviewPane.Tag : new GridLength(1, GridUnitType.Star));
			RowDefPreviewPane.SetValue(RowDefinition.HeightProperty, previewRowLength);

			previewRowLength  = ClmDefPreview.Width;
			// Auto sizes are never stored, so a later restore never brings Auto back as a saved
			// size.
			if (!previewRowLength.IsAuto)
				ClmDefPreview.Tag = previewRowLength;
			ClmDefPreview.SetValue(ColumnDefinition.WidthProperty, new GridLength(1, GridUnitType.Auto));

			this.dataGrid.BorderThickness = new Thickness(1, 1, 1, 0);
			MWPMailPreview.borderMailPreview.BorderThickness = new Thickness(1, 1, 1, 1);

			// Forces a layout pass so ActualHeight reflects the new row before it is read.
			this.UpdateLayout();
			if (this.RowDefPreviewPane.ActualHeight > 0)
				previewRowSize = this.RowDefPreviewPane.ActualHeight;

			usePreviewPopup = true;
			LayoutRoot.Margin = new Thickness(0, 0, 5, 0);
		}

		/// <summary>
		/// Moves the preview into its own column beside the grid. Its position depends on the
		/// sidebar side: with the sidebar on the left the preview takes column 1 and the vertical
		/// splitters column 2; otherwise the preview takes column 2 and the splitters column 0,
		/// aligned right.
		/// </summary>
		private void SetLayoutVertical()
		{
			GrdSpltrPreview2.Visibility = Visibility.Visible;
			GrdSpltrPreview.Visibility = Visibility.Collapsed;
			GrdSpltrVertPreview.Visibility = Visibility.Collapsed;
			GrdPreview.Visibility = Visibility.Visible;
			Grid.SetRow(this.GrdPreview, 1);

			RowDefPreviewPane.MinHeight = 0;		// changed to remove warning in debug output
			this.RowDefGrid.MinHeight = 0;

			// The preview column is inserted at index 1 only when it is missing, which keeps
			// repeated calls from adding it twice.
			if (!LayoutRoot.ColumnDefinitions.Contains(this.ClmDefPreview))
				LayoutRoot.ColumnDefinitions.Insert(1, this.ClmDefPreview);

			if (currentSidebarPosition == SidbarPosition.Left)
			{
				Grid.SetColumn(this.GrdSpltrPreview2, 1);
				Grid.SetColumn(this.GrdPreview, 1);
				Grid.SetColumn(this.GrdSpltrVertGrid, 2);
				this.GrdSpltrVertGrid.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
				Grid.SetColumn(this.GrdSpltrVertPreview, 2);
				this.GrdSpltrVertPreview.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			}
			else
			{
				Grid.SetColumn(this.GrdSpltrPreview2, 2);
				Grid.SetColumn(this.GrdPreview, 2);
				Grid.SetColumn(this.GrdSpltrVertGrid, 0);
				this.GrdSpltrVertGrid.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
				Grid.SetColumn(this.GrdSpltrVertPreview, 0);
				this.GrdSpltrVertPreview.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
			}
			GrdSpltrVertGrid.Visibility = Visibility.Collapsed;

			// The original margin is kept only the first time, so switching to vertical again does
			// not overwrite it with the 5-unit margins applied just below.
			if (GrdPreview.Tag == null)
				GrdPreview.Tag = GrdPreview.Margin;
			GrdPreview.Margin = new Thickness(5, 0, 5, 0);

			Grid.SetColumnSpan(this.MWPSearchMailGrid, 2);

			// Saves the horizontal row height for SetLayoutHorizontal and sets the row to Auto.
			// The column width then comes from the earlier saved value, or 1.5 star by default.
			GridLength previewRowLength = RowDefPreviewPane.Height;
			if (!previewRowLength.IsAuto)
				RowDefPreviewPane.Tag = previewRowLength;
			RowDefPreviewPane.SetValue(RowDefinition.HeightProperty, new GridLength(1, GridUnitType.Auto));

			previewRowLength = ((ClmDefPreview.Tag != null) ? (GridLength)ClmDefPreview.Tag : new GridLength(1.5, GridUnitType.Star));
			ClmDefPreview.SetValue(ColumnDefinition.WidthProperty, previewRowLength);

			this.dataGrid.BorderThickness = new Thickness(1, 1, 1, 1);
			MWPMailPreview.borderMailPreview.BorderThickness = new Thickness(0, 0, 1, 1);

			this.UpdateLayout();
			if (this.ClmDefPreview.ActualWidth > 0)
				previewRowSize = this.ClmDefPreview.ActualWidth;
			usePreviewPopup = true;
			LayoutRoot.Margin = new Thickness(0, 0, 0, 0);
		}

		/// <summary>
		/// Uses previousLayout, so the caller must set it before calling. The preview size is saved
		/// into the matching Tag before its row or column is removed, which lets the next
		/// horizontal or vertical switch restore it. When previousLayout is neither Horizontal nor
		/// Vertical, nothing changes.
		/// </summary>
		private void SetLayoutPopup()
		{
			if (previousLayout == PreviewLayoutTypes.Horizontal)
			{
				GridLength previewRowLength = RowDefPreviewPane.Height;
				if (!previewRowLength.IsAuto)
					RowDefPreviewPane.Tag = previewRowLength;
				GrdPreview.Visibility = Visibility.Collapsed;
				LayoutRoot.RowDefinitions.Remove(this.RowDefPreviewPane);
				if (GrdSpltrVertPreview.Visibility == Visibility.Visible)
					GrdSpltrVertPreview.Visibility = Visibility.Collapsed;
				GrdSpltrPreview.Visibility = Visibility.Collapsed;
				usePreviewPopup = true;
			}
			else if (previousLayout == PreviewLayoutTypes.Vertical)
			{
				GridLength previewColumnWidth = ClmDefPreview.Width;
				if (!previewColumnWidth.IsAuto)
					ClmDefPreview.Tag = previewColumnWidth;
				GrdPreview.Visibility = Visibility.Collapsed;
				GrdSpltrPreview2.Visibility = Visibility.Collapsed;
				LayoutRoot.ColumnDefinitions.Remove(this.ClmDefPreview);
				// With the preview column gone, the vertical splitters go back next to the grid:
				// column 1 on the left, or column 0 on the right.
				if (currentSidebarPosition == SidbarPosition.Left)
				{
					Grid.SetColumn(this.GrdSpltrVertGrid, 1);
					this.GrdSpltrVertGrid.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
					Grid.SetColumn(this.GrdSpltrVertPreview, 1);
					this.GrdSpltrVertPreview.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
				}
				else
				{
					Grid.SetColumn(this.GrdSpltrVertGrid, 0);
					this.GrdSpltrVertGrid.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
					Grid.SetColumn(this.GrdSpltrVertPreview, 0);
					this.GrdSpltrVertPreview.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
				}
				usePreviewPopup = true;
			}
		}
		#endregion

		#region SideBarPositions
		/// <summary>
		/// Removing and adding ClmDefSidebar again moves it to the end of the column collection,
		/// which puts the sidebar on the right side of the control.
		/// </summary>
		private void SetSidebarRight()
		{
			LayoutRoot.ColumnDefinitions.Remove(ClmDefSidebar);
			LayoutRoot.ColumnDefinitions.Add(ClmDefSidebar);
			ResetSidebarColumnWidth();

			Grid.SetColumn(this.MWPSpamToolSidebar, 2);
			// The right-hand margin is used, with its top replaced by the mini-tab offset while
			// the mini tab is in use, the same rule UseMiniSidebarTab applies.
			MWPSpamToolSidebar.Margin = (usingMiniSidebarTab) ? new Thickness(					// sidebar on right
				MailGridAndPreview.sidebarRightMargin.Left, MailGridAndPreview.sidebarMiniTopMargin,
				MailGridAndPreview.sidebarRightMargin.Right, MailGridAndPreview.sidebarRightMargin.Bottom) :
				MailGridAndPreview.sidebarRightMargin;
			MWPSpamToolSidebar.TabPosition = SpamToolSideBar.SidebarTabPosition.Right;

			Grid.SetColumn(this.GrdSpltrPreview2, 1);

			// In vertical layout the preview column sits at index 1, so the splitters move past it
			// to column 2. Otherwise they sit at column 1.
			if (currentLayout == PreviewLayoutTypes.Vertical)
			{
				Grid.SetColumn(this.GrdSpltrVertGrid, 2);
				Grid.SetColumn(this.GrdSpltrVertPreview, 2);
			}
			else
			{
				Grid.SetColumn(this.GrdSpltrVertGrid, 1);
				Grid.SetColumn(this.GrdSpltrVertPreview, 1);
			}
			GrdSpltrVertGrid.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
			GrdSpltrVertPreview.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;

			Grid.SetColumn(this.GrdMailGrid, 0);
			Grid.SetColumn(this.MWPSearchMailGrid, 0);
			Grid.SetColumn(this.GrdSpltrPreview, 0);
			// In horizontal layout the preview stays under the grid in column 0. Otherwise it
			// takes the preview column at index 1.
			if (currentLayout == PreviewLayoutTypes.Horizontal)
				Grid.SetColumn(this.GrdPreview, 0);
			else
				Grid.SetColumn(this.GrdPreview, 1);
		}
		#endregion
	}

	public partial class DragAdorner : Adorner
	{
		/// <summary>
		/// The single visual element the adorner measures, arranges and returns as its child.
		/// </summary>
		private UIElement _child;	// Image
		private double _offsetLeft;
		private double _offsetTop;
		/// <summary>
		/// Stays 0 when a constructor without an opacity argument is used, so the image re-render
		/// in ArrangeOverride applies in that case too.
		/// </summary>
		private double _opacity;

		public DragAdorner(UIElement owner, UIElement adornElement) : base(adornElement) 
		{
		}

		public DragAdorner(UIElement owner, UIElement adornElement, double opacity) : base(adornElement) 
		{
			_opacity = opacity;
		}

		public DragAdorner(UIElement owner, Rectangle adornElement) : base(adornElement)
		{
		}

		/// <summary>
		/// Sizes the adorner to the child's desired size, or to zero when there is no child.
		/// </summary>
		protected override Size MeasureOverride(Size constraint)
		{
			if (_child != null)
			{
				_child.Measure(constraint);
				return _child.DesiredSize;
			}
			else
				return new Size(0, 0);
		}

		/// <summary>
		/// Arranges the child to fill finalSize. When the child is an Image and _opacity is below
		/// 1, the image's current look is rendered into a bitmap, drawn into a DrawingVisual at
		/// full opacity, rendered again as Pbgra32, and set as the image's new Source. This happens
		/// on every arrange pass, and the pixel sizes come from ActualWidth and ActualHeight cut
		/// down to whole numbers.
		/// </summary>
		protected override Size ArrangeOverride(Size finalSize)
		{
			if (_child != null)
			{
				_child.Arrange(new Rect(new Point(0, 0), finalSize));
				System.Windows.Controls.Image imgDrag = _child as System.Windows.Controls.Image;
				if ((imgDrag is System.Windows.Controls.Image) && _opacity < 1.0)
				{
					RenderTargetBitmap rtb = new RenderTargetBitmap((int)imgDrag.ActualWidth, (int)imgDrag.ActualHeight, 96d, 96d, PixelFormats.Default);
					rtb.Render(imgDrag);
					
					DrawingVisual dv = new DrawingVisual();
					using (DrawingContext dc = dv.RenderOpen())
					{
						System.Windows.Size s = new System.Windows.Size(rtb.Width, rtb.Height);
						dc.PushOpacity(1);
						dc.DrawImage(rtb, new System.Windows.Rect(0, 0, s.Width, s.Height));
					}
					RenderTargetBitmap tempRTB = new RenderTargetBitmap((int)imgDrag.ActualWidth, (int)imgDrag.ActualHeight, 96, 96, PixelFormats.Pbgra32);
					tempRTB.Render(dv);
					imgDrag.Source = tempRTB;
				}
			}

			return finalSize; 
		}

		/// <summary>
		/// Returns _child for whatever index is asked for, matching the count of one reported
		/// below.
		/// </summary>
		protected override Visual GetVisualChild(int index)
		{
			return _child;
		}

		protected override int VisualChildrenCount
		{
			get { return 1; }
		}

		public UIElement Child
		{
			get { return _child; }
			// A non-null value is registered through AddVisualChild, which makes it part of the
			// adorner's visual tree for rendering and hit testing.
			set
			{
				if (value != null)
					AddVisualChild(value);
				_child = value;
			}
		}

		public double OffsetLeft
		{
			get { return _offsetLeft; }
			set { _offsetLeft = value; }
		}

		public double OffsetTop
		{
			get { return _offsetTop; }
			set { _offsetTop = value; }
		}

		/// <summary>
		/// Stores both offsets in one call. It has the same effect as setting OffsetLeft and
		/// OffsetTop one after the other.
		/// </summary>
		public void SetOffsets(double left, double top)
		{
			_offsetLeft = left;
			_offsetTop = top;
		}
	}
}
