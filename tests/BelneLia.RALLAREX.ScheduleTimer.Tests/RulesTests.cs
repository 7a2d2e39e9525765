/*
 * Pins down behaviour of shared library types the upload jobs depend on. It covers XML settings
 * parsing and defaults, the blat mail command line and its temporary body file, the exit codes of
 * the SFTP helpers, and SHA-256 hashing and RSA signing. Each test builds the type directly
 * instead of running a tick. The SFTP test connects to localhost on ports 2222 and 2223, and the
 * signing test reads the key in App.Dir's Key folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using BelneLia.RALLAREX.Common;
using BelneLia.RALLAREX.LaucherHelper;
using BelneLia.RALLAREX.XmlOperation;
using Xunit;

namespace BelneLia.RALLAREX.ScheduleTimer.Tests
{
    /// <summary>The rules of the product's missing assemblies that the jobs rest on.</summary>
    public class RulesTests
    {
        public RulesTests()
        {
            App.Reset();
        }

        [Fact]
        public void XmlSettingsResolveFoldersAgainstTheApplicationFolderAndFallBackToDefaults()
        {
            // The trailing slash matters because the file paths below are built by plain string
            // concatenation with this folder.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()) + "/";
            Directory.CreateDirectory(folder);
            // ArchFolder is relative, FailedFolder absolute and MaxSize not a number. The asserts
            // expect the relative folder combined with App.Dir rather than the temp folder holding
            // the XML. They expect the absolute folder unchanged, MaxSize falling back to 100, and
            // the absent ArchPolicy and MailBox to Backup and an empty string.
            File.WriteAllText(folder + "GeneralXmlDoc.xml", "<GeneralXmlDoc><ArchFolder>Archive</ArchFolder><FailedFolder>/srv/failed</FailedFolder><MaxSize>x</MaxSize></GeneralXmlDoc>");
            GeneralXmlDoc general = new GeneralXmlDoc(folder);
            general.ReadAll();
            Assert.Equal(Path.Combine(App.Dir, "Archive"), general.GetArchFolder());
            Assert.Equal("/srv/failed", general.GetFailedFolder());
            Assert.Equal(100, general.GetMaxSize());
            Assert.Equal(ArchivePolicy.Backup, general.GetArchPolicy());
            Assert.Equal("", general.GetMailBox());

            // With both NetworkShareEnabled and HttpServerEnabled true, ReadAll is expected to
            // throw. NetworkShareEnabled still reads true afterwards, so values read before the
            // throw are kept.
            File.WriteAllText(folder + "CollectionServerXmlDoc.xml", "<CollectionServerXmlDoc><NetworkShareEnabled>true</NetworkShareEnabled><HttpServerEnabled>true</HttpServerEnabled></CollectionServerXmlDoc>");
            CollectionServerXmlDoc server = new CollectionServerXmlDoc(folder);
            Assert.Throws<CollectionServerXmlDoc.HttpServerConfigurationException>(() => server.ReadAll());
            Assert.True(server.NetworkShareEnabled);
            Directory.Delete(folder, true);

            // ByRetry and MINUTELY are expected to compare equal.
            Assert.Equal(UploadInterval.ByRetry, UploadInterval.MINUTELY);
        }

        [Fact]
        public void BlatCommandLineQuotesEachArgumentAndDisposeDeletesTheBodyFile()
        {
            string body;
            using (EmailHelper helper = new EmailHelper(true))
            {
                helper.Sender = "client@localhost";
                helper.Receivers = new List<string> { "a@localhost", "b@localhost" };
                helper.SmtpServer = "localhost";
                helper.SmtpPort = 2525;
                helper.SmtpUserName = "user";
                helper.SmtpPassword = "pass word";
                helper.Subject = "Say \"hi\"";
                helper.Content = "line 1\r\nline 2";
                helper.UploadFileFolder = "/data/my files";
                helper.FileName = "ATSLMZIP_1.zip";
                helper.PrepareCmdLine();
                // The command line starts with the quoted body file path, so the text between the
                // first quote and the next one is that path, e.g. "/tmp/b.txt" -to ... gives
                // /tmp/b.txt.
                body = helper.ComandLine.Substring(1, helper.ComandLine.IndexOf('"', 1) - 1);
                // Each value is wrapped in double quotes with inner quotes escaped, so Say "hi"
                // becomes "Say \"hi\"". Receivers are joined by commas, the port stays unquoted,
                // and the attachment is folder + "/" + file name, keeping spaces intact.
                Assert.Equal("\"" + body + "\" -to \"a@localhost,b@localhost\" -f \"client@localhost\" -s \"Say \\\"hi\\\"\" -server \"localhost\" -port 2525"
                    + " -u \"user\" -pw \"pass word\" -attach \"/data/my files/ATSLMZIP_1.zip\"", helper.ComandLine);
                // The content goes into the body file verbatim, CRLF included, instead of onto the
                // command line.
                Assert.Equal("line 1\r\nline 2", File.ReadAllText(body));
            }
            // Disposing the helper is expected to delete the body file.
            Assert.False(File.Exists(body));
        }

        [Fact]
        public void SftpHelpersTellSuccessTransferNetworkAndAuthorizationFailuresApart()
        {
            string folder = App.Dir + "UploadFiles";
            App.WriteFile("UploadFiles", "ATSLMZIP_1.zip");
            App.WriteFile("UploadFiles", "ATSLMZIP_2.zip");
            // Each call sets folder and file, prepares the command line, returns Start's exit code
            // and disposes the helper through using.
            Func<SFTPClientHelper, string, int> run = (helper, fileName) =>
            {
                using (helper)
                {
                    helper.UploadFileFolder = folder;
                    helper.FileName = fileName;
                    helper.PrepareCmdLine();
                    return helper.Start();
                }
            };
            string key = App.Dir + "Key/rallarex.ppk";
            Assert.Equal(0, run(new SFTPClientHelper("localhost", "rallarex", key, "2222"), "ATSLMZIP_1.zip"));
            // After a successful put the server holds the file under its name plus a trailing
            // underscore.
            Assert.True(File.Exists(App.SftpHome + "/ATSLMZIP_1.zip_"));
            // No ATSLMZIP_2.zip_ on the server to resume.
            Assert.Equal(10, run(new SFTPClientHelperReput("localhost", "rallarex", key, "2222"), "ATSLMZIP_2.zip"));
            // Expected codes: 0 success, 10 resume with nothing to resume, 11 on port 2223, and 12
            // for user nobody. SftpTests sees 11 and 12 reported as Network and Authorization
            // errors.
            Assert.Equal(11, run(new SFTPClientHelper("localhost", "rallarex", key, "2223"), "ATSLMZIP_1.zip"));
            Assert.Equal(12, run(new SFTPClientHelper("localhost", "nobody", key, "2222"), "ATSLMZIP_1.zip"));
        }

        [Fact]
        public void HashComputesTheFilesSha256AndSignsWithTheKeyFolderKey()
        {
            // The file sits beside UploadFiles, not inside it, and is deleted right after hashing.
            File.WriteAllText(App.Dir + "UploadFiles.abc", "abc");
            // The expected digest is 64 lowercase hex characters.
            Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Hash.Compute(App.Dir + "UploadFiles.abc"));
            File.Delete(App.Dir + "UploadFiles.abc");

            // SignData returns one Base64 signature per input, in order, so signed[1] belongs to
            // "two".
            string[] signed = Hash.SignData(new[] { "one", "two" });
            using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(File.ReadAllText(App.Dir + "Key/SignKey.xml"));
                // Verification hashes the UTF-8 bytes with SHA-256 using the same key file that
                // HttpsTests swaps out.
                Assert.True(rsa.VerifyData(Encoding.UTF8.GetBytes("two"), SHA256.Create(), Convert.FromBase64String(signed[1])));
                // Rejecting "one" shows the signature is tied to its own string, not merely made
                // with the right key.
                Assert.False(rsa.VerifyData(Encoding.UTF8.GetBytes("one"), SHA256.Create(), Convert.FromBase64String(signed[1])));
            }
        }
    }
}
