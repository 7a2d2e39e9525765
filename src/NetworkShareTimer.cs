/*
 * Copies collected files into a network share while impersonating a configured account.
 * UploadFiles walks each file collection and calls UploadFile for each file. UploadFile
 * impersonates the share account, copies the file to a temporary name in the share, renames it,
 * and returns an ErrorCode value as an int. A file already present in the share counts as success,
 * so it is archived like a finished upload. The impersonation context is kept in a field so
 * Dispose can release it when the timer is torn down.
 */
using System;
using System.IO;
using BelneLia.RALLAREX.LogWriter;
using System.Threading;
using System.Security.Principal;
using System.Runtime.InteropServices;
using BelneLia.RALLAREX.XmlOperation;
using BelneLia.RALLAREX.Common;

namespace BelneLia.RALLAREX.ScheduleTimer
{
    public class NetworkShareTimer: ScheduleTimer
    {
        /// <summary>
        /// Share location and account credentials, read once in the constructor and used for
        /// copying, logging and mail text.
        /// </summary>
        protected CollectionClientXmlDoc m_networkShareParameters;
        /// <summary>
        /// Holds the context of the upload in progress; the using block in UploadFile disposes it,
        /// and Dispose releases it again if the field is still set.
        /// </summary>
        protected ImpersonateUserContext m_imUsrConext = null;
        public NetworkShareTimer()
            : base()
        {
            this.m_networkShareParameters = new CollectionClientXmlDoc(m_paramXmlPath);
            this.m_networkShareParameters.ReadAll();

            this.m_fileCollections.Add(new LogProcessorFileCollection());
            this.m_fileCollections.Add(new CollectionServerFileCollection());
        }

        /// <summary>
        /// Only three codes get a specific message; E_FILE_ALREADY_EXIST never reaches here because
        /// UploadFiles treats it as success.
        /// </summary>
        protected override void SendFailure(string fileName, int errorCode)
        {
            string strMailContent = "Error uploading file <" + fileName + "> to network share location <" + this.m_networkShareParameters.ShareLocation + ">. The failed file will stay in the " + this.GetFailedFolderName() + " folder under the application folder.\r\n";
            if(errorCode == (int)Common.ErrorCode.E_COPY_FILE_FAILED)
            {
                strMailContent += "Error Code: " + ((int)( Common.ErrorCode.E_COPY_FILE_FAILED)).ToString() + ". \r\n";
                strMailContent += "Error Message: Failed to copy file to shared folder location.\r\n";
            }
            else if (errorCode == (int)Common.ErrorCode.E_SHARED_FOLDER_NOT_FOUND)
            {
                strMailContent += "Error Code: " + ((int)( Common.ErrorCode.E_SHARED_FOLDER_NOT_FOUND)).ToString() + ". \r\n";
                strMailContent += "Error Message: Shared folder location could not be accessed. Please make sure to specify the correct network location and specify a user account with read/write permission to that shared folder.\r\n";
            }
            else if (errorCode == (int)Common.ErrorCode.E_IMPERSONATE_FAIL)
            {
                strMailContent += "Error Code: " + ((int)( Common.ErrorCode.E_IMPERSONATE_FAIL)).ToString() + ". \r\n";
                strMailContent += "Error Message: Failed to impersonate specified account, user name or password invalid.\r\n";
            }

            strMailContent += "If you cannot solve the problem yourself, please forward this letter to BelneLia Admin to help solve the problem.";
            string subject = "Error uploading file <" + fileName + "> to network share location";
            SendEmailToCustomerAdmin(subject, strMailContent, "");
        }

        private int UploadFile(string fileFolder, string fileName)
        {
            string logTitle = "UploadFile";
            int ret = (int)( Common.ErrorCode.E_NO_ERROR);
            LogWriter.LogWriter.WriteLog(GetType().Name, logTitle,
                "Begin uploading File: " + fileName + " under folder " + fileFolder + " to network share location: " + this.m_networkShareParameters.ShareLocation);
            string copyError = "";

            // The using block disposes the context on every exit, including the early return when
            // impersonation fails.
            using (m_imUsrConext = new ImpersonateUserContext(this.m_networkShareParameters.NsUserName, this.m_networkShareParameters.NsPassword))
            {
                try
                {
                    // The logon type is set before ImpersonateUser, and an exception from either
                    // call ends the upload with E_IMPERSONATE_FAIL.
                    this.m_imUsrConext.Logon_Type = Common.ImpersonateUserContext.LogonType.NewCredentials;
                    this.m_imUsrConext.ImpersonateUser();
                }
                catch (Exception ex)
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, logTitle, this.m_networkShareParameters.NsUserName + " failed to be Impersonated: " + ex.Message);
                    ret = (int)( Common.ErrorCode.E_IMPERSONATE_FAIL);
                    return ret;
                }
                // Directory.Exists also returns false when the account cannot reach the path, so a
                // missing share and missing rights both give E_SHARED_FOLDER_NOT_FOUND.
                if (Directory.Exists(this.m_networkShareParameters.ShareLocation))
                {
                    string sourceFile = Path.Combine(fileFolder, fileName);
                    string destFile = Path.Combine(this.m_networkShareParameters.ShareLocation, fileName);
                    // Example: a.zip is copied as a.zip_ and then renamed to a.zip, so the final
                    // name appears only once the copy has finished; copying with overwrite
                    // replaces a temp file left over from an earlier failed attempt.
                    string tmpDestFile = destFile + "_";
                    if (!File.Exists(destFile))
                    {
                        try
                        {
                            File.Copy(sourceFile, tmpDestFile, true);
                            // Raised between the copy and the rename, once the data is already in
                            // the share.
                            this.OnEnterCriticalRegion(this, null);
                            File.Move(tmpDestFile, destFile);
                        }
                        catch (Exception ex)
                        {
                            copyError = "user: " + this.m_networkShareParameters.NsUserName + ", error: " + ex.Message;
                            ret = (int)( Common.ErrorCode.E_COPY_FILE_FAILED);
                        }
                    }
                    else
                    {
                        // An existing destination is neither overwritten nor checked, and the
                        // source is not copied.
                        ret = (int)(Common.ErrorCode.E_FILE_ALREADY_EXIST);
                    }
                }
                else
                {
                    ret = (int)( Common.ErrorCode.E_SHARED_FOLDER_NOT_FOUND);
                }
            }

            // The result is logged after the using block has disposed the impersonation context.
            if (ret == (int)( Common.ErrorCode.E_NO_ERROR))
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle, "Uploading file " + fileName + " to network share location: " 
                    + this.m_networkShareParameters.ShareLocation + ", Success.");
            }
            else if (ret == (int)( Common.ErrorCode.E_COPY_FILE_FAILED))
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle, "Copying or renaming file: " + fileName + " failed, Error: " + copyError);
            }
            else if (ret == (int)( Common.ErrorCode.E_FILE_ALREADY_EXIST))
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle, "File: " + fileName + " already exists on network share location: "
                    + this.m_networkShareParameters.ShareLocation);
            }
            else if (ret == (int)(Common.ErrorCode.E_SHARED_FOLDER_NOT_FOUND))
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, logTitle, "Network share location: " + this.m_networkShareParameters.ShareLocation + " does not exist, user account invalid or no enough permission.");
            }

            return ret;
        }

        /// <summary>
        /// Same per-collection, per-file loop as the other upload timers, pausing one second before
        /// each file and stopping between files once disposal starts.
        /// </summary>
        protected override void UploadFiles()
        {
            for (int index = 0; index < m_fileCollections.Count; index++)
            {
                try
                {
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

                    int ret = UploadFile(rootFolder, fileName);
                    this.OnTryEnterCriticalRegion(this, null);
                    // E_FILE_ALREADY_EXIST counts as success here, so the local file is archived
                    // and a success mail may be sent although nothing was copied.
                    if (ret == (int)( Common.ErrorCode.E_NO_ERROR) || ret == (int)( Common.ErrorCode.E_FILE_ALREADY_EXIST))
                    {
                        this.m_fileCollections[index].MoveToArchive(sourceFilePath);
                        if (this.m_fileCollections[index].NotifySuccess)
                        {
                            this.SendSuccess(fileName, "network share location <" + m_networkShareParameters.ShareLocation + ">");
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

        /// <summary>
        /// The stored context is released only on an explicit dispose of a timer not yet disposed;
        /// errors are logged rather than thrown so base.Dispose always runs.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.m_disposed)
            {
                if (disposing)
                {//to release end release the impersonate, or the user will be blocked
                    try
                    {
                        if (this.m_imUsrConext != null)
                            this.m_imUsrConext.Dispose();
                    }
                    catch (Exception ex)
                    {
                        LogWriter.LogWriter.WriteLog(GetType().Name, "Dispose", 
                            "Failed to dispose user context impersonation, Error: " + ex.Message);
                    }
                }
            }

            base.Dispose(disposing);
        }
    }
}
