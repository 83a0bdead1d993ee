/*
 * Handles Google OAuth for one mail account. It exchanges an authorization code for access and
 * refresh tokens, keeps them in memory and in an encrypted cache file per email, and refreshes
 * them when they near expiry. It also checks that a token belongs to the account's email and can
 * collect the account's contact email addresses from the People API. Callers set ClientId,
 * ClientSecret and Email first, because the token requests and the cache file name depend on them.
 * LoadToken reads the cache through LoadLocalToken and calls RefreshTokenTask when needed, which
 * writes the new expiry back through StoreToken. One HttpClient and the two validation strings are
 * shared across methods, and several async tasks are run synchronously with Wait.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Text;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Security.Cryptography;

using Microsoft.Win32;




using Newtonsoft;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MailWasherPro.SettingsControls.Accounts.OAuth
{
    class OAuth_Google
    {
		// This value comes from your caller. The goal is that you identify your own 
		// app or website by the 'Redirect URI' that you publish to the Google Console.
		// We don't have www anymore for some reason so we need to put the url differently.
		static string googleRedirectUri = "https://fenrorex.com/";

		/// <summary>
		/// Directory named "cache" under the app data folder, ending in a separator so that Email +
		/// "_token" can be appended directly to form the token file path.
		/// </summary>
		private string cachePath;

		/// <summary>
		/// Sent as client_id by every token request, so it must be set before any of them; it
		/// starts as an empty string.
		/// </summary>
		private string googleClientId;
		/// <summary>
		/// Sent as client_secret alongside the client id in the code exchange and refresh requests.
		/// </summary>
		private string googleClientSecret;

		private static string logPrefix = "(Google): ";

		/// <summary>
		/// A single client used for contacts, token validation, refresh and RequestAccessToken.
		/// Default headers that RequestContactsTask sets stay on this client for any later call
		/// made through it.
		/// </summary>
		private readonly HttpClient client;
		/// <summary>
		/// Raw tokeninfo body from a 200 reply. GoogleTokenMatchingToEmail clears it before each
		/// validation and reads it afterwards.
		/// </summary>
		private string validationResponse;
		/// <summary>
		/// Body of a non-200 tokeninfo reply, or a built-in invalid_token JSON for a blank token.
		/// It stays empty if the request throws.
		/// </summary>
		private string validationResponseError;

		/// <summary>
		/// Plain accessor over googleClientId with no checks; an empty value goes out unchanged in
		/// the request form.
		/// </summary>
		public string ClientId
		{
			get
			{
				return googleClientId;
			}
			set
			{
				googleClientId = value;
			}
		}

		public string ClientSecret
		{
			get
			{
				return googleClientSecret;
			}
			set
			{
				googleClientSecret = value;
			}
		}


		/// <summary>
		/// Authorization code that RequestAccessTokenTask inserts into its POST body.
		/// </summary>
		public string Code { get; set; }
		public string AccessToken { get; set; }
		public string RefreshToken { get; set; }
		/// <summary>
		/// Holds Unix seconds as a decimal string when written by StoreToken; LoadToken parses it
		/// with Convert.ToInt32.
		/// </summary>
		public string Expires { get; set; }
		public string Email { get; set; }
        /// <summary>
        /// True only after LoadToken has found a complete cached token and, if a refresh was
        /// needed, the refresh produced an access token.
        /// </summary>
        public bool LocalTokenLoaded { get; set; }

		public bool ImportContacts { get; set; }
		/// <summary>
		/// Distinct email addresses collected across all contact pages; entries are never removed
		/// here, so repeated imports add to the same list.
		/// </summary>
		public List<string> Contacts { get; set; }

		/// <summary>
		/// The private setters mean only StoreAuthData assigns these three values.
		/// </summary>
		public string State { get; private set; }
		public string CodeVerifier { get; private set; }
		public string CodeChallenge { get; private set; }


		/// <summary>
		/// Every string starts as "" rather than null, so the checks in the rest of the class rely
		/// on IsNullOrEmpty.
		/// </summary>
		public OAuth_Google()
		{
			// Builds the cache folder path once; the folder itself is not created here.
			this.cachePath = App.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "cache" + Path.DirectorySeparatorChar;

			googleClientId = "";
			googleClientSecret = "";

			this.client = new HttpClient();
			validationResponse = "";
			validationResponseError = "";

			Contacts = new List<string>();
			ImportContacts = false;
			LocalTokenLoaded = false;

			this.Email = "";
			this.AccessToken = "";
			this.RefreshToken = "";
            this.Expires = "";
			this.Code = "";
		}


		/// <summary>
		/// Saves the state, code verifier and code challenge together so that they stay paired for
		/// one authorization attempt.
		/// </summary>
		public void StoreAuthData(string state, string codeVerifier, string codeChallenge) {
			this.State = state;
			this.CodeVerifier = codeVerifier;
			this.CodeChallenge = codeChallenge;
		}

		/// <summary>
		/// Shortens a secret for logging. For example, "abcdefghij" (10 characters) becomes
		/// "abcd***ghij", while any value of 8 characters or fewer becomes just "***". Null or
		/// empty input comes back as it was.
		/// </summary>
		private static string MaskSecret(string value) {
			if (string.IsNullOrEmpty(value)) {
				return value;
			}
			return value.Length > 8 ? value.Substring(0, 4) + "***" + value.Substring(value.Length - 4) : "***";
		}

		/// <summary>
		/// Reads the cache file for Email and decrypts three values from it. It sets AccessToken,
		/// RefreshToken and Expires, and returns true, only if all three decrypt to non-empty
		/// strings; otherwise none of the properties change.
		/// </summary>
		private bool LoadLocalToken() {
			List<KeyValuePair<string, string>> tokenFields = new List<KeyValuePair<string, string>>();

			string encrAccessToken = "";
			string encrRefreshToken = "";
			string encrExpires = "";

			// Without an email there is no file name, so no cache can be loaded.
			if (string.IsNullOrEmpty(Email)) {
				return false;
			}

            if (!File.Exists(cachePath + Email + "_token"))
            {
                return false;
            }

			try {
				string[] fields = File.ReadAllLines(cachePath + Email + "_token");
                if (fields.Length > 0) {
                    string key = "";
                    string value = "";

                    int separatorPosition = -1;

                    // Each line is expected in the form key:value. Blank lines, lines under 10
                    // characters and lines with no colon after the first character are skipped.
                    foreach (string field in fields) {
                        if (string.IsNullOrEmpty(field)) {
                            continue;
                        }
                        if (field.Length < 10) {
                            continue;
                        }
                        separatorPosition = field.IndexOf(":");
                        if (separatorPosition <= 0) {
                            continue;
                        }

                        // The split is at the first colon, so any further colons remain part of
                        // the value. For example, "Expires : abc" gives the key "expires" and the
                        // value "abc" once trimmed and lowercased.
                        key = field.Substring(0, separatorPosition);
                        value = field.Substring(separatorPosition + 1, field.Length - (separatorPosition + 1));

                        if (string.IsNullOrEmpty(key) || string.IsNullOrEmpty(value)) {
                            continue;
                        }

                        key = key.Trim();
                        key = key.ToLower();
                        value = value.Trim();


                        KeyValuePair<string, string> field_pair = new KeyValuePair<string, string>(key, value);
                        tokenFields.Add(field_pair);
                    }
                }
            } catch (Exception ex) {
				App.LogOAuthInfo(logPrefix + ex.Message);
            }

			// At least three pairs must be parsed before any key is looked at. A key that is
			// absent keeps its empty string, and that fails the final check.
			if (tokenFields.Count >= 3) {
                foreach (KeyValuePair<string, string> field in tokenFields) {
                    if (field.Key == "access_token") {
						encrAccessToken = field.Value;
					}
                    if (field.Key == "refresh_token") {
						encrRefreshToken = field.Value;
					}
                    if (field.Key == "expires") {
						encrExpires = field.Value;
					}
				}
			}

			string decrAccessToken = "";
			string decrRefreshToken = "";
			string decrExpires = "";

			// If one Decrypt call throws, the calls after it in the block do not run and those
			// values stay empty.
			try {
				decrAccessToken = Encryption.Decrypt(encrAccessToken);
				decrRefreshToken = Encryption.Decrypt(encrRefreshToken);
				decrExpires = Encryption.Decrypt(encrExpires);
			} catch (Exception ex) {
				App.LogOAuthInfo(logPrefix + ex.Message);
			}

			if (!string.IsNullOrEmpty(decrAccessToken) && 
				!string.IsNullOrEmpty(decrRefreshToken) && 
				!string.IsNullOrEmpty(decrExpires)) {

				AccessToken = decrAccessToken;
				RefreshToken = decrRefreshToken;
				Expires = decrExpires;

				return true;
			}

			return false;
		}

		/// <summary>
		/// Loads the cached token, then refreshes it when it is expired, within 60 seconds of
		/// expiry, or missing. The refresh blocks the calling thread until it finishes.
		/// </summary>
		public void LoadToken() {

			LocalTokenLoaded = LoadLocalToken();

			if (!this.LocalTokenLoaded) {
				return;
			}

			// Current Unix time in whole seconds, the same scale that StoreToken writes into
			// Expires.
			TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
			int UTCCurrentTimestamp = (int)ts.TotalSeconds;

			int expiredTimestamp = 0;

			try {
				if (!string.IsNullOrEmpty(Expires)) {
					// An unparsable Expires falls back to 0, which always forces a refresh below.
					expiredTimestamp = Convert.ToInt32(Expires);
				}
			} catch (Exception ex) {
				expiredTimestamp = 0;
				App.LogOAuthInfo(logPrefix + ex.Message);
			}

			// For example, with Expires = 1000, a refresh happens at any time from 940 onward. The
			// 60-second margin stops a token from running out while in use.
			if (UTCCurrentTimestamp >= expiredTimestamp - 60 || string.IsNullOrEmpty(AccessToken)) {
				                
				// Refresh the token
				this.RefreshTokenTask().Wait();

				// RefreshTokenTask leaves AccessToken empty on any failure. This marks the account
				// as not loaded, so callers see the same result as having no cache.
				if (string.IsNullOrEmpty(AccessToken)) {
					LocalTokenLoaded = false;
					AccessToken = string.Empty;
                }
			}
		}


		/// <summary>
		/// Property names match Google's JSON keys exactly, so Newtonsoft maps them without
		/// attributes. RequestAccessTokenTask uses this to read the code-exchange reply.
		/// </summary>
		public class AccessTokenSuccess
		{
			public string access_token { get; set; }

			public Int32 expires_in { get; set; }

			public string refresh_token { get; set; }

			public string scope { get; set; }

			public string token_type { get; set; }

			public string id_token { get; set; }
		}

		/// <summary>
		/// Has no refresh_token field, so RefreshTokenTask keeps the refresh token it already
		/// holds.
		/// </summary>
		public class RefreshTokenSuccess
		{
			public string access_token { get; set; }

			public Int32 expires_in { get; set; }

			public string scope { get; set; }

			public string token_type { get; set; }

			public string id_token { get; set; }
		}

		/// <summary>
		/// Used to parse both refresh-token failures and tokeninfo errors; only error and
		/// error_description are read.
		/// </summary>
		public class RefreshTokenError
		{
            public string error { get; set; }
            public string error_description { get; set; }
            public List<int> error_codes { get; set; }
            public string timestamp { get; set; }
            public string trace_id { get; set; }
            public string correlation_id { get; set; }
        }
        

		// Inner Class
		// See: https://people.googleapis.com/$discovery/rest?version=v1
		public class GmailContactList
		{
			/// <summary>
			/// A single page of connections; NextPageToken is empty on the last page, and that ends
			/// the paging loop.
			/// </summary>
			[Newtonsoft.Json.JsonProperty("connections")]
			public List<GmailContactValue> Connections { get; set; }

			[Newtonsoft.Json.JsonProperty("nextPageToken")]
			public string NextPageToken { get; set; }
		}

		/// <summary>
		/// Names are mapped but only EmailAddresses is read when collecting contacts.
		/// </summary>
		public class GmailContactValue
		{
			[Newtonsoft.Json.JsonProperty("names")]
			public List<GmailContactName> Names { get; set; }

			[Newtonsoft.Json.JsonProperty("emailAddresses")]
			public List<GmailContactEmail> EmailAddresses { get; set; }
		}

		public class GmailContactName
		{
			[Newtonsoft.Json.JsonProperty("displayName")]
			public string DisplayName { get; set; }

			[Newtonsoft.Json.JsonProperty("givenName")]
			public string GivenName { get; set; }

			[Newtonsoft.Json.JsonProperty("familyName")]
			public string FamilyName { get; set; }
		}

		public class GmailContactEmail
		{
			[Newtonsoft.Json.JsonProperty("value")]
			public string Value { get; set; }
		}

		/*
		{
			"error": {
			"code": 403,
			"message": "Request had insufficient authentication scopes.",
			"status": "PERMISSION_DENIED",
			"details": [
				{
				"@type": "type.googleapis.com/google.rpc.ErrorInfo",
				"reason": "ACCESS_TOKEN_SCOPE_INSUFFICIENT",
				"domain": "googleapis.com",
				"metadata": {
					"service": "people.googleapis.com",
					"method": "google.people.v1.PeopleService.ListConnections"
				}
				},
				{
				"@type": "type.googleapis.com/google.rpc.LocalizedMessage",
				"locale": "en-US",
				"message": "Request had insufficient authentication scopes."
				}
			]
			}
		}
		*/

		public class GmailContactsError
		{
			/// <summary>
			/// Wraps the error object of the shape shown in the block comment above; only Message
			/// is logged.
			/// </summary>
			[Newtonsoft.Json.JsonProperty("error")]
			public GmailErrorDetails Error { get; set; }
		}

		public class GmailErrorDetails
		{
			[Newtonsoft.Json.JsonProperty("message")]
			public string Message { get; set; }

			[Newtonsoft.Json.JsonProperty("code")]
			public int Code { get; set; }
		}


		/// <summary>
		/// Pages through the People API connections with the current AccessToken as a Bearer token.
		/// Each email address found is added to Contacts unless the same string is already there.
		/// Any exception is logged and ends the import, keeping the addresses gathered so far.
		/// </summary>
		public async Task RequestContactsTask()
		{
			try {
				
				// Clearing first stops earlier default headers from piling up before the
				// Authorization header is set.
				this.client.DefaultRequestHeaders.Clear();
				this.client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", this.AccessToken);


    			Uri baseAddress = new Uri("https://people.googleapis.com");

				string pageToken = null;
				do {
                // The first request has no page token. Later requests add the previous reply's
                // token, URI-escaped so that any reserved characters in it survive the query
                // string.
                Uri contactUri = new Uri(baseAddress, "v1/people/me/connections?personFields=names,emailAddresses" + (string.IsNullOrEmpty(pageToken) ? "" : "&pageToken=" + Uri.EscapeDataString(pageToken)));
				// Reset before the request so that a failed page leaves it null and the loop
				// stops.
				pageToken = null;
				

				HttpResponseMessage response = await this.client.GetAsync(contactUri);

				string sResponse = await response.Content.ReadAsStringAsync();

				if (response.StatusCode == System.Net.HttpStatusCode.OK) {
					
                    GmailContactList obj = null;
					obj = Newtonsoft.Json.JsonConvert.DeserializeObject<GmailContactList>(sResponse);
					pageToken = obj?.NextPageToken;

					if (obj != null) {
                        string contactItem = "";
						bool existed = false;

                        if (obj.Connections != null && obj.Connections.Count > 0) {

                            foreach (GmailContactValue value in obj.Connections) {

                                if (value.EmailAddresses != null && value.EmailAddresses.Count > 0) {
                                    foreach (GmailContactEmail email in value.EmailAddresses) {

                                        contactItem = email.Value;

										existed = false;

										// The duplicate test uses string Equals, which is
										// case-sensitive, so addresses that differ only in case
										// are both kept.
										if (this.Contacts.Count > 0) {
											for (int i = 0; i < this.Contacts.Count; i++) {

												if (this.Contacts[i].Equals(contactItem)) {
													existed = true;
                                                    break;
												}
											}
										}

                                        if (existed == false) {
                                            this.Contacts.Add(contactItem);
                                        }
                                    }
                                }
                            }
                        } 

					}
				} else {

				    // A non-200 reply ends paging; the reply body is parsed as a Google error only
				    // to log its message.
				    App.LogOAuthInfo("There were problems retrieving your contact list");
					if (!string.IsNullOrEmpty(sResponse)) {
                        GmailContactsError obj = Newtonsoft.Json.JsonConvert.DeserializeObject<GmailContactsError>(sResponse);
                        if (obj != null) {
                            App.LogOAuthInfo("Gmail contacts import error: " + obj.Error.Message);
                        }
					}
                }
				} while (!string.IsNullOrEmpty(pageToken));

			} catch (Exception ex) {
				App.LogOAuthInfo(ex.Message);
			}

		}

		/// <summary>
		/// Exchanges an authorization code at the v4 token endpoint using PKCE. It keeps the
		/// returned tokens only when all three fields are present and GoogleTokenMatchingToEmail
		/// confirms that the token belongs to Email; otherwise the existing properties stay as they
		/// were.
		/// </summary>
		private async Task RequestGoogleAccessToken(string code, string code_verifier, string redirectURI) {
            App.LogOAuthInfo("Google access token request for " + this.Email + " started. Code=" + MaskSecret(code) + ", Code_verifier=" + MaskSecret(code_verifier) +
							" redirectedURI=" + redirectURI);

			string access_token = "";
			string refresh_token = "";
			string expires_in = "";

			string token_endpoint = "https://www.googleapis.com/oauth2/v4/token";

			// Only the redirect URI is URI-escaped here; the other values go into the form body as
			// they are given.
			string parameters = string.Format("code={0}&redirect_uri={1}&client_id={2}&code_verifier={3}&client_secret={4}&scope=&grant_type=authorization_code", 
											code, Uri.EscapeDataString(redirectURI), this.googleClientId, code_verifier, this.googleClientSecret);

			HttpWebRequest tokenRequest = (HttpWebRequest)WebRequest.Create(token_endpoint);
			tokenRequest.Method = "POST";
			tokenRequest.ContentType = "application/x-www-form-urlencoded";
			tokenRequest.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

            
			// Content length is the ASCII byte count of the form string, set before the request
			// stream is opened.
			byte[] _byteVersion = System.Text.Encoding.ASCII.GetBytes(parameters);
			tokenRequest.ContentLength = _byteVersion.Length;

			Stream stream = tokenRequest.GetRequestStream();
			await stream.WriteAsync(_byteVersion, 0, _byteVersion.Length);
			stream.Close();
						
			try {
				WebResponse tokenResponse = await tokenRequest.GetResponseAsync();
				using (StreamReader reader = new StreamReader(tokenResponse.GetResponseStream())) {

					string responseBody = await reader.ReadToEndAsync();
					App.LogOAuthInfo("Google access token request response received for " + this.Email + ": " + responseBody.Length + " characters");

                    // Newtonsoft turns the numeric expires_in into a string here, which is why the
                    // dictionary type can be string to string.
                    var objReceived = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(responseBody);

                    try {
                        var objDump = Newtonsoft.Json.JsonConvert.SerializeObject(objReceived, Newtonsoft.Json.Formatting.Indented);
                    } catch (Exception) {

                    }

                    access_token = objReceived["access_token"];
                    refresh_token = objReceived["refresh_token"];
                    expires_in = objReceived["expires_in"];

                    App.LogOAuthInfo("Google access token results for " + this.Email + ":\r\n\tAccessToken: " + MaskSecret(access_token) + 
                                                                         "\r\n\tRefreshToken: " + MaskSecret(refresh_token) + 
                                                                         "\r\n\tExpiredIn: " + expires_in);
                }
            } catch (WebException ex) {
                
                App.LogOAuthInfo("Google access token request failed for " + this.Email + ": " + ex.Message);
                access_token = "";
                refresh_token = "";
                expires_in = "";

                // A protocol error carries Google's error reply, which is read and logged.
                if (ex.Status == WebExceptionStatus.ProtocolError) {                    

                    var response = ex.Response as HttpWebResponse;
                    if (response != null) {
                        using (StreamReader reader = new StreamReader(response.GetResponseStream())) {

                            string responseBody = await reader.ReadToEndAsync();
                            if (!string.IsNullOrEmpty(responseBody)) {
                                App.LogOAuthInfo("Google access token request error for " + this.Email + ":\r\n" + responseBody);
                            }
                        }
                    }
                }
            }
            
			
            if (string.IsNullOrEmpty(access_token) || string.IsNullOrEmpty(refresh_token) || string.IsNullOrEmpty(expires_in)) {
                if (string.IsNullOrEmpty(access_token)) {
                    App.LogOAuthInfo("Google access token request for " + this.Email + ": access_token is empty,");
                }
                if (string.IsNullOrEmpty(refresh_token)) {
                    App.LogOAuthInfo("Google access token request for " + this.Email + ": refresh_token is empty,");
                }
                if (string.IsNullOrEmpty(expires_in)) {
                    App.LogOAuthInfo("Google access token request for " + this.Email + ": expires_in is empty,");
                }
			} else {

				// Validation runs synchronously and, if the token is invalid, can clear
				// AccessToken and Expires before any new values are set.
				bool validate = this.GoogleTokenMatchingToEmail(access_token);
				if (validate == true) {
					this.AccessToken = access_token;
					App.LogInfo("googleAccessToken = " + MaskSecret(this.AccessToken));

                    this.RefreshToken = refresh_token;
					this.Expires = expires_in;
				}
            }

			App.LogOAuthInfo("Google access token request for " + this.Email + " completed.");
        }

		/// <summary>
		/// For example, the bytes 0xFB 0xFF encode to "+/8=", which this turns into "-_8".
		/// </summary>
		public static string GoogleBASE64urlencodeNoPadding(byte[] buffer) {
			// Uses URL-safe sets of characters, not padded with '=', as specified in RFC 4648-section 5
			string s = Convert.ToBase64String(buffer); // RFC 4648 Base64 encoding
			s = s.Replace("+", "-"); // 62nd char of encoding
			s = s.Replace("/", "_"); // 63rd char of encoding
			s = s.Replace("=", ""); // Remove any trailing '='s
			return s;
		}

		/// <summary>
		/// Calls tokeninfo for the given access token and stores the reply body in exactly one of
		/// the two validation fields. A failed request is logged, and both fields keep whatever the
		/// caller last set.
		/// </summary>
		private async Task GoogleTokenValidationTask(string access_token) {
			if (string.IsNullOrWhiteSpace(access_token)) {
			    this.validationResponseError = "{\"error\":\"invalid_token\",\"error_description\":\"Invalid Value\"}";
				return;
            }
			string escapedAccess_token = Uri.EscapeDataString(access_token);
			Uri uri = new Uri("https://oauth2.googleapis.com/tokeninfo?access_token="+escapedAccess_token);
			try {
				var resp = await this.client.GetAsync(uri);
				var str = await resp.Content.ReadAsStringAsync();
				if (resp.StatusCode == System.Net.HttpStatusCode.OK) {
					this.validationResponse = str;
					return;
				} else {
					this.validationResponseError = str;
					return;
				}

			} catch (Exception ex) {
				App.LogOAuthInfo(logPrefix + " " + ex.Message);
			}
		}

		
		/// <summary>
		/// Returns true only when tokeninfo reports an email equal to Email, ignoring case. It
		/// clears AccessToken and Expires when Google reports invalid_token, and returns false on
		/// every other outcome, including exceptions.
		/// </summary>
		private bool GoogleTokenMatchingToEmail(string access_token) {
			// Tokens longer than 8 characters are logged as their first four characters, then ***,
			// then their last four, as MaskSecret does.
			string displayToken = access_token?.Length > 8
            ? $"{access_token.Substring(0, 4)}***{access_token.Substring(access_token.Length - 4)}"
            : access_token;
			App.LogOAuthInfo("Google access token validation request for " + this.Email + " started. Access token=" + displayToken);

			try {
				string responseBody = "";
				// Both fields are cleared first, so that after the wait below a non-empty field
				// can only have come from this call.
				this.validationResponse = "";
				this.validationResponseError = "";

				this.GoogleTokenValidationTask(access_token).Wait();

				// An empty success body means the call failed or threw. Only an invalid_token
				// error changes state.
				if (string.IsNullOrEmpty(this.validationResponse)) {

					if (!string.IsNullOrEmpty(this.validationResponseError)) {
						RefreshTokenError respError = Newtonsoft.Json.JsonConvert.DeserializeObject<RefreshTokenError>(validationResponseError);
						if (respError != null) {
							if (respError.error == "invalid_token") {
								App.LogOAuthInfo("Google token is invalid or expired: " + respError.error_description);
                                this.AccessToken = "";
                                this.Expires = "";
							}
						}
					}

					return false;
				} else {
					responseBody = this.validationResponse;
				}



				if (string.IsNullOrEmpty(responseBody)) {
					App.LogOAuthInfo("Google access token validation request for " + this.Email + ": response body is empty.");
					return false;
				}
				
				var objReceived = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(responseBody);

				try {
					var objDump = Newtonsoft.Json.JsonConvert.SerializeObject(objReceived, Newtonsoft.Json.Formatting.Indented);
				} catch (Exception) {

				}

				string accountEmail = null;
				// The email field appears only when the email scope was granted, so its absence is
				// logged as its own case.
				if (objReceived != null && objReceived.ContainsKey("email")) {
					accountEmail = objReceived["email"];
				}

				if (!string.IsNullOrEmpty(accountEmail)) {
                    if (accountEmail.ToLower().Equals(this.Email.ToLower())) {
						App.LogOAuthInfo("Google access token validation request for " + this.Email + ": token email equals to the account email.");
						return true;
					} else {
						App.LogOAuthInfo("Google access token validation request for " + this.Email + ": token email ("+ accountEmail + ") not equals to the account email (" + this.Email + ").");
                    }
				} else {
                    App.LogOAuthInfo("Google access token validiation request for " + this.Email + ": token email is empty or mail scope not granted access by user.");
				}
				
                App.LogOAuthInfo("Google access token validation request for " + this.Email + " completed.");
			} catch (Exception ex) {
				App.LogOAuthInfo("Google access token validation request for " + this.Email + " error: " + ex.Message);
			}

			return false;
		}

		// ref: https://developers.google.com/identity/protocols/oauth2/native-app#create-code-challenge
		public static string GoogleRandomDataBase64url(uint length) {
			RNGCryptoServiceProvider dataProvider = new RNGCryptoServiceProvider();
			byte[] buffer = new byte[length];
			dataProvider.GetBytes(buffer);
			return GoogleBASE64urlencodeNoPadding(buffer);
		}


		// ref: https://developers.google.com/identity/protocols/oauth2/native-app#exchange-authorization-code
		public async Task RequestAccessToken(string authorizationCode, string codeVerifier) {

			string tokenUrl = "https://oauth2.googleapis.com/token";

			var requestParams = new Dictionary<string, string> {
				{ "code", authorizationCode },
				{ "client_id", googleClientId },
				{ "client_secret", googleClientSecret },
				{ "redirect_uri", googleRedirectUri },
				{ "grant_type", "authorization_code" },
				{ "code_verifier", codeVerifier },
			};

			var content = new FormUrlEncodedContent(requestParams);
			HttpResponseMessage response = await this.client.PostAsync(tokenUrl, content);
			string text = await response.Content.ReadAsStringAsync();
			App.LogOAuthInfo("Token response: " + response.StatusCode);

			if (response.StatusCode == System.Net.HttpStatusCode.OK) {

				// The dynamic cast to string turns the numeric expires_in into text, for example
				// 3599 becomes "3599".
				dynamic o = Newtonsoft.Json.JsonConvert.DeserializeObject(text);
				this.AccessToken = ((string)o.access_token);
				this.RefreshToken = ((string)o.refresh_token);
				this.Expires = ((string)o.expires_in);
                App.LogOAuthInfo("Access Token: " + MaskSecret(this.AccessToken));
            } else {
                App.LogOAuthInfo("Failed to get access token.");
            }
        }






		/// <summary>
		/// Exchanges Code for tokens with a synchronous request inside an async method. Any non-200
		/// reply throws a WebException, which is logged, and leaves accessToken empty.
		/// </summary>
		public async Task RequestAccessTokenTask() {

		    // Sets the protocol for the whole process, not just this request.
		    System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;
			
            WebRequest request = System.Net.WebRequest.Create(new Uri("https://oauth2.googleapis.com/token"));

			request.Method = "POST";

			string post_data = "code=" + this.Code + "&";
			post_data = post_data + "client_id=" + this.googleClientId + "&";
			post_data = post_data + "client_secret=" + this.googleClientSecret + "&";
			post_data = post_data + "redirect_uri=" + System.Uri.EscapeDataString(googleRedirectUri) + "&";
			post_data += "grant_type=authorization_code&";
			post_data += "access_type=offline";

			string accessToken = "";
			string refreshToken = "";
			int expires_in = -1;

			try {
				byte[] byteArray = System.Text.Encoding.UTF8.GetBytes(post_data);

				request.ContentType = "application/x-www-form-urlencoded";
				request.ContentLength = byteArray.Length;

				Stream dataStream = request.GetRequestStream();
				dataStream.Write(byteArray, 0, byteArray.Length);
				dataStream.Close();

				WebResponse response = request.GetResponse();

				string responseFromServer = new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd();

				if (((HttpWebResponse)response).StatusCode == HttpStatusCode.OK) {

					if (!string.IsNullOrEmpty(responseFromServer)) {

						AccessTokenSuccess tokenResult = Newtonsoft.Json.JsonConvert.DeserializeObject<AccessTokenSuccess>(responseFromServer);

						if (tokenResult != null) {

							accessToken = tokenResult.access_token;
							refreshToken = tokenResult.refresh_token;
							expires_in = tokenResult.expires_in;
						}
					}
				} else {
					App.LogOAuthInfo("Google request token status code: " + ((HttpWebResponse)response).StatusCode.ToString());
				}

			} catch (Exception ex) {
				App.LogOAuthInfo(ex.Message);        
			}

            // Outside contact import, a token is cached through StoreToken only when it has a
            // positive lifetime. During contact import the token is kept in memory only, even if
            // it is empty.
            if (this.ImportContacts == false) {
				if (!string.IsNullOrEmpty(accessToken) && 
					expires_in > 0) {
					this.StoreToken(accessToken, refreshToken, expires_in);

					// StoreToken already sets AccessToken when its own checks pass. This line also
					// sets it when StoreToken returns early, for example because Email is empty.
					this.AccessToken = accessToken;
				}
			} else {
				this.AccessToken = accessToken;
			}
		}

		/// <summary>
		/// Writes the token to memory and disk only if all three values and Email are present and
		/// the lifetime is positive; otherwise it returns without changing anything.
		/// </summary>
		private void StoreToken(string _accessToken, string _refreshToken, int expires_in) {
			if (string.IsNullOrEmpty(_accessToken)) {
				return;
			}

			if (string.IsNullOrEmpty(_refreshToken)) {
				return;
			}

			if (expires_in <= 0) {
				return;
			}

			if (string.IsNullOrEmpty(Email)) {
				return;
            }
            
			TimeSpan ts = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
			int UTCCurrentTimestamp = (int)ts.TotalSeconds;

			this.AccessToken = _accessToken;
			this.RefreshToken = _refreshToken;
            // Converts the relative lifetime to an absolute Unix time. For example, at 1000
            // seconds with a lifetime of 3600, Expires becomes "4600".
            this.Expires = (UTCCurrentTimestamp + expires_in).ToString();

            string tokenGroup = "";
			// Lines of the form key:encrypted-value, matching what LoadLocalToken parses; the last
			// line has no line break.
			tokenGroup += "access_token:" + Encryption.Encrypt(_accessToken) + "\r\n";
			tokenGroup += "refresh_token:" + Encryption.Encrypt(_refreshToken) + "\r\n";
			tokenGroup += "expires:" + Encryption.Encrypt((UTCCurrentTimestamp + expires_in).ToString());

			// Overwrites any earlier token file for this email. A missing cache folder or a write
			// error throws to the caller.
			System.IO.File.WriteAllText(cachePath + Email +"_token", tokenGroup);
		}

		/// <summary>
		/// Uses the stored refresh token to get a new access token. On success it reuses the old
		/// refresh token and caches the new expiry; on any failure it leaves AccessToken empty.
		/// </summary>
		private async Task RefreshTokenTask() {

			System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            FormUrlEncodedContent content = new FormUrlEncodedContent(new Dictionary<string, string> {
                { "client_id", googleClientId},
                { "client_secret", googleClientSecret},
                { "grant_type","refresh_token"},
                { "refresh_token", this.RefreshToken},
                { "access_type", "offline" },
            });

			string _accessToken = "";
			int _expires_in = -1;

			try {
				Uri tokenUri = new Uri("https://oauth2.googleapis.com/token");

				HttpResponseMessage responseMsg = await this.client.PostAsync(tokenUri, content);
				string response = await responseMsg.Content.ReadAsStringAsync();

                // A 200 reply is only used if its body is non-empty; otherwise the lifetime stays
                // -1 and the refresh counts as failed.
                if (responseMsg.StatusCode == System.Net.HttpStatusCode.OK && !string.IsNullOrEmpty(response)) {

                    RefreshTokenSuccess tokenResult = Newtonsoft.Json.JsonConvert.DeserializeObject<RefreshTokenSuccess>(response);

                    if (tokenResult != null) {
                        _accessToken = tokenResult.access_token;
                        _expires_in = tokenResult.expires_in;
                    }
                } else {
					if (!string.IsNullOrEmpty(response)) {

                        RefreshTokenError respError = Newtonsoft.Json.JsonConvert.DeserializeObject<RefreshTokenError>(response);
						if (respError != null) {
							// invalid_grant means the refresh token itself is no longer accepted.
							// Clearing all three values makes the next StoreToken call do nothing.
							if (respError.error == "invalid_grant") {
                                this.AccessToken = "";
                                this.RefreshToken = "";
                                this.Expires = "";
                            }
						}
					}

                }

			} catch (Exception ex) {
				App.LogOAuthInfo("Gmail refresh token exception: " + ex.Message);
			}

			if (!string.IsNullOrEmpty(_accessToken) && 
				_expires_in > 0) {
				// StoreToken also needs a non-empty RefreshToken and Email. The assignment on the
				// next line sets the new access token even when that check fails.
				this.StoreToken(_accessToken, this.RefreshToken, _expires_in);
				this.AccessToken = _accessToken;
			} else {
				this.AccessToken = string.Empty;
			}
		}

		
		

		/// <summary>
		/// Trades a code for tokens at the v4 endpoint, logs the masked access token and passes it
		/// to GoogleUserinfoCall. It does not set any token property.
		/// </summary>
		private async Task GooglePerformCodeExchange(string code, string code_verifier, string redirectURI) {

			App.LogOAuthInfo("Google code exchange request for " + this.Email + " started. Code=" + MaskSecret(code) + ", code_verifier=" + MaskSecret(code_verifier) + ", redirectURI=" + redirectURI);

			string token_endpoint = "https://www.googleapis.com/oauth2/v4/token";

			string parameters = string.Format("code={0}&redirect_uri={1}&client_id={2}&code_verifier={3}&client_secret={4}&scope=&grant_type=authorization_code", 
				code, Uri.EscapeDataString(redirectURI), this.googleClientId, code_verifier, this.googleClientSecret);

			HttpWebRequest tokenRequest = (HttpWebRequest)WebRequest.Create(token_endpoint);
			tokenRequest.Method = "POST";
			tokenRequest.ContentType = "application/x-www-form-urlencoded";
			tokenRequest.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

            
			byte[] _byteVersion = System.Text.Encoding.ASCII.GetBytes(parameters);
			tokenRequest.ContentLength = _byteVersion.Length;

			Stream stream = tokenRequest.GetRequestStream();
			await stream.WriteAsync(_byteVersion, 0, _byteVersion.Length);
			stream.Close();
						
			try {
				WebResponse tokenResponse = await tokenRequest.GetResponseAsync();
				using (StreamReader reader = new StreamReader(tokenResponse.GetResponseStream())) {

					string responseBody = await reader.ReadToEndAsync();
					App.LogOAuthInfo("Google code exchange request response received for " + this.Email + ": " + responseBody.Length + " characters");

                    var objReceived = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, string>>(responseBody);

                    try {
                        var objDump = Newtonsoft.Json.JsonConvert.SerializeObject(objReceived, Newtonsoft.Json.Formatting.Indented);
                    } catch (Exception) {

                    }

                    // The indexer throws if access_token is missing. That exception is not a
                    // WebException, so the catch below does not handle it.
                    var access_token = objReceived["access_token"];

					App.LogOAuthInfo("Google code exchange request access token for " + this.Email + ": " + MaskSecret(access_token));

                    this.GoogleUserinfoCall(access_token);
				}
				
				App.LogOAuthInfo("Google code exchange request for " + this.Email + " completed.");
			} catch (WebException ex) {
				App.LogOAuthInfo("Google code exchange request failed for " + this.Email + ": " + ex.Message);

				if (ex.Status == WebExceptionStatus.ProtocolError) {                    

					var response = ex.Response as HttpWebResponse;
					if (response != null) {
						using (StreamReader reader = new StreamReader(response.GetResponseStream())) {

							string responseBody = await reader.ReadToEndAsync();
							if (!string.IsNullOrEmpty(responseBody)) {
								App.LogOAuthInfo("Google code exchange error for " + this.Email + ":\r\n" + responseBody);
							}
						}
					}
				}
			}
		}

		/// <summary>
		/// Requests the signed-in user's profile with the given token and logs the raw reply.
		/// Request errors are not caught here.
		/// </summary>
		private async Task GoogleUserinfoCall(string access_token) {

			string userinfo_endpoint = "https://www.googleapis.com/oauth2/v3/userinfo";

            App.LogOAuthInfo("Google user info request for " + this.Email + " started.");

            HttpWebRequest userinfoRequest = (HttpWebRequest)WebRequest.Create(userinfo_endpoint);
			userinfoRequest.Method = "GET";
			// The header is added as a single raw "Name: value" string, which
			// WebHeaderCollection.Add accepts.
			userinfoRequest.Headers.Add(string.Format("Authorization: Bearer {0}", access_token));
			userinfoRequest.ContentType = "application/x-www-form-urlencoded";
			userinfoRequest.Accept = "Accept=text/html,application/xhtml+xml,application/xml;q=0.9,*/*;q=0.8";

			var userinfoResponse = await userinfoRequest.GetResponseAsync();
			using (StreamReader userinfoResponseReader = new StreamReader(userinfoResponse.GetResponseStream())) {
				var userinfoResponseString = await userinfoResponseReader.ReadToEndAsync();
                App.LogOAuthInfo("Google user info request response for " + this.Email + ":\r\n" + userinfoResponseString);
            }

            App.LogOAuthInfo("Google user info request for " + this.Email + " completed.");
        }

	}
}
