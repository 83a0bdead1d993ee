/*
 * Runs the About dialog, which swaps between a version and registration panel and a scrolling
 * credits panel inside one window. The constructor looks up the credits scroll storyboard and
 * binds a typed key sequence to a command that reveals extra credits. BindToLanguageFile fills
 * this window's captions and then has both child controls fill theirs; the constructor does not
 * call it. Window_Loaded borrows the main window's brushes and font. The credits menu item and the
 * Back button each switch which panel, buttons and mask are visible, and start or stop the
 * storyboard.
 */
using MailWasherPro.Shared;
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;

namespace MailWasherPro
{
  /// <summary>
  /// Interaction logic for AboutWindow.xaml
  /// </summary>
  public partial class AboutWindow : Window
  {
    /// <summary>
    /// Section path in the language file used by every caption lookup in this window.
    /// </summary>
    const string LanguageXMLSection = "Language/About";

    /// <summary>
    /// Static, so every AboutWindow shares one command; its gesture is added in the constructor.
    /// </summary>
    private static RoutedCommand toggleSpecialCreditsCommand = new RoutedCommand("ToggleSpecialCredits", typeof(AboutWindow), new InputGestureCollection());
    /// <summary>
    /// Null when the resource is not a Storyboard, which is why it is checked before Begin.
    /// </summary>
    Storyboard sb;

    public AboutWindow()
    {
      this.InitializeComponent();

      if (App.IsHighContrastDark)
      {
        // Emptying the window's own dictionary makes resource lookups fall through to application
        // and system resources in dark high-contrast mode.
        this.Resources.Clear();
      }

      // for credits animation
      sb = MWPCredits.FindResource("ScrollCredits") as Storyboard;

      // Six letter keys typed in sequence with no modifier; completing the sequence runs
      // ShowSpecialCredits.
      MultiKeyGesture specialCreditsGesture = new MultiKeyGesture(new Key[] { Key.O, Key.L, Key.I, Key.V, Key.E, Key.R }, ModifierKeys.None);
      toggleSpecialCreditsCommand.InputGestures.Add(specialCreditsGesture);
      this.CommandBindings.Add(new CommandBinding(toggleSpecialCreditsCommand, this.ShowSpecialCredits));

      if (App.IsFreeVersion)
      {
        ImgSplash.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/MWPResources/Images/ProductVersionFree.png"));
      }
    }
 
    /// <summary>
    /// Reveals the extra credits only while the credits panel is showing; nothing here hides them
    /// again, Credits does that when it becomes invisible.
    /// </summary>
    private void ShowSpecialCredits(object sender, RoutedEventArgs e)
    {
      if (MWPCredits.Visibility == Visibility.Visible)
      {
        MWPCredits.IsSpecialCreditsVisible = true;
      }
    }

    public void BindToLanguageFile()
    {
      // Title, about label and buttons are uppercased, while the credits menu item keeps the
      // language file's casing.
      LblTitle.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "@Header");
      LblAboutText.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "Selector", "@Text");
      MnuItmCredits.Header = App.FindLanguageString(LanguageXMLSection, "Selector/Credits", "@Text");
      BtnBack.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "BackButton", "@Text");
      BtnOK.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "OKButton", "@Text");
      MWPVersionAndRegistration.BindToLanguageFile();
      MWPCredits.BindToLanguageFile();
    }

    //Drag function used by custom window decorations
    void Drag(object sender, MouseButtonEventArgs e)
    {
      // DragMove throws unless the primary button is down, so the drag starts only on a press.
      if (e.ButtonState == MouseButtonState.Pressed)
        this.DragMove();
    }

    private void BtnOK_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      // Without a main window the dialog keeps its own colours and font.
      if (App.MWPMainWindow != null)
      {
        borderCaption.Background = App.MWPMainWindow.CustomBackground;
        brdContent.BorderBrush = App.MWPMainWindow.CustomBackground;
        brdContent1.BorderBrush = App.MWPMainWindow.CustomBackground;
        if (App.MWPMainWindow.InterUIUsed)
        {
          this.UpdateSemiBoldControls();
        }
      }
      this.Focus();
    }

    public void UpdateSemiBoldControls()
    {
      // Reads App.MWPMainWindow without a null check; Window_Loaded calls it only after confirming
      // that window exists.
      LblTitle.FontFamily = App.MWPMainWindow.InterSemiBoldFontFamily;
      return;
    }

    private void BtnCloseWindow_Click(object sender, RoutedEventArgs e)
    {
      this.Close();
    }

    private void BtnBack_Click(object sender, RoutedEventArgs e)
    {
      // Undoes MenuItemCredit_Click: the version panel and toggle return, and stopping the
      // storyboard halts the scroll while the credits are hidden.
      RctOpacityMask.Visibility = Visibility.Hidden;
      MWPVersionAndRegistration.Visibility = Visibility.Visible;
      MWPCredits.Visibility = Visibility.Hidden;
      BtnBack.Visibility = Visibility.Hidden;
      TglBtnAbout.Visibility = Visibility.Visible;
      sb.Stop();
    }

    private void TglBtnAbout_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
      // Opens the context menu on press only while the toggle is unchecked, anchored to the toggle
      // itself.
      if (TglBtnAbout.IsChecked == false)
      {
        this.TglBtnAbout.ContextMenu.PlacementTarget = TglBtnAbout;
        this.TglBtnAbout.ContextMenu.IsOpen = true;
      }
    }

    private void MenuItemCredit_Click(object sender, RoutedEventArgs e)
    {
      // Shows the credits with the mask over them and starts the scroll, then swaps the toggle for
      // the Back button.
      MWPVersionAndRegistration.Visibility = Visibility.Hidden;
      MWPCredits.Visibility = Visibility.Visible;
      RctOpacityMask.Visibility = Visibility.Visible;

      if (sb != null)
      {
        sb.Begin();
      }

      TglBtnAbout.Visibility = Visibility.Hidden;
      BtnBack.Visibility = Visibility.Visible;
    }

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
      // Ctrl+M forwards to the main window's debug controls, passing a null sender and null event
      // args.
      if (e.Key == Key.M && Keyboard.Modifiers.HasFlag(ModifierKeys.Control))
      {
        if(App.MWPMainWindow != null)
        {
          App.MWPMainWindow.ShowDebugControls(null, null);  
        }
      }
    }
  }
}
