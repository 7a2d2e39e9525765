/*
 * Uploads collected files to an HTTPS file uploader URL, giving each a standard name first.
 * UploadFiles walks each file collection, passes files that lack the "DONE-" marker through
 * RenameFile, and calls UploadFile. It then archives the file or moves it to the failed folder and
 * optionally mails the result. UploadFile rejects an empty URL or an oversized file and hands the
 * transfer to WebClientEx, whose UploadException carries the error code that SendFailure turns
 * into mail text. The parameters are read once in the constructor into m_httpsParameters and
 * shared by these methods.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Security;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading;
using BelneLia.RALLAREX.Common;
using BelneLia.RALLAREX.LogWriter;
using BelneLia.RALLAREX.XmlOperation;

namespace BelneLia.RALLAREX.ScheduleTimer
{
    public class HttpsTimer : ScheduleTimer
    {
        /// <summary>
        /// Loaded in the constructor and protected so derived timers use the same settings;
        /// RenameFile still checks it for null.
        /// </summary>
        protected HttpsXmlDoc m_httpsParameters;

        public HttpsTimer()
            : base()
        {
            this.m_httpsParameters = new HttpsXmlDoc(this.m_paramXmlPath);
            this.m_httpsParameters.ReadAll();

            this.m_fileCollections.Add(new LogProcessorFileCollection());
            this.m_fileCollections.Add(new CollectionServerFileCollection());
        }

        /// <summary>
        /// Codes not matched by the branches below get only the general and closing lines.
        /// </summary>
        protected override void SendFailure(string fileName, int errorCode)
        {
            string strMailContent = "Error uploading file <" + fileName + "> to Contoso HTTPS server. The failed file will stay in the " + this.GetFailedFolderName() + " folder under the application folder.\r\n";
            if (errorCode == (int)Common.ErrorCode.E_UPLOAD_NO_FILE_UPLOADER_URL)
            {
                strMailContent += "Error Code: " + ((int)( Common.ErrorCode.E_UPLOAD_NO_FILE_UPLOADER_URL)).ToString() + ". \r\n";
                strMailContent += "Error Message: Invalid configuration, File Uploader URL is empty.\r\n";
            }
            else if (errorCode == (int)Common.ErrorCode.E_UPLOAD_MAX_REQUEST_LENGTH_EXCEED)
            {
                strMailContent += "Error Code: " + ((int)( Common.ErrorCode.E_UPLOAD_MAX_REQUEST_LENGTH_EXCEED)).ToString() + ". \r\n";
                // The limit is quoted in KB, the same unit UploadFile compares against.
                strMailContent += "Error Message: " + "File size is too large, max allowed size is " + this.m_httpsParameters.MaxRequestLength.ToString() + " KB.\r\n";
            }
            else if (errorCode == (int)Common.ErrorCode.E_UPLOAD_GET_GUID_FAIL)
            {
                strMailContent += "Error Code: " +((int)(Common.ErrorCode.E_UPLOAD_GET_GUID_FAIL)).ToString() + ". \r\n";
                strMailContent += "Error Message: Failed to get GUID from server.\r\n";
            }
            else if (errorCode == (int)Common.ErrorCode.E_UPLOAD_SIGN_GUID_FAIL)
            {
                strMailContent += "Error Code: " + ((int)(Common.ErrorCode.E_UPLOAD_SIGN_GUID_FAIL)).ToString() + ". \r\n";
                strMailContent += "Error Message: Failed to sign GUID.\r\n";
            }
            else if (errorCode == (int)Common.ErrorCode.E_UPLOAD_AUTH_FAIL)
            {
                strMailContent += "Error Code: " + ((int)(Common.ErrorCode.E_UPLOAD_AUTH_FAIL)).ToString() + ". \r\n";
                strMailContent += "Error Message: Failed to be authenticated by server.\r\n";
            }
            else if (errorCode == (int)Common.ErrorCode.E_UPLOAD_SEND_FILE_BINARY_FAIL)
            {
                strMailContent += "Error Code: " + ((int)(Common.ErrorCode.E_UPLOAD_SEND_FILE_BINARY_FAIL)).ToString() + ". \r\n";
                strMailContent += "Error Message: Failed to send file binary to server.\r\n";
            }
            else if (errorCode == (int)Common.ErrorCode.E_UPLOAD_FILE_FAIL)
            {
                strMailContent += "Error Code: " + ((int)(Common.ErrorCode.E_UPLOAD_FILE_FAIL)).ToString() + ". \r\n";
                strMailContent += "Error Message: Failed to upload file.\r\n";
            }
            strMailContent += "If you cannot solve the problem yourself, please forward this letter to BelneLia Admin to help solve the problem.";
            string subject = "Error uploading file <" + fileName + "> to Contoso HTTPS server";
            SendEmailToCustomerAdmin(subject, strMailContent, "");
        }

        /// <summary>
        /// Returns false without touching the file on any failure; on success the file is moved on
        /// disk and the caller's fileName is replaced with the new name.
        /// </summary>
        protected bool RenameFile(string fileFolder, ref string fileName)
        {
            string logTitle = "RenameFile";
            if (m_httpsParameters == null)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                    "Error: empty https parameters, cannot rename file for uploading.");
                return false;
            }

            string sourceFilePath = Path.Combine(fileFolder, fileName);

            string companyId = "BelneLia";
            string siteId = "AUT";
			
            try
            {
                // The suffix starts at the last "ATSLMZIP" in the name; if that marker is missing,
                // LastIndexOf gives -1, Substring throws, and the catch returns false. Example:
                // x_ATSLMZIP_1.zip becomes
                // company_site_mailbox_yyyyMMddHHmmss_DONE-ATSLMZIP_1.zip.
                string generalFileName = companyId + "_" + siteId + "_" + m_generalParameters.GetMailBox() + "_" +
                                  DateTime.Now.ToString("yyyyMMddHHmmss") +
                                  "_DONE-" + fileName.Substring(fileName.LastIndexOf("ATSLMZIP"));
                // Over FILE_NAME_MAX_LEN (220) characters the mailbox and timestamp are dropped as a
                // fallback, which also makes the name lose its time uniqueness.
                if (generalFileName.Length > FileCollection.FILE_NAME_MAX_LEN)
                {
                    generalFileName = companyId + "_" + siteId +
                                   "_DONE-" + fileName.Substring(fileName.LastIndexOf("ATSLMZIP"));
                }

                // If even the short form is too long, the file is left under its old name and the
                // caller skips it.
                if (generalFileName.Length > FileCollection.FILE_NAME_MAX_LEN)
                {
                    LogWriter.LogWriter.WriteLog("File name length should less than " + FileCollection.FILE_NAME_MAX_LEN.ToString());
                    return false;
                }

                string destFilePath = Path.Combine(fileFolder, generalFileName);
                // File.Move throws if the target already exists, for example when two files with
                // the same suffix are renamed within the same second; that case ends in the catch.
                File.Move(sourceFilePath, destFilePath);
                // Updated only after the move succeeds, so the caller's name always matches the
                // file on disk.
                fileName = generalFileName;
                return true;
            }
            catch (Exception ex)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle, "Rename before uploading <" + fileName + ">, Error: " + ex.Message);
                return false;
            }
        }

        private int UploadFile(string fileFolder, string fileName)
        {
            string logTitle = "UploadFile";

            // The configuration checks come first, so a missing URL fails every file before it is
            // read.
            if (string.IsNullOrEmpty(this.m_httpsParameters.FileUploaderUrl))
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                    "Error: File Uploader URL is empty.");
                return (int)(Common.ErrorCode.E_UPLOAD_NO_FILE_UPLOADER_URL);
            }

            string sourceFilePath = Path.Combine(fileFolder, fileName);
            // Integer division truncates. With MaxRequestLength 4096, a 4195327-byte file counts
            // as 4096 KB and passes, while 4195328 bytes counts as 4097 KB and is rejected.
            long numKB = new FileInfo(sourceFilePath).Length / 1024;
            if (numKB > this.m_httpsParameters.MaxRequestLength)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                    "Error: file '" + sourceFilePath + "'. " + "File size is too large, max allowed size is " + this.m_httpsParameters.MaxRequestLength.ToString() + " KB.");
                return (int)(Common.ErrorCode.E_UPLOAD_MAX_REQUEST_LENGTH_EXCEED);
            }

            if (this.m_httpsParameters.TrustSSL)
            {
                ServicePointManager.ServerCertificateValidationCallback =
                delegate(object sender, X509Certificate certificate, X509Chain chain, System.Net.Security.SslPolicyErrors sslPolicyErrors)
                {
                    return sslPolicyErrors == SslPolicyErrors.None;
                };
            }

            LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                "Begin uploading file <" + sourceFilePath + "> to Contoso HTTPS server, file size: " 
                + numKB.ToString() + " KB.");

            WebClientEx oClient = new WebClientEx();
            oClient.Timeout = this.m_httpsParameters.Timeout;
            // WebClientEx raises this event itself during the transfer, so the timer's
            // critical-region handler runs at the point the client chooses.
            oClient.OnEnterCriticalRegion += new EventHandler(this.OnEnterCriticalRegion);
            try
            {
                oClient.UploadFile(this.m_httpsParameters.FileUploaderUrl, sourceFilePath);
            }
            catch (UploadException e)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle, "Uploading file <" + sourceFilePath + "> failed, Error: \'" + e.ToString() + "\'");
                // The exception's ErrorCode is returned as it is, and SendFailure adds a specific
                // message only when it matches one of its branches. Only UploadException is mapped
                // to a code here.
                return e.ErrorCode;
            }
            LogWriter.LogWriter.WriteLog(GetType().Name, logTitle, "Uploading file <" + sourceFilePath + ">, Success.");
            return (int)(Common.ErrorCode.E_NO_ERROR);
      
        }

        /// <summary>
        /// Same per-collection, per-file loop as the other upload timers, with a rename step before
        /// each upload.
        /// </summary>
        protected override void UploadFiles()
        {
            for (int index = 0; index < this.m_fileCollections.Count; index++)
            {
                
                try
                {
                    // A collection whose file generation throws is skipped, and the remaining
                    // collections still run.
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
                    // Checked before every file, so disposal stops the loop between files.
                    if (this.m_isDisposing || this.m_disposed)
                        return;
                    Thread.Sleep(1000);
                    
                    string rootFolder = this.m_fileCollections[index].Folder;
                    string fileName = this.m_fileCollections[index].Files[j];
                    string sourceFilePath = Path.Combine(rootFolder, fileName);

                    if (!File.Exists(sourceFilePath))
                    {
                        LogWriter.LogWriter.WriteLog(GetType().Name, "UploadFiles", "Can't find source file <" + sourceFilePath + ">, Fail");
                        continue;
                    }

                    // Names already containing "DONE-" are uploaded unchanged; others must be
                    // renamed first, and a failed rename leaves the file in place with no mail and
                    // no move.
                    if (fileName.IndexOf("DONE-") < 0 && RenameFile(rootFolder, ref fileName) == false)
                    {
                        LogWriter.LogWriter.WriteLog(GetType().Name, "UploadFiles",
                            "File: " + fileName + " can not be uploaded now");
                        continue;
                    }
                    // Rebuilt after a possible rename so that the archive or failed-folder move
                    // targets the renamed file.
                    sourceFilePath = Path.Combine(rootFolder, fileName);
                    int ret = UploadFile(rootFolder, fileName);
                    this.OnTryEnterCriticalRegion(this, null);
                    // Only E_NO_ERROR counts as success; any other code moves the file to the
                    // failed folder.
                    if (ret == (int)( Common.ErrorCode.E_NO_ERROR))
                    {
                        this.m_fileCollections[index].MoveToArchive(sourceFilePath);
                        if (this.m_fileCollections[index].NotifySuccess)
                        {
                            this.SendSuccess(fileName, "Contoso HTTPS server");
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
    }
}
