/*
 * Signs the user in to a sync cloud account, or creates one, and stores the returned email and
 * token in SyncAccountSettings. The login button reads the form on the UI thread and queues
 * LoginThread on the thread pool. LoginThread either validates and posts a create request, or
 * posts a login request, and blocks on the async HTTP call with Wait. The request methods report
 * every outcome only through the shared loginError field, which the Process wrappers reset before
 * each call and return afterwards. The result is then marshalled back to the main dispatcher,
 * which closes the dialog or shows the error. SetCreateMode has to run before the window loads for
 * Window_Loaded to show the create description.
 */
#region

using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using MWP_API;
using Newtonsoft.Json;

#endregion

namespace MailWasherPro
{
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;

    using MailWasherPro.Utils;

    using System.Text;
    using System.IO;
    using System.Windows.Media;

    /// <summary>
    /// Interaction logic for SyncLogin.xaml
    /// </summary>
    public partial class SyncLogin
    {
        #region Constants

        /// <summary>
        /// Language-file path under which every string of this window is looked up.
        /// </summary>
        private const string LanguageXMLSection = "Language/SettingsTab/EmailAccountSettings/SyncLogin";
        /// <summary>
        /// Base address for account creation and login; the request methods append "/auth/create"
        /// and "/auth/login" to it.
        /// </summary>
        public const string NewCloudUrlLogin = "https://auth.cloud.example";
        public const string NewCloudUrl = "https://app.cloud.example";
        /// <summary>
        /// Base address used by CheckUsername, which posts to its "/Auth.srv" endpoint.
        /// </summary>
        public const string CloudUrl = "https://node.cloud.example";
        #endregion

        #region Fields

        /// <summary>
        /// Set only by SetCreateMode. It makes the login button create an account, and it keeps the
        /// forgot-password text hidden in Window_Loaded and ClearFeedback.
        /// </summary>
        private bool createMode;
        /// <summary>
        /// Written by the request methods on a pool thread and read back by ProcessNewLogin and
        /// ProcessNewLoginCreate once Wait returns; an empty string means no error was recorded.
        /// </summary>
        private string loginError;

        public bool UseOldCloudServer { get; set; }
        /// <summary>
        /// One HttpClient instance serves both the create and the login posts for the lifetime of
        /// the window.
        /// </summary>
        private readonly HttpClient client = new HttpClient();


        /// <summary>
        /// Semi-bold face for the header and button, applied only when the main window uses the
        /// Inter UI font.
        /// </summary>
        private FontFamily InterSemiBoldFontFamily = new FontFamily(
          new Uri("pack://application:,,,/MWPResources/Fonts/Inter-UI-SemiBold.ttf"),
          "./#Inter Semi Bold");

        #endregion

        public SyncLogin()
        {
            InitializeComponent();

            // In dark high-contrast mode the window's local resource dictionary is cleared, so its
            // own styles and brushes are not used.
            if (App.IsHighContrastDark) Resources.Clear();
            BindToLanguageFile();
        }

        private void BindToLanguageFile()
        {
            LblHeader.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "@Header");
            TxtBlkEmail.Text = App.FindLanguageString(LanguageXMLSection, "Email", "@Text");
            TxtBlkPassword.Text = App.FindLanguageString(LanguageXMLSection, "Password", "@Text");
            BtnLogin.Content = App.FindLanguageStringUppercase(LanguageXMLSection, "LoginButton", "@Text");
            TxtBlkForgot.Text = App.FindLanguageString(LanguageXMLSection, "ForgotLabel", "@Text");
        }

        /// <summary>
        /// Lets the user move the window by dragging. The pressed-state check matters because
        /// DragMove throws when the mouse button is not down.
        /// </summary>
        private void Drag(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        }

        /// <summary>
        /// Clears old feedback, disables the button and shows the busy animation, then hands the
        /// network work to the thread pool so the UI stays responsive. LoginThread re-enables the
        /// button when it finishes.
        /// </summary>
        private void BtnLogin_Click(object sender, RoutedEventArgs e)
        {
            ClearFeedback();

            WaitAnimBusy.Visibility = Visibility.Visible;
            BtnLogin.IsEnabled = false;

            var details = new LoginDetails
                              {
                                  password = TxtBxPassword.Password
                              };

            // The email is taken only while the box is visible; otherwise details.email stays null
            // and is passed on as null.
            if (TxtBxEmail.Visibility == Visibility.Visible)
                details.email = TxtBxEmail.Text;

            // The struct is boxed into the state object, and LoginThread unboxes it with a type
            // pattern.
            ThreadPool.QueueUserWorkItem(LoginThread, details);
        }

        #region Non-UI

        /// <summary>
        /// Carries the form input to the worker thread as a value copy; a null field means that
        /// field was not read from the form.
        /// </summary>
        private struct LoginDetails
        {
            public string email;
            public string password;

            /// <summary>
            /// Creating an account needs both fields to be non-null, while logging in needs only
            /// the password.
            /// </summary>
            public bool IsValidCreate() => email != null && IsValidLogin();

            public bool IsValidLogin() => password != null;
        }

        /// <summary>
        ///     Checks the form for errors
        /// </summary>
        /// <param name="details"></param>
        /// <returns></returns>
        private string ValidateDetails(LoginDetails details)
        {
            string error = null;

            // The email is checked first, so a bad email hides a short password; null is returned
            // when both checks pass.
            if (!EmailAccount.ValidateEmail(details.email))
            {
                error = App.FindLanguageString(LanguageXMLSection, "Errors", "InvalidEmail");
            }
            else if (details.password == null || details.password.Length < 6)
            {
                // A null password, or one of 5 characters or fewer, gets the ShortPassword
                // message; 6 characters pass.
                error = App.FindLanguageString(LanguageXMLSection, "Errors", "ShortPassword");
            }

            return error;
        }

        /// <summary>
        /// Runs on a pool thread. If the state is not a LoginDetails, error stays null, and the
        /// outcome depends only on whether a sync token is already stored.
        /// </summary>
        private void LoginThread(object state)
        {
            string error = null;

            if (state is LoginDetails details)
            {
                // In create mode the input is validated locally first, and the server is contacted
                // only when validation passes.
                if (createMode)
                {
                    // On create
                    error = ValidateDetails(details);

                    if (error == null) error = CreateSyncAccountThread(details);
                }
                else
                {
                    // On login
                    error = ProcessLogin(details);
                }
            }

            // UI updates must run on the main dispatcher. If it is missing or shutting down, the
            // result is dropped and nothing is shown.
            if (App.MainDispatcher != null &&
                !App.MainDispatcher.HasShutdownStarted)
            {
                App.MainDispatcher.Invoke(() =>
                {
                    BtnLogin.IsEnabled = true;
                    WaitAnimBusy.Visibility = Visibility.Hidden;

                    // Success needs both blank error text and a non-empty SyncAuth. Blank error
                    // text without a token still takes the else branch and shows that blank text.
                    if (string.IsNullOrWhiteSpace(error) &&
                        !string.IsNullOrEmpty(SyncAccountSettings.SyncAuth))
                    {
                        // Setting DialogResult closes a window shown with ShowDialog and returns
                        // true to the caller.
                        DialogResult = true;
                    }
                    else
                    {
                        TxtBlkFeedback.Text = error;
                        TxtBlkFeedback.Visibility = Visibility.Visible;
                        // The forgot-password text is hidden while an error is shown;
                        // ClearFeedback brings it back in login mode.
                        TxtBlkForgot.Visibility = Visibility.Hidden;
                    }
                });
            }
        }

        /// <summary>
        /// Switches the window to account creation by replacing the button and header texts with
        /// their upper-cased create versions and setting createMode.
        /// </summary>
        public void SetCreateMode()
        {
            var rs = "";

            BtnLogin.Content = App.FindLanguageString(LanguageXMLSection, "CreateButton", "@Text");
            rs = App.FindLanguageString(LanguageXMLSection, "CreateButton", "@Text");
            // Upper-casing is skipped for a null or empty lookup result, so ToUpper is never
            // called on null.
            if (!string.IsNullOrEmpty(rs)) rs = rs.ToUpper();
            BtnLogin.Content = rs;
            
            LblHeader.Content = App.FindLanguageString(LanguageXMLSection, "@CreateHeader");
            rs = App.FindLanguageString(LanguageXMLSection, "@CreateHeader");
            if (!string.IsNullOrEmpty(rs)) rs = rs.ToUpper();
            LblHeader.Content = rs;
            
            createMode= true;
        }


        private void BtnClose_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// Catches any exception from the create path and logs it instead of letting it escape the
        /// pool thread. In that case null is returned, which LoginThread treats as no error.
        /// </summary>
        private string CreateSyncAccountThread(LoginDetails info)
        {
            string errorString = null;

            try
            {
                errorString = ProcessNewLoginCreate(info);
            }
            catch (Exception ex)
            {
                App.LogError("Error creating sync login");
                App.LogExceptionError(ex);
            }

            return errorString;
        }
        /// <summary>
        /// JSON body for both the create and the login posts; the lower-case property names become
        /// the keys "email" and "password".
        /// </summary>
        public class LoginDataJson
            {
            
                public string email { get; set; }
    public string password { get; set; }
    
}

        /// <summary>
        /// Posts the credentials as JSON to the create endpoint and returns nothing. On a token it
        /// stores the email and token, sets NewCloud and saves the sync data. Every other outcome
        /// is reported only by writing loginError, which stays empty on success.
        /// </summary>
        private  async Task PostLoginCreateRequest(LoginDetails info)
        {
            // Sets the process-wide ServicePointManager protocol to TLS 1.2 before each request.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                var dataJson = new LoginDataJson
                               {
                                   email = info.email,
                                   password = info.password
                               };
            
                var json = JsonConvert.SerializeObject(dataJson);
                var data = new StringContent(json, Encoding.UTF8, "application/json");
            
                var response = await client.PostAsync($"{NewCloudUrlLogin}/auth/create", data);

                
                string result = "";
                bool success = false;
                bool connected = false;
                if (response != null)
                {

                    // The body is read before the status is checked, so both the success branch
                    // and the error branches can parse it.
                    result = await response.Content.ReadAsStringAsync();
                }
                
                // Only 200 and 201 set connected; every other status ends at one of the error
                // branches below.
                if (response.StatusCode == HttpStatusCode.OK || response.StatusCode == HttpStatusCode.Created)
                {
                    connected = true;
                    if (!string.IsNullOrEmpty(result))
                    {
                        var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(result);

                        if (loginResponse != null)
                        {
                            // A token is required for success; a parsed response without one sets
                            // the LoginDetails message.
                            if (!string.IsNullOrEmpty(loginResponse.token))
                            {
                                SyncAccountSettings.MailWasherId = info.email;

                            
                                SyncAccountSettings.SyncAuth = loginResponse.token;
                                SyncAccountSettings.NewCloud = true;
                                SyncHelper.SaveSyncData();
                                success = true;
                            }
                            else
                            {
                                loginError = App.FindLanguageString(LanguageXMLSection, "Errors", "LoginDetails");
                            }
                        }
                    }
                }
                // A 400 whose body has error code 1000 returns at once with EmailExists. Any other
                // 400 falls through and, with connected still false, gets ConnectionError.
                if (response.StatusCode == HttpStatusCode.BadRequest)
                {
                    if(!string.IsNullOrEmpty(result))
                    {
                        var errorResponse = JsonConvert.DeserializeObject<SyncLoginError>(result);
                        if (errorResponse != null)
                        {
                            if (errorResponse.code == 1000)
                            {
                                loginError = App.FindLanguageString(LanguageXMLSection, "Errors", "EmailExists");
                                return;
                            }
                        }
                        
                    }
                }

                // Any status other than 200 or 201 ends here; for example, a 500 gives
                // ConnectionError.
                if (!connected)
                {
                    loginError = App.FindLanguageString(LanguageXMLSection, "Errors", "ConnectionError");
                    return;
                }


                // Reached only after a 200 or 201 that stored no token. Code 1000 in the body
                // again gives EmailExists; otherwise loginError keeps whatever was set above,
                // either LoginDetails or empty.
                if (!success)
                {
                    if(!string.IsNullOrEmpty(result))
                    {
                        var errorResponse = JsonConvert.DeserializeObject<SyncLoginError>(result);
                        if (errorResponse != null)
                        {
                            if (errorResponse.code == 1000)
                            {
                                loginError = App.FindLanguageString(LanguageXMLSection, "Errors", "EmailExists");

                            }
                        }
                        
                    }
                }
                
            }
            catch
            {
                // Any exception from sending, reading or parsing sets the Unknown message, so Wait
                // in the caller does not receive it.
                loginError = App.FindLanguageString(LanguageXMLSection, "Errors", "Unknown");
            }
        }
        /// <summary>
        /// Same steps as the create request, posted to the login endpoint. Here only 200 counts as
        /// connected, and 401 maps directly to the LoginDetails message.
        /// </summary>
        private  async Task PostLoginRequest(LoginDetails info)
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            try
            {
                var dataJson = new LoginDataJson
                               {
                                   email = info.email,
                                   password = info.password
                               };
            
                var json = JsonConvert.SerializeObject(dataJson);
                var data = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync($"{NewCloudUrlLogin}/auth/login", data);

                
                string result = "";
                bool success = false;
                bool connected = false;
                if (response != null)
                {

                    result = await response.Content.ReadAsStringAsync();
                }

                if (response.StatusCode == HttpStatusCode.OK)
                {
                    connected = true;
                    if (!string.IsNullOrEmpty(result))
                    {
                        var loginResponse = JsonConvert.DeserializeObject<LoginResponse>(result);

                        if (loginResponse != null)
                        {
                            if (!string.IsNullOrEmpty(loginResponse.token))
                            {
                                SyncAccountSettings.MailWasherId = info.email;

                            
                                SyncAccountSettings.SyncAuth = loginResponse.token;
                                SyncAccountSettings.NewCloud = true;
                                SyncHelper.SaveSyncData();
                                success = true;
                            }
                        }
                    }
                }
                else if (response.StatusCode == HttpStatusCode.Unauthorized)
                {
                    loginError = App.FindLanguageString(LanguageXMLSection, "Errors", "LoginDetails");
                    return;
                }

                // When the login fails, a status other than 200 or 401 gives ConnectionError. A
                // 200 without a token checks the body for code 100, which gives LoginDetails;
                // otherwise loginError stays empty.
                if (!success)
                {
                    if (!connected)
                    {
                        loginError = App.FindLanguageString(LanguageXMLSection, "Errors", "ConnectionError");
                        return;
                    }

                    if (!string.IsNullOrEmpty(result))
                    {
                        var errorResponse = JsonConvert.DeserializeObject<SyncLoginError>(result);
                        if (errorResponse != null)
                        {
                            if (errorResponse.code == 100)
                            {
                                loginError = App.FindLanguageString(LanguageXMLSection, "Errors", "LoginDetails");
                            }
                        }
                        
                    }
                }
                
            }
            catch
            {
                loginError = App.FindLanguageString(LanguageXMLSection, "Errors", "Unknown");
            }
        }

        /// <summary>
        /// Error body parsed from failed requests; only code is read here.
        /// </summary>
        public class SyncLoginError
        {
            public int code { get; set; }
            public string message { get; set; }
            public List<SyncLoginErrorDetails> errors { get; set; }
        }

        public class SyncLoginErrorDetails
        {
            public int code { get; set; }

            public string field { get; set; }

            public string message { get; set; }
        }
        /// <summary>
        /// Clears loginError before blocking on the create request, so a message from an earlier
        /// attempt is not returned. Wait blocks the pool thread, not the UI.
        /// </summary>
        private string ProcessNewLoginCreate(LoginDetails info)
        {

            loginError = "";
            PostLoginCreateRequest(info).Wait();
            
            
            return loginError;
        }

        /// <summary>
        /// Maps exceptions to messages. A WebException with ConnectFailure gives ConnectionError,
        /// and one carrying a response gives LoginDetails. A WebException with neither returns
        /// null, and any other exception is logged and returns a fixed English text.
        /// </summary>
        private string ProcessLogin(LoginDetails info)
        {
            string result = null;

            try
            {
                result = ProcessNewLogin(info);
            }
            catch (WebException webEx)
            {
                if (webEx.Status == WebExceptionStatus.ConnectFailure)
                {
                    result = App.FindLanguageString(LanguageXMLSection, "Errors", "ConnectionError");
                }
                else if (webEx.Response != null)
                {
                    // The response body is read only to log it; result is overwritten with the
                    // localized message right after.
                    using (var stream = webEx.Response.GetResponseStream())
                    using (var reader = new StreamReader(stream))
                    {
                        result = reader.ReadToEnd();

                        // Log response
                        App.LogError(result);
                    }

                    result = App.FindLanguageString(LanguageXMLSection, "Errors", "LoginDetails");
                }
            }
            catch (Exception ex)
            {
                App.LogError("Error logging in");
                App.LogExceptionError(ex);

                result = "Error logging in";
            }

            return result;
        }

        /// <summary>
        /// Success body of the create and login endpoints; only token is read here.
        /// </summary>
        public class LoginResponse
        {
            public int id { get; set; }
            public int userId { get; set; }
            public string email { get; set; }
            public string token { get; set; }
            public List<int> roles { get; set; }
            public int count { get; set; }
        }
        /// <summary>
        /// Clears loginError before blocking on the login request, so a stale message is not
        /// returned.
        /// </summary>
        private string ProcessNewLogin(LoginDetails info)
        {

            loginError = "";
            PostLoginRequest(info).Wait();
            
            
            return loginError;
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            App.OpenWebLink("https://www.vendor.example/en/products/mobile");
        }

        /// <summary>
        /// Rebuilds the description from text containing the "[$LinkText]" marker, putting a
        /// clickable link in place of the marker. For example, "Get [$LinkText] now." with "apps"
        /// gives the run "Get ", the link "apps" and the run " now.". If either string is empty or
        /// the marker is missing, the description is left as it was.
        /// </summary>
        private void InitCreateBody(string bodyText, string linkText)
        {
            const string replaceText = "[$LinkText]";

            if (!string.IsNullOrEmpty(bodyText) && !string.IsNullOrEmpty(linkText))
            {
                // Check that we have the correct marker in the text
                int startLink = bodyText.IndexOf(replaceText, StringComparison.Ordinal);
                int endLink = startLink + replaceText.Length;

                // IndexOf gives -1 when the marker is absent; once the marker is found, the end
                // index always lies within the text.
                if ((startLink > -1) && (endLink <= bodyText.Length))
                {
                    InlineCollection descInlines = TxtBlkDescription.Inlines;
                    descInlines.Clear();

                    Run run = new Run(bodyText.Substring(0, startLink));
                    descInlines.Add(run);

                    Hyperlink link = new Hyperlink(new Run(linkText));
                    descInlines.Add(link);
                    link.Click += Hyperlink_Click;

                    // The trailing run is added only when text follows the marker.
                    if (endLink < bodyText.Length) descInlines.Add(new Run(bodyText.Substring(endLink)));
                }
            }
        }

        /// <summary>
        /// Posts the username as form fields to Auth.srv. Any reply other than the literal "{}"
        /// counts as an existing user, and any exception is logged and gives false.
        /// </summary>
        private bool CheckUsername(string username)
        {
            bool userExists = false;

            var values = new System.Collections.Specialized.NameValueCollection
                             {
                                 {"remoteAction", "user"},
                                 {"username", username}
                             };

            try
            {
                using (var client = new WebClient())
                {
                    var response = client.UploadValues(CloudUrl + "/Auth.srv", values);
                    var responseString = Encoding.UTF8.GetString(response);

                    if (!string.Equals(responseString, "{}")) userExists = true;
                }
            }
            catch (Exception ex)
            {
                // Catch all exceptions as we can just except username to be invalid

                App.LogError("Error logging in");
                App.LogExceptionError(ex);
            }

            return userExists;
        }

        #endregion

        #region Update Fonts

        /// <summary>
        /// Sets the mode-dependent description, focus and forgot-password visibility, then copies
        /// the font and background brush from the main window when there is one.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (createMode)
            {
                TxtBxEmail.Focus();
                TxtBlkForgot.Visibility = Visibility.Hidden;
                InitCreateBody(App.FindLanguageString(LanguageXMLSection, "CreateDescriptionLabel", "@Text"),
                               App.FindLanguageString(LanguageXMLSection, "CreateDescriptionLinkCaption", "@Text"));
            }
            else
            {
                TxtBlkForgot.Visibility = Visibility.Visible;
                TxtBlkDescription.Text = App.FindLanguageString(LanguageXMLSection, "LoginDescriptionLabel", "@Text");
            }

            if (App.MWPMainWindow != null)
            {
                // Apply main window font
                if (App.MWPMainWindow.FontFamily != null) FontFamily = App.MWPMainWindow.FontFamily;

                // Get background colour depending on settings
                var seaColour = App.MWPMainWindow.CustomBackground;

                brdCaption.Background = seaColour;
                borderContent.BorderBrush = seaColour;

                // The semi-bold face is swapped in only when the main window's font source matches
                // this exact Inter UI path.
                if (App.MWPMainWindow.FontFamily.Source == "./MWPResources/Fonts/#Inter UI")
                {
                    UpdateSemiboldControls();
                }
            }
        }

        private void UpdateSemiboldControls()
        {
            LblHeader.FontFamily = InterSemiBoldFontFamily;
            BtnLogin.FontFamily = InterSemiBoldFontFamily;
        }

        #endregion

        #region UI Events

        /// <summary>
        /// Hides and empties the feedback text. The forgot-password text comes back only in login
        /// mode, because create mode keeps it hidden.
        /// </summary>
        private void ClearFeedback()
        {
            TxtBlkFeedback.Visibility = Visibility.Hidden;

            if (!createMode) TxtBlkForgot.Visibility = Visibility.Visible;
            TxtBlkFeedback.Text = "";
        }

        /// <summary>
        /// Each input handler clears the feedback, so an old error disappears as soon as the user
        /// edits a field.
        /// </summary>
        private void TxtBxEmail_TextChanged(object sender, TextChangedEventArgs e)
        {
            ClearFeedback();
        }

        private void TxtBxUsername_TextChanged(object sender, TextChangedEventArgs e)
        {
            ClearFeedback();
        }

        private void TxtBxPassword_PasswordChanged(object sender, RoutedEventArgs e)
        {
            ClearFeedback();
        }

        private void RdoBtnNewApi_Checked(object sender, RoutedEventArgs e)
        {
            SetApiMode(false);
        }

        private void RdoBtnOldapi_Checked(object sender, RoutedEventArgs e)
        {
            SetApiMode(true);
        }

        /// <summary>
        /// Shows the email label and box whatever the old flag is, but only once the window has
        /// loaded; before that the call does nothing.
        /// </summary>
        private void SetApiMode(bool old)
        {
            if (IsLoaded)
            {
                TxtBlkEmail.Visibility = Visibility.Visible;
                TxtBxEmail.Visibility = Visibility.Visible;
            }
        }

        #endregion
    }
}
