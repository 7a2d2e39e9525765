/*
 * Runs a scheduled job that collects generated files, renames each one and uploads it over SFTP
 * using a .ppk key file. For each collection, UploadFiles generates the files, then for each file
 * calls RenameFile, then UploadFile, which calls CompleteUpload, then LogSftpExitCode. Afterward
 * it moves the file to the archive or failed folder and sends mail if the collection asks for it.
 * The SFTP settings are read once in the constructor and shared by every step. The critical-region
 * calls wrap the moves and notifications that follow each upload.
 */
using BelneLia.RALLAREX.Common;
using BelneLia.RALLAREX.LaucherHelper;
using BelneLia.RALLAREX.LogWriter;
using BelneLia.RALLAREX.XmlOperation;
using System;
using System.IO;
using System.Threading;

namespace BelneLia.RALLAREX.ScheduleTimer
{
    public class SFTPTimer : ScheduleTimer
    {
        /// <summary>
        /// Filled and read in the constructor; RenameFile still returns false if it is null.
        /// </summary>
        protected SFTPXmlDoc m_sftpParameters = null;

        public SFTPTimer() : base()
        {
            // ReadAll must run before any getter is used, since every later step reads the server,
            // user, port and company from this document.
            m_sftpParameters = new SFTPXmlDoc(m_paramXmlPath);
            m_sftpParameters.ReadAll();

            // Appended to m_fileCollections, which UploadFiles walks in index order, so
            // log-processor files are handled before collection-server files.
            m_fileCollections.Add(new LogProcessorFileCollection());
            m_fileCollections.Add(new CollectionServerFileCollection());
        }


        /// <summary>
        /// Runs a second helper process against the same server, user, key and port, and returns
        /// its exit code unchanged. UploadFile calls it only after a successful upload, passing the
        /// uploaded name plus "_" as FileName and the final name as NewFileName.
        /// </summary>
        protected int CompleteUpload(string fileName, string newFileName)
        {
            // The key file is found as Key\<trimmed user name>.ppk under the application folder,
            // the same path that UploadFile builds.
            string keyFile = AppDomain.CurrentDomain.BaseDirectory + "Key\\" + m_sftpParameters.GetUserName().Trim() + ".ppk";
            
            using (SFTPClientHelperMv helper = new SFTPClientHelperMv(m_sftpParameters.GetSFTPServer(), m_sftpParameters.GetUserName(), keyFile, m_sftpParameters.GetSFTPPort().Trim()))
            {
                helper.ProcessRegistry = m_processRegistry;
                helper.FileName = fileName;

                helper.NewFileName = newFileName;

                helper.PrepareCmdLine();
                return helper.Start();
            }
        }

        /// <summary>
        /// Turns an exit code into one log entry. -1 gets a short entry with no times. 0, 10, 11,
        /// 12, 14 and 50 get their own status text. Every other code, such as -2 or 13, is logged
        /// as a connection error.
        /// </summary>
        protected void LogSftpExitCode(int retExitCode, string fileFolder, string fileName, DateTime startTime, DateTime exitTime)
        {
            if (retExitCode == -1)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "Starting SFTP process failed: " + fileName, "failure");
                return;
            }

            if(retExitCode == 0)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "Upload File: <" + fileName + "> to Contoso RALLAREX server: " + m_sftpParameters.GetSFTPServer(),
                    startTime,
                    exitTime,
                    fileFolder,
                    "home dir",
                    "Success" + "\r\n" + "Exit Code: " + retExitCode.ToString());
                return;
            }

            if(retExitCode == 10)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "Upload file: <" + fileName + "> to Contoso RALLAREX server: " + m_sftpParameters.GetSFTPServer(),
                    startTime,
                    exitTime,
                    fileFolder,
                    "home dir",
                    "Upload Error\r\n" + "Exit Code: " + retExitCode.ToString());
                return;
            }

            if (retExitCode == 11)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "Upload file: <" + fileName + "> to Contoso RALLAREX server: " + m_sftpParameters.GetSFTPServer(),
                    startTime,
                    exitTime,
                    fileFolder,
                    "home dir",
                    "Network Error" + "\r\n" + "Exit Code: " + retExitCode.ToString());
                return;
            }

            if (retExitCode == 12)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "Upload file: <" + fileName + "> to Contoso RALLAREX server: " + m_sftpParameters.GetSFTPServer(),
                    startTime,
                    exitTime,
                    fileFolder,
                    "home dir",
                    "Authorization Error" + "\r\n" + "Exit Code: " + retExitCode.ToString());
                return;
            }

            if (retExitCode == 14)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "Upload file: <" + fileName + "> to Contoso RALLAREX server: " + m_sftpParameters.GetSFTPServer(),
                    startTime,
                    exitTime,
                    fileFolder,
                    "home dir",
                    "Info: Normal Exit" + "\r\n" + "Exit Code: " + retExitCode.ToString());
                return;
            }

            if (retExitCode == 50)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "Upload file: <" + fileName + "> to Contoso RALLAREX server: " + m_sftpParameters.GetSFTPServer(), 
                    startTime,
                    exitTime,
                    fileFolder,
                    "home dir",
                    "Rename Error" + "\r\n" + "Exit Code: " + retExitCode.ToString());
                return;
            }
            LogWriter.LogWriter.WriteLog(GetType().Name, "Upload file: <" + fileName + "> to Contoso RALLAREX server: " + m_sftpParameters.GetSFTPServer(), 
                startTime,
                exitTime,
                fileFolder,
                "home dir",
                "Connection Error" + "\r\n" + "Exit Code: " + retExitCode.ToString());
        }

        /// <summary>
        /// Builds the failure mail body from the error code. Codes without their own branch, such
        /// as -3 from UploadFile's exception path or 14, fall into the last branch: for -3 the text
        /// reads "Error Code: -3." with "Connection Error".
        /// </summary>
        protected override void SendFailure(string fileName, int errorCode)
        {
            string message = "Error uploading file: <" + fileName + "> to Contoso RALLAREX server. The failed file will stay in the " + GetFailedFolderName() + " folder under the application folder.\r\n";

            if (errorCode == -1)
            {
                message += "Error Code: -1. \r\n";
                message += "Error Message: Launch SFTP process Error.\r\n";
            }
            else if (errorCode == -2)
            {
                message += "Error Code: -2. \r\n";
                message += "Error Message: Unknown error when uploading file.\r\n";
            }
            else if (errorCode == 10)
            {
                message += "Error Code: 10. \r\n";
                message += "Error Message: Upload Error.\r\n";
            }
            else if (errorCode == 11)
            {
                message += "Error Code: 11. \r\n";
                message += "Error Message: Network Error.\r\n";
            }
            else if (errorCode == 12)
            {
                message += "Error Code: 12. \r\n";
                message += "Error Message: Authorization Error.\r\n";
            }
            else if (errorCode == 50)
            {
                message += "Error Code: 50. \r\n";
                message += "Error Message: Rename Error.\r\n";
            }
            else
            {
                message += "Error Code: " + errorCode.ToString() + ". \r\n";
                message += "Error Message: Connection Error.\r\n";
            }
            message += "If you cannot solve the problem yourself, please forward this letter to BelneLia Admin to help solve the problem.";

            string subject = "Error uploading file <" + fileName + "> to Contoso Systems";
            SendEmailToCustomerAdmin(subject, message, "");
        }

        /// <summary>
        /// Returns 0 on success, the upload process's own nonzero exit code, 50 when the finishing
        /// step fails, or -3 when anything throws. Only the non-exception results reach
        /// LogSftpExitCode.
        /// </summary>
        protected int UploadFile(string fileFolder, string fileName)
        {
            string funcName = "UploadFile";
            string keyFile = AppDomain.CurrentDomain.BaseDirectory + "Key\\" + m_sftpParameters.GetUserName().Trim() + ".ppk";
            using (SFTPClientHelper helper = new SFTPClientHelper(m_sftpParameters.GetSFTPServer(), m_sftpParameters.GetUserName(), keyFile, m_sftpParameters.GetSFTPPort().Trim()))
            {
                helper.ProcessRegistry = m_processRegistry;
                helper.UploadFileFolder = fileFolder;
                helper.FileName = fileName;

                int retExitCode = 0;
                DateTime startTime = DateTime.Now;
                DateTime exitTime;
                try
                {
                    helper.PrepareCmdLine();

                    retExitCode = helper.Start();

                    // Called after the upload process returns and before the finishing step,
                    // whatever the exit code was.
                    OnEnterCriticalRegion(this, null);
                    if (retExitCode == 0)
                    {
                        // For a file named X, the finishing step gets FileName "X_" and
                        // NewFileName "X".
                        if (CompleteUpload(fileName + "_", fileName) != 0)
                        {
                            // 50 is the code that LogSftpExitCode and SendFailure report as a
                            // rename error.
                            retExitCode = 50;
                        }
                    }
                    
                }
                catch (Exception e)
                {
                    // Exceptions from PrepareCmdLine, Start or CompleteUpload end here. The early
                    // return skips LogSftpExitCode, so this is the only log entry for the attempt.
                    LogWriter.LogWriter.WriteLog(GetType().Name, funcName, "Error during launching process to upload file: " + e.Message);

                    return -3;
                }

                // Taken after the finishing step, so the logged time span covers both helper
                // processes.
                exitTime = DateTime.Now;

                LogSftpExitCode(retExitCode, fileFolder, fileName, startTime, exitTime);                

                return retExitCode;
            }
        }

        #region Virtual functions implemetation

        /// <summary>
        /// If GenerateFiles throws, only that collection is skipped. Each file then goes through a
        /// dispose check, existence check, rename, upload, and a move plus optional notification.
        /// </summary>
        protected override void UploadFiles()
        {
            for (int i = 0; i < m_fileCollections.Count; i++)
            {
                try
                {
                    m_fileCollections[i].GenerateFiles();
                }
                catch (Exception e)
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, "UploadFiles", m_fileCollections[i].GetType().Name + " generating file failed, Error :" + e.Message);
                    continue;
                }
                for (int j = 0; j < m_fileCollections[i].Files.Count; j++)
                {
                    // Checked before each file, so disposal stops the loop between files, never in
                    // the middle of an upload.
                    if (m_isDisposing || m_disposed)
                    {
                        return;
                    }

                    // One second pause before each file.
                    Thread.Sleep(1000);

                    string fileFolder = m_fileCollections[i].Folder;

                    string fileName = m_fileCollections[i].Files[j];

                    string sourceFile = Path.Combine(fileFolder, fileName);

                    if (!File.Exists(sourceFile))
                    {
                        LogWriter.LogWriter.WriteLog(GetType().Name, "UploadFiles", "Can't find source file <" + sourceFile + ">, Fail");
                        continue;
                    }

                    // RenameFile puts "_DONE-" into every name it makes, so a file carrying that
                    // marker is treated as already renamed. It goes to failed without another
                    // upload.
                    if (fileName.IndexOf("DONE-") >= 0)
                    {
                        OnTryEnterCriticalRegion(this, null);
                        m_fileCollections[i].MoveToFailed(sourceFile);
                        OnEndCriticalRegion(this, null);

                        continue;
                    }

                    // On failure the file stays in the folder under its old name, with no move and
                    // no mail.
                    if (!RenameFile(fileFolder, ref fileName))
                    {
                        continue;
                    }

                    // fileName was replaced by reference, so the path is rebuilt; archive, failed
                    // and the mails all use the new name.
                    sourceFile = Path.Combine(fileFolder, fileName);
                    int errorCode = UploadFile(fileFolder, fileName);
                    // The move and notification sit between these two calls. UploadFile has
                    // already called OnEnterCriticalRegion after the transfer.
                    OnTryEnterCriticalRegion(this, null);
                    if (errorCode == 0)
                    {
                        m_fileCollections[i].MoveToArchive(sourceFile);
                        if(m_fileCollections[i].NotifySuccess)
                        {
                            SendSuccess(fileName, "Contoso RALLAREX Server");
                        }
                    }
                    else
                    {
                        m_fileCollections[i].MoveToFailed(sourceFile);
                        if (m_fileCollections[i].NotifyFailure)
                        {
                            SendFailure(fileName, errorCode);
                        }
                    }
                    
                    OnEndCriticalRegion(this, null);
                }
            }
        }

        #endregion

        #region file operation

        /// <summary>
        /// Builds Company_User_MailBox_yyyyMMddHHmmss_DONE- followed by the tail starting at the
        /// last "ATSLMZIP". For example, "abc_ATSLMZIP01.zip" with company C, user U and mailbox M
        /// becomes "C_U_M_&lt;14-digit timestamp&gt;_DONE-ATSLMZIP01.zip". A name without
        /// "ATSLMZIP" makes Substring(-1) throw, which the catch turns into false.
        /// </summary>
        protected virtual bool RenameFile(string fileFolder, ref string fileName)
        {
            string funcName = "RenameFile";
            if (m_sftpParameters == null)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, funcName, "Error: empty sftp parameters, cannot rename file for uploading.");
                return false;
            }

            string filePath = Path.Combine(fileFolder, fileName);
            try
            {
                string newFileName = m_sftpParameters.GetCompany() + "_" + m_sftpParameters.GetUserName() + "_" + m_generalParameters.GetMailBox() + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_DONE-" + fileName.Substring(fileName.LastIndexOf("ATSLMZIP"));

                // If the full name is longer than FILE_NAME_MAX_LEN (220) characters, the mailbox
                // and timestamp are dropped to make it shorter. Without the timestamp, two files
                // with the same tail can get the same name.
                if (newFileName.Length > FileCollection.FILE_NAME_MAX_LEN)
                {
                    newFileName = m_sftpParameters.GetCompany() + "_" + m_sftpParameters.GetUserName() + "_DONE-" + fileName.Substring(fileName.LastIndexOf("ATSLMZIP"));
                }

                // If even the short form is too long, the file is not moved and the caller skips
                // it.
                if (newFileName.Length > FileCollection.FILE_NAME_MAX_LEN)
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, funcName,"File name length should less than " + FileCollection.FILE_NAME_MAX_LEN.ToString());
                    return false;
                }

                string newFilePath = Path.Combine(fileFolder, newFileName);

                // File.Move throws if the target already exists; the catch then returns false and
                // the file keeps its old name.
                File.Move(filePath, newFilePath);

                // The caller's name changes only after the move has succeeded.
                fileName = newFileName;

                return true;
            }
            catch (Exception e)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, funcName, "Rename before uploading <" + fileName + ">, Error: " + e.Message);
                return false;
            }
        }

        #endregion
    }
}
