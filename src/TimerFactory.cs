/*
 * Builds the timers for the configured upload method and handles their shutdown. For each method
 * CreateTimers returns a scheduled primary timer plus a matching resume timer, and only the
 * primary timer gets its schedule through InitializeTimer. Dispose and Kill act on such a list and
 * skip null entries.
 */
using System;
using System.Collections.Generic;
using Microsoft.Win32;
using BelneLia.RALLAREX.LogWriter;
using BelneLia.RALLAREX.XmlOperation;

namespace BelneLia.RALLAREX.ScheduleTimer
{
    public class TimerFactory
    {
        public static List<ScheduleTimer> CreateTimers(UploadToolType type)
        {
            // Folder of the parameter XML files under the application base directory.
            string uploadToolRootFolder = AppDomain.CurrentDomain.BaseDirectory + "Xml\\";
            List<ScheduleTimer> timers = new List<ScheduleTimer>();
            switch (type)
            {
                case UploadToolType.EMAIL:
                    EmailTimer emailTimer = new EmailTimer(true);//initialize new object everytime for GenerateFiles will be executed first when managed Download Manager start.
                    InitializeTimer(emailTimer);
                    timers.Add(emailTimer);
                    timers.Add(new EmailResumeTimer());
                    break;
                case UploadToolType.SFTP:
                    SFTPTimer sftpTimer = new SFTPTimer();
                    InitializeTimer(sftpTimer);
                    timers.Add(sftpTimer);
                    timers.Add(new SFTPResumeTimer());
                    break;
                case UploadToolType.HTTP:
                    // For HTTP a network share takes precedence over the HTTP server when both are
                    // enabled; if neither is enabled, the list stays empty.
                    CollectionClientXmlDoc httpClientParameters = new CollectionClientXmlDoc(uploadToolRootFolder);
                    httpClientParameters.ReadAll();
                    if (httpClientParameters.NetworkShareEnabled)
                    {
                        NetworkShareTimer networkShareTimer = new NetworkShareTimer();
                        InitializeTimer(networkShareTimer);
                        timers.Add(networkShareTimer);
                        timers.Add(new NetworkShareResumeTimer());
                    }
                    else if (httpClientParameters.HttpServerEnabled)
                    {
                       
                        HttpServerTimer httpServerTimer = new HttpServerTimer();
                        InitializeTimer(httpServerTimer);
                        timers.Add(httpServerTimer);
                        timers.Add(new HttpServerResumeTimer());

                    }   
                    break;
                case UploadToolType.HTTPS:
                    HttpsTimer httpsTimer = new HttpsTimer();
                    InitializeTimer(httpsTimer);
                    timers.Add(httpsTimer);
                    timers.Add(new HttpsResumerTimer());
                    break;                
                // An unrecognized type gives an empty list.
                default:
                    return timers;
            }

            return timers;
        }

        public static void Dispose(List<ScheduleTimer> timers)
        {
            if (timers == null)
            {
                return;
            }

            // Every timer is disposed first and then each one is waited on, so all of them have
            // been told to stop before the first wait.
            for (int i = 0; i < timers.Count; i++)
            {
                if (timers[i] != null)
                {
                    timers[i].Dispose();
                }
            }
            for (int i = 0; i < timers.Count; i++)
            {
                if (timers[i] != null)
                {
                    timers[i].WaitOne();
                }
            }
        }

        public static void Kill(List<ScheduleTimer> timers)
        {
            if (timers == null)
            {
                return;
            }

            // Calls Kill on each non-null timer without waiting for any of them.
            for (int i = 0; i < timers.Count; i++)
            {
                if (timers[i] != null)
                {
                    timers[i].Kill();
                }
            }
        }

        private static void InitializeTimer(ScheduleTimer timer)
        {
            // The schedule file is read even when the registry override below ends up being used.
            ScheduleXmlDoc scheduleParameters = new ScheduleXmlDoc(AppDomain.CurrentDomain.BaseDirectory + "Xml\\");

            scheduleParameters.ReadAll();

            int enableInterval = 0;
           
            try
            {
                // A missing value yields the default 0 and a missing key yields null; exceptions
                // are swallowed, and a non-numeric value leaves enableInterval at 0, so all of
                // these fall back to the XML schedule.
                object objEnableInterval = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\BelneLia\\RALLAREX", "EnableInterval", 0);
                if (objEnableInterval != null)
                {
                    Int32.TryParse(objEnableInterval.ToString(), out enableInterval);
                }
            }
            catch (Exception) { }

            // Example: an EnableInterval of 5 gives a MINUTELY timer with 5 in the position where
            // the XML branch passes the retry interval, based on the current hour, weekday and
            // day.
            if (enableInterval > 0)
            {
                timer.InitializeTimer(UploadInterval.MINUTELY, DateTime.Now.Hour, DateTime.Now.DayOfWeek, DateTime.Now.Day, enableInterval, DateTime.Now);
            }
            else
            {
                timer.InitializeTimer(scheduleParameters.GetUploadInterval(), scheduleParameters.GetUploadTime(), scheduleParameters.GetUploadWeekDay(),
                    scheduleParameters.GetUploadMonthDay(), scheduleParameters.GetRetryInterval(), DateTime.Now);
            }
            GC.KeepAlive(timer);
        }
    }
}
