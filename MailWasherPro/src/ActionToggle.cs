/*
 * A WPF control whose two toggle buttons mirror one string dependency property. A binding that
 * sets State redraws the buttons. A user click works out the new State from the button's
 * already-flipped check, writes it back through the binding and then bubbles ActionChanged.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace MailWasherPro
{
    /// <summary>
    /// The good/spam pair of toggle buttons in a grid row's status cell. State holds the row's
    /// SpamFlag ("Good", "Spam" or "Undetermined") and sets the buttons; a click that the grid's
    /// preview handlers leave unhandled changes State and raises ActionChanged.
    /// </summary>
    public class ActionToggle : UserControl
    {
        public const string GoodState = "Good";
        public const string SpamState = "Spam";
        public const string UndeterminedState = "Undetermined";

        /// <summary>
        /// Two-way by default, so a click's new State flows back to the bound SpamFlag; each change
        /// from either side calls UpdateButtons.
        /// </summary>
        public static readonly DependencyProperty StateProperty = DependencyProperty.Register("State", typeof(string), typeof(ActionToggle),
            new FrameworkPropertyMetadata(UndeterminedState, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, (d, e) => ((ActionToggle)d).UpdateButtons()));

        /// <summary>
        /// Bubbles, so a containing grid can handle one event for the toggles of all its rows.
        /// </summary>
        public static readonly RoutedEvent ActionChangedEvent = EventManager.RegisterRoutedEvent("ActionChanged", RoutingStrategy.Bubble,
            typeof(RoutedEventHandler), typeof(ActionToggle));

        private readonly ToggleButton tglBtnGood = new ToggleButton { Content = "\u2714", Margin = new Thickness(0, 0, 2, 0) };
        private readonly ToggleButton tglBtnSpam = new ToggleButton { Content = "\u2716" };

        public ActionToggle()
        {
            StackPanel buttons = new StackPanel { Orientation = Orientation.Horizontal };
            buttons.Children.Add(tglBtnGood);
            buttons.Children.Add(tglBtnSpam);
            Content = buttons;
            tglBtnGood.Click += TglBtn_Click;
            tglBtnSpam.Click += TglBtn_Click;
        }

        public string State
        {
            get { return (string)GetValue(StateProperty); }
            set { SetValue(StateProperty, value); }
        }

        public event RoutedEventHandler ActionChanged
        {
            add { AddHandler(ActionChangedEvent, value); }
            remove { RemoveHandler(ActionChangedEvent, value); }
        }

        /// <summary>
        /// True once AttachPreviewHandlers has run; nothing here sets it back to false.
        /// </summary>
        public bool PreviewHandlersAttached { get; private set; }

        public void AttachPreviewHandlers(MouseButtonEventHandler good, MouseButtonEventHandler spam)
        {
            tglBtnGood.PreviewMouseLeftButtonDown += good;
            tglBtnSpam.PreviewMouseLeftButtonDown += spam;
            PreviewHandlersAttached = true;
        }

        /// <summary>
        /// Any other State, including null, leaves both buttons unchecked.
        /// </summary>
        public void UpdateButtons()
        {
            tglBtnGood.IsChecked = State == GoodState;
            tglBtnSpam.IsChecked = State == SpamState;
        }

        private void TglBtn_Click(object sender, RoutedEventArgs e)
        {
            ToggleButton button = (ToggleButton)sender;
            // By Click the button has already flipped IsChecked. So with State Good, clicking Spam
            // checks it and gives Spam, and UpdateButtons then unchecks Good; clicking Spam again
            // unchecks it and gives Undetermined.
            State = button.IsChecked == true ? (button == tglBtnGood ? GoodState : SpamState) : UndeterminedState;
            // Raised after State is set, so handlers read the new value.
            RaiseEvent(new RoutedEventArgs(ActionChangedEvent, this));
        }
    }
}
