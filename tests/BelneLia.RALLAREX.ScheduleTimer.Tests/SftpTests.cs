/*
 * Runs the SFTP upload job against the SSH server on loopback, whose landing folder is
 * App.SftpHome. A normal tick must upload, rename on the server and archive, and a failure must
 * set the zip aside with code 12 or 11 and mail the admin. A resume tick must finish a partial
 * upload left on the server, or upload afresh when none exists, then archive and notify success
 * for each file.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using BelneLia.RALLAREX.XmlOperation;
using Xunit;

namespace BelneLia.RALLAREX.ScheduleTimer.Tests
{
    /// <summary>SFTP: upload, rename and resume against the openssh server on loopback.</summary>
    public class SftpTests
    {
        public SftpTests()
        {
            // A fresh instance per test means App.Reset runs before each one.
            App.Reset();
        }

        [Fact]
        public void ZipIsRenamedPutRenamedOnTheServerAndArchivedWhileADoneFileIsSetAside()
        {
            byte[] zip = App.WriteFile("UploadFiles", "ATSLMZIP_1.zip");
            // A name already in renamed form is expected to go to FailUploadFiles instead of being
            // uploaded.
            App.WriteFile("UploadFiles", "Contoso_rallarex_admin@localhost_20240101000000_DONE-ATSLMZIP_0.zip");

            App.Tick(UploadToolType.SFTP, false, () => App.Files("Archive").Length == 1 && App.Files("FailUploadFiles").Length == 1);

            string name = App.Files("Archive").Single();
            Assert.Matches(@"^Contoso_rallarex_admin@localhost_\d{14}_DONE-ATSLMZIP_1\.zip$", name);
            Assert.Equal(zip, File.ReadAllBytes(App.SftpHome + "/" + name));
            // Only the renamed zip may remain on the server, with no underscore-suffixed copy left
            // behind.
            Assert.Single(Directory.GetFiles(App.SftpHome, "*ATSLMZIP*"));
            // A normal successful tick sends no admin mail.
            Assert.Empty(App.Mails("admin"));
        }

        [Fact]
        public void RefusedKeyAndSilentServerSetTheZipAsideWithTheirCodes()
        {
            // The copy gives user nobody a key file holding the rallarex key, which the server is
            // expected to refuse.
            File.Copy(App.Dir + "Key/rallarex.ppk", App.Dir + "Key/nobody.ppk", true);
            App.Set("SFTPXmlDoc", "UserName", "nobody");
            App.WriteFile("UploadFiles", "ATSLMZIP_1.zip");
            App.Tick(UploadToolType.SFTP, false, () => App.Mails("admin").Count == 1);
            File.Delete(App.Dir + "Key/nobody.ppk");

            App.Set("SFTPXmlDoc", "UserName", "rallarex");
            // Port 2223 is the silent server, expected to give code 11.
            App.Set("SFTPXmlDoc", "SFTPPort", "2223");
            App.WriteFile("UploadFiles", "ATSLMZIP_2.zip");
            App.Tick(UploadToolType.SFTP, false, () => App.Mails("admin").Count == 2);

            Assert.Equal(2, App.Files("FailUploadFiles").Length);
            // Notices are normalised so bare LF and CRLF both end as CRLF, e.g. "a\nb" and
            // "a\r\nb" both become "a\r\nb".
            Assert.Contains("Error Code: 12. \r\nError Message: Authorization Error.", App.Notices().Replace("\r\n", "\n").Replace("\n", "\r\n"));
            Assert.Contains("Error Code: 11. \r\nError Message: Network Error.", App.Notices().Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }

        [Fact]
        public void ResumeCompletesAPartialUploadOrFallsBackToAFullOneThenArchives()
        {
            const string partial = "Contoso_rallarex_admin@localhost_20240101000000_DONE-ATSLMZIP_1.zip";
            const string missing = "Contoso_rallarex_admin@localhost_20240101000000_DONE-ATSLMZIP_2.zip";
            // The partial file is 100000 bytes; its first 40000 go to the server under the
            // underscore name as an interrupted upload.
            byte[] zip1 = App.WriteFile("FailUploadFiles", partial, 100000);
            byte[] zip2 = App.WriteFile("FailUploadFiles", missing);
            File.WriteAllBytes(App.SftpHome + "/" + partial + "_", zip1.Take(40000).ToArray());
            // chown makes the partial file owned by the rallarex account the job logs in with.
            Process.Start("chown", "rallarex " + App.SftpHome + "/" + partial + "_").WaitForExit();

            App.Tick(UploadToolType.SFTP, true, () => App.Files("Archive").Length == 2);

            // The full original bytes show the remaining 60000 were appended and the file renamed.
            Assert.Equal(zip1, File.ReadAllBytes(App.SftpHome + "/" + partial));
            // With no partial copy on the server, the second file must still arrive whole.
            Assert.Equal(zip2, File.ReadAllBytes(App.SftpHome + "/" + missing));
            Assert.Equal(2, Directory.GetFiles(App.SftpHome, "*ATSLMZIP*").Length);
            Assert.Contains("Success, uploading file <" + partial + "> to Central RALLAREX Server.", App.Notices());
            Assert.Contains("Success, uploading file <" + missing + "> to Central RALLAREX Server.", App.Notices());
        }
    }
}
