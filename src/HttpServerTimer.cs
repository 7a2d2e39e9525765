/*
 * Uploads collected files to a WCF file service over HTTP and can resume a partial upload from the
 * offset the server reports. UploadFiles walks each file collection and calls UploadFile for each
 * file, then archives the file or moves it to the failed folder and optionally mails the outcome.
 * UploadFile checks the configuration, hashes the local file, builds a client through
 * GetFileServiceClient and asks the server how much of the file it already holds. It then streams
 * the rest in 1 MB chunks from that offset and has the server compare hashes before completing or
 * deleting the remote copy. Each step returns an ErrorCode value as an int, which SendFailure
 * turns into mail text, and all uploads share the parameters read once in the constructor.
 */
using System;
using System.IO;
using System.ServiceModel;
using System.Threading;
using BelneLia.RALLAREX.Common;
using BelneLia.RALLAREX.LogWriter;
using BelneLia.RALLAREX.ScheduleTimer.TransService;
using BelneLia.RALLAREX.XmlOperation;

namespace BelneLia.RALLAREX.ScheduleTimer
{
	public class HttpServerTimer : ScheduleTimer
    {
        /// <summary>
        /// Bytes sent per UploadFile call to the service; the last chunk of a file is usually
        /// shorter.
        /// </summary>
        private const int m_chunkSize = 1024 * 1024; // 1MB  1024*1024
        /// <summary>
        /// Connection settings such as server, endpoint address and credentials, loaded from the
        /// parameter XML in the constructor and read by every upload and mail.
        /// </summary>
        private CollectionClientXmlDoc m_transferClientParamters;

        /// <summary>
        /// Reads the parameters before adding the two file collections; UploadFiles processes the
        /// collections in the order they are added here.
        /// </summary>
        public HttpServerTimer()
            : base()
        {//initialize parameters
            m_transferClientParamters = new CollectionClientXmlDoc(m_paramXmlPath);
            this.m_transferClientParamters.ReadAll();

            this.m_fileCollections.Add(new LogProcessorFileCollection());
            this.m_fileCollections.Add(new CollectionServerFileCollection());
        }

        /// <summary>
        /// Codes not matched by the branches below still get the general and closing lines, only
        /// without a code or message.
        /// </summary>
        protected override void SendFailure(string fileName, int errorCode)
        {
            string strMailContent = "Error uploading file <" + fileName + "> to HTTP server <" + m_transferClientParamters.HttpServer + ">. The failed file will stay in the " + GetFailedFolderName() + " folder under the application folder.\r\n";
            if (errorCode == (int)Common.ErrorCode.E_GET_FILE_HASH_FAILED)
            {
                strMailContent += "Error Code: " + ((int)( Common.ErrorCode.E_GET_FILE_HASH_FAILED)).ToString() + ". \r\n";
                strMailContent += "Error Message: Failed to get local file hash.\r\n";
            }
            else if (errorCode == (int)Common.ErrorCode.E_INIT_CLT_FAILED)
            {
                strMailContent += "Error Code: " + ((int)( Common.ErrorCode.E_INIT_CLT_FAILED)).ToString() + ". \r\n";
                strMailContent += "Error Message: Failed to initialize wcf transfter client, make sure server name and related credentails are correct.\r\n";
            }
            else if (errorCode == (int)Common.ErrorCode.E_UPLOAD_OR_RESUME_FILE_FAILED)
            {
                // This code covers every exception in the transfer phase, including a hash
                // mismatch, so the message stays generic.
                strMailContent += "Error Code: " + ((int)(Common.ErrorCode.E_UPLOAD_OR_RESUME_FILE_FAILED)).ToString() + ". \r\n";
                strMailContent += "Error Message: Unexpected error occurred.\r\n";
            }
            else if (errorCode == (int)Common.ErrorCode.E_UPLOAD_INVALID_SERVER)
            {
                strMailContent += "Error Code: " + ((int)(Common.ErrorCode.E_UPLOAD_INVALID_SERVER)).ToString() + ". \r\n";
                strMailContent += "Error Message: HTTP server is not set properly.\r\n";
            }

            strMailContent += "If you cannot solve the problem yourself, please forward this letter to BelneLia Admin to help solve the problem.";
            string subject = "Error uploading file <" + fileName + "> to HTTP server";
            SendEmailToCustomerAdmin(subject, strMailContent, "");
        }

        /// <summary>
        /// Initialize file service client.
        /// </summary>
        private FileServiceClient GetFileServiceClient()
        {
            try
            {
                FileServiceClient fileServiceClient = null;
                // The binding is loaded by configuration name from the application config file, so
                // a missing or malformed entry throws here and ends in the null return.
                BasicHttpBinding myBinding = new BasicHttpBinding("HttpMtomBinding_IFileService");

                EndpointAddress remoteAddress = new EndpointAddress(this.m_transferClientParamters.HttpAddress);

                // With credentials required, Basic authentication sends the configured user name
                // and password; otherwise the transport uses Windows authentication.
                if (this.m_transferClientParamters.HttpCredentialsRequired)
                {
                    myBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Basic;
                    fileServiceClient = new FileServiceClient(myBinding, remoteAddress);
                    fileServiceClient.ClientCredentials.UserName.UserName = this.m_transferClientParamters.HttpUserName;
                    fileServiceClient.ClientCredentials.UserName.Password = this.m_transferClientParamters.HttpPassword;
                }
                else
                {
                    myBinding.Security.Transport.ClientCredentialType = HttpClientCredentialType.Windows;
                    fileServiceClient = new FileServiceClient(myBinding, remoteAddress);
                }
                return fileServiceClient;
            }
            catch (Exception ex)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "GetFileServiceClient", 
                    "Creating FileServiceClient instance failed, Error: " + ex.ToString());
                // The exception is only logged; UploadFile maps the null result to
                // E_INIT_CLT_FAILED.
                return null;
            }
        }

        /// <summary>
        /// Upload a specified file.
        /// </summary>
        /// <param name="fileFolder">Folder holding the file to upload.</param>
        private int UploadFile(string fileFolder, string fileName)
        {
            string logTitle = "UploadFile";

            // Only HttpServer is checked here; the endpoint itself is built from HttpAddress in
            // GetFileServiceClient, and HttpServer appears in logs and mails.
            if (string.IsNullOrEmpty(this.m_transferClientParamters.HttpServer))
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                    "HTTP server is not set properly, return empty.");
                return (int)(Common.ErrorCode.E_UPLOAD_INVALID_SERVER);
            }

            string sourceFilePath = Path.Combine(fileFolder, fileName);

            string hashFile = "";
            try
            {
                // The hash is computed before any network call, so an unreadable source file fails
                // with E_GET_FILE_HASH_FAILED without contacting the server; the value is later
                // sent for the server-side comparison.
                hashFile = Hash.Compute(sourceFilePath);
            }
            catch (Exception ex)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                    "Source \'" + sourceFilePath + "\' Get file hash failed, Error: " + ex.ToString());
                return (int)( Common.ErrorCode.E_GET_FILE_HASH_FAILED);
            }

            long length = new FileInfo(sourceFilePath).Length;
            // The formatted size is used only in the log line below.
            string sizeString = FormatFileSize(length);
            
            LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                "Begin uploading file <" + sourceFilePath + "> to HTTP server: " + m_transferClientParamters.HttpServer +", file size: "
                + sizeString + ".");
            
            // The client check sits outside the try block, so on this path there is no client to
            // close.
            FileServiceClient fileServiceClient = GetFileServiceClient();
            if (fileServiceClient == null)
            {
                return (int)( Common.ErrorCode.E_INIT_CLT_FAILED);
            }

            try
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                        "Begin checking whether file " + fileName 
                        + " was uploaded before." );

                // With false, any positive size is taken as a finished upload from an earlier run,
                // and the method returns success without sending data.
                long uploadedFileSize = fileServiceClient.GetFileSize(fileName, false);
                if (uploadedFileSize > 0)
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                        "File was already in HTTP server, uploading file <" + sourceFilePath + ">, Success.");
                    try
                    {
                        // Close errors are ignored because the result no longer depends on the
                        // connection.
                        fileServiceClient.Close();
                    }
                    catch {}
                    return (int)(Common.ErrorCode.E_NO_ERROR);//treat it as successful uploading.
                }

                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                        "Begin uploading/resuming file <" + fileName + ">.");
                long fileOffSet = 0;
                // With true, any value other than -1 is used as the resume offset; -1 leaves the
                // offset at 0 and starts a new upload.
                uploadedFileSize = fileServiceClient.GetFileSize(fileName, true);
                if (uploadedFileSize != -1)
                {

                    LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                       "It is not a new upload, begin resuming file <" + fileName + ">.");
                    fileOffSet = uploadedFileSize;
                }
                else
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                        "It is a new upload, begin uploading file <" + fileName + ">.");
                }

                using (FileStream fileStream = new FileStream(sourceFilePath, FileMode.Open, FileAccess.Read))
                {
                    int chunkSize = m_chunkSize;
                    Byte[] buffer = new Byte[chunkSize];

                    // Skips the bytes the server already has. Example: for a 2.5 MB file with 1 MB
                    // already on the server, two chunks are sent, 1 MB at offset 1048576 and 0.5
                    // MB at offset 2097152.
                    fileStream.Seek(fileOffSet, SeekOrigin.Begin);//navigate to fileOffSet
                    while (true)
                    {
                        int bytesRead = fileStream.Read(buffer, 0, chunkSize);
                        if (bytesRead <= 0)
                            break;
                        // A short read gets a buffer of exactly bytesRead bytes so the
                        // MemoryStream carries no stale bytes from the previous chunk; chunkSize
                        // shrinks with it, so later reads ask for the smaller size.
                        if (bytesRead != buffer.Length)
                        {
                            chunkSize = bytesRead;
                            byte[] trimmedBuffer = new byte[bytesRead];
                            System.Array.Copy(buffer, trimmedBuffer, bytesRead);
                            buffer = trimmedBuffer;
                        }
                        MemoryStream newBytesStream = new MemoryStream(buffer);
                        // Each call carries the absolute offset, and fileOffSet advances only
                        // after the call returns, so a chunk that throws is not counted as sent.
                        fileServiceClient.UploadFile(fileName, fileOffSet, newBytesStream);
                        fileOffSet += bytesRead;
                    }

                }

                //comparing file hash
                bool ret = fileServiceClient.CheckFileHash(fileName, hashFile, true);

                // Raised after the transfer and hash check, just before the server is told to
                // finalize or delete the file.
                this.OnEnterCriticalRegion(this, null);

                if (ret)
                {
                    fileServiceClient.CompleteUpload(fileName);
                    LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                        "Uploading file <" + sourceFilePath + ">, Success.");
                }
                else
                {
                    // On a mismatch the remote copy is removed, so the next attempt starts as a
                    // new upload; the throw then routes to the shared failure path.
                    fileServiceClient.DeleteFile(fileName);
                    throw new Exception("CheckFileHash failed, FileHash is different and invalid raw file has been deleted in remote server.");
                }
            }
            catch (Exception e)
            {
                // Only the exception message is logged here, while the other failure logs include
                // the full exception text.
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle, "Uploading/Resuming file <" + sourceFilePath + "> failed, Error: " + e.Message);
                try
                {
                    // Close on a faulted channel can throw; Abort then tears the channel down
                    // without a graceful close.
                    fileServiceClient.Close();
                }
                catch
                {
                    fileServiceClient.Abort();
                }
                return (int)(Common.ErrorCode.E_UPLOAD_OR_RESUME_FILE_FAILED);
            }

            try
            {
                // Close errors after a successful upload are ignored so they cannot turn the
                // result into a failure.
                fileServiceClient.Close();
            }
            catch {}

            return (int)(Common.ErrorCode.E_NO_ERROR);
        }

        /// <summary>
        /// Handles each file in turn with a one-second pause before it. After UploadFile returns,
        /// OnTryEnterCriticalRegion, the archive or failed-folder move, the optional mail and
        /// OnEndCriticalRegion run in that order.
        /// </summary>
        protected override void UploadFiles()
        {
            for (int index = 0; index < this.m_fileCollections.Count; index++)
            {
                try
                {
                    // A collection whose file generation throws is skipped entirely, and the
                    // remaining collections still run.
                    this.m_fileCollections[index].GenerateFiles();
                }
                catch (Exception ex)
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, "UploadFiles",
                        this.m_fileCollections[index].GetType().Name + " generating file failed, Error :" + ex.Message);
                    continue;
                }

                for (int j = 0; j < this.m_fileCollections[index].Files.Count; j++)
                {
                    // Checked before every file, so disposal stops the loop between files and
                    // files not yet reached stay where they are.
                    if (this.m_isDisposing || this.m_disposed)
                        return;
                    Thread.Sleep(1000);
                    string rootFolder = this.m_fileCollections[index].Folder;
                    string fileName = this.m_fileCollections[index].Files[j];
                    string sourceFilePath = Path.Combine(rootFolder, fileName);

                    // A missing file is logged and skipped without being moved or mailed about.
                    if (!File.Exists(sourceFilePath))
                    {
                        LogWriter.LogWriter.WriteLog(GetType().Name, "UploadFiles", "Can't find source file <" + sourceFilePath + ">, Fail");
                        continue;
                    }

                    int ret = UploadFile(rootFolder, fileName);
                    this.OnTryEnterCriticalRegion(this, null);
                    // Only E_NO_ERROR counts as success; every other code, including configuration
                    // errors, moves the file to the failed folder.
                    if (ret == (int)( Common.ErrorCode.E_NO_ERROR))
                    {
                        this.m_fileCollections[index].MoveToArchive(sourceFilePath);
                        if (this.m_fileCollections[index].NotifySuccess)
                        {
                            this.SendSuccess(fileName, "HTTP server <" + m_transferClientParamters.HttpServer + ">");
                        }
                    }
                    else
                    {
                        this.m_fileCollections[index].MoveToFailed(sourceFilePath);
                        if (this.m_fileCollections[index].NotifyFailure)
                        {
                            this.SendFailure(fileName, ret);
                        }
                    }
                    this.OnEndCriticalRegion(this, null);
                }
            }
        }

        //transfer the underneath number to real file size humanable string.
        private string FormatFileSize(long numBytes)
        {
            string strSize = "";
            // The thresholds use >, so exactly 1048576 bytes prints as "1024 Kb" and exactly 1 GB
            // as "1024.00 Mb". Example: 3145728 bytes gives "3.00 Mb".
            if (numBytes > 1024 * 1024 * 1024L)
            {
                strSize = string.Format("{0:0.00} Gb", (numBytes / (1024.0 * 1024 * 1024)));
            }
            else if (numBytes > 1024 * 1024)
            {
                strSize = string.Format("{0:0.00} Mb", (numBytes / (1024.0 * 1024)));
            }
            else
            {
                strSize = string.Format("{0:0} Kb", (numBytes / 1024.0));
            }

            // Very small files round to "0 Kb"; for example 100 bytes is about 0.1 KB and is
            // reported as "1 Kb".
            if (strSize == "0 Kb")
            {//never return 0 kb, 1 kb is the least size
                strSize = "1 Kb";
            }
            return strSize;
        }
    }
}
