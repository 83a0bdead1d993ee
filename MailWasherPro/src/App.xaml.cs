using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Automation.Provider;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using System.Xml;
using Microsoft.Web.WebView2.Core;

namespace MailWasherPro
{
    /// <summary>
    /// The program. OnStartup shows the splash, finds the data folders, loads the language and the
    /// registration, starts the engine, replays the stored settings into it and opens the main
    /// window. The statics below are what every window and page calls.
    /// </summary>
    public partial class App : Application
    {
        #region Data folders and files

        public static readonly string MWPCommonAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";
        /// <summary>
        /// CheckUserDataFolder may repoint this (and UserRegistrationFile) at start.
        /// </summary>
        public static string MWPUserAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";
        public static readonly string RegistrationFile = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "key.file";
        public static string UserRegistrationFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "key.file";
        private static readonly string customUserDirectoryFile = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "CustomDateFilesPath.dat";
        private static readonly string currentUserDirectoryFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "redirect.dat";
        /// <summary>
        /// Holds the encrypted date of the first start; the trial runs from it.
        /// </summary>
        private static readonly string installedDateFile = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "install.dat";

        private static string StartupFile
        {
            get { return MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "Startup.xml"; }
        }

        /// <summary>
        /// The installed languages live in the common data folder; until something has been put
        /// there, the Languages folder shipped beside the program is used.
        /// </summary>
        private static string LanguageDirectory
        {
            get
            {
                string dir = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "Languages";
                if (File.Exists(dir + Path.DirectorySeparatorChar + "Alias.xml"))
                    return dir;
                return AppDomain.CurrentDomain.BaseDirectory + "Languages";
            }
        }

        /// <summary>
        /// CustomDateFilesPath.dat names another root for the per-user data and redirect.dat the
        /// profile folder under it. Only the last segment of the profile is kept: "C:\Data\Profile1"
        /// is rewritten as "Profile1" and the folder becomes the custom root plus "Profile1".
        /// </summary>
        private static void CheckUserDataFolder()
        {
            if (File.Exists(customUserDirectoryFile))
            {
                string mwpUserFolderPath = null;
                using (StreamReader userFileReader = new StreamReader(customUserDirectoryFile))
                {
                    mwpUserFolderPath = userFileReader.ReadLine() + Path.DirectorySeparatorChar.ToString();
                }
                if (File.Exists(currentUserDirectoryFile))
                {
                    string currentUserDir;
                    using (StreamReader currentUserFileReader = new StreamReader(currentUserDirectoryFile))
                    {
                        currentUserDir = currentUserFileReader.ReadLine();
                    }
                    if (!string.IsNullOrEmpty(currentUserDir))
                    {
                        int lastBackslash = currentUserDir.LastIndexOf('\\');
                        if (lastBackslash > -1)
                        {
                            currentUserDir = currentUserDir.Substring(lastBackslash + 1);
                            using (StreamWriter currentUserFileWriter = new StreamWriter(currentUserDirectoryFile))
                            {
                                currentUserFileWriter.WriteLine(currentUserDir);
                            }
                        }
                        mwpUserFolderPath += currentUserDir;
                        MWPUserAppDataDirectory = mwpUserFolderPath;
                        UserRegistrationFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar.ToString() + "key.file";
                    }
                }
            }
        }

        public static XmlDocument GetDocumentFromFile(string file)
        {
            if (!File.Exists(file))
                return null;
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;
                doc.Load(file);
                return doc;
            }
            catch (Exception)
            {
                try
                {
                    string content;
                    using (StreamReader sr = new StreamReader(file))
                    {
                        content = sr.ReadToEnd();
                        using (StreamWriter sw = new StreamWriter(MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "XMLError.log", true))
                        {
                            sw.WriteLine(DateTime.Now.ToString());
                            sw.WriteLine(content);
                            sw.WriteLine();
                        }
                    }
                }
                catch (Exception)
                {
                    //ignore
                }
                return null;
            }
        }

        /// <summary>
        /// Returns the node at a path such as "GeneralSettings/Updates/NextUpdateCheck", creating
        /// every element of the path that is missing.
        /// </summary>
        public static XmlNode GetNodeFromPath(XmlDocument doc, string path)
        {
            XmlNode node = doc;
            foreach (string name in path.Split('/'))
            {
                XmlNode child = node.SelectSingleNode(name);
                if (child == null)
                {
                    child = node.AppendChild(doc.CreateElement(name));
                }
                node = child;
            }
            return node;
        }

        /// <summary>
        /// The full path of a program in the Windows or system folder, or the name itself when it
        /// is in neither.
        /// </summary>
        public static string GetFullSystemFilename(string fileName)
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), fileName);
            if (File.Exists(path))
                return path;
            path = Path.Combine(Environment.SystemDirectory, fileName);
            return File.Exists(path) ? path : fileName;
        }

        #endregion

        #region Language

        private const string DefaultLanguage = "English";
        private static XmlDocument LanguageDocument = null;
        private static Dictionary<string, string> languageAliases = null;
        private static string currentLanguageFile = null;

        /// <summary>
        /// The display name of the language in use, as listed in Alias.xml.
        /// </summary>
        public static string CurrentLanguage = null;

        /// <summary>
        /// The children of Language/TranslationData by element name.
        /// </summary>
        public static IDictionary<string, string> translationData = new Dictionary<string, string>();

        /// <summary>
        /// Display name to file name, from Alias.xml in the language folder.
        /// </summary>
        public static Dictionary<string, string> GetInstalledLanguages()
        {
            try
            {
                if (languageAliases == null)
                {
                    languageAliases = new Dictionary<string, string>();
                    string filePath = LanguageDirectory + Path.DirectorySeparatorChar + "Alias.xml";
                    XmlDocument doc = GetDocumentFromFile(filePath);
                    if (doc != null)
                    {
                        foreach (XmlNode langNode in doc.SelectNodes("LanguageAliases/Alias"))
                        {
                            XmlNode nameNode = langNode.Attributes.GetNamedItem("Filename");
                            XmlNode displayNode = langNode.Attributes.GetNamedItem("Display");
                            if (nameNode != null && displayNode != null)
                            {
                                languageAliases[displayNode.Value] = nameNode.Value;
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                LogExceptionError(ex);
            }
            return languageAliases;
        }

        /// <summary>
        /// Loads the language with this display name. A language with no file (the "Pirate" entry
        /// the selector always offers) keeps the current strings; with none loaded yet, English is
        /// used. Outside start-up the choice is stored in Startup.xml for the next start.
        /// </summary>
        public static void LoadLanguageDocument(string language, bool startup)
        {
            Dictionary<string, string> langs = GetInstalledLanguages();
            string fileName = null;
            XmlDocument doc = null;
            if (language != null && langs.TryGetValue(language, out fileName))
            {
                doc = GetDocumentFromFile(LanguageDirectory + Path.DirectorySeparatorChar + fileName);
            }
            if (doc == null && LanguageDocument == null && langs.TryGetValue(DefaultLanguage, out fileName))
            {
                LogError("Language not loaded: " + language);
                language = DefaultLanguage;
                doc = GetDocumentFromFile(LanguageDirectory + Path.DirectorySeparatorChar + fileName);
            }
            if (doc != null)
            {
                LanguageDocument = doc;
                currentLanguageFile = fileName;
                LoadTranslationData();
                PublishLanguageResources();
            }
            CurrentLanguage = language;

            if (!startup)
            {
                try
                {
                    XmlDocument startupDoc = GetDocumentFromFile(StartupFile) ?? new XmlDocument();
                    GetNodeFromPath(startupDoc, "StartupSettings/Language").InnerText = language;
                    startupDoc.Save(StartupFile);
                }
                catch (Exception ex)
                {
                    LogExceptionError(ex);
                }
            }
        }

        public static XmlDocument GetLanguageDocument()
        {
            return LanguageDocument;
        }

        /// <summary>
        /// The file name (such as "LanguageEN.xml") of the language in use.
        /// </summary>
        public static string GetCurrentLanguageFile()
        {
            return currentLanguageFile;
        }

        private static void LoadTranslationData()
        {
            Dictionary<string, string> data = new Dictionary<string, string>();
            XmlNode root = LanguageDocument.SelectSingleNode("Language/TranslationData");
            if (root != null)
            {
                foreach (XmlNode node in root.ChildNodes)
                {
                    if (node is XmlElement)
                        data[node.Name] = node.InnerText;
                }
            }
            translationData = data;
        }

        /// <summary>
        /// Every text and attribute of the language file becomes an application resource keyed by
        /// its path (e.g. "Language/InboxTab/StatusMenuDeleted/@Text"), for XAML that takes it as a
        /// DynamicResource. The first of same-named siblings wins, as in FindLanguageString.
        /// </summary>
        private static void PublishLanguageResources()
        {
            if (Current == null || LanguageDocument.DocumentElement == null)
                return;
            PublishLanguageNode(LanguageDocument.DocumentElement, LanguageDocument.DocumentElement.Name);
        }

        private static void PublishLanguageNode(XmlElement element, string path)
        {
            ResourceDictionary resources = Current.Resources;
            foreach (XmlAttribute attribute in element.Attributes)
            {
                resources[path + "/@" + attribute.Name] = attribute.Value.Trim();
            }
            HashSet<string> seen = new HashSet<string>();
            foreach (XmlNode child in element.ChildNodes)
            {
                XmlElement childElement = child as XmlElement;
                if (childElement != null && seen.Add(childElement.Name))
                    PublishLanguageNode(childElement, path + "/" + childElement.Name);
            }
            resources[path] = OwnText(element).Trim();
        }

        /// <summary>
        /// An element's own text, without that of the elements inside it (an entry such as
        /// "Progress/Exporting" has its own text and entries of its own).
        /// </summary>
        private static string OwnText(XmlNode node)
        {
            if (!(node is XmlElement) || !node.HasChildNodes || node.SelectSingleNode("*") == null)
                return node.InnerText;
            StringBuilder text = new StringBuilder();
            foreach (XmlNode child in node.ChildNodes)
            {
                if (child is XmlText || child is XmlCDataSection)
                    text.Append(child.Value);
            }
            return text.ToString();
        }

        /// <summary>
        /// The trimmed text at an XPath of the language file, or null when it has none.
        /// </summary>
        public static string FindLanguageString(string path)
        {
            string lang = null;
            try
            {
                if (LanguageDocument != null)
                {
                    XmlNode node = LanguageDocument.SelectSingleNode(path);
                    if (node != null)
                    {
                        lang = OwnText(node).Trim();
                    }
                }
            }
            catch (Exception)
            {
            }
            return lang;
        }

        public static string FindLanguageString(string section, string node)
        {
            return FindLanguageString(section + "/" + node);
        }

        public static string FindLanguageString(string section, string node, string attribute)
        {
            return FindLanguageString(section + "/" + node + "/" + attribute);
        }

        public static string FindLanguageStringUppercase(string section, string node)
        {
            string text = FindLanguageString(section, node);
            return text != null ? text.ToUpper() : null;
        }

        public static string FindLanguageStringUppercase(string section, string node, string attribute)
        {
            string text = FindLanguageString(section, node, attribute);
            return text != null ? text.ToUpper() : null;
        }

        /// <summary>
        /// Fills inlines from language text: "[b]" and "[/b]" start and end bold, and a line
        /// break (or the two characters "\n") breaks the line.
        /// </summary>
        public static void SetFormatTextContent(InlineCollection inlines, string text)
        {
            inlines.Clear();
            if (string.IsNullOrEmpty(text))
                return;
            string[] parts = text.Replace(@"\n", "\n").Split(new string[] { "[b]", "[/b]" }, StringSplitOptions.None);
            for (int i = 0; i < parts.Length; i++)
            {
                string[] lines = parts[i].Split('\n');
                for (int j = 0; j < lines.Length; j++)
                {
                    if (j > 0)
                        inlines.Add(new LineBreak());
                    if (lines[j].Length > 0)
                        inlines.Add(i % 2 == 1 ? (Inline)new Bold(new Run(lines[j])) : new Run(lines[j]));
                }
            }
        }

        public static void SetFormatTextContent1(InlineCollection inlines, string text)
        {
            SetFormatTextContent(inlines, text);
        }

        #endregion

        #region Startup settings

        /// <summary>
        /// Switches in Startup.xml (StartupSettings/GmailOAuth, DisablePasswordView, FALogin, FAURL),
        /// read at start.
        /// </summary>
        public static bool GmailOAuthEnabled = true;
        public static bool DisablePasswordView = false;
        /// <summary>
        /// "user;password" for the FirstAlert service, or null for the default login.
        /// </summary>
        public static string FALogin = null;
        /// <summary>
        /// The address of the First Alert service, or null for the default one.
        /// </summary>
        public static string FAURL = null;

        private static string ReadStartupSettings()
        {
            XmlDocument startupDoc = GetDocumentFromFile(StartupFile);
            if (startupDoc == null)
                return DefaultLanguage;
            XmlNode node = startupDoc.SelectSingleNode("StartupSettings/GmailOAuth");
            if (node != null)
                GmailOAuthEnabled = StringToBool(node.InnerText);
            node = startupDoc.SelectSingleNode("StartupSettings/DisablePasswordView");
            if (node != null)
                DisablePasswordView = StringToBool(node.InnerText);
            node = startupDoc.SelectSingleNode("StartupSettings/FALogin");
            if (node != null && node.InnerText.Length > 0)
                FALogin = node.InnerText;
            node = startupDoc.SelectSingleNode("StartupSettings/FAURL");
            if (node != null && node.InnerText.Length > 0)
                FAURL = node.InnerText;
            node = startupDoc.SelectSingleNode("StartupSettings/Language");
            return node != null && node.InnerText.Length > 0 ? node.InnerText : DefaultLanguage;
        }

        #endregion

        #region Logging

        private static readonly object logLock = new object();

        private static void WriteLog(string fileName, string text)
        {
            try
            {
                lock (logLock)
                {
                    File.AppendAllText(MWPUserAppDataDirectory + Path.DirectorySeparatorChar + fileName,
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss ") + text + Environment.NewLine);
                }
            }
            catch (Exception)
            {
                //a log that cannot be written is skipped
            }
        }

        public static void LogInfo(string text)
        {
            WriteLog("MWPLog.txt", text);
        }

        public static void LogError(string text)
        {
            WriteLog("MWPLog.txt", "ERROR " + text);
        }

        public static void LogExceptionError(Exception ex)
        {
            LogError(ex.ToString());
        }

        public static void LogOAuthInfo(string text)
        {
            WriteLog("OAuthLog.txt", text);
        }

        public static void LogContactsInfo(string text)
        {
            WriteLog("ContactsLog.txt", text);
        }

        public static void LogRegInfo(string text)
        {
            WriteLog("RegLog.txt", text);
        }

        #endregion

        #region Helpers

        public static bool StringToBool(string value)
        {
            if (value == null)
                return false;
            value = value.Trim();
            return value.Equals("true", StringComparison.OrdinalIgnoreCase) || value == "1" || value.Equals("yes", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// 0 for text that is not a whole number.
        /// </summary>
        public static int StringToInt(string value)
        {
            int result;
            return int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        public static double StringToDouble(string value)
        {
            double result;
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0;
        }

        /// <summary>
        /// The enum value named by text (case ignored), or null when the type has no such name.
        /// </summary>
        public static object ParseEnum(Type enumType, string value)
        {
            try
            {
                return Enum.Parse(enumType, value.Trim(), true);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static string Base64Encode(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text));
        }

        public static void OpenWebLink(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch (Exception ex)
            {
                LogExceptionError(ex);
            }
        }

        private static readonly string[] GoogleDomains = { "gmail.com", "googlemail.com" };
        private static readonly string[] GoogleOrgDomains = { "google.com" };
        private static readonly string[] YahooDomains = { "yahoo.com", "ymail.com", "rocketmail.com", "yahoo.co.uk", "yahoo.co.jp", "yahoo.fr", "yahoo.de" };
        private static readonly string[] YahooOrgDomains = { "yahoodns.net" };
        private static readonly string[] MicrosoftDomains = { "outlook.com", "hotmail.com", "live.com", "msn.com", "hotmail.co.uk", "live.co.uk" };
        private static readonly string[] MicrosoftOrgDomains = { "office365.com", "onmicrosoft.com", "outlook.office.com" };
        private static readonly string[] VerizonDomains = { "verizon.net" };

        /// <summary>
        /// True when the domain of an address or server name ("x@gmail.com", "imap.gmail.com") is
        /// one of the domains or under one.
        /// </summary>
        private static bool IsInDomains(string address, string[] domains)
        {
            if (string.IsNullOrEmpty(address))
                return false;
            string domain = address.Substring(address.LastIndexOf('@') + 1).Trim().ToLowerInvariant();
            foreach (string d in domains)
            {
                if (domain == d || domain.EndsWith("." + d))
                    return true;
            }
            return false;
        }

        public static bool IsGoogleDomain(string address)
        {
            return IsInDomains(address, GoogleDomains);
        }

        public static bool IsGoogleDomainForOrg(string address)
        {
            return IsInDomains(address, GoogleOrgDomains);
        }

        public static bool IsYahooDomain(string address)
        {
            return IsInDomains(address, YahooDomains);
        }

        public static bool IsYahooDomainForOrg(string address)
        {
            return IsInDomains(address, YahooOrgDomains);
        }

        public static bool IsMicrosoftDomain(string address)
        {
            return IsInDomains(address, MicrosoftDomains);
        }

        public static bool IsMicrosoftDomainForOrg(string address)
        {
            return IsInDomains(address, MicrosoftOrgDomains);
        }

        public static bool IsVerizonDomain(string address)
        {
            return IsInDomains(address, VerizonDomains);
        }

        /// <summary>
        /// The dispatcher of the thread the program started on.
        /// </summary>
        public static Dispatcher MainDispatcher = null;

        public static bool IsMainThread
        {
            get { return MainDispatcher != null && MainDispatcher.CheckAccess(); }
        }

        public static string MWPVersion
        {
            get
            {
                Version ver = Assembly.GetExecutingAssembly().GetName().Version;
                return String.Format("{0}.{1}.{2}", ver.Minor, ver.Build, ver.Revision);
            }
        }

        /// <summary>
        /// The mail component is used without a licence key of its own.
        /// </summary>
        public static readonly string EAGetMailKey = string.Empty;

        #endregion

        #region Display

        public static double WinDisplayScale = 1;
        public static double DPIScaleX = 1;
        public static double DPIScaleY = 1;

        private static void ReadDisplayScale()
        {
            try
            {
                using (System.Drawing.Graphics g = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    DPIScaleX = g.DpiX / 96.0;
                    DPIScaleY = g.DpiY / 96.0;
                    WinDisplayScale = DPIScaleX;
                }
            }
            catch (Exception ex)
            {
                LogExceptionError(ex);
            }
        }

        /// <summary>
        /// A high-contrast theme whose window background is dark.
        /// </summary>
        public static bool IsHighContrastDark
        {
            get
            {
                if (!SystemParameters.HighContrast)
                    return false;
                Color c = SystemColors.WindowColor;
                return (c.R * 299 + c.G * 587 + c.B * 114) / 1000 < 128;
            }
        }

        public static Brush SystemBackgroundBrush
        {
            get { return SystemColors.WindowBrush; }
        }

        /// <summary>
        /// True while a screen reader or other UI automation client is listening.
        /// </summary>
        public static bool HasAutomationClients
        {
            get { return AutomationInteropProvider.ClientsAreListening; }
        }

        public static CoreWebView2Environment WebView2Env = null;

        public static bool? IsWebView2RuntimeInstalled
        {
            get
            {
                try
                {
                    return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// The mail grid's colour sets, chosen in the display settings (0 to 2).
        /// </summary>
        public static int RowStatusGoodColourSet = 0;
        public static int RowStatusSpamColourSet = 0;

        private static SolidColorBrush RowBrush(string key)
        {
            return (SolidColorBrush)Current.FindResource(key);
        }

        public static SolidColorBrush rowStatusColourGoodOdd1 { get { return RowBrush("GoodOdd1"); } }
        public static SolidColorBrush rowStatusColourGoodOdd2 { get { return RowBrush("GoodOdd2"); } }
        public static SolidColorBrush rowStatusColourGoodOdd3 { get { return RowBrush("GoodOdd3"); } }
        public static SolidColorBrush rowStatusColourGoodEven1 { get { return RowBrush("GoodEven1"); } }
        public static SolidColorBrush rowStatusColourGoodEven2 { get { return RowBrush("GoodEven2"); } }
        public static SolidColorBrush rowStatusColourGoodEven3 { get { return RowBrush("GoodEven3"); } }
        public static SolidColorBrush rowStatusColourGoodSelected1 { get { return RowBrush("GoodSel1"); } }
        public static SolidColorBrush rowStatusColourGoodSelected2 { get { return RowBrush("GoodSel2"); } }
        public static SolidColorBrush rowStatusColourGoodSelected3 { get { return RowBrush("GoodSel3"); } }
        public static SolidColorBrush rowStatusColourSpamOdd1 { get { return RowBrush("SpamOdd1"); } }
        public static SolidColorBrush rowStatusColourSpamOdd2 { get { return RowBrush("SpamOdd2"); } }
        public static SolidColorBrush rowStatusColourSpamOdd3 { get { return RowBrush("SpamOdd3"); } }
        public static SolidColorBrush rowStatusColourSpamEven1 { get { return RowBrush("SpamEven1"); } }
        public static SolidColorBrush rowStatusColourSpamEven2 { get { return RowBrush("SpamEven2"); } }
        public static SolidColorBrush rowStatusColourSpamEven3 { get { return RowBrush("SpamEven3"); } }
        public static SolidColorBrush rowStatusColourSpamSelected1 { get { return RowBrush("SpamSel1"); } }
        public static SolidColorBrush rowStatusColourSpamSelected2 { get { return RowBrush("SpamSel2"); } }
        public static SolidColorBrush rowStatusColourSpamSelected3 { get { return RowBrush("SpamSel3"); } }
        public static SolidColorBrush rowStatusColourUndeterminedOdd1 { get { return RowBrush("UndeterminedOdd1"); } }
        public static SolidColorBrush rowStatusColourUndeterminedOdd2 { get { return RowBrush("UndeterminedOdd2"); } }
        public static SolidColorBrush rowStatusColourUndeterminedOdd3 { get { return RowBrush("UndeterminedOdd3"); } }
        public static SolidColorBrush rowStatusColourUndeterminedEven1 { get { return RowBrush("UndeterminedEven1"); } }
        public static SolidColorBrush rowStatusColourUndeterminedEven2 { get { return RowBrush("UndeterminedEven2"); } }
        public static SolidColorBrush rowStatusColourUndeterminedEven3 { get { return RowBrush("UndeterminedEven3"); } }
        public static SolidColorBrush rowStatusColourUndeterminedSelected1 { get { return RowBrush("UndeterminedSel1"); } }
        public static SolidColorBrush rowStatusColourUndeterminedSelected2 { get { return RowBrush("UndeterminedSel2"); } }
        public static SolidColorBrush rowStatusColourUndeterminedSelected3 { get { return RowBrush("UndeterminedSel3"); } }

        /// <summary>
        /// Section and list indexes of the settings, as CheckSettingSelection takes them.
        /// </summary>
        public enum MainWindowSettings
        {
            Settings
        }

        public enum SpamToolsSettings
        {
            SpamReporting = 7
        }

        #endregion

        #region Registration and trial

        /// <summary>
        /// Days the trial runs from the first start.
        /// </summary>
        public static readonly int TrialPeriod = 30;

        /// <summary>
        /// The free edition is the build named MailWasher.
        /// </summary>
        public static bool IsFreeVersion
        {
            get { return string.Equals(Assembly.GetExecutingAssembly().GetName().Name, "MailWasher", StringComparison.OrdinalIgnoreCase); }
        }

        /// <summary>
        /// The key file holds three encrypted lines: the key, the certificate's flags and
        /// "first;last;email;product;start;stop". RegKey is the first line as stored.
        /// </summary>
        public static string RegKey = null;
        public static string CertificateFlags = null;
        public static string CertInfo = null;
        /// <summary>
        /// A key other than the placeholder, with the certificate's details, is registered.
        /// </summary>
        public static bool Registered = false;
        /// <summary>
        /// The first start the program recorded; DateTime.MinValue when none can be read or
        /// written, or when it lies after today, so the trial counts as over.
        /// </summary>
        public static DateTime? InstalledDate = null;
        /// <summary>
        /// The end of the subscription, or of the trial when no key is registered; null for a
        /// lifetime or pending registration.
        /// </summary>
        public static DateTime? ExpirationDate = null;

        /// <summary>
        /// Reads the per-user key file, or the shared one when there is none, and works out the
        /// expiry.
        /// </summary>
        private static void LoadRegistration()
        {
            RegKey = CertificateFlags = CertInfo = null;
            string regFile = File.Exists(UserRegistrationFile) ? UserRegistrationFile : RegistrationFile;
            try
            {
                if (File.Exists(regFile))
                {
                    string[] lines = File.ReadAllLines(regFile);
                    if (lines.Length > 0 && lines[0].Length > 0)
                        RegKey = lines[0];
                    if (lines.Length > 1)
                        CertificateFlags = Encryption.DecryptRegKey(lines[1]);
                    if (lines.Length > 2)
                        CertInfo = Encryption.DecryptRegKey(lines[2]);
                }
            }
            catch (Exception ex)
            {
                LogExceptionError(ex);
            }

            if (InstalledDate == null)
                InstalledDate = RecordInstalledDate();

            string key = RegKey != null ? Encryption.DecryptRegKey(RegKey) : null;
            string[] details = string.IsNullOrEmpty(CertInfo) ? new string[0] : CertInfo.Split(';');
            Registered = !string.IsNullOrEmpty(key) && key != "XXXX-XXXX-XXXX" && details.Length > 1;
            DateTime end;
            if (!Registered)
            {
                ExpirationDate = InstalledDate.Value.AddDays(TrialPeriod);
            }
            else if (details.Length == 6 && DateTime.TryParseExact(details[5], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out end))
            {
                ExpirationDate = end;
            }
            else
            {
                ExpirationDate = null;
            }
        }

        private static DateTime RecordInstalledDate()
        {
            try
            {
                DateTime date;
                if (File.Exists(installedDateFile))
                {
                    string text = Encryption.DecryptRegKey(File.ReadAllText(installedDateFile).Trim());
                    if (DateTime.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out date) && date <= DateTime.Today)
                        return date;
                    LogRegInfo("The recorded first start is not valid");
                    return DateTime.MinValue;
                }
                date = DateTime.Today;
                Directory.CreateDirectory(MWPCommonAppDataDirectory);
                File.WriteAllText(installedDateFile, Encryption.EncryptRegKey(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));
                return date;
            }
            catch (Exception ex)
            {
                LogExceptionError(ex);
                return DateTime.MinValue;
            }
        }

        private static bool HasFlag(string flags, string flag)
        {
            if (string.IsNullOrEmpty(flags))
                return false;
            foreach (string f in flags.Split(new char[] { ',', ';', ' ', '|' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(f, flag, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The certificate's flags are words separated by commas, semicolons or spaces.
        /// </summary>
        public static bool CancelledFlagCheck(string flags)
        {
            return HasFlag(flags, "cancelled");
        }

        public static bool PirateFlagCheck(string flags)
        {
            return HasFlag(flags, "pirate");
        }

        /// <summary>
        /// The registration document of a server reply; text before its opening tag is dropped.
        /// </summary>
        public static XmlDocument ParseCertificatString(string cert)
        {
            int start = cert.IndexOf("<registration>", StringComparison.OrdinalIgnoreCase);
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(start > 0 ? cert.Substring(start) : cert);
            return doc;
        }

        private static string CertNodeText(XmlDocument cert, string path)
        {
            XmlNode node = cert.SelectSingleNode(path);
            return node != null ? node.InnerText.Trim() : string.Empty;
        }

        /// <summary>
        /// Writes the per-user key file from an accepted certificate and reloads the registration.
        /// </summary>
        public static void SaveRegistrationDetails(string key, XmlDocument cert)
        {
            string info = string.Join(";",
                CertNodeText(cert, "registration/client/firstname"),
                CertNodeText(cert, "registration/client/lastname"),
                CertNodeText(cert, "registration/client/email"),
                CertNodeText(cert, "registration/product/id"),
                CertNodeText(cert, "registration/subscription/start"),
                CertNodeText(cert, "registration/subscription/stop"));
            try
            {
                Directory.CreateDirectory(MWPUserAppDataDirectory);
                using (StreamWriter writer = new StreamWriter(UserRegistrationFile))
                {
                    writer.WriteLine(Encryption.EncryptRegKey(key));
                    writer.WriteLine(Encryption.EncryptRegKey(CertNodeText(cert, "registration/flags")));
                    writer.WriteLine(Encryption.EncryptRegKey(info));
                }
                LogRegInfo("SaveRegistrationDetails: registration saved");
            }
            catch (Exception ex)
            {
                LogExceptionError(ex);
            }
            LoadRegistration();
        }

        /// <summary>
        /// Asks the licence server for the registration of a key (off the UI thread). Null when
        /// the server gives no registration.
        /// </summary>
        public static XmlDocument RetrieveRegistration(string key)
        {
            try
            {
                using (FTBridge.FTBridge registration = new FTBridge.FTBridge(MWPUserAppDataDirectory + Path.DirectorySeparatorChar, key, "7", 3))
                {
                    string cert = registration.GetXMLCertificate();
                    if (cert != null && cert.IndexOf("<registration>", StringComparison.OrdinalIgnoreCase) > -1)
                        return ParseCertificatString(cert);
                    LogRegInfo("RetrieveRegistration: " + cert);
                }
            }
            catch (Exception ex)
            {
                LogExceptionError(ex);
            }
            return null;
        }

        #endregion

        #region Start

        public static MWPMainWindow MWPMainWindow = null;

        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Nothing closes the program until the main window exists.
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            MainDispatcher = Dispatcher;

            CheckUserDataFolder();
            Directory.CreateDirectory(MWPUserAppDataDirectory);
            LogInfo("Starting " + MWPVersion);
            ReadDisplayScale();

            Splasher.Splash = new SplashScreen();
            Splasher.ShowSplash();
            Dispatcher.Invoke(DispatcherPriority.Render, new Action(() => { }));

            LoadLanguageDocument(ReadStartupSettings(), true);
            LoadRegistration();
            StartEngine();

            MWPMainWindow = new MWPMainWindow();
            MainWindow = MWPMainWindow;
            MailAPI.Start();
            LoadSettingsPages();

            Splasher.CloseSplash();
            RunInitialSetup();
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            MWPMainWindow.Show();
        }

        /// <summary>
        /// App.Events.cs: creates the engine.
        /// </summary>
        partial void StartEngine();

        /// <summary>
        /// App.Windows.cs: opens the upgrade window when the engine asks for one.
        /// </summary>
        partial void WatchDatabaseUpgrade();

        /// <summary>
        /// App.Windows.cs: creates the settings pages and replays their files into the engine.
        /// </summary>
        partial void LoadSettingsPages();

        /// <summary>
        /// App.Windows.cs: the account wizard when no account has been set up.
        /// </summary>
        partial void RunInitialSetup();

        #endregion
    }
}
