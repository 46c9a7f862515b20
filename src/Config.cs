/*
 * Process-wide settings held in static fields, plus a string key/value map saved to an XML file.
 * The static constructor fills in language and paths, then calls Read. Read loads the file if it
 * exists: it takes the Language element into Language and every other element into dicUserConfig,
 * keyed by element name. Write saves Language and every map entry back under a Configs root. Both
 * swallow all exceptions, so a bad file or disk error leaves the current values in place. Other
 * classes set the mode fields: LansaLinCore.Start resets VodMode and IsTeacher and sets RentMode,
 * and ReLogin checks UserClosing.
 */
using System;
using System.Threading;

using System.Collections.Generic;
using System.IO;
using LansaLin;
using System.Xml;

namespace LansaLin
{
    public static class Config
    {
        /// <summary>
        /// Free-form settings; keys become XML element names in Write, and Read restores them from
        /// those element names.
        /// </summary>
        public static Dictionary<string, string> dicUserConfig = new Dictionary<string, string>();
        public static string Version = "2.0.0.(220405A)";
        public static bool NewVersionExist = false;
        public static string LoginUrl = "http://www.portal.example/app_api/login.php";
        public static string LoginWindowWidth = "800";
        public static string LoginWindowHeight = "400";
        public static string WebLoginDefaultUrl = "https://www.portal.example/lansaLinDefault.html";
        public static bool WebLoginMode = true;
        public static string GuideUrl;
        public static string HelpUrl;
        public static string AppPath;
        public static string DataPath;
        public static string AppDataPath;
        public static string RecentPath;
        public static string Language = string.Empty;
        /// <summary>
        /// LansaLinCore.Start sets this to true before logging in; its login path calls
        /// UserLogin4Rent only while this is true.
        /// </summary>
        public static bool RentMode = false;
        /// <summary>
        /// Set to true by LansaLinCore.Start when the only argument ends in ".lansalin".
        /// </summary>
        public static bool VodMode = false;

        public const string AppName = "PortalLive";
        public const string AppExe = "LansaLin.exe";

        public const string DomainUrl = "www.portal.example";
        public const string AdUrl = "http://tx.LansaLin.example/AD/LANSALIN-banner.html";

        ///// Config /////
        public static string chatFilterUserLoginId = string.Empty;
        public static bool chatMuteAll = false;
        public static bool chatWhisperBlock = false;
        public static bool formChatDocking = false;

        public static bool useVisualStyle = true;
        /// <summary>
        /// Set once in the static constructor; Read and Write both use this path.
        /// </summary>
        private static string configFileName;

        public static bool IsTeacher = false;
        public static bool IsSubTeacher = false;
        public static bool IsWhiteboardOwner = false;
        public static bool videoDisable = false;
        public static int videoLimit = 0;
        public static int screenLimit = 0;
        public static bool whiteboardShare = false;
        public static bool whiteboardWriter = false;
        public static string uid;
        public static string Id;
        public static string pw;
        public static string nickname;
        public static string level = "100";
        public static string logip = "203.0.113.10";
        public static string logport = "7001";
        public static string sitecode = "test";
        public static string LectureListMode = "live";
        public static string vodUrl;
        /// <summary>
        /// When true, LansaLinCore.ReLogin exits the app instead of trying to reconnect.
        /// </summary>
        public static bool UserClosing = false;

        /// <summary>
        /// Runs before the first access to any Config member, so the file is read before any Get
        /// call.
        /// </summary>
        static Config()
        {
            OldConfigConstructor();
        }

        private static void OldConfigConstructor()
        {
            // Default language comes from the current thread's UI culture name; a Language element
            // in the file replaces it during Read.
            Language = System.Threading.Thread.CurrentThread.CurrentUICulture.ToString();
            configFileName = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            // The folder path is built by Utils.MakePath from the Documents folder and "Config",
            // and "config.xml" is appended to it.
            configFileName = Utils.MakePath(configFileName, "Config", '/') + "config.xml";
            vodUrl = Utils.MakePath(Android.OS.Environment.ExternalStorageDirectory.AbsolutePath, "VOD", '/');

            // All three data paths point to the same Documents folder.
            AppDataPath = DataPath = AppPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

            Read();
        }
        /// <summary>
        /// Upsert: an existing key is overwritten, so a duplicate element in the file keeps its
        /// last value.
        /// </summary>
        static public void Set(string key, string value)
        {
            if (dicUserConfig.ContainsKey(key))
                dicUserConfig[key] = value;
            else
                dicUserConfig.Add(key, value);
        }
        static public string Get(string key)
        {
            return Get(key, string.Empty);
        }
        /// <summary>
        /// TryGetValue sets value to null on a miss, so defaultValue is returned explicitly. The
        /// one-argument Get uses an empty string as this default.
        /// </summary>
        static public string Get(string key, string defaultValue)
        {
            string value = string.Empty;
            if (dicUserConfig.TryGetValue(key, out value))
                return value;
            return defaultValue;
        }

        /// <summary>
        /// A missing file returns early and keeps the defaults. An exception partway through keeps
        /// the entries read so far and drops the rest.
        /// </summary>
        public static void Read()
        {
            try
            {
                FileInfo fi = new FileInfo(configFileName);
                if (!fi.Exists)
                {
                    return;
                }
                using XmlTextReader reader = new XmlTextReader(configFileName);
                // A null resolver stops the reader from fetching external DTDs or entities named
                // in the file.
                reader.XmlResolver = null;
                reader.WhitespaceHandling = WhitespaceHandling.None;
                while (reader.Read())
                {
                    // Skips to the next content node, so comments and the XML declaration never
                    // reach the switch.
                    reader.MoveToContent();
                    if (reader.NodeType == XmlNodeType.Element)
                    {
                        string elementName = reader.Name;
                        switch (elementName)
                        {
                            case "Configs":
                                break;
                            case "Language":
                                Language = reader.ReadString();
                                break;
                            default:
                                // Arguments are evaluated left to right, so the element name is
                                // captured before ReadString advances the reader. For example,
                                // <Volume>5</Volume> stores "Volume" → "5".
                                Set(reader.Name, reader.ReadString());
                                break;
                        }
                    }
                }
                reader.Close();
            }
            catch
            {
            }
        }
        /// <summary>
        /// Rewrites the whole file. Any exception is swallowed, so a failed save gives no signal to
        /// the caller.
        /// </summary>
        public static void Write()
        {
            try
            {
                FileInfo fi = new FileInfo(configFileName);
                // Creates the Config folder on first save, because Read never creates it.
                if (!fi.Directory.Exists)
                    fi.Directory.Create();

                using XmlTextWriter textWriter = new XmlTextWriter(configFileName, null);
                textWriter.Formatting = Formatting.Indented;
                textWriter.WriteStartDocument();
                textWriter.WriteComment("This file stores configuration of LansaLin");
                textWriter.WriteStartElement("Configs");

                textWriter.WriteElementString("Language", Language);

                // Each key is written as its own element, so Read can restore it through the
                // default branch.
                foreach(string key in dicUserConfig.Keys)
                {
                    textWriter.WriteElementString(key, Get(key));
                }

                textWriter.WriteEndElement();

                textWriter.Flush();
                textWriter.Close();
            }
            catch
            {
            }
        }

    }
}
