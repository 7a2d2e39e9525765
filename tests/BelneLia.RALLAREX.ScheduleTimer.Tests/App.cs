using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Xml;
using BelneLia.RALLAREX.XmlOperation;
using Microsoft.Win32;
using MimeKit;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelneLia.RALLAREX.ScheduleTimer.Tests
{
    /// <summary>
    /// The test output folder is the application folder, and stubs/servers.sh's servers run
    /// (state in /tmp/rallarex). Reset puts the settings and folders back as shipped.
    /// </summary>
    internal static class App
    {
        public static readonly string Dir = ApplicationFolder();
        public const string Run = "/tmp/rallarex";
        public const string SftpHome = "/home/rallarex";
        /// <summary>The shipped settings, from XmlOperation/Xml of the source tree.</summary>
        private static readonly Dictionary<string, string> Defaults = Directory.GetFiles(SourceRoot() + "/XmlOperation/Xml")
            .ToDictionary(f => Dir + "Xml/" + Path.GetFileName(f), File.ReadAllText);

        private static string SourceRoot([System.Runtime.CompilerServices.CallerFilePath] string file = "")
        {
            return Path.GetDirectoryName(Path.GetDirectoryName(Path.GetDirectoryName(file)));
        }

        /// <summary>
        /// The product joins names straight onto AppDomain.BaseDirectory, which ends with a
        /// separator under the service and the start; the test host's lacks it, so it is added.
        /// </summary>
        private static string ApplicationFolder()
        {
            string dir = AppDomain.CurrentDomain.BaseDirectory;
            if (!dir.EndsWith("/"))
            {
                AppDomainSetup setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy",
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
                setup.ApplicationBase = dir + "/";
            }
            return AppDomain.CurrentDomain.BaseDirectory;
        }

        public static void Reset()
        {
            foreach (KeyValuePair<string, string> file in Defaults)
            {
                File.WriteAllText(file.Key, file.Value);
            }
            foreach (string folder in new[] { "UploadFiles", "Archive", "FailUploadFiles", "UsageLogs", "EmailContents", "logs",
                "Share", "CollectedShare", "CollectedUploads", "Received" })
            {
                if (Directory.Exists(Dir + folder))
                {
                    Directory.Delete(Dir + folder, true);
                }
            }
            File.WriteAllText(Dir + "History/UsageLogUploadHistory.xml", "");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BelneLia\RALLAREX"))
            {
                key.DeleteValue("EnableInterval", false);
            }
            foreach (string file in Directory.GetFiles(Run + "/mail", "*", SearchOption.AllDirectories)
                .Where(f => f.Contains("/new/") || f.Contains("/cur/"))
                .Concat(Directory.GetFiles(Run + "/files", "*", SearchOption.AllDirectories))
                .Concat(Directory.GetFiles(Run + "/uploads"))
                .Concat(Directory.GetFiles(SftpHome, "*ATSLMZIP*")))
            {
                File.Delete(file);
            }
        }

        /// <summary>Sets one element of Xml/&lt;doc&gt;.xml.</summary>
        public static void Set(string doc, string element, string value)
        {
            XmlDocument xml = new XmlDocument();
            xml.Load(Dir + "Xml/" + doc + ".xml");
            XmlNode node = xml.DocumentElement[element] ?? xml.DocumentElement.AppendChild(xml.CreateElement(element));
            node.InnerText = value;
            xml.Save(Dir + "Xml/" + doc + ".xml");
        }

        /// <summary>Writes a file of random bytes into a folder of the application folder.</summary>
        public static byte[] WriteFile(string folder, string name, int size = 3000)
        {
            byte[] bytes = new byte[size];
            new Random().NextBytes(bytes);
            Directory.CreateDirectory(Dir + folder);
            File.WriteAllBytes(Path.Combine(Dir + folder, name), bytes);
            return bytes;
        }

        public static string[] Files(string folder)
        {
            return Directory.Exists(Dir + folder) ? Directory.GetFiles(Dir + folder).Select(Path.GetFileName).ToArray() : new string[0];
        }

        public static bool Wait(Func<bool> done, int seconds = 90)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done())
            {
                if (DateTime.Now > end)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        /// <summary>
        /// Creates the timers of a type as the start does, makes the scheduled one (or the resume
        /// one) tick every 200 ms until done, and disposes of them.
        /// </summary>
        public static void Tick(UploadToolType type, bool resume, Func<bool> done)
        {
            List<ScheduleTimer> timers = TimerFactory.CreateTimers(type);
            try
            {
                timers[resume ? 1 : 0].Interval = 200;
                Assert.True(Wait(done), "the tick did not finish in time; log:\n" + string.Join("\n", Log().Split('\n').Where(l => !l.Contains("DEBUG")).Take(40)));
            }
            finally
            {
                TimerFactory.Dispose(timers);
                // A tick already queued when the timer stopped may still start: let it end here.
                Thread.Sleep(1000);
                timers.ForEach(timer => timer.WaitOne());
            }
        }

        public static string Log()
        {
            return Directory.Exists(Dir + "logs")
                ? string.Concat(Directory.GetFiles(Dir + "logs").Select(File.ReadAllText)) : "";
        }

        public static int Count(string text, string part)
        {
            return Regex.Matches(text, Regex.Escape(part)).Count;
        }

        /// <summary>The mails delivered to a user's Maildir.</summary>
        public static List<MimeMessage> Mails(string user)
        {
            string box = Run + "/mail/" + user;
            return !Directory.Exists(box) ? new List<MimeMessage>()
                : Directory.GetFiles(box + "/new").Concat(Directory.GetFiles(box + "/cur")).Select(f => MimeMessage.Load(f)).ToList();
        }

        /// <summary>The admin's notices, with their texts.</summary>
        public static string Notices()
        {
            return string.Concat(Mails("admin").Select(m => m.Subject + "\n" + m.TextBody + "\n"));
        }
    }
}
