/*
 * Retries uploads of the files in a FailedFileCollection on a five-minute cycle, trying to resume
 * an interrupted transfer before falling back to a fresh upload. The constructor puts the base
 * timer in event mode, so every tick that passes the base file and folder checks calls
 * UploadFiles. A file whose name contains "DONE-" goes through ResumeUploadFile. Any other name,
 * or a resume result of 14 or 10, is renamed if needed and sent through the base UploadFile. The
 * file is then archived on 0 or moved to the failed folder, with the shared lock held around the
 * move.
 */
using System;
using BelneLia.RALLAREX.XmlOperation;
using BelneLia.RALLAREX.LogWriter;
using BelneLia.RALLAREX.LaucherHelper;
using System.IO;


namespace BelneLia.RALLAREX.ScheduleTimer
{
    public class SFTPResumeTimer : SFTPTimer
    {
        public SFTPResumeTimer()
            :
            base()
        {
            InitializeResumeObjects();
        }


        /// <summary>
        /// Returns 0 when the resumed transfer and CompleteUpload both succeed, the helper's exit
        /// code when the transfer fails, 50 when CompleteUpload fails, and -3 when anything throws.
        /// </summary>
        private Int32 ResumeUploadFile(string fileFolder, string fileName)
        {
            string methodName = "ResumeUploadFile";

            // The private key is looked up as Key\<trimmed user name>.ppk under the application
            // base directory.
            string keyPath = AppDomain.CurrentDomain.BaseDirectory + "Key\\" + m_sftpParameters.GetUserName().Trim() + ".ppk";

            // The helper is given the shared process registry, which Kill later calls Kill on.
            using (SFTPClientHelperReput helper = new SFTPClientHelperReput(
                m_sftpParameters.GetSFTPServer(),
                m_sftpParameters.GetUserName(),
                keyPath,
                m_sftpParameters.GetSFTPPort().Trim()))
            {
                // Process registry.
                helper.ProcessRegistry = m_processRegistry;

                // Prepare parameters.
                helper.UploadFileFolder = fileFolder;


                // Launch process to upload file using CMDLINE tool.
                Int32 iRes = 0;

                // Save time.
                DateTime tbeg = System.DateTime.Now;
                DateTime tend;

                try
                {
                    helper.FileName = fileName;
                    helper.PrepareCmdLine();
                    iRes = helper.Start();

                    // Once the transfer has returned, the lock is taken and is still held when
                    // this method returns; UploadFiles releases it.
                    OnEnterCriticalRegion(this, null);
                    if (iRes == 0)
                    {
                        // Only the part after the last backslash is passed, once with a trailing
                        // underscore and once without; with no backslash, LastIndexOf gives -1 and
                        // the whole name is used.
                        int result = CompleteUpload(fileName.Substring(fileName.LastIndexOf("\\") + 1) + "_", fileName.Substring(fileName.LastIndexOf("\\") + 1));
                        if (result != 0)
                        {
                            iRes = 50;
                        }
                    }
                }

                catch (Exception err)
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, methodName, "Error during launching process to upload file: " + err.Message);
                    return -3;
                }

                // Save time.
                tend = System.DateTime.Now;

                // Log.
                LogSftpExitCode(iRes, fileFolder, fileName, tbeg, tend);

                return (iRes);
            }
        }

        protected override void UploadFiles()
        {
            for (int i = 0; i < m_fileCollections.Count; i++)
            {
                try
                {
                    // A collection whose GenerateFiles throws is logged and skipped as a whole.
                    m_fileCollections[i].GenerateFiles();
                }
                catch (Exception err)
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, "UploadFiles", m_fileCollections[i].GetType().Name + " generating file failed, Error :" + err.Message);
                    continue;
                }

                for (int j = 0; j < m_fileCollections[i].Files.Count; j++)
                {
                    // Checked before each file, so Kill, which disposes first, stops this loop at
                    // the next file.
                    if (m_isDisposing || m_disposed)
                    {
                        return;
                    }

                    string fileFolder = m_fileCollections[i].Folder;
                    string fileName = m_fileCollections[i].Files[j];
                    string fileFullName = Path.Combine(fileFolder, fileName);
                    // A missing source file is logged and left out; nothing is moved.
                    if (!File.Exists(fileFullName))
                    {
                        LogWriter.LogWriter.WriteLog(GetType().Name, "UploadFiles", "Can't find source file <" + fileFullName + ">, Fail");
                        continue;
                    }

                    bool renameFlag = false;
                    if (fileName.IndexOf("DONE-") < 0)
                    {
                        renameFlag = true;
                    }

                    // 14 is the start value so that a file that is not resumed takes the
                    // fresh-upload branch, the same as a resume that returns 14.
                    Int32 result = 14;
                    if (!renameFlag)
                    {
                        result = ResumeUploadFile(fileFolder, fileName);
                    }

                    // Releasing here frees the lock taken in ResumeUploadFile; when no resume ran,
                    // no lock is held and the release only logs a warning.
                    if (result == 14 || result == 10)
                    {
                        // don't want one object lock the transaction. so
                        OnEndCriticalRegion(this, null);
                        if (renameFlag)
                        {
                            if (!RenameFile(fileFolder, ref fileName))
                            {
                                // On a failed rename the file is neither uploaded nor moved.
                                continue;
                            }
                            else
                            {// updated file name
                                // The moves below use the renamed path.
                                fileFullName = Path.Combine(fileFolder, fileName);
                            }
                        }

                        result = UploadFile(fileFolder, fileName);
                    }

                    // The try result is only logged, and the move below runs either way.
                    OnTryEnterCriticalRegion(this, null);


                    // Any code other than 0, including -3 and 50, sends the file to the failed
                    // folder.
                    if (result == 0)
                    {
                        m_fileCollections[i].MoveToArchive(fileFullName);
                        if (m_fileCollections[i].NotifySuccess)
                        {
                            SendSuccess(fileName, "Central RALLAREX Server");
                        }
                    }
                    else
                    {
                        m_fileCollections[i].MoveToFailed(fileFullName);
                    }

                    OnEndCriticalRegion(this, null);
                }

            }
        }


    }
}
