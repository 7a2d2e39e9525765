/*
 * Runs scheduled upload work on a System.Timers.Timer, reading general and email XML parameters at
 * construction and checking on each tick that a fixed list of application files exists. When the
 * file check passes and the clock matches the configured schedule, TimerActivated creates the log,
 * archive and failed folders if needed and calls the virtual UploadFiles. The timer stays disabled
 * until InitializeTimer, the Interval setter or InitializeResumeObjects starts it. A
 * ManualResetEvent turns away a tick that finds a previous one still working,
 * criticalSectionLocker guards file moves and lets Kill abort a running tick, and email goes
 * through a command-line helper that shares the process registry.
 */
using System;
using System.IO;
using System.Collections.Generic;
using BelneLia.RALLAREX.XmlOperation;
using BelneLia.RALLAREX.LogWriter;
using System.Collections;
using System.Threading;
using BelneLia.RALLAREX.LaucherHelper;

namespace BelneLia.RALLAREX.ScheduleTimer
{
    /// <summary>
    /// The base UploadFiles does nothing, so a plain instance only checks files and folders;
    /// subclasses fill m_fileCollections and override UploadFiles.
    /// </summary>
    public class ScheduleTimer : IDisposable
    {
        /// <summary>
        /// Full paths built by GenerateChecklist; CheckFileList ends the tick at the first one that
        /// is missing.
        /// </summary>
        protected ArrayList m_checkList;

        /// <summary>
        /// general parameters
        /// </summary>
        protected GeneralXmlDoc m_generalParameters;
        /// <summary>
        /// email parameters
        /// </summary>
        protected EMailXmlDoc m_customerEmailParamters;
        /// <summary>
        /// file collections
        /// </summary>
        protected List<FileCollection> m_fileCollections;

        /// <summary>
        /// xml parameter path
        /// </summary>
        protected string m_paramXmlPath = AppDomain.CurrentDomain.BaseDirectory + @"Xml\";

        /// <summary>
        /// On process registry
        /// </summary>
        protected OnProcessing m_processRegistry = new OnProcessing();
        /// <summary>
        /// manual reset event
        /// </summary>
        protected ManualResetEvent mrEvent = new ManualResetEvent(true);
        /// <summary>
        /// Monitor lock taken through the three critical-region helpers, and by the finally block
        /// of OnTimeEvent when it clears m_workingThread, so Kill sees that field change only while
        /// it holds the lock.
        /// </summary>
        protected object criticalSectionLocker = new object();

        /// <summary>
        /// disposed of?
        /// </summary>
        protected bool m_disposed;
        /// <summary>
        /// True only while Dispose() runs Dispose(true); m_disposed stays true afterwards, and
        /// SFTPResumeTimer.UploadFiles checks both before each file.
        /// </summary>
        protected bool m_isDisposing;
        /// <summary>
        /// A timer wait until transmitting the log file again
        /// </summary>
        protected System.Timers.Timer aTimer;
        protected UploadInterval uploadInterval;
        /// <summary>
        /// Hour of day compared with DateTime.Now.Hour, so only 0 to 23 can match; the day-based
        /// modes fire in minute 0 of that hour.
        /// </summary>
        protected int uploadTime;
        /// <summary>
        /// Used only in ByWeekday mode.
        /// </summary>
        protected DayOfWeek weekDay;
        /// <summary>
        /// Compared with DateTime.Now.Day, so a value such as 31 matches only in months that have
        /// that day.
        /// </summary>
        protected int monthDay;
        /// <summary>
        /// Minutes after m_datetime at which ByRetry fires.
        /// </summary>
        protected int retryInterval;

        /// <summary>
        /// The thread running the current tick, or null between ticks; Kill aborts it.
        /// </summary>
        protected Thread m_workingThread = null;
        /// <summary>
        /// In WhenEvent mode, a false value lets the next tick fire; InitializeTimer and the
        /// Interval setter clear it.
        /// </summary>
        private bool executed = false;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first due minute fires. After a firing at
        /// 10:00:00.5, a tick at 10:00:59.5 fails the AddMinutes(1) test because 10:01:00.5 is
        /// later, so it does not fire twice.
        /// </summary>
        private DateTime executeTime;
        /// <summary>
        /// Base time for ByRetry. It moves to the time of each firing, one retryInterval on when
        /// the firing falls in its minute.
        /// </summary>
        private DateTime m_datetime;

        /// <summary>
        /// In WhenEvent mode, true makes every tick fire, not only the first one after executed is
        /// cleared.
        /// </summary>
        protected bool continueExcute;

        public double Interval
        {
            get
            {
                return aTimer.Interval;
            }
            // Setting the interval also re-arms WhenEvent mode by clearing executed and setting
            // continueExcute, and starts the timer if it was stopped.
            set
            {
                aTimer.Interval = value;
                executed = false;
                continueExcute = true;
                if (!aTimer.Enabled)
                {
                    aTimer.Start();
                }
            }
        }

        /// <summary>
        /// ScheduleTimer
        /// </summary>
        public ScheduleTimer()
        {
            aTimer = new System.Timers.Timer();
            // 59 s is just under a minute, so the hourly schedules, which test Minute == 0, get a
            // tick inside that minute. A longer period could skip the minute; a second tick in it
            // is skipped through executeTime.
            aTimer.Interval = 59000;
            // Stays off until a start call; AutoReset keeps it raising Elapsed after each
            // interval.
            aTimer.Enabled = false;
            aTimer.AutoReset = true;
            GC.KeepAlive(aTimer);
            // Without a SynchronizingObject, Elapsed is raised on a thread-pool thread, so ticks
            // can overlap; OnTimeEvent turns away an overlapping one.
            aTimer.Elapsed += OnTimeEvent;

            LogWriter.LogWriter.WriteDebugLog(GetType().Name, "New object", "Create Timer, but not enabled");

            // get general parameters and email parameters
            m_generalParameters = new GeneralXmlDoc(m_paramXmlPath);
            // Parameters are read once here; ReadParameters reads them again.
            m_generalParameters.ReadAll();
            m_customerEmailParamters = new EMailXmlDoc(m_paramXmlPath);
            m_customerEmailParamters.ReadAll();

            // initialize file collections
            m_fileCollections = new List<FileCollection>();
            // GenerateChecklist is virtual and called from this constructor, so a subclass
            // override runs before the subclass constructor body.
            GenerateChecklist();
        }

        /// <summary>
        /// Switches to event mode with continueExcute set, so every tick fires, every 300000 ms,
        /// five minutes, and replaces any file collections with a single FailedFileCollection.
        /// </summary>
        protected void InitializeResumeObjects()
        {
            continueExcute = true;
            uploadInterval = UploadInterval.WhenEvent;
            aTimer.Interval = 300000;
            aTimer.Start();
            m_fileCollections.Clear();
            m_fileCollections.Add(new FailedFileCollection());
        }

        /// <summary>
        /// Rereads both parameter documents into the same objects; a subclass override can add its
        /// own.
        /// </summary>
        public virtual void ReadParameters()
        {
            m_generalParameters.ReadAll();
            m_customerEmailParamters.ReadAll();
        }

        protected virtual void SendFailure(string fileName, int errorCode)
        {

        }

        /// <summary>
        /// Send Success Notification Email
        /// </summary>
        /// <param name="fileName">File which is uploaded successfully</param>
        /// <param name="server">The server which uploaded to.</param>
        protected virtual void SendSuccess(string fileName, string server)
        {
            // Falls back to "FailUploadFiles" when the folder path cannot be turned into a
            // DirectoryInfo; otherwise the last path segment is used, for example C:\App\Failed
            // gives Failed.
            string failedFolderName = "FailUploadFiles";
            try
            {
                DirectoryInfo di = new DirectoryInfo(m_generalParameters.GetFailedFolder());
                failedFolderName = di.Name;
            }
            catch
            {

            }
            string contentDetail = "Failed file <" + fileName + "> in " + failedFolderName + " folder under the application folder has been uploaded to " + server + ".\r\n";
            string subject = "Success, uploading file <" + fileName + "> to " + server + ".";
            // Sent to the general mailbox with no attachment; the result code is not checked.
            SendEmailToCustomerAdmin(subject, contentDetail, "");
        }

        /// <summary>
        /// Upload files
        /// </summary>
        protected virtual void UploadFiles()
        {

        }


        /// <summary>
        /// Same fallback as SendSuccess: the last segment of the failed folder path, or
        /// "FailUploadFiles" if it cannot be parsed.
        /// </summary>
        protected string GetFailedFolderName()
        {
            string failedFolderName = "FailUploadFiles";
            try
            {
                DirectoryInfo di = new DirectoryInfo(m_generalParameters.GetFailedFolder());
                failedFolderName = di.Name;
            }
            catch
            {

            }
            return (failedFolderName);
        }

        /// <summary>
        /// On time event
        /// </summary>
        /// <param name="sender">Row sender </param>
        /// <param name="e">Row e</param>
        protected virtual void OnTimeEvent(Object sender, System.Timers.ElapsedEventArgs e)
        {
            // A zero timeout only tests mrEvent without blocking; it is set when no tick is
            // working, since it starts set and the finally block sets it again.
            if (!mrEvent.WaitOne(0, false))
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "OnTimeEvent", "Service is still busy with previous OnTimeEvent, returns with no opration");
                return;
            }
            try
            {
                // Resetting marks this tick as working, so later ticks turn away and WaitOne
                // blocks until the finally block runs.
                mrEvent.Reset();
                m_workingThread = Thread.CurrentThread;

                // A missing application file ends the tick before the schedule check; the finally
                // block still runs.
                if (!CheckFileList())
                {
                    return;
                }

                LogWriter.LogWriter.WriteLog(GetType().Name, "OnTimeEvent", "Elapsed event is triggered and service is not busy, start to check upload interval condition......");
                if (uploadInterval == UploadInterval.ByDay)
                {
                    // ByDay fires in minute 0 of hour uploadTime, and the executeTime test keeps a
                    // second tick in that minute from firing again; ByWeekday and ByMonthday add a
                    // day test to the same rule.
                    if (uploadTime == DateTime.Now.Hour)
                    {
                        if (DateTime.Now.Minute == 0 && executeTime.AddMinutes(1) < DateTime.Now)
                        {
                            executeTime = DateTime.Now;
                            TimerActivated();
                        }
                    }
                }
                else if (uploadInterval == UploadInterval.ByWeekday)
                {
                    if (weekDay == DateTime.Now.DayOfWeek)
                    {
                        if (uploadTime == DateTime.Now.Hour)
                        {
                            if (DateTime.Now.Minute == 0 && executeTime.AddMinutes(1) < DateTime.Now)
                            {
                                executeTime = DateTime.Now;
                                TimerActivated();
                            }
                        }
                    }
                }
                else if (uploadInterval == UploadInterval.ByMonthday)
                {
                    if (monthDay == DateTime.Now.Day)
                    {
                        if (uploadTime == DateTime.Now.Hour)
                        {
                            if (DateTime.Now.Minute == 0 && executeTime.AddMinutes(1) < DateTime.Now)
                            {
                                executeTime = DateTime.Now;
                                TimerActivated();
                            }
                        }
                    }
                }
                else if (uploadInterval == UploadInterval.WhenEvent)
                {
                    // With continueExcute false, only the first tick after executed is cleared
                    // fires.
                    if (!executed || continueExcute)
                    {
                        executeTime = DateTime.Now;
                        // executed is set before the work runs, so with continueExcute false a
                        // following tick does nothing even if this work throws.
                        executed = true;
                        TimerActivated();
                    }
                }
                else if (uploadInterval == UploadInterval.ByRetry)
                {
                    // Times are compared to the minute as text. For example, base 10:00 with retry
                    // 15 fires on the tick that falls in the 10:15 minute. If that minute is
                    // missed, the next tick fires, and the base moves to the time it fired.
                    if (string.CompareOrdinal(this.m_datetime.AddMinutes(this.retryInterval).ToString("yyyyMMddHHmm"), DateTime.Now.ToString("yyyyMMddHHmm")) <= 0)
                    {
                        this.m_datetime = DateTime.Now;
                        TimerActivated();
                    }
                }
            }
            catch (Exception err)
            {
                // The exception is logged with its stack trace and the timer keeps running.
                LogWriter.LogWriter.WriteLog(GetType().Name, "Service", "OnTimeEvent\t" + GetType().Name + " Elapsed Event Error: " + err.ToString());
            }
            finally
            {
                // The finally block always clears the thread and sets the event, even after an
                // exception or the early return for missing files, so later ticks are not blocked.
                // The thread is cleared under the lock that Kill holds, so Kill aborts it only
                // while it is still in this tick.
                lock (criticalSectionLocker)
                {
                    m_workingThread = null;
                }
                LogWriter.LogWriter.WriteLog(GetType().Name, "Service", "OnTimeEvent\t" + GetType().Name + " Elapsed Event finished.");
                mrEvent.Set();
            }


        }

        /// <summary>
        /// Timer activated
        /// </summary>
        protected virtual void TimerActivated()
        {
            string methodName = "TimerActivated";
            // Prerequisites are checked first; if a folder cannot be created, no upload is tried
            // on this tick.
            bool success = CheckPrerequisite();
            LogWriter.LogWriter.WriteDebugLog(GetType().Name, methodName, "Timer Is Invoked");

            if (!success)
            {
                return;
            }
            try
            {
                // Exceptions from the upload work are logged here with their stack trace and go no
                // further.
                UploadFiles();
            }
            catch (Exception err)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, methodName, "Unexpected Error: " + err.ToString());
            }
            finally
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, methodName, "Service finished doing TimerActivated operation");
            }

        }

        /// <summary>
        /// Check Prerequisite
        /// </summary>
        /// <returns>true if satisfied, otherwise, false.</returns>
        protected virtual Boolean CheckPrerequisite()
        {
            // Folders are checked in the order log, archive, failed; the first that cannot be
            // created ends the check with false, and the later ones are not tried. CreateDirectory
            // also creates missing parent folders.
            string methodName = "CheckPrerequisite";

            if (!Directory.Exists(m_generalParameters.GetLogFolder()))
            {
                try
                {
                    Directory.CreateDirectory(m_generalParameters.GetLogFolder());
                    LogWriter.LogWriter.WriteLog(GetType().Name, methodName, "Create logs Folder");
                }
                catch
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, methodName, "Creating " + m_generalParameters.GetLogFolder() + " folder failed");
                    return false;
                }
            }

            if (!Directory.Exists(m_generalParameters.GetArchFolder()))
            {
                try
                {
                    Directory.CreateDirectory(m_generalParameters.GetArchFolder());
                    LogWriter.LogWriter.WriteLog(GetType().Name, methodName, "Create Archive Folder");
                }
                catch
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, methodName, "Creating " + m_generalParameters.GetArchFolder() + " failed");
                    return false;
                }
            }

            if (!Directory.Exists(m_generalParameters.GetFailedFolder()))
            {
                try
                {
                    Directory.CreateDirectory(m_generalParameters.GetFailedFolder());
                    LogWriter.LogWriter.WriteLog(GetType().Name, methodName, "Create FailUploadFiles Folder");
                }
                catch
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, methodName, "Creating " + m_generalParameters.GetFailedFolder() + " failed");
                    return false;
                }

            }

            return true;
        }

        /// <summary>
        /// Initialize timer
        /// </summary>
        /// <param name="interval">Timer interval</param>
        /// <param name="time">Upload time</param>
        /// <param name="weekday">weekday</param>
        /// <param name="monthday">monthday</param>
        /// <returns>true if success, otherwise, false</returns>
        public Boolean InitializeTimer(UploadInterval interval, int time, DayOfWeek weekday, int monthday, int retry, DateTime datetime)
        {
            // Stops the timer while the schedule fields change, clears executed so WhenEvent fires
            // again, and restarts it; continueExcute is left as it is. The time argument is the
            // hour, and retry is the minutes added to datetime in ByRetry mode. Any exception,
            // such as starting a disposed timer, is logged and gives false.
            string methodName = "InitializeTimer";
            try
            {
                if (aTimer.Enabled)
                {
                    aTimer.Stop();
                }
                this.uploadInterval = interval;
                this.uploadTime = time;
                this.weekDay = weekday;
                this.monthDay = monthday;
                this.retryInterval = retry;
                this.executed = false;
                this.m_datetime = datetime;
                aTimer.Start();

                LogWriter.LogWriter.WriteDebugLog(GetType().Name, "InitializeTimer", "Initialize Timer, enabled");
                return (true);
            }
            catch (Exception err)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, methodName, err.Message);
                return (false);
            }
        }

        /// <summary>
        /// Send Email to Customer Admin.
        /// </summary>
        /// <param name="subject">e-mail subject</param>
        /// <param name="contentDetail">e-mail content detail</param>
        /// <param name="attachment">Attachment, full path to attachment file</param>
        /// <returns>0 if success, otherwise -1 send fail or -2 if other encounter error occurs.</returns>
        protected int SendEmailToCustomerAdmin(string subject, string contentDetail, string attachment)
        {
            // Sends to the mailbox in the general parameters, using the sender and SMTP settings
            // from the email parameters, and returns the code from SendEmail.
            List<string> tempReceivers = new List<string>();
            tempReceivers.Add(m_generalParameters.GetMailBox());

            return SendEmail(
                m_customerEmailParamters.GetMailBox(),
                tempReceivers,
                m_customerEmailParamters.GetSMTPServer(),
                m_customerEmailParamters.GetSMTPPort(),
                m_customerEmailParamters.GetUserName(),
                m_customerEmailParamters.GetPassword(),
                subject,
                contentDetail,
                attachment
                );
        }

        /// <summary>
        /// Send Email
        /// </summary>
        /// <param name="mailbox">mailbox</param>
        /// <param name="subject">e-mail subject</param>
        /// <param name="contentDetail">e-mailcontent detail</param>
        /// <param name="attachment">Attachment, full path to attachment file</param>
        /// <returns>0 if success, otherwise -1 send fail or -2 if other encounter error occurs.</returns>
        protected int SendEmail(string mailbox, string subject, string contentDetail, string attachment)
        {
            // Same sender and SMTP settings as SendEmailToCustomerAdmin, but to the single given
            // mailbox.
            List<string> tempReceivers = new List<string>();
            tempReceivers.Add(mailbox);
            return SendEmail(
                m_customerEmailParamters.GetMailBox(),
                tempReceivers,
                m_customerEmailParamters.GetSMTPServer(),
                m_customerEmailParamters.GetSMTPPort(),
                m_customerEmailParamters.GetUserName(),
                m_customerEmailParamters.GetPassword(),
                subject,
                contentDetail,
                attachment
                );
        }

        /// <summary>
        /// SendEmail
        /// </summary>
        /// <param name="sender">sender</param>
        /// <param name="receivers">receivers</param>
        /// <param name="smtpServer">smtp server</param>
        /// <param name="smtpPort">smtp port</param>
        /// <param name="user">smtp user</param>
        /// <param name="password">smtp password</param>
        /// <param name="subject">e-mail subject</param>
        /// <param name="contentDetail">e-mail content detail</param>
        /// <param name="attachment">Attachment path and file name</param>
        /// <returns>0 if success, otherwise -1 send fail or -2 if other encounter error occurs.</returns>
        protected int SendEmail(
            string sender,
            List<string> receivers,
            string smtpServer,
            int smtpPort,
            string user,
            string password,
            string subject,
            string contentDetail,
            string attachment)
        {
            string methodName = "SendEmail";
            // Built before the try so the catch can log the receivers; a null receivers list
            // therefore throws to the caller instead of returning -2.
            string receiverInfo = String.Join(",", receivers.ToArray());
            try
            {
                string attachFolder = "";
                string attachFile = "";
                // A null or empty attachment means no attachment; a path that does not exist
                // returns -4 before anything is sent.
                if (!(attachment == null || attachment == ""))
                {
                    if (!File.Exists(attachment))
                    {
                        LogWriter.LogWriter.WriteLog(GetType().Name, methodName, "Attachment " + attachment + " could not be found.");
                        return -4;
                    }
                    // The helper takes the attachment as a folder and a file name, so
                    // C:\Logs\a.zip becomes C:\Logs and a.zip.
                    FileInfo attachFileInfo = new FileInfo(attachment);
                    attachFolder = attachFileInfo.Directory.FullName;
                    attachFile = attachFileInfo.Name;
                }

                using (EmailHelper emailSender = new EmailHelper(true))
                {
                    emailSender.ProcessRegistry = m_processRegistry;
                    emailSender.Content = contentDetail;
                    if (!(attachment == null || attachment == ""))
                    {
                        emailSender.UploadFileFolder = attachFolder;
                        emailSender.FileName = attachFile;
                    }

                    emailSender.Sender = sender;
                    emailSender.Receivers = receivers;
                    emailSender.SmtpServer = smtpServer;
                    emailSender.SmtpPort = smtpPort;
                    emailSender.SmtpUserName = user;
                    emailSender.SmtpPassword = password;
                    emailSender.Subject = subject;
                    emailSender.PrepareCmdLine();

                    // Removes any NUL characters from the prepared command line before the process
                    // starts.
                    emailSender.ComandLine = emailSender.ComandLine.Replace("\0", "");

                    // The helper's exit code is returned as is, with 0 meaning success.
                    int result = emailSender.Start();

                    if (result != 0)
                    {
                        LogWriter.LogWriter.WriteLog(GetType().Name, "Sending email to receivers: " + receiverInfo, "Fail \r\nExit Code: " + result.ToString());
                    }
                    else
                    {
                        LogWriter.LogWriter.WriteLog(GetType().Name, "Sending email to receivers: " + receiverInfo, "Succeed");
                    }
                    return result;
                }
            }
            catch (Exception err)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, methodName, "Error sending email to receivers " + receiverInfo + "\r\nError message: " + err.ToString());
                // -2 covers any exception, including one from building or starting the helper.
                return -2;
            }
        }

        /// <summary>
        /// Check and Remove expired archive file
        /// </summary>
        public void CheckAndRemoveArchives()
        {
            // Backup keeps every archive; an unrecognised policy is only logged.
            if (m_generalParameters.GetArchPolicy() == ArchivePolicy.Backup)
            {
                return;
            }

            if (m_generalParameters.GetArchPolicy() == ArchivePolicy.ByTotalSize)
            {
                // Only files directly in the archive folder are examined. Each file is judged on
                // its own size: with a maximum of 10, the limit is 10 * 1024 * 1024 = 10485760
                // bytes, so an 11 MB file is deleted and smaller ones stay whatever their total.
                string[] archiveFiles = Directory.GetFiles(m_generalParameters.GetArchFolder());
                for (int i = 0; i < archiveFiles.Length; i++)
                {
                    FileInfo file = new FileInfo(archiveFiles[i]);
                    if (file.Length > (m_generalParameters.GetMaxSize() * 1024 * 1024))
                    {
                        try
                        {
                            // A failed delete is logged and the loop moves on to the next file.
                            File.Delete(archiveFiles[i]);
                            LogWriter.LogWriter.WriteLog("Service", "Delete file <" + archiveFiles[i] + "> in archive folder <" + m_generalParameters.GetArchFolder() + "> at " + DateTime.Now.ToString() + ". File size: " + file.Length.ToString() + " bytes", "Succeed");
                        }
                        catch (Exception err)
                        {
                            LogWriter.LogWriter.WriteLog("Service", "Delete file <" + archiveFiles[i] + "> in archive folder <" + m_generalParameters.GetArchFolder() + "> at " + DateTime.Now.ToString() + ". File size: " + file.Length.ToString() + " bytes", "Error: " + err.ToString());
                        }
                    }
                }
            }
            else if (m_generalParameters.GetArchPolicy() == ArchivePolicy.ByTime)
            {
                string[] archiveFiles = Directory.GetFiles(m_generalParameters.GetArchFolder());
                for (int i = 0; i < archiveFiles.Length; i++)
                {
                    FileInfo file = new FileInfo(archiveFiles[i]);
                    // With 30 removal days, a file created 31 days ago is deleted and one created
                    // 29 days ago stays.
                    if (file.CreationTime.AddDays(m_generalParameters.GetRemoveDays()) < DateTime.Now)
                    {
                        try
                        {
                            File.Delete(archiveFiles[i]);
                            LogWriter.LogWriter.WriteLog("Service", "Delete file <" + archiveFiles[i] + "> in archive folder <" + m_generalParameters.GetArchFolder() + "> at " + DateTime.Now.ToString() + ". File creation time: " + file.CreationTime.ToString(), "Succeed");
                        }
                        catch (Exception err)
                        {
                            LogWriter.LogWriter.WriteLog("Service", "Delete file <" + archiveFiles[i] + "> in archive folder <" + m_generalParameters.GetArchFolder() + "> at " + DateTime.Now.ToString() + ". File creation time: " + file.CreationTime.ToString(), "Error: " + err.ToString());
                        }
                    }
                }
            }
            else
            {
                LogWriter.LogWriter.WriteLog("Service", "Archive Policy is not properly set.", "");
            }

        }

        /// <summary>
        /// Monitor.TryEnter with no timeout returns at once; its result is only logged, so the
        /// caller goes on whether or not it got the lock.
        /// </summary>
        protected void OnTryEnterCriticalRegion(object sender, EventArgs e)
        {
            string prefix = "";
            try
            {
                // With a null sender, GetType throws after the thread part is set, so the prefix
                // keeps "Thread: n, Sender: " and a failure is logged.
                prefix = "Thread: " + Thread.CurrentThread.ManagedThreadId.ToString() + ", Sender: ";
                prefix += sender.GetType().Name + ". ";
            }
            catch (Exception err)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "OnTryEnterCriticalRegion", "Failed to get thread info. Error: " + err.Message);
            }

            try
            {
                LogWriter.LogWriter.WriteDebugLog(GetType().Name, "OnTryEnterCriticalRegion", prefix + "Begin trying to enter critical region.");
                bool locked = Monitor.TryEnter(criticalSectionLocker);
                LogWriter.LogWriter.WriteDebugLog(GetType().Name, "OnTryEnterCriticalRegion", prefix + "Trying to enter critical region was done, result:  " + locked.ToString());
            }
            catch (Exception err)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "OnTryEnterCriticalRegion", prefix + "Failed to try to lock object. Error: " + err.Message);
            }
        }

        protected void OnEnterCriticalRegion(object sender, EventArgs e)
        {
            string prefix = "";
            try
            {
                prefix = "Thread: " + Thread.CurrentThread.ManagedThreadId.ToString() + ", Sender: ";
                prefix += sender.GetType().Name + ". ";
            }
            catch (Exception err)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "OnEnterCriticalRegion", "Failed to get thread info. Error: " + err.Message);
            }

            try
            {
                LogWriter.LogWriter.WriteDebugLog(GetType().Name, "OnEnterCriticalRegion", prefix + "Begin entering critical region.");
                // Blocks until the lock is free; the same thread may enter again, and each entry
                // needs its own release.
                System.Threading.Monitor.Enter(criticalSectionLocker);
                LogWriter.LogWriter.WriteDebugLog(GetType().Name, "OnEnterCriticalRegion", prefix + "Entered critical region");
            }
            catch (Exception err)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "OnEnterCriticalRegion", prefix + "Failed to lock object. Error: " + err.Message);
            }
        }

        protected void OnEndCriticalRegion(object sender, EventArgs e)
        {
            string prefix = "";
            try
            {
                prefix = "Thread: " + Thread.CurrentThread.ManagedThreadId.ToString() + ", Sender: ";
                prefix += sender.GetType().Name + ". ";
            }
            catch (Exception err)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "OnEndCriticalRegion", "Failed to get thread info. Error: " + err.Message);
            }

            int retryCount = 0;
            // Releases one level per pass, up to 10. Once the thread no longer owns the lock,
            // Monitor.Exit throws SynchronizationLockException, which ends the loop with a
            // warning. A thread that entered twice is freed on the third pass, and one that owns
            // nothing logs a single warning.
            while (retryCount++ < 10)
            {
                try
                {
                    LogWriter.LogWriter.WriteDebugLog(GetType().Name, "OnEndCriticalRegion", prefix + "Begin leaving critical region.");
                    System.Threading.Monitor.Exit(criticalSectionLocker);
                    LogWriter.LogWriter.WriteDebugLog(GetType().Name, "OnEndCriticalRegion", prefix + "Left critical region.");
                }
                catch (Exception err)
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, "OnEndCriticalRegion", prefix + "Warning when leaving critical region. Warning: " + err.Message);
                    return;
                }
            }
        }

        /// <summary>
        /// Disposes first, which stops the timer and sets m_disposed so an upload loop that checks
        /// it stops at the next file. It then takes the lock, waiting while a tick holds it.
        /// Because the tick clears m_workingThread under the same lock, a non-null value here means
        /// the tick is still running outside its locked steps, and it is aborted. The process
        /// registry is killed last, after the lock is released.
        /// </summary>
        public void Kill()
        {
            // set object as disposed
            Dispose();

            // try to get lock,
            OnEnterCriticalRegion(this, null);

            if (m_workingThread != null)
            {
                LogWriter.LogWriter.WriteLog(GetType().Name, "Kill", "Thread is running, trying to abort it.");
                try
                {
                    // A failed abort is logged and Kill carries on.
                    m_workingThread.Abort();
                    LogWriter.LogWriter.WriteLog(GetType().Name, "Kill", "Running thread aborted.");
                }
                catch (Exception err)
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, "Kill", "Failed to abort thread. Error: " + err.Message);
                }
            }

            // release lock
            OnEndCriticalRegion(this, null);

            // kill process registry
            m_processRegistry.Kill();
        }

        /// <summary>
        /// Dispose
        /// </summary>
        public void Dispose()
        {
            // m_isDisposing is true only while Dispose(true) runs.
            m_isDisposing = true;
            Dispose(true);
            m_isDisposing = false;
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose
        /// </summary>
        /// <param name="disposing">Just for overriding from other scheduler timer</param>
        protected virtual void Dispose(bool disposing)
        {
            // dispose resources
            if (!m_disposed)
            {
                // Only the first call reaches this point, since m_disposed is set right after; the
                // timer is stopped and then disposed.
                if (disposing && aTimer != null)
                {
                    aTimer.Stop();
                    aTimer.Dispose();
                }
                m_disposed = true;
            }
        }

        /// <summary>
        /// Wait One
        /// </summary>
        public virtual void WaitOne()
        {
            LogWriter.LogWriter.WriteLog(GetType().Name, "WaitOne", "Waiting for file to be uploaded if any file is being uploaded......");
            // Blocks until no tick is working and returns at once between ticks; a tick that
            // starts afterwards is not held back.
            mrEvent.WaitOne();
            mrEvent.Set();
            LogWriter.LogWriter.WriteLog(GetType().Name, "WaitOne", "Waiting for file to be uploaded done.");
        }

        /// <summary>
        /// Virtual, so a subclass can replace the list; every path is under the application base
        /// directory.
        /// </summary>
        protected virtual void GenerateChecklist()
        {
            m_checkList = new ArrayList();
            string appRuningPath = AppDomain.CurrentDomain.BaseDirectory;
            m_checkList.Add(appRuningPath + "zip.exe");
            m_checkList.Add(appRuningPath + "BelneLia.RALLAREX.Common.dll");
            m_checkList.Add(appRuningPath + "BelneLia.RALLAREX.Cryptography.dll");
            m_checkList.Add(appRuningPath + "BelneLia.RALLAREX.CustomerService.exe");
            m_checkList.Add(appRuningPath + "BelneLia.RALLAREX.LaucherHelper.dll");
            m_checkList.Add(appRuningPath + "BelneLia.RALLAREX.LogWriter.dll");
            m_checkList.Add(appRuningPath + "BelneLia.RALLAREX.ScheduleTimer.dll");
            m_checkList.Add(appRuningPath + "BelneLia.RALLAREX.XmlOperation.dll");
            m_checkList.Add(appRuningPath + "blat.dll");
            m_checkList.Add(appRuningPath + "blat.exe");
            m_checkList.Add(appRuningPath + "LogProcessor.exe");
            m_checkList.Add(appRuningPath + "psftp.exe");
            m_checkList.Add(appRuningPath + "SLMLicenseSystemName.dll");
            m_checkList.Add(appRuningPath + @"History\UsageLogUploadHistory.xml");
            m_checkList.Add(appRuningPath + @"Usermap\UserMap.txt");
            m_checkList.Add(appRuningPath + @"Xml\EMailXmlDoc.xml");
            m_checkList.Add(appRuningPath + @"Xml\GeneralXmlDoc.xml");
            m_checkList.Add(appRuningPath + @"Xml\FeatureXmlDoc.xml");
            m_checkList.Add(appRuningPath + @"Xml\ScheduleXmlDoc.xml");
            m_checkList.Add(appRuningPath + @"Xml\SFTPXmlDoc.xml");
            m_checkList.Add(appRuningPath + @"Xml\SLMUsageLogUploadConfiguration.xml");

            m_checkList.Add(appRuningPath + @"RALLAREX Usage CheckSum\UsageLogWatcher.dll");
            m_checkList.Add(appRuningPath + @"RALLAREX Usage CheckSum\UsageLogUtils.dll");
            m_checkList.Add(appRuningPath + @"RALLAREX Usage CheckSum\UsageLogConverter.tlb");
            m_checkList.Add(appRuningPath + @"RALLAREX Usage CheckSum\UsageLogConverter.dll");
            m_checkList.Add(appRuningPath + @"RALLAREX Usage CheckSum\UsageLogChecksumSvc.exe.config");
            m_checkList.Add(appRuningPath + @"RALLAREX Usage CheckSum\UsageLogChecksumSvc.exe");
            m_checkList.Add(appRuningPath + @"RALLAREX Usage CheckSum\ATLGDiagnostics.dll");
        }

        /// <summary>
        /// Returns true for an empty list; otherwise it returns false at the first missing path,
        /// which is logged, without checking the rest.
        /// </summary>
        protected bool CheckFileList()
        {
            foreach (string fileFullPath in m_checkList)
            {
                if (!File.Exists(fileFullPath))
                {
                    LogWriter.LogWriter.WriteLog(GetType().Name, "Check Application Files", "Error: Missing File " + fileFullPath);
                    return false;
                }
            }
            return true;
        }
    }


}
