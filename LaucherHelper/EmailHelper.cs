/*
 * Sends mail by handing a body file and a command line to the blat tool, and receives mail by
 * draining a POP3 mailbox with MailKit. For sending, PrepareCmdLine must run before Start. It
 * writes Content to a temporary work file, which the base Dispose deletes, and quotes each
 * argument into ComandLine, which Start passes to blat.exe through ToolHelper.Run. Receive uses
 * the Pop settings: it saves each message's attachments and a text copy of the message, then marks
 * the message deleted, collecting error texts instead of throwing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using MailKit.Net.Pop3;
using MailKit.Security;
using MimeKit;

namespace BelneLia.RALLAREX.LaucherHelper
{
    /// <summary>
    /// Sending (true): mails Content, with FileName of UploadFileFolder attached, through blat.exe
    /// of the application folder. Receiving (false): takes every message from the POP3 server.
    /// </summary>
    public class EmailHelper : ToolHelper
    {
        public string Sender { get; set; }
        public List<string> Receivers { get; set; }
        public string SmtpServer { get; set; }
        public int SmtpPort { get; set; }
        public string SmtpUserName { get; set; }
        public string SmtpPassword { get; set; }
        public string Subject { get; set; }
        public string Content { get; set; }
        public string UploadFileFolder { get; set; }
        /// <summary>The attachment's name in UploadFileFolder.</summary>
        public string FileName { get; set; }
        public string ComandLine { get; set; }

        public string PopServer { get; set; }
        public int PopPort { get; set; }
        public string PopUserName { get; set; }
        public string PopPassword { get; set; }
        /// <summary>Where Receive saves the attachments.</summary>
        public string PopAttachmentHomeDir { get; set; }

        public EmailHelper(bool sending)
        {
            Receivers = new List<string>();
        }

        /// <summary>
        /// Writes Content to the body file and builds blat's command line into ComandLine.
        /// </summary>
        public void PrepareCmdLine()
        {
            // The body goes into a fresh temporary file whose path is blat's first argument.
            WorkFile = Path.GetTempFileName();
            File.WriteAllText(WorkFile, Content ?? "");
            StringBuilder cmd = new StringBuilder(Quote(WorkFile));
            // All receivers go into one comma-separated -to argument, and an empty list gives the
            // empty quoted argument "".
            cmd.Append(" -to ").Append(Quote(string.Join(",", Receivers.ToArray())));
            cmd.Append(" -f ").Append(Quote(Sender));
            cmd.Append(" -s ").Append(Quote(Subject));
            cmd.Append(" -server ").Append(Quote(SmtpServer));
            cmd.Append(" -port ").Append(SmtpPort);
            // Credentials are passed only when a user name is set, and a null password is then
            // quoted as "".
            if (!string.IsNullOrEmpty(SmtpUserName))
            {
                cmd.Append(" -u ").Append(Quote(SmtpUserName)).Append(" -pw ").Append(Quote(SmtpPassword));
            }
            if (!string.IsNullOrEmpty(FileName))
            {
                // With a null UploadFileFolder, Path.Combine leaves FileName as it is, relative to
                // the current directory.
                cmd.Append(" -attach ").Append(Quote(Path.Combine(UploadFileFolder ?? "", FileName)));
            }
            ComandLine = cmd.ToString();
        }

        /// <summary>Runs blat.exe with ComandLine and returns its exit code.</summary>
        public int Start()
        {
            return Run("blat.exe", ComandLine);
        }

        /// <summary>
        /// Takes every message from the POP3 server: saves its attachments into
        /// PopAttachmentHomeDir, writes its text into the application folder's EmailContents
        /// folder ("From: &lt;address&gt;", "Sent: &lt;date&gt;", then the rest) and deletes it from
        /// the server. Returns the error texts.
        /// </summary>
        public ArrayList Receive()
        {
            ArrayList errors = new ArrayList();
            string contentFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "EmailContents");
            try
            {
                using (Pop3Client client = new Pop3Client())
                {
                    client.Connect(PopServer, PopPort, SecureSocketOptions.None);
                    client.Authenticate(PopUserName, PopPassword);
                    Directory.CreateDirectory(contentFolder);
                    // The count is read once. POP3 marks deleted messages without renumbering the
                    // rest, so index i stays valid after DeleteMessage, and the server carries out
                    // the deletions when Disconnect(true) sends QUIT.
                    int count = client.Count;
                    for (int i = 0; i < count; i++)
                    {
                        // A failing message is recorded and the loop goes on. Since DeleteMessage
                        // comes last, that message stays on the server and is taken again on the
                        // next call.
                        try
                        {
                            MimeMessage message = client.GetMessage(i);
                            string name = null;
                            foreach (MimePart attachment in message.Attachments)
                            {
                                string fileName = Path.GetFileName(attachment.FileName ?? "");
                                // Attachments without a file name are skipped, and GetFileName
                                // drops any folder part in the sender's name.
                                if (fileName == "")
                                {
                                    continue;
                                }
                                // Checked only when a named attachment exists, so mail without
                                // attachments works with no folder set.
                                if (string.IsNullOrEmpty(PopAttachmentHomeDir))
                                {
                                    throw new IOException("no folder is set for the attachment " + fileName);
                                }
                                // File.Create overwrites, so a later attachment with an earlier
                                // one's name replaces that file.
                                using (FileStream stream = File.Create(Path.Combine(PopAttachmentHomeDir, fileName)))
                                {
                                    attachment.Content.DecodeTo(stream);
                                }
                                name = name ?? fileName;
                            }
                            // The text file takes the first saved attachment's name plus .txt
                            // (log.zip gives log.zip.txt). Otherwise a millisecond timestamp and
                            // the message index keep the names apart.
                            name = (name ?? "Mail_" + DateTime.Now.ToString("yyyyMMddHHmmssfff") + "_" + i) + ".txt";
                            MailboxAddress from = message.From.Mailboxes.FirstOrDefault();
                            File.WriteAllText(Path.Combine(contentFolder, name),
                                "From: " + (from == null ? "" : from.Address) + "\r\n" +
                                "Sent: " + message.Date.ToString("r") + "\r\n" +
                                "Subject: " + message.Subject + "\r\n\r\n" +
                                (message.TextBody ?? ""));
                            client.DeleteMessage(i);
                        }
                        catch (Exception ex)
                        {
                            errors.Add("Message " + i + ": " + ex.Message);
                        }
                    }
                    client.Disconnect(true);
                }
            }
            catch (Exception ex)
            {
                // A connection or login failure ends the run with a single entry that has no
                // message number.
                errors.Add(ex.Message);
            }
            return errors;
        }

        /// <summary>Quotes one argument as Windows' command-line rules read it.</summary>
        private static string Quote(string arg)
        {
            StringBuilder quoted = new StringBuilder("\"");
            int backslashes = 0;
            foreach (char c in arg ?? "")
            {
                if (c == '\\')
                {
                    backslashes++;
                    continue;
                }
                // Backslashes are pending until the next character. Before a quote they are
                // doubled and one more escapes the quote, so a\"b becomes "a\\\"b"; before any
                // other character they are kept as they are.
                quoted.Append('\\', c == '"' ? backslashes * 2 + 1 : backslashes);
                backslashes = 0;
                quoted.Append(c);
            }
            // Trailing backslashes are doubled so the closing quote isn't escaped: C:\dir\ becomes
            // "C:\dir\\".
            quoted.Append('\\', backslashes * 2);
            return quoted.Append('"').ToString();
        }
    }
}
