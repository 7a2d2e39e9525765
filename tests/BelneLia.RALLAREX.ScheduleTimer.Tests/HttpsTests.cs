/*
 * Drives the HTTPS upload job end to end through App. A zip placed in UploadFiles must come out
 * renamed in Archive and byte-identical under the run folder's uploads directory. Each configured
 * failure must leave the renamed zip in FailUploadFiles, with a notice carrying its error code. A
 * resume tick must resend a file already in FailUploadFiles and report success. FailsWith is the
 * shared step for the failure cases and judges each case only on the notice it adds.
 */
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using BelneLia.RALLAREX.XmlOperation;
using Xunit;

namespace BelneLia.RALLAREX.ScheduleTimer.Tests
{
    /// <summary>HTTPS: upload to the file uploader through WebClientEx.</summary>
    public class HttpsTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test method, so App.Reset runs before each test
        /// here.
        /// </summary>
        public HttpsTests()
        {
            App.Reset();
        }

        [Fact]
        public void ZipIsRenamedSentThroughGuidAuthenticateAndUploadAndArchived()
        {
            // The returned bytes are kept to compare with what reached the uploads folder.
            byte[] zip = App.WriteFile("UploadFiles", "ATSLMZIP_1.zip");

            // false selects a normal tick rather than a resume; the lambda is the condition handed
            // to the tick, here one file in Archive.
            App.Tick(UploadToolType.HTTPS, false, () => App.Files("Archive").Length == 1);

            string name = App.Files("Archive").Single();
            // The archived name is the original name behind a prefix, the admin@localhost mailbox,
            // a 14-digit timestamp and _DONE-, e.g. ..._20240101000000_DONE-ATSLMZIP_1.zip.
            Assert.Matches(@"^BelneLia_AUT_admin@localhost_\d{14}_DONE-ATSLMZIP_1\.zip$", name);
            Assert.Equal(zip, File.ReadAllBytes(App.Run + "/uploads/" + name));
        }

        /// <summary>Runs one upload and returns the code in the admin's notice.</summary>
        private static void FailsWith(string code)
        {
            // Counting first lets FailsWith be called several times in one test while notices pile
            // up: the wait is for exactly one more.
            int notices = App.Mails("admin").Count;
            App.WriteFile("UploadFiles", "ATSLMZIP_" + code + ".zip");
            App.Tick(UploadToolType.HTTPS, false, () => App.Mails("admin").Count == notices + 1);
            // Only the suffix is matched because the timestamp in the renamed name differs per
            // run.
            Assert.Contains(App.Files("FailUploadFiles"), f => f.EndsWith("_DONE-ATSLMZIP_" + code + ".zip"));
            Assert.Contains("Error Code: " + code + ".", App.Notices());
        }

        [Fact]
        public void EachFailureSetsTheZipAsideWithItsCode()
        {
            // An empty uploader URL is expected to give code 1, a URL on port 8739 code 1001; port
            // 8732 is then restored for the later cases.
            App.Set("HttpsXmlDoc", "FileUploaderUrl", "");
            FailsWith("1");
            App.Set("HttpsXmlDoc", "FileUploaderUrl", "http://localhost:8739/FileUploader/");
            FailsWith("1001");
            App.Set("HttpsXmlDoc", "FileUploaderUrl", "http://localhost:8732/FileUploader/");
            // A MaxRequestLength of 1 is expected to give code 2; it is set back to 4096 before
            // the key cases.
            App.Set("HttpsXmlDoc", "MaxRequestLength", "1");
            FailsWith("2");
            App.Set("HttpsXmlDoc", "MaxRequestLength", "4096");

            // The signing key is read first so the finally block restores it even when an assert
            // fails, leaving later tests with the original key.
            string key = File.ReadAllText(App.Dir + "Key/SignKey.xml");
            try
            {
                File.Delete(App.Dir + "Key/SignKey.xml");
                FailsWith("1002");
                using (RSACryptoServiceProvider other = new RSACryptoServiceProvider(2048))
                {
                    // A freshly generated 2048-bit key, written with its private part, replaces
                    // the original and is expected to give code 1003.
                    File.WriteAllText(App.Dir + "Key/SignKey.xml", other.ToXmlString(true));
                }
                FailsWith("1003");
            }
            finally
            {
                File.WriteAllText(App.Dir + "Key/SignKey.xml", key);
            }
            // None of the failures may leave a file in uploads.
            Assert.Empty(Directory.GetFiles(App.Run + "/uploads"));
        }

        [Fact]
        public void ResumeSendsTheFailedFileAgainArchivesItAndNotifiesSuccess()
        {
            // The name is already in renamed form; the resume is expected to send and archive it
            // under that same name.
            const string name = "BelneLia_AUT_admin@localhost_20240101000000_DONE-ATSLMZIP_1.zip";
            byte[] zip = App.WriteFile("FailUploadFiles", name);

            // true selects resume; the condition needs both the archived file and one admin mail,
            // the success notice.
            App.Tick(UploadToolType.HTTPS, true, () => App.Files("Archive").Length == 1 && App.Mails("admin").Count == 1);

            Assert.Equal(zip, File.ReadAllBytes(App.Run + "/uploads/" + name));
            Assert.Contains("Success, uploading file <" + name + "> to Contoso HTTPS server.", App.Notices());
        }
    }
}
