/*
 * Drives the HTTP timers against the loopback file service and a local Share folder. The file
 * service keeps completed files under /tmp/rallarex/files and pieces in its partial folder. The
 * tests check, for each case, where the zip ends up (Archive or FailUploadFiles), what the server
 * holds, and the admin notices with their error codes: 3 for a hash mismatch, 4 for a missing
 * server, 5 for a missing share and 6 for a missing user.
 */
using System.IO;
using System.Linq;
using BelneLia.RALLAREX.XmlOperation;
using Xunit;

namespace BelneLia.RALLAREX.ScheduleTimer.Tests
{
    /// <summary>HTTP: the WCF file service upload and the network share copy.</summary>
    public class HttpTests
    {
        /// <summary>
        /// The file service's folder: completed files at the top, unfinished ones in partial/.
        /// </summary>
        private const string Files = App.Run + "/files/";

        public HttpTests()
        {
            App.Reset();
        }

        [Fact]
        public void ZipIsSentInChunksCheckedCompletedOnTheServerAndArchived()
        {
            // 2,621,440 bytes (2.5 MiB). The partial folder must be empty afterwards, so the
            // pieces were completed into one file.
            byte[] zip = App.WriteFile("UploadFiles", "ATSLMZIP_1.zip", 2621440);

            App.Tick(UploadToolType.HTTP, false, () => App.Files("Archive").Length == 1);

            Assert.Equal(new[] { "ATSLMZIP_1.zip" }, App.Files("Archive"));
            Assert.Equal(zip, File.ReadAllBytes(Files + "ATSLMZIP_1.zip"));
            Assert.Empty(Directory.GetFiles(Files + "partial"));
        }

        [Fact]
        public void ServerStateDecidesResumeSkipOrFailureAndAMissingServerGivesFour()
        {
            byte[] resumed = App.WriteFile("UploadFiles", "ATSLMZIP_resumed.zip", 1500000);
            // The partial copy holds the first 1,048,576 of 1,500,000 bytes. Resuming must finish
            // the upload, so the completed file equals the whole source.
            File.WriteAllBytes(Files + "partial/ATSLMZIP_resumed.zip", resumed.Take(1048576).ToArray());
            App.WriteFile("UploadFiles", "ATSLMZIP_done.zip");
            // A completed copy already exists. The zip must be archived, and the server's copy
            // must not be overwritten.
            File.WriteAllText(Files + "ATSLMZIP_done.zip", "uploaded before");
            App.WriteFile("UploadFiles", "ATSLMZIP_mismatch.zip");
            // Unrelated bytes under the partial name must fail the hash check. The test expects
            // code 3, the zip set aside and the partial copy removed.
            File.WriteAllText(Files + "partial/ATSLMZIP_mismatch.zip", "other bytes");

            App.Tick(UploadToolType.HTTP, false, () => App.Files("Archive").Length == 2 && App.Files("FailUploadFiles").Length == 1);

            Assert.Equal(resumed, File.ReadAllBytes(Files + "ATSLMZIP_resumed.zip"));
            Assert.Equal("uploaded before", File.ReadAllText(Files + "ATSLMZIP_done.zip"));
            Assert.Equal(new[] { "ATSLMZIP_mismatch.zip" }, App.Files("FailUploadFiles"));
            Assert.Empty(Directory.GetFiles(Files + "partial"));
            Assert.Contains("Error uploading file <ATSLMZIP_mismatch.zip> to HTTP server <localhost>", App.Notices());
            Assert.Contains("Error Code: 3.", App.Notices());

            // An empty server name is expected to give code 4 and a second admin mail.
            App.Set("CollectionClientXmlDoc", "HttpServer", "");
            App.WriteFile("UploadFiles", "ATSLMZIP_2.zip");
            App.Tick(UploadToolType.HTTP, false, () => App.Mails("admin").Count == 2);
            Assert.Contains("Error Code: 4.", App.Notices());
            Assert.Contains("ATSLMZIP_2.zip", App.Files("FailUploadFiles"));
        }

        [Fact]
        public void HttpResumeSendsTheFailedFileAgainArchivesItAndNotifiesSuccess()
        {
            byte[] zip = App.WriteFile("FailUploadFiles", "ATSLMZIP_1.zip");

            // The file comes back out of FailUploadFiles; the test expects it on the server, in
            // Archive and named in a success notice.
            App.Tick(UploadToolType.HTTP, true, () => App.Files("Archive").Length == 1 && App.Mails("admin").Count == 1);

            Assert.Equal(zip, File.ReadAllBytes(Files + "ATSLMZIP_1.zip"));
            Assert.Contains("Success, uploading file <ATSLMZIP_1.zip> to HTTP server <localhost>.", App.Notices());
        }

        [Fact]
        public void ShareCopyArchivesNewAndExistingFilesAndSetsAsideOnMissingShareOrUser()
        {
            App.Set("CollectionClientXmlDoc", "NetworkShareEnabled", "true");
            Directory.CreateDirectory(App.Dir + "Share");
            byte[] zip = App.WriteFile("UploadFiles", "ATSLMZIP_1.zip");
            App.WriteFile("UploadFiles", "ATSLMZIP_there.zip");
            // A file of the same name already on the share must be left alone, yet its zip is
            // still archived.
            File.WriteAllText(App.Dir + "Share/ATSLMZIP_there.zip", "copied before");

            App.Tick(UploadToolType.HTTP, false, () => App.Files("Archive").Length == 2);

            Assert.Equal(zip, File.ReadAllBytes(App.Dir + "Share/ATSLMZIP_1.zip"));
            Assert.Equal("copied before", File.ReadAllText(App.Dir + "Share/ATSLMZIP_there.zip"));
            Assert.Equal(2, App.Files("Share").Length);

            // An empty user name is expected to give code 6.
            App.Set("CollectionClientXmlDoc", "NsUserName", "");
            App.WriteFile("UploadFiles", "ATSLMZIP_2.zip");
            App.Tick(UploadToolType.HTTP, false, () => App.Mails("admin").Count == 1);
            Assert.Contains("Error Code: 6.", App.Notices());

            App.Set("CollectionClientXmlDoc", "NsUserName", "uploader");
            // A share location that does not exist is expected to give code 5. Both failing zips
            // end up set aside.
            App.Set("CollectionClientXmlDoc", "ShareLocation", "NoShare");
            App.WriteFile("UploadFiles", "ATSLMZIP_3.zip");
            App.Tick(UploadToolType.HTTP, false, () => App.Mails("admin").Count == 2);
            Assert.Contains("Error Code: 5.", App.Notices());
            Assert.Equal(new[] { "ATSLMZIP_2.zip", "ATSLMZIP_3.zip" }, App.Files("FailUploadFiles").OrderBy(f => f));
        }

        [Fact]
        public void ShareResumeCopiesTheFailedFileAgainArchivesItAndNotifiesSuccess()
        {
            App.Set("CollectionClientXmlDoc", "NetworkShareEnabled", "true");
            Directory.CreateDirectory(App.Dir + "Share");
            byte[] zip = App.WriteFile("FailUploadFiles", "ATSLMZIP_1.zip");

            App.Tick(UploadToolType.HTTP, true, () => App.Files("Archive").Length == 1 && App.Mails("admin").Count == 1);

            Assert.Equal(zip, File.ReadAllBytes(App.Dir + "Share/ATSLMZIP_1.zip"));
            // The success notice must name the share's full path.
            Assert.Contains("Success, uploading file <ATSLMZIP_1.zip> to network share location <" + App.Dir + "Share>.", App.Notices());
        }
    }
}
