/*
 * Shared pieces of the upload timers: the result codes their failure notices carry, SHA-256
 * hashing of a file, RSA signing of strings with a key file from the application folder, thin
 * split and join wrappers, and a scope that runs the calling thread under another Windows account.
 * SignData reads the key file on every call, so the file must be present whenever signing happens.
 * ImpersonateUserContext is used by constructing it, calling ImpersonateUser and then disposing
 * it, which reverts the thread and releases the logon token.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BelneLia.RALLAREX.Common
{
    /// <summary>
    /// Result codes of the upload timers; the values are the ones their failure notices print.
    /// </summary>
    public enum ErrorCode
    {
        /// <summary>
        /// Values repeat across the groups below (1 means a hash failure, a missing uploader URL or
        /// a copy failure, depending on the timer), so a code means something only together with
        /// the timer that reported it, and ToString of a shared value may give any of its names.
        /// </summary>
        E_NO_ERROR = 0,

        // HttpServerTimer
        E_GET_FILE_HASH_FAILED = 1,
        E_INIT_CLT_FAILED = 2,
        E_UPLOAD_OR_RESUME_FILE_FAILED = 3,
        E_UPLOAD_INVALID_SERVER = 4,

        // HttpsTimer and WebClientEx's states
        E_UPLOAD_NO_FILE_UPLOADER_URL = 1,
        E_UPLOAD_MAX_REQUEST_LENGTH_EXCEED = 2,
        E_UPLOAD_GET_GUID_FAIL = 1001,
        E_UPLOAD_SIGN_GUID_FAIL = 1002,
        E_UPLOAD_AUTH_FAIL = 1003,
        E_UPLOAD_SEND_FILE_BINARY_FAIL = 1004,
        E_UPLOAD_FILE_FAIL = 1005,

        // NetworkShareTimer
        E_COPY_FILE_FAILED = 1,
        E_SHARED_FOLDER_NOT_FOUND = 5,
        E_IMPERSONATE_FAIL = 6,
        E_FILE_ALREADY_EXIST = 7,
    }

    public static class Hash
    {
        /// <summary>
        /// The private key that SignData signs with, in the application folder's Key folder.
        /// </summary>
        public static string SignKeyFile
        {
            // Built again on each access, e.g. "<base folder>\Key\SignKey.xml".
            get { return Path.Combine(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Key"), "SignKey.xml"); }
        }

        /// <summary>Lower-case hex SHA-256 of the file's bytes.</summary>
        public static string Compute(string file)
        {
            using (FileStream stream = File.OpenRead(file))
            using (SHA256 sha = SHA256.Create())
            {
                StringBuilder hex = new StringBuilder();
                // The 32-byte digest becomes 64 characters, two lower-case hex digits per byte
                // (0xAB gives "ab").
                foreach (byte b in sha.ComputeHash(stream))
                {
                    hex.Append(b.ToString("x2"));
                }
                return hex.ToString();
            }
        }

        /// <summary>
        /// Base64 RSA SHA-256 signature of each string's UTF-8 bytes.
        /// </summary>
        public static string[] SignData(string[] data)
        {
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                // The key XML must hold the private parameters, because signing needs them. It is
                // loaded once and used for every string, and an empty array still reads the key.
                rsa.FromXmlString(File.ReadAllText(SignKeyFile));
                string[] signed = new string[data.Length];
                for (int i = 0; i < data.Length; i++)
                {
                    // Each string's UTF-8 bytes are hashed with SHA-256 and signed, and the output
                    // keeps the input order.
                    signed[i] = Convert.ToBase64String(rsa.SignData(Encoding.UTF8.GetBytes(data[i]), SHA256.Create()));
                }
                return signed;
            }
        }
    }

    public static class Utility
    {
        public static string[] Split(string text, char[] separators)
        {
            // Empty entries are kept: "a,,b" split on ',' gives "a", "" and "b".
            return text.Split(separators);
        }

        public static string Join(string[] parts, string separator)
        {
            return string.Join(separator, parts);
        }
    }

    /// <summary>
    /// Runs the calling thread as another account through Windows' LogonUser and
    /// ImpersonateLoggedOnUser; Dispose reverts and closes the token.
    /// </summary>
    public class ImpersonateUserContext : IDisposable
    {
        public enum LogonType
        {
            /// <summary>LOGON32_LOGON_NEW_CREDENTIALS: the account is used for remote access only.</summary>
            NewCredentials = 9,
        }

        private const int LOGON32_PROVIDER_WINNT50 = 3;

        private readonly string m_userName;
        private readonly string m_password;
        private IntPtr m_token = IntPtr.Zero;
        /// <summary>
        /// Set only after ImpersonateLoggedOnUser succeeds, so Dispose reverts only a thread that
        /// was switched.
        /// </summary>
        private bool m_impersonated;

        public LogonType Logon_Type { get; set; }

        public ImpersonateUserContext(string userName, string password)
        {
            m_userName = userName;
            m_password = password;
            Logon_Type = LogonType.NewCredentials;
        }

        public void ImpersonateUser()
        {
            // A name without a backslash logs on to the local machine ("."). "CORP\bob" is split
            // at the first backslash into domain CORP and user bob.
            string domain = ".";
            string user = m_userName ?? "";
            int slash = user.IndexOf('\\');
            if (slash >= 0)
            {
                domain = user.Substring(0, slash);
                user = user.Substring(slash + 1);
            }
            // NewCredentials (9) needs the WINNT50 provider. The token then carries the given
            // account for outbound network access, while local access keeps the caller's identity.
            if (!LogonUser(user, domain, m_password ?? "", (int)Logon_Type, LOGON32_PROVIDER_WINNT50, out m_token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "LogonUser failed for " + m_userName);
            }
            // If this fails, m_token is already open, so the caller must still Dispose to close
            // it.
            if (!ImpersonateLoggedOnUser(m_token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error(), "ImpersonateLoggedOnUser failed for " + m_userName);
            }
            m_impersonated = true;
        }

        public void Dispose()
        {
            // The thread reverts before the token is closed, and both fields are reset, so a
            // second Dispose does nothing.
            if (m_impersonated)
            {
                RevertToSelf();
                m_impersonated = false;
            }
            if (m_token != IntPtr.Zero)
            {
                CloseHandle(m_token);
                m_token = IntPtr.Zero;
            }
        }

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool ImpersonateLoggedOnUser(IntPtr hToken);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool RevertToSelf();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
    }
}
