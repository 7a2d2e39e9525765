/*
 * Typed access to the per-component XML settings files, and to the list of zips from the last
 * log-processing run. Each XmlDoc subclass names its file after itself. ReadAll parses the root's
 * child elements into a name-to-text map. The subclass getters read that map on every call through
 * the protected helpers, which turn a missing or unparsable value into a fixed default, so until
 * ReadAll succeeds every getter returns its default. UploadHistoryFile stands apart: it keeps only
 * the ZipFile entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml;

namespace BelneLia.RALLAREX.XmlOperation
{
    /// <summary>
    /// MINUTELY is another name for ByRetry, not a separate value, so both names parse to the same
    /// member.
    /// </summary>
    public enum UploadInterval { ByDay, ByWeekday, ByMonthday, WhenEvent, ByRetry, MINUTELY = ByRetry }

    public enum ArchivePolicy { Backup, ByTotalSize, ByTime }

    public enum UploadToolType { EMAIL, SFTP, HTTP, HTTPS }

    /// <summary>
    /// A settings file folder + "&lt;class name&gt;.xml": one element a setting under the root.
    /// ReadAll loads it; a setting that is missing or can't be parsed gives the getter's default.
    /// </summary>
    public abstract class XmlDoc
    {
        private readonly string m_file;
        /// <summary>
        /// Starts empty, so getters give defaults before ReadAll. ReadAll replaces it whole.
        /// </summary>
        private Dictionary<string, string> m_values = new Dictionary<string, string>();

        protected XmlDoc(string folder)
        {
            // Plain concatenation of the runtime subclass name, so folder must end with a
            // separator: "cfg\" gives cfg\ScheduleXmlDoc.xml, while "cfg" would give
            // cfgScheduleXmlDoc.xml.
            m_file = folder + GetType().Name + ".xml";
        }

        public virtual void ReadAll()
        {
            XmlDocument doc = new XmlDocument();
            // A missing or malformed file throws here, before m_values changes, so the earlier
            // values survive.
            doc.Load(m_file);
            Dictionary<string, string> values = new Dictionary<string, string>();
            foreach (XmlNode node in doc.DocumentElement.ChildNodes)
            {
                // Comments and text nodes are ignored. A repeated element name keeps its last
                // value, and an element with children gives their joined text.
                if (node.NodeType == XmlNodeType.Element)
                {
                    values[node.Name] = node.InnerText.Trim();
                }
            }
            m_values = values;
        }

        protected string GetString(string name)
        {
            string value;
            return m_values.TryGetValue(name, out value) ? value : "";
        }

        protected int GetInt(string name, int defaultValue)
        {
            int value;
            // Values are already trimmed, so " 5 " gives 5. "abc", or a number outside the int
            // range, gives defaultValue.
            return int.TryParse(GetString(name), out value) ? value : defaultValue;
        }

        protected bool GetBool(string name)
        {
            bool value;
            // Accepts true or false in any letter case. A missing or unparsable value gives false.
            return bool.TryParse(GetString(name), out value) && value;
        }

        protected T GetEnum<T>(string name, T defaultValue) where T : struct
        {
            T value;
            // Names match ignoring case. Enum.TryParse also accepts a numeric string, even one
            // that no member has, e.g. "7" for ArchivePolicy.
            return Enum.TryParse(GetString(name), true, out value) ? value : defaultValue;
        }

        /// <summary>
        /// A folder or file given relative to the application folder.
        /// </summary>
        protected string GetPath(string name)
        {
            string value = GetString(name);
            // Path.Combine returns a rooted value unchanged, so absolute paths are kept and
            // relative ones are based in the application folder. An empty setting stays "", so
            // callers can test for it.
            return value == "" ? "" : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, value);
        }
    }

    public class GeneralXmlDoc : XmlDoc
    {
        public GeneralXmlDoc(string folder) : base(folder) { }

        /// <summary>The customer admin's mailbox.</summary>
        public string GetMailBox() { return GetString("MailBox"); }
        public string GetLogFolder() { return GetPath("LogFolder"); }
        public string GetArchFolder() { return GetPath("ArchFolder"); }
        public string GetFailedFolder() { return GetPath("FailedFolder"); }
        /// <summary>The upload folder that LogProcessor fills.</summary>
        public string GetFilesFolder() { return GetPath("FilesFolder"); }
        /// <summary>
        /// An unknown policy name falls back to Backup.
        /// </summary>
        public ArchivePolicy GetArchPolicy() { return GetEnum("ArchPolicy", ArchivePolicy.Backup); }
        /// <summary>In MB.</summary>
        public int GetMaxSize() { return GetInt("MaxSize", 100); }
        public int GetRemoveDays() { return GetInt("RemoveDays", 30); }
    }

    /// <summary>The settings of a mailbox and its SMTP server.</summary>
    public abstract class MailXmlDoc : XmlDoc
    {
        protected MailXmlDoc(string folder) : base(folder) { }

        public string GetMailBox() { return GetString("MailBox"); }
        public string GetSMTPServer() { return GetString("SMTPServer"); }
        public int GetSMTPPort() { return GetInt("SMTPPort", 25); }
        public string GetUserName() { return GetString("UserName"); }
        public string GetPassword() { return GetString("Password"); }
    }

    /// <summary>The customer side's sender (MailBox) and its SMTP server.</summary>
    public class EMailXmlDoc : MailXmlDoc
    {
        public EMailXmlDoc(string folder) : base(folder) { }

        /// <summary>Where the usage logs are mailed.</summary>
        public string GetAspenMainBox() { return GetString("AspenMainBox"); }
    }

    /// <summary>The server side's mailbox, its SMTP and its POP3 server.</summary>
    public class AspenEMailXmlDoc : MailXmlDoc
    {
        public AspenEMailXmlDoc(string folder) : base(folder) { }

        public string GetPopServer() { return GetString("PopServer"); }
        public int GetPopPort() { return GetInt("PopPort", 110); }
    }

    public class ScheduleXmlDoc : XmlDoc
    {
        public ScheduleXmlDoc(string folder) : base(folder) { }

        public UploadInterval GetUploadInterval() { return GetEnum("UploadInterval", UploadInterval.ByDay); }
        /// <summary>The hour.</summary>
        public int GetUploadTime() { return GetInt("UploadTime", 0); }
        public DayOfWeek GetUploadWeekDay() { return GetEnum("UploadWeekDay", DayOfWeek.Sunday); }
        public int GetUploadMonthDay() { return GetInt("UploadMonthDay", 1); }
        /// <summary>In minutes.</summary>
        public int GetRetryInterval() { return GetInt("RetryInterval", 60); }
    }

    public class SFTPXmlDoc : XmlDoc
    {
        public SFTPXmlDoc(string folder) : base(folder) { }

        public string GetSFTPServer() { return GetString("SFTPServer"); }
        public string GetSFTPPort() { return GetString("SFTPPort"); }
        public string GetUserName() { return GetString("UserName"); }
        public string GetCompany() { return GetString("Company"); }
    }

    public class CollectionClientXmlDoc : XmlDoc
    {
        public CollectionClientXmlDoc(string folder) : base(folder) { }

        /// <summary>
        /// Both switches are false unless the file says true.
        /// </summary>
        public bool NetworkShareEnabled { get { return GetBool("NetworkShareEnabled"); } }
        public bool HttpServerEnabled { get { return GetBool("HttpServerEnabled"); } }
        public string ShareLocation { get { return GetPath("ShareLocation"); } }
        public string NsUserName { get { return GetString("NsUserName"); } }
        public string NsPassword { get { return GetString("NsPassword"); } }
        public string HttpServer { get { return GetString("HttpServer"); } }
        public string HttpAddress { get { return GetString("HttpAddress"); } }
        public bool HttpCredentialsRequired { get { return GetBool("HttpCredentialsRequired"); } }
        public string HttpUserName { get { return GetString("HttpUserName"); } }
        public string HttpPassword { get { return GetString("HttpPassword"); } }
    }

    public class CollectionServerXmlDoc : XmlDoc
    {
        public CollectionServerXmlDoc(string folder) : base(folder) { }

        public bool NetworkShareEnabled { get { return GetBool("NetworkShareEnabled"); } }
        public bool HttpServerEnabled { get { return GetBool("HttpServerEnabled"); } }
        public string ShareLocation { get { return GetPath("ShareLocation"); } }
        public string HttpUploadPath { get { return GetPath("HttpUploadPath"); } }

        /// <summary>
        /// Reads every setting, then throws HttpServerConfigurationException when the HTTP server
        /// is enabled without an upload path.
        /// </summary>
        public override void ReadAll()
        {
            base.ReadAll();
            // The check runs after base.ReadAll, so it sees the new values, and those values stay
            // loaded even when it throws.
            if (HttpServerEnabled && HttpUploadPath == "")
            {
                throw new HttpServerConfigurationException("HttpUploadPath is not set.");
            }
        }

        public class HttpServerConfigurationException : Exception
        {
            public HttpServerConfigurationException(string message) : base(message) { }
        }
    }

    public class HttpsXmlDoc : XmlDoc
    {
        public HttpsXmlDoc(string folder) : base(folder) { }

        public string FileUploaderUrl { get { return GetString("FileUploaderUrl"); } }
        /// <summary>In KB.</summary>
        public int MaxRequestLength { get { return GetInt("MaxRequestLength", 4096); } }
        public bool TrustSSL { get { return GetBool("TrustSSL"); } }
        /// <summary>In milliseconds.</summary>
        public int Timeout { get { return GetInt("Timeout", 100000); } }
    }

    public class SLMUsageLogUploadConfiguration : XmlDoc
    {
        public SLMUsageLogUploadConfiguration(string folder) : base(folder) { }

        /// <summary>The history file that LogProcessor writes.</summary>
        public string UploadHistoryFile { get { return GetPath("UploadHistoryFile"); } }
    }

    /// <summary>
    /// LogProcessor's history file: a ZipFile element for each zip that its last run made.
    /// </summary>
    public class UploadHistoryFile
    {
        private readonly string m_path;

        public List<string> ZipFiles { get; private set; }

        public UploadHistoryFile(string path)
        {
            m_path = path;
        }

        public void ReadAll()
        {
            // The list is replaced before loading, so after a failed load ZipFiles is empty rather
            // than holding old names. Before any ReadAll it is null.
            ZipFiles = new List<string>();
            XmlDocument doc = new XmlDocument();
            doc.Load(m_path);
            // Only ZipFile elements directly under the root are taken, in document order and
            // trimmed.
            foreach (XmlNode node in doc.DocumentElement.SelectNodes("ZipFile"))
            {
                ZipFiles.Add(node.InnerText.Trim());
            }
        }
    }
}
