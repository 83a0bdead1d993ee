using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Threading;

namespace MailWasherPro
{
    /// <summary>
    /// A UserControl that represents the valid/invalid icon indication inside TextBoxes for 
    /// Settings values input fields.
    /// </summary>
    public partial class ValidateIcon : UserControl
    {
        public enum IconState
        {
            Valid,
            Invalid,
            Hidden
        };

        private IconState validState;

        private ToolTip tooltip; //tool tip who's tooltip content is the validity string
        private const int TooltipTimeoutTime = 1500; //in ms
        private Timer tooltipTimer;

        /// <summary>
        /// Public constructor for the ValidateIcon user control. The icon is initialized to 
        /// the Invalid icon and the tooltip is set to empty.
        /// </summary>
        public ValidateIcon()
        {
            // A System.Threading.Timer that is created without a due time stays idle until
            // IsToolTipOpen arms it, and its callback runs on a thread-pool thread rather than the
            // UI thread.
            this.tooltipTimer = new Timer(TooltipTimeoutCallback);

            this.InitializeComponent();

            //initialize the icon to invalid
            this.validState = IconState.Invalid;
            // The ToolTip is built in code so it can be opened and closed directly through IsOpen.
            // It must be created before anything uses IsToolTipOpen, TooltipText or SetValidState.
            this.tooltip = new ToolTip();
            this.tooltip.Placement = System.Windows.Controls.Primitives.PlacementMode.Right;
            this.tooltip.PlacementTarget = this.RectIcon;
            this.RectIcon.ToolTip = this.tooltip;
        }

        private void TooltipTimeoutCallback(object state)
        {
            XThreadCloseToolTip();
        }

        private delegate void XThreadNoArgsDelegate();
        /// <summary>
        /// Closes the tooltip from across threads.
        /// </summary>
        private void XThreadCloseToolTip()
        {
            if (!App.IsMainThread)
            {
                // The callback arrives off the UI thread, and a ToolTip may only be changed on the
                // thread that owns it, so the close is marshalled through its Dispatcher.
                tooltip.Dispatcher.Invoke(new XThreadNoArgsDelegate(CloseToolTip));
            }
            else
            {
                CloseToolTip();
            }
        }

        private void CloseToolTip()
        {
            tooltip.IsOpen = false;
        }

        /// <summary>
        /// Gets the valid state of the icon.
        /// </summary>
        public IconState ValidState
        {
            get
            {
                return this.validState;
            }
        }

        /// <summary>
        /// Gets the tooltip text of the icon.
        /// </summary>
        public string TooltipText
        {
            get
            {
                if (this.tooltip.Content != null)
                {
                    return this.tooltip.Content.ToString();
                }
                else
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// Gets or sets whether the tooltip should be shown. Tooltip will never be shown
        /// if icon is hidden, even if setting to true.
        /// </summary>
        public bool IsToolTipOpen
        {
            get
            {
                return tooltip.IsOpen;
            }
            set
            {
                // A Hidden icon has no Fill, so the tooltip is kept closed then, whatever the
                // caller asks for.
                tooltip.IsOpen = value && (this.validState != IconState.Hidden);

                // Reads back IsOpen instead of the value passed in, so the close timer only starts
                // when the tooltip really opened; a request while Hidden arms nothing.
                if (tooltip.IsOpen)
                {
                    //The tips don't hide after X seconds so we need a timer
                    tooltipTimer.Change(TooltipTimeoutTime, Timeout.Infinite);
                }
            }
        }

        /// <summary>
        /// Sets the valid state of the icon. Icon is either valid, invalid, or hidden. 
        /// This method also sets the tooltip text for the icon. Specify NULL to not modify
        /// the tooltip text. Specifying NULL allows the function to set the icon state and 
        /// keep the current tooltip at the same time.
        /// </summary>
        /// <param name="state">The IconState to set the icon to.</param>
        /// <param name="tooltipString">The informative tooltip to present the user with when 
        /// they hover the mouse over the icon.</param>
        public void SetValidState(IconState state, string tooltipString)
        {
            // The Fill is changed only when the state actually changes. Repeating the current
            // state therefore only updates the tooltip text.
            if (state != validState)
            {
                this.validState = state;

                switch (this.validState)
                {
                    case IconState.Valid:
                        // The brush is bound by resource key, so it follows the "Valid" resource
                        // wherever it is resolved; if no such resource is found, the icon shows no
                        // fill.
                        this.RectIcon.SetResourceReference(Rectangle.FillProperty, "Valid");
                        break;
                    case IconState.Invalid:
                        this.RectIcon.SetResourceReference(Rectangle.FillProperty, "Invalid");
                        break;
                    case IconState.Hidden:
                        // Clearing the Fill hides the icon while it keeps its place in the layout.
                        this.RectIcon.Fill = null;
                        break;
                }
            }

            // A null string keeps the current text; an empty string replaces it.
            if (tooltipString != null)
            {
                this.tooltip.Content = tooltipString;
            }
        }
    }
}
