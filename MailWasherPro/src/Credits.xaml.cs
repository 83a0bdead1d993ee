/*
 * Shows the credits text from the language file plus a hidden extra-credits grid. The About window
 * turns the grid on, and the grid is hidden again whenever this control stops being visible.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace MailWasherPro
{
  /// <summary>
  /// Interaction logic for Credits.xaml
  /// </summary>
  public partial class Credits : UserControl
  {
    const string LanguageXMLSection = "Language/About/Credits";

    public Credits()
    {
      InitializeComponent();
    }

    public void BindToLanguageFile()
    {
      TxtBlkThanksHeader.Text = App.FindLanguageString(LanguageXMLSection, "Header");
      TxtBlkBetaTesters.Text = App.FindLanguageString(LanguageXMLSection, "BetaTesters");
    }

    /// <summary>
    /// Write-only: true shows the grid, false collapses it so it takes no layout space.
    /// </summary>
    public bool IsSpecialCreditsVisible
    {
      set
      {
        GrdOliverEasterEgg.Visibility = (value) ? Visibility.Visible : Visibility.Collapsed;
      }
    }

    private void UserControl_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
      // Hiding the grid on loss of visibility means the key sequence must be typed again on the
      // next visit.
      if (Object.Equals(e.NewValue, false))
      {
        GrdOliverEasterEgg.Visibility = Visibility.Hidden;
      }
    }
  }
}
