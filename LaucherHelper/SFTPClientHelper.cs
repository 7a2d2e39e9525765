using System;
using System.IO;

namespace BelneLia.RALLAREX.LaucherHelper
{
    /// <summary>
    /// Puts FileName of UploadFileFolder on the SFTP server as FileName + "_" through psftp.exe of
    /// the application folder. Start returns 0 on success, 10 when a transfer command failed, 11
    /// on a network error, 12 on an authorization error, -1 when psftp can't be started.
    /// </summary>
    public class SFTPClientHelper : ToolHelper
    {
        private readonly string m_server;
        private readonly string m_user;
        private readonly string m_keyFile;
        private readonly string m_port;
        private string m_commandLine;

        public string UploadFileFolder { get; set; }
        public string FileName { get; set; }

        public SFTPClientHelper(string server, string user, string keyFile, string port)
        {
            m_server = server;
            m_user = user;
            // psftp is a native tool: it gets the key's path with this system's separators.
            m_keyFile = keyFile.Replace('\\', Path.DirectorySeparatorChar);
            m_port = port;
        }

        /// <summary>The psftp batch command.</summary>
        protected virtual string BatchCommand()
        {
            return "put \"" + Path.Combine(UploadFileFolder, FileName) + "\" \"" + FileName + "_\"";
        }

        /// <summary>Writes the batch file and builds psftp's command line.</summary>
        public void PrepareCmdLine()
        {
            WorkFile = Path.GetTempFileName();
            File.WriteAllText(WorkFile, BatchCommand() + "\n");
            m_commandLine = "-batch -P " + m_port + " -i \"" + m_keyFile + "\" -b \"" + WorkFile + "\" " + m_user + "@" + m_server;
        }

        public int Start()
        {
            int exitCode = Run("psftp.exe", m_commandLine);
            if (exitCode <= 0)
            {
                return exitCode;
            }
            string output = (Output ?? "").ToLowerInvariant();
            if (output.Contains("refused our key") || output.Contains("access denied") || output.Contains("authentication")
                || output.Contains("unable to use key file"))
            {
                return 12;
            }
            if (output.Contains("network error") || output.Contains("connection refused") || output.Contains("host does not exist")
                || output.Contains("timed out") || output.Contains("fatal error"))
            {
                return 11;
            }
            return 10;
        }
    }

    /// <summary>Renames the remote FileName to NewFileName.</summary>
    public class SFTPClientHelperMv : SFTPClientHelper
    {
        public string NewFileName { get; set; }

        public SFTPClientHelperMv(string server, string user, string keyFile, string port)
            : base(server, user, keyFile, port)
        {
        }

        protected override string BatchCommand()
        {
            return "mv \"" + FileName + "\" \"" + NewFileName + "\"";
        }
    }

    /// <summary>Resumes the upload of FileName as the remote FileName + "_".</summary>
    public class SFTPClientHelperReput : SFTPClientHelper
    {
        public SFTPClientHelperReput(string server, string user, string keyFile, string port)
            : base(server, user, keyFile, port)
        {
        }

        protected override string BatchCommand()
        {
            return "reput \"" + Path.Combine(UploadFileFolder, FileName) + "\" \"" + FileName + "_\"";
        }
    }
}
