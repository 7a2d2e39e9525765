// Stand-ins for the two upload servers that the timers talk to, on loopback:
// - the collection server's WCF file service (TransService's IFileService) for HttpServerTimer,
//   over a folder of its own: partial uploads in DIR/partial, completed files in DIR;
// - the file uploader that WebClientEx talks to for HttpsTimer, over plain http: GUID,
//   Authenticate (each signed GUID checked with the public half of the signing key) and Upload.
//   StubServers.exe FILESERVICE_URL FILESERVICE_DIR UPLOADER_URL UPLOADER_DIR PUBLIC_KEY_XML
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.ServiceModel;
using System.Text;
using BelneLia.RALLAREX.Common;
using BelneLia.RALLAREX.ScheduleTimer.TransService;

namespace StubServers
{
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Single)]
    internal class FileService : IFileService
    {
        private readonly string m_folder;

        public FileService(string folder)
        {
            m_folder = folder;
            Directory.CreateDirectory(Path.Combine(folder, "partial"));
        }

        private string PathOf(string fileName, bool isPartial)
        {
            return Path.Combine(isPartial ? Path.Combine(m_folder, "partial") : m_folder, Path.GetFileName(fileName));
        }

        public void UploadFile(FileUploadMessage request)
        {
            using (FileStream file = new FileStream(PathOf(request.FileName, true), FileMode.OpenOrCreate, FileAccess.Write))
            {
                file.SetLength(request.Offset);
                file.Seek(request.Offset, SeekOrigin.Begin);
                request.FileByteStream.CopyTo(file);
            }
        }

        public long GetFileSize(string fileName, bool isPartial)
        {
            FileInfo file = new FileInfo(PathOf(fileName, isPartial));
            return file.Exists ? file.Length : -1;
        }

        public bool CheckFileHash(string fileName, string hash, bool isPartial)
        {
            string path = PathOf(fileName, isPartial);
            return File.Exists(path) && string.Equals(Hash.Compute(path), hash, StringComparison.OrdinalIgnoreCase);
        }

        public void CompleteUpload(string fileName)
        {
            string completed = PathOf(fileName, false);
            if (File.Exists(completed))
            {
                File.Delete(completed);
            }
            File.Move(PathOf(fileName, true), completed);
        }

        public void DeleteFile(string fileName)
        {
            File.Delete(PathOf(fileName, true));
        }
    }

    internal class FileUploader
    {
        private readonly HttpListener m_listener = new HttpListener();
        private readonly string m_folder;
        private readonly string m_publicKey;
        private readonly HashSet<string> m_issued = new HashSet<string>();

        public FileUploader(string url, string folder, string publicKeyFile)
        {
            m_folder = folder;
            m_publicKey = File.ReadAllText(publicKeyFile);
            Directory.CreateDirectory(folder);
            m_listener.Prefixes.Add(url);
            m_listener.Start();
        }

        public void Serve()
        {
            while (true)
            {
                HttpListenerContext context = m_listener.GetContext();
                string error;
                try
                {
                    error = Handle(context);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                }
                byte[] body = Encoding.UTF8.GetBytes(error);
                context.Response.ContentLength64 = body.Length;
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        /// <summary>Answers the request; returns the error's text, or "" on success.</summary>
        private string Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            switch (request.QueryString["Action"])
            {
                case "GUID":
                    string guids = Guid.NewGuid().ToString() + "," + Guid.NewGuid().ToString();
                    m_issued.UnionWith(guids.Split(','));
                    context.Response.Headers.Add("GUID", guids);
                    return "";
                case "Authenticate":
                    string[] original = (request.Headers["O_GUID"] ?? "").Split(',');
                    string[] signed = (request.Headers["S_H_GUID"] ?? "").Split(',');
                    if (original.Length != signed.Length)
                    {
                        return "Authentication failed: " + signed.Length + " signatures for " + original.Length + " GUIDs.";
                    }
                    using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
                    {
                        rsa.FromXmlString(m_publicKey);
                        for (int i = 0; i < original.Length; i++)
                        {
                            if (!m_issued.Contains(original[i])
                                || !rsa.VerifyData(Encoding.UTF8.GetBytes(original[i]), SHA256.Create(), Convert.FromBase64String(signed[i])))
                            {
                                return "Authentication failed for GUID " + original[i] + ".";
                            }
                        }
                    }
                    m_issued.ExceptWith(original);
                    return "";
                case "Upload":
                    string path = Path.Combine(m_folder, Path.GetFileName(request.Headers["FILE_NAME"] ?? ""));
                    using (FileStream file = File.Create(path))
                    {
                        request.InputStream.CopyTo(file);
                    }
                    if (!string.Equals(Hash.Compute(path), request.Headers["FILE_HASH"], StringComparison.OrdinalIgnoreCase))
                    {
                        File.Delete(path);
                        return "File hash mismatch for " + Path.GetFileName(path) + ".";
                    }
                    return "";
                default:
                    return "Unknown action.";
            }
        }
    }

    internal static class Program
    {
        private static void Main(string[] args)
        {
            ServiceHost host = new ServiceHost(new FileService(args[1]), new Uri(args[0]));
            host.AddServiceEndpoint(typeof(IFileService), new BasicHttpBinding("HttpMtomBinding_IFileService"), "");
            host.Open();
            Console.WriteLine("File service on " + args[0] + ", file uploader on " + args[2]);
            new FileUploader(args[2], args[3], args[4]).Serve();
        }
    }
}
