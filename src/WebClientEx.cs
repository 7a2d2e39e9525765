/*
 * Uploads one file over HTTP in three requests that must run in order. GetGUID asks the given URL
 * for a GUID and records the redirected session address. Authenticate sends the GUID and its
 * signed form to that address. Upload streams the file with its name, hash and host name in
 * headers. Before each step m_stateIndicator is set to that step's error code, so UploadFile can
 * wrap any failure in an UploadException carrying the code of the step that failed.
 */
using BelneLia.RALLAREX.Common;
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Net.NetworkInformation;

namespace BelneLia.RALLAREX.ScheduleTimer
{
    public class WebClientEx
    {
        /// <summary>
        /// Keeps the last value set, so after a failure it names the step that was running.
        /// </summary>
        int m_stateIndicator = 0;

        public NetworkCredential Credentials
        {
            get { return m_credentails; }
            set { m_credentails = value; }
        }

        public int Timeout
        {
            get { return m_timeout; }
            set { m_timeout = value; }
        }

        /// <summary>
        /// Set by GetGUID and used as the base address by Authenticate and Upload.
        /// </summary>
        string m_session_uri = "";
        NetworkCredential m_credentails = null;
        /// <summary>
        /// Used only for the upload POST; the GUID and authenticate requests have a fixed 20000 ms
        /// timeout.
        /// </summary>
        int m_timeout = 100000;
        /// <summary>
        /// Raised once, when the last chunk of the file has been read and before it is written.
        /// </summary>
        public EventHandler OnEnterCriticalRegion;

        public WebClientEx()
        {

        }

        /// <summary>
        /// Appends the domain unless the host name already contains it. For example, host "pc1"
        /// with domain "corp.local" gives "pc1.corp.local". An empty domain is contained in any
        /// string, so the bare host name is returned. Any exception falls back to
        /// Environment.MachineName.
        /// </summary>
        public static string GetFQDN()
        {
            try
            {
                string domainName = IPGlobalProperties.GetIPGlobalProperties().DomainName;
                string hostName = Dns.GetHostName();

                string fqdn = "";
                if (!hostName.Contains(domainName))
                    fqdn = hostName + "." + domainName;
                else
                    fqdn = hostName;

                return fqdn;
            }
            catch
            {
                return Environment.MachineName;
            }
        }

        /// <summary>
        /// The response URI after any redirect, cut before its first "?", becomes the session
        /// address. If it has no "?", IndexOf gives -1 and Substring throws, which is reported with
        /// the GUID failure code.
        /// </summary>
        string GetGUID(string url)
        {
            m_stateIndicator = (int)ErrorCode.E_UPLOAD_GET_GUID_FAIL;
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(url + "?Action=GUID");
            req.PreAuthenticate = true;
            req.Credentials = m_credentails;
            req.Method = "GET";
            req.Timeout = 20000;

            string requestGuid = null;

            using (WebResponse resp = req.GetResponse())
            {
                //search the session uri
                string redirectedUrl = resp.ResponseUri.ToString();
                int index = redirectedUrl.IndexOf("?");
                m_session_uri = redirectedUrl.Substring(0, index);

                requestGuid = resp.Headers["GUID"];
                if (string.IsNullOrEmpty(requestGuid))
                    throw new Exception("No GUID got from server.");

            }

            return requestGuid;
        }

        /// <summary>
        /// The GUID is split on commas, each part is signed, and the results are joined with commas
        /// again. An empty response body means success; any text is thrown as the error message.
        /// </summary>
        void Authenticate(string originalGUID)
        {
            m_stateIndicator = (int)ErrorCode.E_UPLOAD_SIGN_GUID_FAIL;
            string signedGUID = Utility.Join(Hash.SignData(Utility.Split(originalGUID, new char[] { ',' })), ",");

            m_stateIndicator = (int)ErrorCode.E_UPLOAD_AUTH_FAIL;
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(m_session_uri + "?Action=Authenticate");
            req.PreAuthenticate = true;
            req.Credentials = m_credentails;
            req.Method = "GET";
            req.Timeout = 20000;

            req.Headers.Add("O_GUID", originalGUID);
            req.Headers.Add("S_H_GUID", signedGUID);

            using (WebResponse resp = req.GetResponse())
            {
                using (Stream stm = resp.GetResponseStream())
                {
                    using (StreamReader rd = new StreamReader(stm))
                    {
                        string result = rd.ReadToEnd();
                        if (!string.IsNullOrEmpty(result))
                            throw new Exception(result);
                    }
                }
            }
        }

        /// <summary>
        /// The hash is computed before the file is opened for sending. With write buffering off,
        /// ContentLength must be set before GetRequestStream.
        /// </summary>
        void Upload(string file)
        {
            m_stateIndicator = (int)ErrorCode.E_UPLOAD_SEND_FILE_BINARY_FAIL;
            HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(m_session_uri + "?Action=Upload");
            req.PreAuthenticate = true;
            req.Credentials = m_credentails;
            req.Method = "POST";
            req.Timeout = m_timeout;
            req.AllowWriteStreamBuffering = false;
            req.Headers.Add("CLIENT_INFO", GetFQDN());
            req.Headers.Add("FILE_NAME", Path.GetFileName(file));
            req.Headers.Add("FILE_HASH", Hash.Compute(file));

            using (FileStream strm = new FileStream(file, FileMode.Open, FileAccess.Read))
            {
                long total = 0;

                long totalSize = strm.Length;
                // For a 0-byte file the buffer is empty, the first Read returns 0, and
                // OnEnterCriticalRegion never fires.
                byte[] buf = new byte[Math.Min(8192, totalSize)];

                req.ContentLength = totalSize;
                using (Stream rs = req.GetRequestStream())
                {
                    int readSize;
                    while ((readSize = strm.Read(buf, 0, buf.Length)) != 0)
                    {
                        total += readSize;
                        // True only on the last chunk. For a 20000-byte file the reads end at
                        // 8192, 16384 and 20000 bytes, so the event fires on the third read, just
                        // before its write.
                        if (total >= totalSize)
                        {
                            if (OnEnterCriticalRegion != null)
                            {
                                OnEnterCriticalRegion(this, null);
                            }
                        }
                        rs.Write(buf, 0, readSize);
                    }
                }
            }

            // Set after the body is sent, so a failing or non-empty response is reported with the
            // final upload code rather than the send code.
            m_stateIndicator = (int)ErrorCode.E_UPLOAD_FILE_FAIL;
            using (WebResponse resp = req.GetResponse())
            {
                using (Stream stm = resp.GetResponseStream())
                {
                    using (StreamReader rd = new StreamReader(stm))
                    {
                        string result = rd.ReadToEnd();
                        if (!string.IsNullOrEmpty(result))
                            throw new Exception(result);
                    }
                }
            }
        }

        /// <summary>
        /// Every exception from the three steps, including server text thrown as an error, is
        /// rethrown with the step code current at that moment.
        /// </summary>
        internal void UploadFile(string url, string file)
        {
            try
            {
                string originalGUID = GetGUID(url);
                Authenticate(originalGUID);
                Upload(file);
            }
            catch (Exception e)
            {
                throw new UploadException(e, m_stateIndicator);
            }
        }
    }

    /// <summary>
    /// Keeps the wrapped error in m_error rather than passing it to the base constructor. Message
    /// returns the wrapped error's message, and ToString puts the step code in front of the wrapped
    /// error's text.
    /// </summary>
    public class UploadException: Exception
    {
        Exception m_error = null;

        int m_errorCode = 0;

        public int ErrorCode
        {
            get { return m_errorCode; }
            set { m_errorCode = value; }
        }

        public UploadException(Exception ex, int errorCode)
        {
            m_error = ex;
            m_errorCode = errorCode;
        }

        public override string ToString()
        {
            return "Error code: " + m_errorCode.ToString() + ". " + m_error.ToString();
        }

        public override string Message
        {
            get
            {
                return m_error.Message;
            }
        }
    }
}
