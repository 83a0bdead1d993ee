/*
 * Shows a feedback form with a prefilled reply-to address and posts the user's answers as a
 * URL-encoded form to a web endpoint. The static constructor builds the common and per-user data
 * paths. The instance constructor then lets CheckUserDataFolder redirect the per-user paths and
 * loads regInfo, which both the reply-to controls and CreatePostBody read. On Send, the body is
 * built on the UI thread, posted on a pool thread through WaitSendThread, PostHTTP and
 * PostFeedback, and sendSuccess decides back on the UI thread whether the window closes or reports
 * an error. The remaining handlers move, resize, minimize and maximize the window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Xml;
using System.Xml.Linq;
using Microsoft.Win32;

namespace UninstallFeedback
{
	public partial class MainWindow : Window
	{
		public MainWindow()
		{
			this.InitializeComponent();
			// Must run before GetRegistrationData and before the Accounts.xml path is built,
			// because it can replace MWPUserAppDataDirectory and UserRegistrationFile.
			this.CheckUserDataFolder();
			this.regInfo = this.GetRegistrationData();
			string accountsFilePath = MainWindow.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "Accounts.xml";
			List<string> emails = new List<string>();
			// A missing file leaves the list empty, and ExtractEmails also returns an empty list
			// for blank or malformed XML, so every one of these cases takes the text-box branch
			// below.
			if (File.Exists(accountsFilePath))
			{
				emails = MainWindow.ExtractEmails(File.ReadAllText(accountsFilePath));
			}
			// With no account addresses the free-text box is shown instead of the combo box,
			// prefilled with the registration email if there is one, and CreatePostBody then reads
			// the box.
			if (emails.Count == 0)
			{
				if (this.regInfo.ContainsKey(MainWindow.RegistrationComponents.Email))
				{
					this.TxtBxReplyTo.Text = this.regInfo[MainWindow.RegistrationComponents.Email];
				}
				this.TxtBxReplyTo.Visibility = Visibility.Visible;
				this.CmbBxReplyTo.Visibility = Visibility.Collapsed;
				return;
			}
			this.TxtBxReplyTo.Visibility = Visibility.Collapsed;
			this.CmbBxReplyTo.Visibility = Visibility.Visible;
			// The registration email is added first, so it lands at index 0 and becomes the
			// default selection. An account address equal to it is added again, not merged.
			if (this.regInfo.ContainsKey(MainWindow.RegistrationComponents.Email))
			{
				ComboBoxItem newItem = new ComboBoxItem();
				newItem.Content = this.regInfo[MainWindow.RegistrationComponents.Email];
				this.CmbBxReplyTo.Items.Add(newItem);
			}
			using (List<string>.Enumerator enumerator = emails.GetEnumerator())
			{
				while (enumerator.MoveNext())
				{
					ComboBoxItem newItem = new ComboBoxItem();
					newItem.Content = enumerator.Current;
					this.CmbBxReplyTo.Items.Add(newItem);
				}
			}
			if (this.CmbBxReplyTo.Items.Count > 0)
			{
				this.CmbBxReplyTo.SelectedIndex = 0;
			}
		}

		/// <summary>
		/// Records readiness and releases any thread waiting on serverReadyEvent.
		/// </summary>
		private void mailAPI_APIServerReady(object sender, TimeSpan readyTimeSpan)
		{
			this.isServerReady = true;
			this.serverReadyEvent.Set();
		}

		private void BtnCancel_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
		{
			base.OnClosing(e);
		}

		private void BtnSend_Click(object sender, RoutedEventArgs e)
		{
			this.isServerReady = true;
			// Disabling the button stops a second send while one is in flight. WaitSendThread
			// re-enables it only on failure.
			this.BtnSend.IsEnabled = false;
			if (this.isServerReady)
			{
				this.GrdSendingProgress.Visibility = Visibility.Visible;
				this.PrgBarSending.IsIndeterminate = true;
				// The body is built here because it reads WPF controls, which only the UI thread
				// may touch. The network post itself goes to the thread pool so the window stays
				// responsive.
				string postBody = this.CreatePostBody();
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.WaitSendThread), postBody);
			}
		}

		/// <summary>
		/// Runs on a pool thread. PostHTTP blocks until the post finishes and may set sendSuccess.
		/// A non-string argument is treated as success without posting.
		/// </summary>
		private void WaitSendThread(object o)
		{
			if (o is string)
			{
				this.PostHTTP((string)o);
			}
			else
			{
				this.sendSuccess = true;
			}
			// Invoke marshals back to the UI thread, which is required before closing the window
			// or changing controls. On failure the sending UI is undone so the user can retry.
			base.Dispatcher.Invoke(delegate
			{
				if (this.sendSuccess)
				{
					this.Close();
					return;
				}
				this.BtnSend.IsEnabled = true;
				this.PrgBarSending.IsIndeterminate = false;
				this.GrdSendingProgress.Visibility = Visibility.Collapsed;
				MessageBox.Show(this, "Sorry, a problem has occurred when trying to send feedback", base.Title);
			});
		}

		private void CheckUserDataFolder()
		{
			if (File.Exists(MainWindow.customUserDirectoryFile))
			{
				string mwpUserFolderPath = null;
				using (StreamReader userFileReader = new StreamReader(MainWindow.customUserDirectoryFile))
				{
					mwpUserFolderPath = userFileReader.ReadLine() + Path.DirectorySeparatorChar.ToString();
				}
				if (File.Exists(MainWindow.currentUserDirectoryFile))
				{
					string currentUserDir;
					using (StreamReader currentUserFileReader = new StreamReader(MainWindow.currentUserDirectoryFile))
					{
						currentUserDir = currentUserFileReader.ReadLine();
					}
					if (!string.IsNullOrEmpty(currentUserDir))
					{
						int lastBackslash = currentUserDir.LastIndexOf('\\');
						if (lastBackslash > -1)
						{
							currentUserDir = currentUserDir.Substring(lastBackslash + 1);
							using (StreamWriter currentUserFileWriter = new StreamWriter(MainWindow.currentUserDirectoryFile))
							{
								currentUserFileWriter.WriteLine(currentUserDir);
							}
						}
						mwpUserFolderPath += currentUserDir;
						MainWindow.MWPUserAppDataDirectory = mwpUserFolderPath;
						MainWindow.UserRegistrationFile = MainWindow.MWPUserAppDataDirectory + Path.DirectorySeparatorChar.ToString() + "key.file";
					}
				}
			}
		}

		/// <summary>
		/// Prefers the per-user key.file and falls back to the common one. If neither exists, the
		/// dictionary comes back empty, which CreatePostBody reports as a trial.
		/// </summary>
		private Dictionary<MainWindow.RegistrationComponents, string> GetRegistrationData()
		{
			Dictionary<MainWindow.RegistrationComponents, string> regData = new Dictionary<MainWindow.RegistrationComponents, string>();
			string regFile = MainWindow.UserRegistrationFile;
			if (!File.Exists(regFile))
			{
				regFile = MainWindow.RegistrationFile;
			}
			if (File.Exists(regFile))
			{
				using (StreamReader regFileReader = new StreamReader(regFile))
				{
					string line = regFileReader.ReadLine();
					if (!string.IsNullOrEmpty(line))
					{
						// The first line holds the encrypted key.
						regData.Add(MainWindow.RegistrationComponents.Key, Encryption.DecryptRegKey(line));
					}
					// The second line is read and discarded. The third line holds the encrypted,
					// semicolon-separated details.
					line = regFileReader.ReadLine();
					line = regFileReader.ReadLine();
					if (!string.IsNullOrEmpty(line))
					{
						string valueData = Encryption.DecryptRegKey(line);
						if (!string.IsNullOrEmpty(valueData))
						{
							string[] fields = valueData.Split(new char[]
							{
								';'
							});
							// With fewer than two fields, only the key is kept. For
							// "A;B;a@x;q;s;e" the result is first A, last B, email a@x, start s,
							// end e.
							if (fields.Length > 1)
							{
								regData.Add(MainWindow.RegistrationComponents.FirstName, fields[0]);
								regData.Add(MainWindow.RegistrationComponents.LastName, fields[1]);
								// A trailing "pregen" field marks a pregenerated entry, and then
								// no start or end dates are taken, even when six or more fields
								// exist.
								if (string.Equals(fields[fields.Length - 1], "pregen"))
								{
									regData.Add(MainWindow.RegistrationComponents.Pregen, "true");
								}
								else if (fields.Length >= 6)
								{
									regData.Add(MainWindow.RegistrationComponents.Start, fields[4]);
									regData.Add(MainWindow.RegistrationComponents.End, fields[5]);
								}
								// The email is the third field, but it is only taken when at least
								// four fields are present.
								if (fields.Length >= 4)
								{
									regData.Add(MainWindow.RegistrationComponents.Email, fields[2]);
								}
							}
						}
					}
					regFileReader.Close();
				}
			}
			return regData;
		}

		/// <summary>
		/// Missing or null entries become an empty string, so Uri.EscapeDataString never receives
		/// null, which would throw.
		/// </summary>
		private string GetRegValue(MainWindow.RegistrationComponents component)
		{
			string value;
			return this.regInfo.TryGetValue(component, out value) && value != null ? value : string.Empty;
		}

		/// <summary>
		/// Every value is escaped with Uri.EscapeDataString, so the finished body is pure ASCII, as
		/// PostFeedback's encoding expects.
		/// </summary>
		private string CreatePostBody()
		{
			StringBuilder postBody = new StringBuilder();
			postBody.Append("version=");
			try
			{
				string currentVersion = "";
				// These relative paths are resolved against the current working directory.
				if (File.Exists("MailWasherPro.exe"))
				{
					FileVersionInfo mailWasherProExe = FileVersionInfo.GetVersionInfo("MailWasherPro.exe");
					currentVersion = mailWasherProExe.ProductVersion;
					// The text up to and including the first dot is dropped: ProductVersion
					// "7.12.0" gives "12.0". With no dot, IndexOf gives -1 and the whole string is
					// kept.
					string productName = mailWasherProExe.ProductName + " " + currentVersion.Substring(currentVersion.IndexOf('.') + 1);
					postBody.Append(Uri.EscapeDataString(productName));
				}
				else if (File.Exists("MailWasher.exe"))
				{
					FileVersionInfo mailWasherExe = FileVersionInfo.GetVersionInfo("MailWasher.exe");
					currentVersion = mailWasherExe.ProductVersion;
					string productName = mailWasherExe.ProductName + " " + currentVersion.Substring(currentVersion.IndexOf('.') + 1);
					postBody.Append(Uri.EscapeDataString(productName));
				}
				else
				{
					// This is the registry fallback. Its value is used whole, and if nothing is
					// found, "version=" stays empty.
					RegistryKey mailWasherProSubKey = Registry.CurrentUser.OpenSubKey("Software\\Fenrorex\\MailWasherPro", false);
					if (mailWasherProSubKey != null)
					{
						object productVersion = mailWasherProSubKey.GetValue("InstalledVersion");
						if (productVersion != null && productVersion is string)
						{
							string productVersionString = productVersion as string;
							if (!string.IsNullOrEmpty(productVersionString))
							{
								currentVersion = productVersionString;
								string productName = "MailWasher " + currentVersion;
								postBody.Append(Uri.EscapeDataString(productName));
							}
						}
						mailWasherProSubKey.Close();
					}
				}
			}
			catch (Exception)
			{
				postBody.Append(Uri.EscapeDataString("not found"));
			}
			string replyTo = this.TxtBxReplyTo.Text;
			ComboBoxItem selectedReplyTo = this.CmbBxReplyTo.SelectedItem as ComboBoxItem;
			// The combo box value wins only while it is visible and has a selection. Otherwise the
			// text box value is used.
			if (this.CmbBxReplyTo.Visibility == Visibility.Visible && selectedReplyTo != null)
			{
				replyTo = selectedReplyTo.Content as string;
			}
			// A reply address is sent only when follow-up is checked and an address is present.
			if (this.ChkBxFollowUp.IsChecked.Value && !string.IsNullOrEmpty(replyTo))
			{
				postBody.AppendFormat("&reply_to={0}", Uri.EscapeDataString(replyTo));
			}
			postBody.Append("&reg_info=");
			// An empty registration dictionary sends "trial" and no other registration fields.
			// Otherwise all six fields are sent, and absent ones go as empty values.
			if (this.regInfo == null || this.regInfo.Count == 0)
			{
				postBody.Append("trial");
			}
			else
			{
				postBody.Append("registered");
				postBody.AppendFormat("&key={0}", Uri.EscapeDataString(this.GetRegValue(MainWindow.RegistrationComponents.Key)));
				postBody.AppendFormat("&first_name={0}", Uri.EscapeDataString(this.GetRegValue(MainWindow.RegistrationComponents.FirstName)));
				postBody.AppendFormat("&last_name={0}", Uri.EscapeDataString(this.GetRegValue(MainWindow.RegistrationComponents.LastName)));
				postBody.AppendFormat("&email={0}", Uri.EscapeDataString(this.GetRegValue(MainWindow.RegistrationComponents.Email)));
				postBody.AppendFormat("&start_date={0}", Uri.EscapeDataString(this.GetRegValue(MainWindow.RegistrationComponents.Start)));
				postBody.AppendFormat("&end_date={0}", Uri.EscapeDataString(this.GetRegValue(MainWindow.RegistrationComponents.End)));
			}
			if (!string.IsNullOrEmpty(this.TxtBxOtherSpecify.Text))
			{
				postBody.AppendFormat("&other={0}", Uri.EscapeDataString(this.TxtBxOtherSpecify.Text));
			}
			return postBody.ToString();
		}

		/// <summary>
		/// Success requires a 200 status and a non-empty response body. GetResponseAsync throws for
		/// error statuses, and every exception is swallowed, so any failure leaves sendSuccess as
		/// it was.
		/// </summary>
		private async Task PostFeedback(string content)
		{
			if (!string.IsNullOrEmpty(content))
			{
				try
				{
					HttpWebRequest sendReportRequest = (HttpWebRequest)WebRequest.Create("https://survey.example/survey/mwpro20xx");
					sendReportRequest.Method = "POST";
					sendReportRequest.ContentType = "application/x-www-form-urlencoded";
					// ContentLength must match the written byte count exactly. ASCII is enough
					// because CreatePostBody escapes all values.
					byte[] postBytes = Encoding.ASCII.GetBytes(content);
					sendReportRequest.ContentLength = postBytes.Length;
					Stream stream = sendReportRequest.GetRequestStream();
					await stream.WriteAsync(postBytes, 0, postBytes.Length);
					stream.Close();
					WebResponse sendReportResponse = await sendReportRequest.GetResponseAsync();
					using (StreamReader reader = new StreamReader(sendReportResponse.GetResponseStream()))
					{
						string result = await reader.ReadToEndAsync();
						if (((HttpWebResponse)sendReportResponse).StatusCode == HttpStatusCode.OK && !string.IsNullOrEmpty(result))
						{
							this.sendSuccess = true;
						}
					}
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// This method must not run on the UI thread. It is called from a pool thread, which has no
		/// synchronization context, so blocking on Wait does not hold up the awaits inside
		/// PostFeedback.
		/// </summary>
		private void PostHTTP(string content)
		{
			if (content != null)
			{
				try
				{
					this.PostFeedback(content).Wait();
				}
				catch
				{
				}
			}
		}

		/// <summary>
		/// Accepts a server certificate only when the chain and name checks report no policy
		/// errors.
		/// </summary>
		private static bool ValidateRemoteCertificate(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors policyErrors)
		{
			return policyErrors == SslPolicyErrors.None;
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			// If the content-sized window is taller than the work area, the height is fixed at
			// 500. For example, with a 700-pixel work area and a 900-pixel window, the window
			// shrinks to 500.
			if (SystemParameters.WorkArea.Height < base.ActualHeight)
			{
				base.SizeToContent = SizeToContent.Manual;
				base.Height = 500.0;
			}
		}

		/// <summary>
		/// Sends WM_SYSCOMMAND with wParam 61440 plus the direction value, so BottomRight (8) sends
		/// 61448. SendMessage returns only after the window has handled the message.
		/// </summary>
		private void ResizeWindow(MainWindow.ResizeDirection direction)
		{
			MainWindow.SendMessage(new WindowInteropHelper(this).Handle, WM_SYSCOMMAND, (IntPtr)(61440 + (int)direction), IntPtr.Zero);
		}

		private void ThumbResizeW_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.ResizeWindow(MainWindow.ResizeDirection.Left);
		}

		private void ThumbResizeN_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.ResizeWindow(MainWindow.ResizeDirection.Top);
		}

		private void ThumbResizeE_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.ResizeWindow(MainWindow.ResizeDirection.Right);
		}

		private void ThumbResizeS_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.ResizeWindow(MainWindow.ResizeDirection.Bottom);
		}

		private void ThumbResizeNW_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.ResizeWindow(MainWindow.ResizeDirection.TopLeft);
		}

		private void ThumbResizeNE_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.ResizeWindow(MainWindow.ResizeDirection.TopRight);
		}

		private void ThumbResizeSW_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.ResizeWindow(MainWindow.ResizeDirection.BottomLeft);
		}

		private void ThumbResizeSE_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.ResizeWindow(MainWindow.ResizeDirection.BottomRight);
		}

		private void Btn_Close_Window_Click(object sender, RoutedEventArgs e)
		{
			this.Close();
		}

		private void Drag(object sender, MouseButtonEventArgs e)
		{
			// DragMove throws unless the left button is down, so the state is checked first.
			if (e.ButtonState == MouseButtonState.Pressed)
			{
				this.DragMove();
			}
		}

		private void Btn_Max_Window_Click(object sender, RoutedEventArgs e)
		{
			if (base.WindowState == WindowState.Maximized)
			{
				base.WindowState = WindowState.Normal;
				return;
			}
			base.WindowState = WindowState.Maximized;
		}

		private void Btn_Min_Window_Click(object sender, RoutedEventArgs e)
		{
			base.WindowState = WindowState.Minimized;
		}

		/// <summary>
		/// Collects the EmailAddress text of every Account element at any depth, skipping accounts
		/// where it is absent or empty. Two accounts, one without an address, give one entry.
		/// Malformed XML gives an empty list; other exceptions propagate to the caller.
		/// </summary>
		public static List<string> ExtractEmails(string xmlContent)
		{
			if (string.IsNullOrWhiteSpace(xmlContent))
			{
				return new List<string>();
			}
			List<string> result;
			try
			{
				result = (from account in XDocument.Parse(xmlContent).Descendants("Account")
				select (account.Element("EmailAddress") == null) ? null : account.Element("EmailAddress").Value into email
				where !string.IsNullOrEmpty(email)
				select email).ToList<string>();
			}
			catch (XmlException)
			{
				result = new List<string>();
			}
			return result;
		}

		/// <summary>
		/// Paths derive from the machine-wide and roaming application data folders. The per-user
		/// directory and per-user key file are left writable so CheckUserDataFolder can redirect
		/// them.
		/// </summary>
		static MainWindow()
		{
			MainWindow.MWPCommonAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";
			MainWindow.MWPUserAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";
			MainWindow.RegistrationFile = MainWindow.MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "key.file";
			MainWindow.UserRegistrationFile = MainWindow.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "key.file";
			MainWindow.customUserDirectoryFile = MainWindow.MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "CustomDateFilesPath.dat";
			MainWindow.currentUserDirectoryFile = MainWindow.MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "redirect.dat";
		}

		private ManualResetEvent serverStartedEvent = new ManualResetEvent(false);

		private ManualResetEvent serverReadyEvent = new ManualResetEvent(false);

		private bool isServerReady;

		private ManualResetEvent emailSent = new ManualResetEvent(false);

		/// <summary>
		/// Written on the pool thread in PostFeedback and read in the dispatcher callback. It is
		/// never reset to false.
		/// </summary>
		private bool sendSuccess;

		/// <summary>
		/// Filled once in the constructor. It holds only the components found in the registration
		/// file.
		/// </summary>
		private Dictionary<MainWindow.RegistrationComponents, string> regInfo;

		public static readonly string MWPCommonAppDataDirectory;

		/// <summary>
		/// This field is not readonly, because CheckUserDataFolder may replace it before the
		/// Accounts.xml path is built.
		/// </summary>
		public static string MWPUserAppDataDirectory;

		private static readonly string RegistrationFile;

		private static string UserRegistrationFile;

		private static readonly string customUserDirectoryFile;

		private static readonly string currentUserDirectoryFile;

		private const int WM_SYSCOMMAND = 274;

		[DllImport("user32.dll", EntryPoint = "SendMessage", CharSet = CharSet.Auto)]
		private static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

		/// <summary>
		/// The values run from 1 to 8 in declaration order, and ResizeWindow adds each one to 61440
		/// to form the system command.
		/// </summary>
		private enum ResizeDirection
		{
			Left = 1,
			Right,
			Top,
			TopLeft,
			TopRight,
			Bottom,
			BottomLeft,
			BottomRight
		}

		/// <summary>
		/// Keys into regInfo. Only those present in the registration file get entries.
		/// </summary>
		private enum RegistrationComponents
		{
			Key,
			FirstName,
			LastName,
			Email,
			Start,
			End,
			Pregen
		}
	}
}
