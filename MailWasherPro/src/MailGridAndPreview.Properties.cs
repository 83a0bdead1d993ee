using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Xceed.Wpf.DataGrid;
using Xceed.Wpf.DataGrid.Views;
using Xceed.Wpf.DataGrid.ValidationRules;
using Xceed.Wpf.DataGrid.FilteringUI;
namespace MailWasherPro
{
	/// <summary>
	/// Filtered Data Grid View, Buttons and Preview Pane
	/// </summary>
	public partial class MailGridAndPreview : System.Windows.Controls.UserControl
	{
		/// <summary>
		/// Static, so every instance of the view shares this one brush.
		/// </summary>
		public static SolidColorBrush ClassificationUndeterminedBrush = new SolidColorBrush(Color.FromRgb(0x53, 0x73, 0x9C));
		private static int markasReadDelay = 1000;
		/// <summary>
		/// 250 milliseconds, held as a TimeSpan so it can be compared directly against elapsed
		/// times.
		/// </summary>
		private static TimeSpan minTimeBetweenSelections = new TimeSpan(0, 0, 0, 0, 250);

		#region Dock Properties

		/// <summary>
		/// The negative top margin lifts the sidebar 87 units upward. The 5-unit gap sits on the
		/// sidebar's right edge when it is docked left.
		/// </summary>
		private static Thickness sidebarLeftMargin = new Thickness(0, -87, 5, 0);
		/// <summary>
		/// Mirror of the left margin: the 5-unit gap moves to the sidebar's left edge when it is
		/// docked right.
		/// </summary>
		private static Thickness sidebarRightMargin = new Thickness(5, -87, 0, 0);
		/// <summary>
		/// Enums specifying which side the sidebar is on 
		/// </summary>
		public enum SidbarPosition
		{
			Right,
			Left,
		}

		/// <summary>
		/// The location of the Preview Pane
		/// </summary>
		public enum PreviewLayoutTypes
		{
			Horizontal,
			Vertical,
			Popup,
		}

		/// <summary>
		/// Which email status are all marked as read
		/// </summary>
		public enum HideEmailOptions
		{
			MarkedForDelete,	 // Mark Previously marked for Delete emails as Read
			NotMarkedForDelete,  // Mark Previously NOT Marked for Delete emails as Read
			All					 // Mark All email as Read
		}


		/// <summary>
		/// DataGrid Row and Column separator settings 
		/// </summary>
		public enum GridSeparator
		{
			Row,
			Column,
		}

		/// <summary>
		/// DataGrid Theme
		/// </summary>
		public enum GridTheme
		{
			/// <summary>
			/// Values are fixed at 0 and 1, so casting an int to this enum maps predictably.
			/// </summary>
			Theme3D = 0,
			ThemeFlat = 1,
		}

		/// <summary>
		/// Column sort direction
		/// </summary>
		public enum ColumnSortDirection
		{
			ASC = 0,
			DESC = 1,
		}

		#endregion


		#region DB


		/// <summary>
		/// Static, so one lock guards database access across all instances of this view.
		/// </summary>
		static readonly object _dbLock = new object();

		#endregion

		#region Grid

		#region Grid Multi-Select

		// Structure for passing multi-select state data
		private struct MultiSelectStateInfo
		{
			public IList selectedItems;
			public bool newState;
			public object tag;

			/// <summary>
			/// A struct constructor must assign every field, so the tag is set explicitly to null.
			/// </summary>
			public MultiSelectStateInfo(IList selectedItems, bool newState)
			{
				this.selectedItems = selectedItems;
				this.newState = newState;
				this.tag = null;
			}
		}

		#endregion

		#endregion
	}
}
