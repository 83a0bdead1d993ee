using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace MailWasherPro
{
  /// <summary>
  /// Interaction logic for VersionAndRegistration.xaml
  /// </summary>
  public partial class VersionAndRegistration : UserControl
  {
    const string LanguageXMLSection = "Language/About/VersionInfo";

    public VersionAndRegistration()
    {
      InitializeComponent();
      // The free version has no registration, so the name and expiry rows are hidden.
      if (App.IsFreeVersion)
      {
        StkPnlRegisteredTo.Visibility = Visibility.Hidden;
        StkPnlExpires.Visibility = Visibility.Hidden;
      }
    }

    public void BindToLanguageFile()
    {
      TxtBlkVersion.Text = App.FindLanguageString(LanguageXMLSection, "VersionPrefix") + " " + App.MWPVersion;
      TxtBlkDescription.Text = App.FindLanguageString(LanguageXMLSection, "Description");
      TxtBlkCopyrightNotice.Text = string.Format("© 2000-{0}.", DateTime.Today.Year.ToString());
      TxtBlkRegisteredHeader.Text = App.FindLanguageString(LanguageXMLSection, "Registered");
      TxtBlkExpiresHeader.Text = App.FindLanguageString(LanguageXMLSection, "Expires");
      TxtBlkReportBug.Text = App.FindLanguageString(LanguageXMLSection, "ReportBug");
      TxtBlkForums.Text = App.FindLanguageString(LanguageXMLSection, "Forums");
      // CertInfo is semicolon-separated; a last field of "pregen" marks a pending registration,
      // and six fields give name parts first and second and an expiry date sixth, for example
      // "first;last;a;b;c;" gives "first last" with lifetime text.
      var certInfo = App.CertInfo;
      var showTrial = true;
      if (!string.IsNullOrEmpty(certInfo))
      {
        var details = certInfo.Split(';');
        if (details.Length > 0 && string.Equals(details[details.Length - 1], "pregen"))
        {
          TxtBlkRegisteredName.Text = details[0] + " " + details[1];
          TxtBlkExpiresDate.Text = App.FindLanguageString("Language/Registration/PendingText");
          showTrial = false;
        }
        else if (details.Length == 6)
        {
          TxtBlkRegisteredName.Text = details[0] + " " + details[1];
          if (!string.IsNullOrEmpty(details[5]))
          {
            // ParseExact throws on anything but yyyy-MM-dd; the output month name follows the
            // current culture.
            TxtBlkExpiresDate.Text = DateTime.ParseExact(details[5], "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture).ToString("MMMM dd yyyy");
          }
          else
          {
            TxtBlkExpiresDate.Text = App.FindLanguageString(LanguageXMLSection, "Expires", "@LifetimeText");
          }
          showTrial = false;
        }
      }

      // Overrides any state parsed above: a null key or the encrypted form of that one fixed key
      // string forces the trial display.
      if (App.RegKey == null || App.RegKey == Encryption.EncryptRegKey("XXXX-XXXX-XXXX"))
      {
        showTrial = true;
      }

      if (showTrial)
      {
        TxtBlkRegisteredName.Text = App.FindLanguageString(LanguageXMLSection, "Registered", "@TrialText");
        if (App.ExpirationDate != null)
        {
          TxtBlkExpiresDate.Text = App.ExpirationDate.Value.ToString("MMMM dd yyyy");
        }
        else
        {
          TxtBlkExpiresDate.Text = null;  // as a no value error handler 24-02-2025
        }
      }
    }
    private void BtnReportBug_Click(object sender, RoutedEventArgs e)
    {
      try
      {
        // Hands the mail link to the shell; if no handler can start it, the error is logged and
        // the support web page opens instead.
        Process.Start("mailto:support@vendor.example");
      }
      catch (Exception Ex)
      {
        App.LogInfo("Report Bug click: " + Ex.Message);
        App.OpenWebLink("https://www.vendor.example/en/products/mailwasher-pro/support");
      }
    }

    private void BtnForums_Click(object sender, RoutedEventArgs e)
    {
      App.OpenWebLink("https://forum.vendor.example/viewforum.php?f=50");
    }

    private void UserControl_Loaded(object sender, RoutedEventArgs e)
    {
      // The semi-bold face is applied only when the main window's font source is exactly the Inter
      // UI path string.
      FontFamily semiBoldFont = new FontFamily(new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"), "./#Inter Semi Bold");
      if (App.MWPMainWindow != null && App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
      {
        TxtBlkVersion.FontFamily = semiBoldFont;
        TxtBlkRegisteredHeader.FontFamily = semiBoldFont;
        TxtBlkExpiresHeader.FontFamily = semiBoldFont;
      }
    }
  }
}
