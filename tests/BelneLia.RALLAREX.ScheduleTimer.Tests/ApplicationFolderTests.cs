/*
 * Runs the timers against the application folder and the loopback servers, and checks their
 * effects through the log, the folders and the mails. The tests cover which file sources get
 * uploaded, when schedules fire, what a missing checklist file does, how Dispose and Kill treat a
 * running upload, and how archives are pruned. Each test starts from App.Reset. The two constants
 * are log texts: their counts tell bare ticks from ticks that went on to work. Tests that depend
 * on the minute first wait while the second is 50 or later, so that the ticks they count do not
 * straddle a minute boundary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using BelneLia.RALLAREX.XmlOperation;
using Microsoft.Win32;
using Xunit;

namespace BelneLia.RALLAREX.ScheduleTimer.Tests
{
    /// <summary>The start's application folder: file collections, schedule, checklist, shutdown.</summary>
    public class ApplicationFolderTests
    {
        /// <summary>
        /// Counted as the sign that a tick did its work; Ticked is counted for every elapsed event,
        /// run or not.
        /// </summary>
        private const string Ran = "Service finished doing TimerActivated operation";
        private const string Ticked = "Elapsed event is triggered";

        /// <summary>
        /// xUnit builds a new instance for each test, so the reset runs before every test.
        /// </summary>
        public ApplicationFolderTests()
        {
            App.Reset();
        }

        [Fact]
        public void LogProcessorZipsAndZipsWaitingInTheUploadFolderAreBothUploaded()
        {
            App.WriteFile("UsageLogs", "usage1.log");
            App.WriteFile("UploadFiles", "ATSLMZIP_waiting.zip");

            // Two archived files are expected: one zipped from usage1.log, recognised by its
            // _1.zip ending, and the zip that was already waiting. Both must also reach the
            // uploader's folder.
            App.Tick(UploadToolType.HTTPS, false, () => App.Files("Archive").Length == 2);

            Assert.Contains(App.Files("Archive"), f => f.EndsWith("_DONE-ATSLMZIP_waiting.zip"));
            Assert.Contains(App.Files("Archive"), f => f.Contains("_DONE-ATSLMZIP_") && f.EndsWith("_1.zip"));
            Assert.Empty(App.Files("UploadFiles"));
            Assert.Equal(2, Directory.GetFiles(App.Run + "/uploads").Length);
        }

        [Fact]
        public void CollectionServerShareOrUploadPathIsUploadedAndItsConfigurationErrorSkipsOnlyIt()
        {
            // Three ticks run in turn: files in the share source, then files in the upload-path
            // source, then a broken upload-path setting.
            App.Set("CollectionServerXmlDoc", "NetworkShareEnabled", "true");
            App.WriteFile("CollectedShare", "ATSLMZIP_share.zip");
            App.Tick(UploadToolType.HTTPS, false, () => App.Files("Archive").Any(f => f.EndsWith("ATSLMZIP_share.zip")));

            App.Set("CollectionServerXmlDoc", "NetworkShareEnabled", "false");
            App.Set("CollectionServerXmlDoc", "HttpServerEnabled", "true");
            App.WriteFile("CollectedUploads", "ATSLMZIP_http.zip");
            App.Tick(UploadToolType.HTTPS, false, () => App.Files("Archive").Any(f => f.EndsWith("ATSLMZIP_http.zip")));

            // HttpServerEnabled is still true, so the collection step fails on the empty path and
            // logs it, but the local zip must still be archived.
            App.Set("CollectionServerXmlDoc", "HttpUploadPath", "");
            App.WriteFile("UploadFiles", "ATSLMZIP_local.zip");
            App.Tick(UploadToolType.HTTPS, false, () => App.Files("Archive").Any(f => f.EndsWith("ATSLMZIP_local.zip")));
            Assert.Contains("CollectionServerFileCollection generating file failed, Error :HttpUploadPath is not set.", App.Log());
        }

        [Fact]
        public void ScheduledHourWeekdayOrMonthdayOtherThanNowNeverRuns()
        {
            DateTime now = DateTime.Now;
            // For example, at 23:40 on the 28th, a Friday, this gives hour 0, Saturday and day 1.
            // The hour is never the current one. For day d up to 27 the formula gives d+1; the
            // 28th gives 1, and the 29th to 31st give 2 to 4, so today never matches. The result
            // stays within 1 to 28, a day every month has.
            App.Set("ScheduleXmlDoc", "UploadTime", ((now.Hour + 1) % 24).ToString());
            App.Set("ScheduleXmlDoc", "UploadWeekDay", now.AddDays(1).DayOfWeek.ToString());
            App.Set("ScheduleXmlDoc", "UploadMonthDay", (now.Day % 28 + 1).ToString());
            foreach (string interval in new[] { "ByDay", "ByWeekday", "ByMonthday" })
            {
                App.Set("ScheduleXmlDoc", "UploadInterval", interval);
                // Five ticks under each interval type are the evidence; not one of them may run.
                App.Tick(UploadToolType.HTTPS, false, () => App.Count(App.Log(), Ticked) >= 5);
            }
            Assert.Equal(0, App.Count(App.Log(), Ran));
        }

        [Fact]
        public void ByRetryRunsOnceInTheMinuteOfItsBasePlusTheRetryIntervalOrOnTheTickAfterThatMinute()
        {
            int runs = 0;
            foreach (int minutesAgo in new[] { 2, 3 })
            {
                App.Wait(() => DateTime.Now.Second < 50);
                int ticks = App.Count(App.Log(), Ticked);
                ScheduleTimer timer = new HttpsTimer();
                try
                {
                    // A base 2 minutes back makes the target minute the current one; a base 3
                    // minutes back puts it in the past. In both cases exactly one run is expected
                    // within 10 ticks.
                    timer.InitializeTimer(UploadInterval.ByRetry, 0, DayOfWeek.Sunday, 1, 2, DateTime.Now.AddMinutes(-minutesAgo));
                    timer.Interval = 200;
                    Assert.True(App.Wait(() => App.Count(App.Log(), Ticked) >= ticks + 10));
                }
                finally
                {
                    timer.Dispose();
                    // The wait lets a tick that is still finishing write its log before the runs
                    // are counted.
                    timer.WaitOne();
                }
                // The log keeps growing through the loop, so the expected total is 1 after the
                // first pass and 2 after the second.
                Assert.Equal(++runs, App.Count(App.Log(), Ran));
            }
        }

        [Fact]
        public void EnableIntervalOverridesTheScheduleWithARunEveryThatManyMinutes()
        {
            App.Wait(() => DateTime.Now.Second < 50);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BelneLia\RALLAREX"))
            {
                key.SetValue("EnableInterval", "1");
            }
            int minute = DateTime.Now.Minute;
            // The first Tick ends when a run happens, which fails the test, or when five ticks
            // have passed in the starting minute. The second Tick waits for a run, which must fall
            // in the next minute: starting at 10:14:20, the first run must come at 10:15.
            App.Tick(UploadToolType.HTTPS, false, () => App.Count(App.Log(), Ran) > 0 || (App.Count(App.Log(), Ticked) >= 5 && DateTime.Now.Minute == minute));
            Assert.Equal(0, App.Count(App.Log(), Ran));

            App.Tick(UploadToolType.HTTPS, false, () => App.Count(App.Log(), Ran) > 0);
            Assert.Equal((minute + 1) % 60, DateTime.Now.Minute);
        }

        [Fact]
        public void OneMissingChecklistFileSkipsEveryTick()
        {
            string placeholder = App.Dir + "zip.exe";
            // The move is undone in finally, so later tests find the file even when an assertion
            // here fails.
            File.Move(placeholder, placeholder + ".away");
            try
            {
                App.WriteFile("UploadFiles", "ATSLMZIP_waiting.zip");
                // Every tick is expected to stop at the check: the error repeats, no Ticked line
                // appears, and the waiting zip stays where it is.
                App.Tick(UploadToolType.HTTPS, false, () => App.Count(App.Log(), "Missing File") >= 3);
            }
            finally
            {
                File.Move(placeholder + ".away", placeholder);
            }
            Assert.Contains("Error: Missing File " + placeholder, App.Log());
            Assert.Equal(0, App.Count(App.Log(), Ticked));
            Assert.Single(App.Files("UploadFiles"));
        }

        /// <summary>
        /// Starts an SFTP upload that hangs on a server that accepts and never answers; returns
        /// the running timers and psftp's connection.
        /// </summary>
        private static List<ScheduleTimer> StartHangingUpload(TcpListener server, out TcpClient psftp)
        {
            server.Start();
            // Port 0 lets the system pick a free port. Writing it into the SFTP settings points
            // psftp at a listener that accepts and never answers.
            App.Set("SFTPXmlDoc", "SFTPPort", ((IPEndPoint)server.LocalEndpoint).Port.ToString());
            App.WriteFile("UploadFiles", "ATSLMZIP_waiting.zip");
            List<ScheduleTimer> timers = TimerFactory.CreateTimers(UploadToolType.SFTP);
            timers[0].Interval = 200;
            Task<TcpClient> accepted = server.AcceptTcpClientAsync();
            Assert.True(accepted.Wait(60000), "psftp did not connect");
            psftp = accepted.Result;
            return timers;
        }

        [Fact]
        public void DisposeWaitsForTheRunningUpload()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            TcpClient psftp;
            List<ScheduleTimer> timers = StartHangingUpload(server, out psftp);
            // Dispose runs on another task because it is expected to block. It must still be
            // waiting after 2 s. Closing psftp's connection lets the upload fail, so Dispose
            // returns and the file is set aside in FailUploadFiles.
            Task dispose = Task.Run(() => TimerFactory.Dispose(timers));
            Assert.False(dispose.Wait(2000));
            psftp.Close();
            Assert.True(dispose.Wait(30000));
            server.Stop();
            Assert.Single(App.Files("FailUploadFiles"));
        }

        [Fact]
        public void KillAbortsTheRunningUploadAndKillsItsProcess()
        {
            TcpListener server = new TcpListener(IPAddress.Loopback, 0);
            TcpClient psftp;
            List<ScheduleTimer> timers = StartHangingUpload(server, out psftp);
            // Kill must return within 10 s even though the connection is still held open.
            Task kill = Task.Run(() => TimerFactory.Kill(timers));
            Assert.True(kill.Wait(10000));
            // psftp's end of the connection closes when its process is killed.
            psftp.ReceiveTimeout = 10000;
            // Read returns 0 only once the other end closes. While the process is still alive, the
            // timeout makes Read throw after 10 s, which fails the test.
            while (psftp.GetStream().Read(new byte[256], 0, 256) > 0)
            {
            }
            server.Stop();
            // A tick that kept running sets its file aside and mails the admin: let it end here.
            Assert.True(Task.Run(() => timers.ForEach(timer => timer.WaitOne())).Wait(60000));
            Assert.Contains("Running thread aborted.", App.Log());
            Assert.Contains("Thread was being aborted.", App.Log());
            // Where the file ends up is not asserted: Mono now and then lets SFTPTimer.UploadFile's
            // catch return -3 instead of raising the abort again, and the file is set aside.
            Assert.Empty(App.Files("Archive"));
        }

        [Fact]
        public void CheckAndRemoveArchivesKeepsOrDeletesByPolicy()
        {
            App.WriteFile("Archive", "small.zip", 1000);
            // 1,000 bytes against 2,097,153 bytes; with MaxSize 1, only ByTotalSize is expected to
            // remove the larger file.
            App.WriteFile("Archive", "large.zip", 2 * 1024 * 1024 + 1);
            List<ScheduleTimer> timers = TimerFactory.CreateTimers(UploadToolType.HTTPS);
            try
            {
                App.Set("GeneralXmlDoc", "MaxSize", "1");
                App.Set("GeneralXmlDoc", "RemoveDays", "30");
                // Both files are new, so Backup, and ByTime with 30 days, must keep both.
                foreach (ArchivePolicy policy in new[] { ArchivePolicy.Backup, ArchivePolicy.ByTime })
                {
                    App.Set("GeneralXmlDoc", "ArchPolicy", policy.ToString());
                    // The settings are read again after each edit, so the pruning uses the policy
                    // just written.
                    timers[0].ReadParameters();
                    timers[0].CheckAndRemoveArchives();
                    Assert.Equal(2, App.Files("Archive").Length);
                }

                App.Set("GeneralXmlDoc", "ArchPolicy", "ByTotalSize");
                timers[0].ReadParameters();
                timers[0].CheckAndRemoveArchives();
                Assert.Equal(new[] { "small.zip" }, App.Files("Archive"));

                App.Set("GeneralXmlDoc", "ArchPolicy", "ByTime");
                // With RemoveDays 0, ByTime must remove both files, however new they are.
                App.Set("GeneralXmlDoc", "RemoveDays", "0");
                timers[0].ReadParameters();
                timers[0].CheckAndRemoveArchives();
                Assert.Empty(App.Files("Archive"));
            }
            finally
            {
                TimerFactory.Dispose(timers);
            }
        }
    }
}
