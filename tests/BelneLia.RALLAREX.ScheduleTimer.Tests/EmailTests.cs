/*
 * Checks the EMAIL timers end to end through the loopback mail server's Maildirs. A client tick
 * mails a waiting zip to the aspen mailbox and archives it under a new name. A failed send sets
 * the file aside and notifies the admin. A resume tick mails the file again from FailUploadFiles.
 * An EmailTimer built with false plays the receiving side, which saves the attachment and replies
 * to the sender. Attachment pulls out the attachment so its bytes can be compared with the file
 * that was written.
 */
using System;
using System.IO;
using System.Linq;
using BelneLia.RALLAREX.XmlOperation;
using Microsoft.Win32;
using MimeKit;
using Xunit;

namespace BelneLia.RALLAREX.ScheduleTimer.Tests
{
    /// <summary>EMAIL: upload by mail, resend, and the server side's receive and reply.</summary>
    public class EmailTests
    {
        public EmailTests()
        {
            App.Reset();
        }

        private static byte[] Attachment(MimeMessage mail, string name)
        {
            // Single fails the test unless there is exactly one MimePart attachment.
            MimePart part = mail.Attachments.OfType<MimePart>().Single();
            Assert.Equal(name, part.FileName);
            using (MemoryStream bytes = new MemoryStream())
            {
                // Decoding undoes the transfer encoding, so the bytes compare directly with the
                // original file.
                part.Content.DecodeTo(bytes);
                return bytes.ToArray();
            }
        }

        [Fact]
        public void ZipIsRenamedMailedToTheAspenMailboxAndArchived()
        {
            byte[] zip = App.WriteFile("UploadFiles", "ATSLMZIP_1.zip");

            App.Tick(UploadToolType.EMAIL, false, () => App.Files("Archive").Length == 1);

            string name = App.Files("Archive")[0];
            // The expected name is the sender, fourteen digits, _DONE- and the original name, for
            // example BelneLia_AUT_admin@localhost_20240101120000_DONE-ATSLMZIP_1.zip.
            Assert.Matches(@"^BelneLia_AUT_admin@localhost_\d{14}_DONE-ATSLMZIP_1\.zip$", name);
            MimeMessage mail = App.Mails("aspen").Single();
            Assert.Equal("BelneLia License Usage Log: " + name, mail.Subject);
            Assert.Equal("client@localhost", mail.From.Mailboxes.Single().Address);
            Assert.Equal(zip, Attachment(mail, name));
        }

        [Fact]
        public void FailedSendSetsTheZipAsideAndNotifiesTheAdminWithBlatsCode()
        {
            // An empty mailbox setting makes the send fail. The test expects error code 12 in the
            // notice and the file, already renamed, in FailUploadFiles.
            App.Set("EMailXmlDoc", "AspenMainBox", "");
            App.WriteFile("UploadFiles", "ATSLMZIP_1.zip");

            App.Tick(UploadToolType.EMAIL, false, () => App.Mails("admin").Count == 1);

            string name = App.Files("FailUploadFiles").Single();
            Assert.Contains("_DONE-ATSLMZIP_1.zip", name);
            Assert.Contains("Error sending file <" + name + "> to BelneLia", App.Notices());
            Assert.Contains("Error Code: 12.", App.Notices());
            Assert.Empty(App.Files("Archive"));
        }

        [Fact]
        public void ResumeMailsTheFailedFileAgainArchivesItAndNotifiesSuccess()
        {
            // The name already has the renamed form that a failed send leaves, and the resend must
            // keep it unchanged.
            const string name = "BelneLia_AUT_admin@localhost_20240101000000_DONE-ATSLMZIP_1.zip";
            byte[] zip = App.WriteFile("FailUploadFiles", name);

            App.Tick(UploadToolType.EMAIL, true, () => App.Files("Archive").Length == 1 && App.Mails("admin").Count == 1);

            Assert.Equal(zip, Attachment(App.Mails("aspen").Single(), name));
            Assert.Contains("Success, uploading file <" + name + "> to BelneLia RALLAREX Server.", App.Notices());
        }

        [Fact]
        public void ServerSideSavesTheAttachmentRepliesToTheSenderAndDeletesTheContent()
        {
            Directory.CreateDirectory(App.Dir + "Received");
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\BelneLia\SLMLogParser"))
            {
                // Points the receiving side at Received, where the attachment must appear under
                // its archived name.
                key.SetValue("LogFileDirectory", App.Dir + "Received");
            }
            byte[] zip = App.WriteFile("UploadFiles", "ATSLMZIP_1.zip");
            App.Tick(UploadToolType.EMAIL, false, () => App.Mails("aspen").Count == 1);
            string name = App.Files("Archive").Single();
            Directory.CreateDirectory(App.Dir + "EmailContents");
            // A hand-made content file with From and Sent lines; the receiving side is expected to
            // reply to it as well, so the client receives two mails.
            File.WriteAllText(App.Dir + "EmailContents/Note", "From: client@localhost\r\nSent: Mon\r\n");

            EmailTimer server = new EmailTimer(false);
            try
            {
                server.InitializeTimer(UploadInterval.WhenEvent, 0, DateTime.Now.DayOfWeek, DateTime.Now.Day, 0, DateTime.Now);
                server.Interval = 200;
                Assert.True(App.Wait(() => App.Mails("client").Count == 2), App.Log());
            }
            finally
            {
                server.Dispose();
                server.WaitOne();
            }

            Assert.Equal(zip, File.ReadAllBytes(App.Dir + "Received/" + name));
            // Skips the reply made for the hand-made Note and keeps the reply to the real mail.
            MimeMessage reply = App.Mails("client").Single(mail => mail.Subject != "RE:BelneLia License Usage Log: Note");
            Assert.Equal("RE:BelneLia License Usage Log: " + name, reply.Subject);
            Assert.Equal("aspen@localhost", reply.From.Mailboxes.Single().Address);
            // The reply must quote the sender and a Sent line beginning with a three-letter day, a
            // comma and a digit.
            Assert.Matches(@"^From: client@localhost\r?\nSent: \w{3}, \d", reply.TextBody);
            Assert.Empty(App.Files("EmailContents"));
            // Aspen's mailbox must be emptied of the processed mail within 10 s.
            Assert.True(App.Wait(() => App.Mails("aspen").Count == 0, 10));
        }
    }
}
