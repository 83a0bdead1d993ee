/*
 * Loads localized UI text and helper data from XML files stored under per-user and machine-wide
 * application data folders. Every XML read goes through GetDocumentFromFile, which returns null
 * instead of throwing. loadLanguage reads the chosen language from the user's Startup.xml and uses
 * the alias table from GetInstalledLanguages to find its file. It then keeps that file in a shared
 * static document that FindLanguageString queries by XPath, so loadLanguage must succeed before
 * lookups return text. NormalizeAccountName separately matches an underscore-masked account name
 * against names listed in Accounts.xml.
 */
using System;
using System.Collections.Generic;
using System.Xml;
using System.Xml.XPath;
using System.Windows.Forms;
using System.IO;


namespace MWPHeaderParser
{
	class Languages
	{
        /// <summary>
        /// Not readonly, so it can be reassigned, but currentUserDirectoryFile is built from its
        /// value at type initialization and keeps that value after any later reassignment.
        /// </summary>
        public static string MWPUserAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";
        public static readonly string MWPCommonAppDataDirectory = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + Path.DirectorySeparatorChar + "Fenrorex" + Path.DirectorySeparatorChar + "MailWasher";
        static string LanguageDirectory = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "Languages";

        public static readonly string customUserDirectoryFile = MWPCommonAppDataDirectory + Path.DirectorySeparatorChar + "CustomDateFilesPath.dat";
        public static readonly string currentUserDirectoryFile = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "redirect.dat";
        /// <summary>
        /// Built lazily by GetInstalledLanguages and then cached for the life of the process; maps
        /// a display name to a language file name.
        /// </summary>
        private static Dictionary<string, string> languageAliases = null;
	
        /// <summary>
        /// Shared state set by loadLanguage and read by FindLanguageString; null means no language
        /// is loaded.
        /// </summary>
        private static XmlDocument LanguageDocument = null;

        /// <summary>
        /// Returns null both when the file is missing and when it cannot be parsed, so callers only
        /// need a null check.
        /// </summary>
        public static XmlDocument GetDocumentFromFile(string file)
        {
            if (!File.Exists(file))
                return null;
            try
            {
                XmlDocument doc = new XmlDocument();
                // With no resolver, external DTDs and entities referenced by the file are not
                // fetched while loading.
                doc.XmlResolver = null;
                doc.Load(file);
                return doc;
            }
            catch (Exception)
            {
                // On a parse failure, the timestamp and raw file text are appended to XMLError.log
                // in the user directory; any error while logging is swallowed so the caller still
                // gets null.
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
        /// Returns the cached map if it was already built; otherwise reads Alias.xml and keeps only
        /// Alias elements that have both a Filename and a Display attribute.
        /// </summary>
        public static Dictionary<string, string> GetInstalledLanguages()
        {
            try
            {
                if (languageAliases == null)
                {
                    // The dictionary is assigned before parsing, so a missing or broken Alias.xml
                    // leaves an empty or partly filled map that is cached and not read again.
                    languageAliases = new Dictionary<string, string>();
                    string filePath = LanguageDirectory + Path.DirectorySeparatorChar + "Alias.xml";
                    if (File.Exists(filePath))
                    {
                        XmlDocument doc = GetDocumentFromFile(filePath);
                        if (doc != null)
                        {
                            XmlNode rootNode = doc.SelectSingleNode("LanguageAliases");
                            foreach (XmlNode langNode in rootNode.SelectNodes("Alias"))
                            {
                                XmlNode nameNode = langNode.Attributes.GetNamedItem("Filename");
                                if (nameNode != null)
                                {
                                    String name = nameNode.Value;
                                    nameNode = langNode.Attributes.GetNamedItem("Display");
                                    if (nameNode != null)
                                    {
                                        String displayName = nameNode.Value;
                                        // Keyed by display name, so a repeated Display value
                                        // overwrites the earlier entry and the last one wins.
                                        languageAliases[displayName] = name;
                                    }

                                }
                            }

                        }

                    }
                }
            }
            catch (Exception)
            {
            }
            return languageAliases;
        }

        /// <summary>
        /// Returns true only when Startup.xml names a language, that name has an alias, and the
        /// aliased file exists and parses; any exception clears LanguageDocument and yields false.
        /// </summary>
        public static bool loadLanguage()
        {
            bool langLoaded = false;
            String lang = "";
            try
            {
                if (Directory.Exists(MWPUserAppDataDirectory))
                {
                    if (File.Exists(MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "Startup.xml"))
                    {
                        XmlNode langNode = null;
                        XmlDocument startupDoc = null;
                        startupDoc = Languages.GetDocumentFromFile(MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "Startup.xml");
                        if (startupDoc != null)
                        {
                            langNode = startupDoc.SelectSingleNode("StartupSettings/Language");
                            if (langNode != null)
                            {
                                lang = langNode.InnerText;
                                // One stored display name is rewritten to another before the alias
                                // lookup, so both spellings resolve to the same alias entry.
                                if (String.Equals(lang, "Canadien Français", StringComparison.OrdinalIgnoreCase))//Vielleicht bei Updates beachten!
                                    lang = "Français Québécois/Canada";
                                // Called for its side effect of filling languageAliases, which the
                                // next lines read directly.
                                GetInstalledLanguages();
                                if (languageAliases.ContainsKey(lang))
                                {
                                    if (File.Exists(LanguageDirectory + Path.DirectorySeparatorChar + languageAliases[lang]))
                                    {
                                        LanguageDocument = new XmlDocument();
                                        LanguageDocument.XmlResolver = null;
                                        // Unlike GetDocumentFromFile, this load throws on bad XML;
                                        // the catch below then resets the document to null.
                                        LanguageDocument.Load((LanguageDirectory + Path.DirectorySeparatorChar + languageAliases[lang]));
                                        if (LanguageDocument != null)
                                        {
                                            langLoaded = true;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                LanguageDocument = null;
                langLoaded = false;
            }
            return langLoaded;
        }

        /// <summary>
        /// Returns trimmed inner text of the first node matching the XPath, or null when no
        /// language is loaded, nothing matches, or the query throws.
        /// </summary>
        public static string FindLanguageString(string path)
        {
            String text = null;
            try
            {
                if (LanguageDocument != null)
                {
                    XmlNode node = LanguageDocument.SelectSingleNode(path);
                    if (node != null)
                    {
                        text = node.InnerText.Trim();
                    }

                }
            }
            catch (Exception)
            {

            }
            return text;
        }

        /// <summary>
        /// Returns the input unchanged if it has no underscore. Otherwise each name in Accounts.xml
        /// of equal length is compared position by position, where an underscore in the input
        /// matches any character. Example: input "a_b" against "a.b" gives 2 equal characters plus
        /// 1 underscore, 3 in total, which equals the length, so "a.b" is returned.
        /// </summary>
        public static String NormalizeAccountName(String accountName)
        {
            String normalizedName = accountName;
            if (accountName.IndexOf("_") == -1)
                return accountName;
            string accountXMLFilePath = MWPUserAppDataDirectory + Path.DirectorySeparatorChar + "Accounts.xml";
            try
            {
                // Collects the Name attribute of every direct child of the document root; children
                // without that attribute are skipped.
                List<string> accountNames = new List<string>();

                if (File.Exists(accountXMLFilePath))
                {
                    XmlDocument doc = GetDocumentFromFile(accountXMLFilePath);
                    if (doc != null)
                    {
                        XmlNode rootNode = doc.DocumentElement;
                        if (rootNode != null)
                        {
                            XmlNodeList accountNodes = rootNode.ChildNodes;
                            if (accountNodes != null)
                            {
                                foreach (XmlNode accountNode in accountNodes)
                                {
                                    if (accountNode.Attributes != null)
                                    {
                                        XmlAttribute nameAtt = accountNode.Attributes["Name"];
                                        if (nameAtt != null)
                                        {
                                            accountNames.Add(nameAtt.InnerText.Trim());
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                if (accountNames.Count > 0)
                {
                    // The loop does not stop at a match, so when several names fit the mask, the
                    // last one in file order is returned.
                    foreach (String originalAccountName in accountNames)
                    {
                        if (originalAccountName.Length == accountName.Length)
                        {
                            int lowLines = 0;
                            int characters = 0;
                            for (int pos = 0; pos < originalAccountName.Length; pos++)
                            {
                                if (accountName[pos] == '_')
                                    lowLines++;
                                else if (accountName[pos] == originalAccountName[pos])
                                    characters++;
                            }
                            // Counting underscores together with equal characters means any
                            // position where neither holds rules out that name.
                            if ((lowLines + characters) == originalAccountName.Length)
                                normalizedName = originalAccountName;
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Any failure while reading or matching falls back to the unmasked input.
                return accountName;
            }
            return normalizedName;
        }

	}
}
