/*
 * Uploads ZIP files by email in client mode, and in server mode fetches customer mail over POP and
 * replies to each saved message. EmailTimer hands client-mode work to the ScheduleTimer base,
 * except for UploadFiles and SendFailure, which it overrides. In server mode it runs its own
 * receive-then-reply cycle. In client mode each upload pass asks every FileCollection to refresh
 * its list, renames log-processor output to a DONE- name, emails the file, then moves it to the
 * archive or failed folder. FileCollection and its subclasses each choose a source folder and
 * filter it through PreProcess. PreProcess also retries earlier moves that failed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;
using System.Threading;
using BelneLia.RALLAREX.XmlOperation;
using BelneLia.RALLAREX.Common;
using BelneLia.RALLAREX.LaucherHelper;
using BelneLia.RALLAREX.LogWriter;

namespace BelneLia.RALLAREX.ScheduleTimer
{
	public class EmailTimer : ScheduleTimer
	{
		/// <summary>
		/// Holds the server's mail settings. It is set only when the timer is not a client, and the
		/// server-only methods ReceiveEmail, ReplyEmail and ReadParameters depend on it.
		/// </summary>
		protected AspenEMailXmlDoc m_aspenEmailParamters;
		/// <summary>
		/// Fixed by the constructor. Every override tests it to pick either the base behaviour or
		/// the server path.
		/// </summary>
		private bool m_bIsClient;

		/// <summary>
		/// m_bIsClient must be assigned before GenerateChecklist runs, because that override reads
		/// it. In client mode the two collections are added in this order, so UploadFiles handles
		/// log-processor output before the collection-server folder.
		/// </summary>
		public EmailTimer(bool client)
		{
		
			m_bIsClient = client;
			GenerateChecklist();

			if(m_bIsClient)
			{
				m_fileCollections.Add(new LogProcessorFileCollection());
				m_fileCollections.Add(new CollectionServerFileCollection());
			}
			else
			{
				// Server mode loads the mail XML here so the settings are ready on the first timer
				// tick; ReadParameters reloads them later.
				m_aspenEmailParamters = new AspenEMailXmlDoc(m_paramXmlPath);
				m_aspenEmailParamters.ReadAll();
			}

		}

		/// <summary>
		/// In server mode this replaces the base list with fixed file names joined directly onto
		/// the application base directory. That directory string ends with a separator, so no
		/// Path.Combine is needed.
		/// </summary>
		protected override void GenerateChecklist()
		{
			if (m_bIsClient)
			{
				base.GenerateChecklist();
			}
			else
			{				
				m_checkList = new ArrayList();
				string path = AppDomain.CurrentDomain.BaseDirectory;
				m_checkList.Add(path + "BelneLia.RALLAREX.AspenService.exe");
				m_checkList.Add(path + "BelneLia.RALLAREX.Common.dll");
				m_checkList.Add(path + "BelneLia.RALLAREX.Cryptography.dll");
				m_checkList.Add(path + "BelneLia.RALLAREX.GenerateUserForTransfer.exe");
				m_checkList.Add(path + "BelneLia.RALLAREX.KeyGen.exe");
				m_checkList.Add(path + "BelneLia.RALLAREX.KeyGenMain.exe");
				m_checkList.Add(path + "BelneLia.RALLAREX.LaucherHelper.dll");
				m_checkList.Add(path + "BelneLia.RALLAREX.LogWriter.dll");
				m_checkList.Add(path + "BelneLia.RALLAREX.MainFrame.exe");
				m_checkList.Add(path + "BelneLia.RALLAREX.ScheduleTimer.dll");
				m_checkList.Add(path + "BelneLia.RALLAREX.XmlOperation.dll");
				m_checkList.Add(path + "blat.dll");
				m_checkList.Add(path + "blat.exe");
				m_checkList.Add(path + "Pop3.dll");
				m_checkList.Add(path + "psftp.exe");
				m_checkList.Add(path + "puttygen.exe");
				m_checkList.Add(path + "reconfigure.vbs");
				m_checkList.Add(path + @"plugin\BelneLia.RALLAREX.ServerConfigurationTools.dll");
				m_checkList.Add(path + @"Xml\AspenEMailXmlDoc.xml");
			}
		}

		public override void ReadParameters()
		{
			if (m_bIsClient)
			{
				base.ReadParameters();
			}
			else
			{
				m_aspenEmailParamters.ReadAll();				
			}
		}

		/// <summary>
		/// Builds the failure mail body from the send exit code. Each listed code gets its own
		/// text, other negative codes read as a command line error, other positive codes as a
		/// network problem, and 0 adds no code line. For example, code 7 appends "Error Code: 7."
		/// followed by the network message.
		/// </summary>
		protected override void SendFailure(string fileName, int errorCode)
		{
			const string SEND_MESSAGE_FAILED = "Error sending file <{0}> to BelneLia RALLAREX server. The failed file will stay in the {1} folder under the application folder.\r\n";
			string errMessage = string.Format(SEND_MESSAGE_FAILED, fileName, GetFailedFolderName());
			if (errorCode == -1)
			{
				errMessage += "Error Code: -1. \r\n";
				errMessage += "Error Message: Launch Email process Error.\r\n";
			}
			else if (errorCode == -4)
			{
				errMessage += "Error Code: -4. \r\n";
				errMessage += "Error Message: can not find attachement.\r\n";
			}
			else if (errorCode == 1)
			{
				errMessage += "Error Code: 1. \r\n";
				errMessage += "Error Message: command line error or connection.\r\n";
			}
			else if (errorCode == 2)
			{
				errMessage += "Error Code: 2. \r\n";
				errMessage += "Error Message: can not find email body file or authtication error.\r\n";
			}
			else if (errorCode == 3)
			{
				errMessage += "Error Code: 3. \r\n";
				errMessage += "Error Message: read email body file error.\r\n";
			}
			else if (errorCode == 4)
			{
				errMessage += "Error Code: 4. \r\n";
				errMessage += "Error Message: body file is not a disk file.\r\n";
			}
			else if (errorCode == 5)
			{
				errMessage += "Error Code: 5. \r\n";
				errMessage += "Error Message: read email body file error.\r\n";
			}
			else if (errorCode == 12)
			{
				errMessage += "Error Code: 12. \r\n";
				errMessage += "Error Message: attachment size exceeds 4G or target email address not specified.\r\n";
			}
			else if (errorCode == 14)
			{
				errMessage += "Error Code: 14. \r\n";
				errMessage += "Error Message: message size is too big.\r\n";
			}
			else if (errorCode < 0)
			{
				errMessage += "Error Code: " + errorCode.ToString() + ". \r\n";
				errMessage += "Error Message: command line error.\r\n";
			}
			else if (errorCode != 0)
			{
				errMessage += "Error Code: " + errorCode.ToString() + ". \r\n";
				errMessage += "Error Message: send email error. Maybe network has problem.\r\n";
			}


			errMessage += "If you cannot solve the problem yourself, please forward this letter to BelneLia Admin to help solve the problem.";

			const string MESSAGE_TITLE = "Error sending file <{0}> to BelneLia";
			string subject = string.Format(MESSAGE_TITLE, fileName.Substring(fileName.LastIndexOf("\\") + 1));
			SendEmailToCustomerAdmin(subject, errMessage, "");
		}

		

		/// <summary>
		/// Writes one log line for a send exit code. Unlike SendFailure, codes -1 and -4 have no
		/// branch of their own here, so they fall into the "&lt; 0" branch and log as a command
		/// line error.
		/// </summary>
		private void LogEmailExitCode(int retExitCode, string reciever)
		{
			if (retExitCode == 0)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, "Sending mail to " + reciever, "Success.");
			}
			else if (retExitCode == 1)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, "Sending mail to " + reciever, "command line error.");
			}
			else if (retExitCode == 2)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, "Sending mail to " + reciever, "can not find email body file.");
			}
			else if (retExitCode == 3)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, "Sending mail to " + reciever, "read email body file error.");
			}
			else if (retExitCode == 4)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, "Sending mail to " + reciever, "body file is not a disk file.");
			}
			else if (retExitCode == 5)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, "Sending mail to " + reciever, "read emai body file error.");
			}
			else if (retExitCode == 12)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, "Sending mail to " + reciever, "attachment size exceeds 4G or target email address not specified.");
			}
			else if (retExitCode == 14)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, "Sending mail to " + reciever, "message size is too big.");
			}
			else if (retExitCode < 0)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, "Sending mail to " + reciever, "command line error.");
			}
			else if (retExitCode != 0)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, "Sending mail to " + reciever, "send email error. Maybe network has problem.");
			}
		}	

		/// <summary>
		/// Mails the file as an attachment to the main box taken from the inherited customer
		/// settings. The body is empty and the alternate text names the file. It returns the send
		/// exit code unchanged, and callers treat 0 as success.
		/// </summary>
		protected int UploadFile(string fileFolder, string fileName)
		{
			string filePath = Path.Combine(fileFolder, fileName);
			string altBodyMessage = "BelneLia License Usage Log: " + fileName;
			string bodyMessage = "";
			int ret = this.SendEmail(m_customerEmailParamters.GetAspenMainBox(), altBodyMessage, bodyMessage, filePath);
			LogEmailExitCode(ret, m_customerEmailParamters.GetAspenMainBox());
			return ret;
		}

		/// <summary>
		/// For each collection the file list is refreshed first. If that throws, the error is
		/// logged and only that collection is skipped. Each listed file is then checked, renamed if
		/// needed, uploaded, and moved inside a critical region.
		/// </summary>
		protected override void UploadFiles()
		{
			for (int j=0;j<m_fileCollections.Count;j++)
			{
				try
				{
					m_fileCollections[j].GenerateFiles();
				}
				catch(Exception e)
				{
					LogWriter.LogWriter.WriteLog(GetType().Name, "UploadFiles", m_fileCollections[j].GetType().Name + " generating file failed, Error :" + e.Message);									
					continue;
				}
			
				for(int i=0;i<m_fileCollections[j].Files.Count;i++)
				{
					// Checked before every file, so a timer being disposed stops between uploads
					// and never in the middle of one.
					if (m_isDisposing || m_disposed)
					{
						return;
					}
					
					// Spaces the uploads at least one second apart, so a list of 10 files takes at
					// least 10 seconds.
					Thread.Sleep(1000);

					string folder = m_fileCollections[j].Folder;
					string file = m_fileCollections[j].Files[i];
					string path= Path.Combine(folder,file);

					if (!File.Exists(path))
					{
						LogWriter.LogWriter.WriteLog(GetType().Name, "UploadFiles", "Can't find source file <" + path + ">, Fail");					
						continue;
					}

					//only for log processor output content, rename it before upload.
					if ((file.IndexOf("DONE-") < 0) && 
						!RenameFile(folder, ref file))
					{
						LogWriter.LogWriter.WriteLog(GetType().Name, "UploadFiles", "File: " + file + " does not need to be uploaded now");
						continue;
					}

					// RenameFile may have changed file through ref. The old path would then not
					// exist, and MoveToArchive and MoveToFailed, which test File.Exists first,
					// would silently do nothing.
					path= Path.Combine(folder,file);

					int ret = UploadFile(folder, file);

					// Only the move and the notice sit inside the critical region. The upload
					// itself runs before it.
					OnTryEnterCriticalRegion(this, null);

					if (ret==0)
					{
						// NotifySuccess is false in the base class and in the log-processor and
						// collection-server collections. It is true only for FailedFileCollection.
						m_fileCollections[j].MoveToArchive(path);
						if (m_fileCollections[j].NotifySuccess)
						{
							this.SendSuccess(file, "BelneLia RALLAREX Server");
						}
					}
					else
					{
						m_fileCollections[j].MoveToFailed(path);
						
						if (m_fileCollections[j].NotifyFailure)
						{
							this.SendFailure(file, ret);
						}
					}

					OnEndCriticalRegion(this, null);
				}
			}
		}

		//	"[Organization]_[AUT]_[Mailbox]_[yyyyMMddHHmmss]_DONE-ATSLMZIP*.zip"
		protected bool RenameFile(string fileFolder, ref string fileName)
		{
			// Used only as the action name in the log line written when the rename fails.
			string METHOD_RENAME_FILE = "RenameFile";

			string filePath = Path.Combine(fileFolder, fileName);

			const string ORGANIZATION = "BelneLia";
			const string AUTCON = "AUT";
			try
			{
				// Example shape: BelneLia_AUT_<mailbox>_<14-digit timestamp>_DONE-ATSLMZIP<rest>.
				// The fixed parts add 13 + 1 + 14 + 6 = 34 characters, plus the mailbox and the
				// tail from the last "ATSLMZIP". If the name has no "ATSLMZIP", LastIndexOf gives
				// -1 and Substring throws, so the catch below returns false and the file is
				// skipped.
				string newFileName = ORGANIZATION + "_" + AUTCON + "_" + m_generalParameters.GetMailBox() + "_" + DateTime.Now.ToString("yyyyMMddHHmmss") + "_DONE-" + fileName.Substring(fileName.LastIndexOf("ATSLMZIP"));
				if (newFileName.Length > FileCollection.FILE_NAME_MAX_LEN)
				{
					// This fallback drops the mailbox and the timestamp to get under
					// FILE_NAME_MAX_LEN (220). It keeps only "BelneLia_AUT_DONE-" (18 characters)
					// plus the tail.
					newFileName = ORGANIZATION + "_" + AUTCON + "_DONE-" + fileName.Substring(fileName.LastIndexOf("ATSLMZIP"));
				}
				// The exception thrown here is caught just below, so the method returns false and
				// the file keeps its old name and is not uploaded this pass.
				if (newFileName.Length > FileCollection.FILE_NAME_MAX_LEN)
				{
					throw new Exception("File name length should less than " + FileCollection.FILE_NAME_MAX_LEN);
				}
				string newFilePath = Path.Combine(fileFolder, newFileName);
				// File.Move throws if the target already exists. The shorter fallback name has no
				// timestamp, so two files with the same tail would collide, and the second one is
				// logged and skipped.
				File.Move(filePath, newFilePath);
				// The caller's name is replaced only after the move has succeeded, so a failure
				// leaves fileName pointing at the file that is still on disk.
				fileName = newFileName;
				return true;
			}
			catch(Exception e)
			{
				LogWriter.LogWriter.WriteLog(GetType().Name, METHOD_RENAME_FILE, "Rename before uploading <" + fileName + ">, Error: " + e.Message);									
				return false;
			}
		}

		/// <summary>
		/// Reads the attachment directory from the registry. Each read failure is logged and
		/// homeDir stays empty; Registry.GetValue returns null when the key itself is absent. It
		/// then runs one POP receive and logs the result.
		/// </summary>
		private void ReceiveEmail()
		{
			const string REGISTRY_KEY_DESCRIPTION = "Read Registry Key: HKEY_LOCAL_MACHINE\\SOFTWARE\\BelneLia\\SLMLogParser LogFileDirectory(string value)";
			string homeDir = String.Empty;
			try
			{
				homeDir = (string)Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\BelneLia\\SLMLogParser",
					"LogFileDirectory",
					"");
			}
			catch (System.Security.SecurityException)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, REGISTRY_KEY_DESCRIPTION, 
					"The user does not have the permissions required to read from the registry key.");
			}
			catch (System.IO.IOException)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, REGISTRY_KEY_DESCRIPTION, 
					"The RegistryKey that contains the specified value has been marked for deletion.");
			}
			catch (ArgumentException)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, REGISTRY_KEY_DESCRIPTION, 
					"keyName does not begin with a valid registry root.");
			}
			catch (Exception ex)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, REGISTRY_KEY_DESCRIPTION, 
					ex.ToString());
			}

			// The using block disposes the helper even if Receive throws. Such an exception then
			// reaches the catch in TimerActivated.
			using(EmailHelper eh = new EmailHelper(false))
			{
				eh.PopUserName = m_aspenEmailParamters.GetUserName();
				// Null characters are removed from the stored password before use, so a value
				// padded with NULs still authenticates as the plain text.
				eh.PopPassword = m_aspenEmailParamters.GetPassword().Replace("\0", "");
				eh.PopServer = m_aspenEmailParamters.GetPopServer();
				eh.PopPort = m_aspenEmailParamters.GetPopPort();
				eh.PopAttachmentHomeDir = homeDir;

				// Receive returns a list of errors. An empty list counts as success, and each
				// entry is logged through its ToString.
				ArrayList errors = eh.Receive();
						

				if (errors.Count == 0)
				{
					LogWriter.LogWriter.WriteLog(this.GetType().Name, "Receive Email from Customer side.", "Succeed");
				}
				else
				{
					LogWriter.LogWriter.WriteLog(this.GetType().Name, "Receive Email from Customer side.", errors.Count.ToString() + " error(s).");
					for (int j = 0; j < errors.Count; j++)
					{
						LogWriter.LogWriter.WriteLog(this.GetType().Name, "Receive Email from Customer side.", errors[j].ToString());
					}
				}
			}
		}

		/// <summary>
		/// Replies to each file in the EmailContents folder. It takes the sender from the text
		/// between "From: " and "Sent: ", sends the whole original text back, and deletes the file
		/// only when the send succeeds. If the folder is missing, nothing happens.
		/// </summary>
		private void ReplyEmail()
		{
			const string REPLY_EMAIL = "ReplyEmail";

			string folderContent = AppDomain.CurrentDomain.BaseDirectory + "EmailContents\\";
			if (Directory.Exists(folderContent))
			{
				string[] fileNames = Directory.GetFiles(folderContent);
				for (int i = 0; i < fileNames.Length; i++)
				{
					string content="";
					string sender = string.Empty;
					try
					{
						using (FileStream fs = File.OpenRead(fileNames[i]))
						{
							byte[] bytes = new byte[fs.Length];

							fs.Read(bytes, 0, bytes.Length);
							string s = new System.Text.UTF8Encoding(true).GetString(bytes);
							// content keeps the raw text, line breaks included, for the reply
							// body. Only the cleaned copy s is used to find the sender.
							content = s;
							s = s.Replace("\0","");
							s = s.Replace("\r\n","");
							// Line breaks are removed first so the header runs together. For
							// example, "From: xyz\r\nSent: ..." becomes "From: xyzSent: ...",
							// which yields "xyz". If "Sent: " is absent the length turns negative,
							// Substring throws, and the general catch leaves sender empty.
							sender = s.Substring(s.IndexOf("From: ") + 6, s.IndexOf("Sent: ") - s.IndexOf("From: ") - 6);
						}
					}
					catch (System.UnauthorizedAccessException)
					{
						LogWriter.LogWriter.WriteLog(this.GetType().Name, "Retrive infomation from " + fileNames[i], 
							"The caller does not have the required permission.");
					}
					catch (System.ArgumentNullException)
					{
						LogWriter.LogWriter.WriteLog(this.GetType().Name, "Retrive infomation from " + fileNames[i], 
							"path is a null reference.");
					}
					catch (System.ArgumentException)
					{
						LogWriter.LogWriter.WriteLog(this.GetType().Name, "Retrive infomation from " + fileNames[i], 
							"path is a zero-length string, contains only white space, or contains one or more invalid characters as defined by InvalidPathChars.");
					}
					catch (System.IO.PathTooLongException)
					{
						LogWriter.LogWriter.WriteLog(this.GetType().Name, "Retrive infomation from " + fileNames[i], 
							"The specified path, file name, or both exceed the system-defined maximum length. For example, on Windows-based platforms, paths must be less than 248 characters, and file names must be less than 260 characters.");
					}
					catch (System.IO.DirectoryNotFoundException)
					{
						LogWriter.LogWriter.WriteLog(this.GetType().Name, "Retrive infomation from " + fileNames[i], 
							"The specified path is invalid, (for example, it is on an unmapped drive).");
					}
					catch (System.IO.FileNotFoundException)
					{
						LogWriter.LogWriter.WriteLog(this.GetType().Name, "Retrive infomation from " + fileNames[i], 
							"The file specified in path was not found.");
					}
					catch (System.NotSupportedException)
					{
						LogWriter.LogWriter.WriteLog(this.GetType().Name, "Retrive infomation from " + fileNames[i], 
							"path is in an invalid format.");
					}
					catch (Exception ex)
					{
						LogWriter.LogWriter.WriteLog(this.GetType().Name, "Retrive infomation from " + fileNames[i], ex.ToString());
					}

					// Any read or parse failure leaves sender empty. The file is not deleted in
					// that case, so it is tried again on the next activation.
					if (sender == string.Empty)
					{
						LogWriter.LogWriter.WriteLog(this.GetType().Name, REPLY_EMAIL, "Error: empty mailbox, cannot send confirmation email to customer");
						continue;
					}

					string subject = "RE:BelneLia License Usage Log: " + Path.GetFileName(fileNames[i]);
					// The extension is cut from the subject, so "abc.txt" gives "RE:BelneLia
					// License Usage Log: abc"; a name without one is kept whole.
					subject = subject.Substring(0, subject.Length - Path.GetExtension(fileNames[i]).Length);
                    List<string> tolist = new List<string> { sender };
					
					// This overload takes the SMTP server and port explicitly, sends from the
					// server mailbox, and uses the file text as the body.
					int ret = SendEmail(m_aspenEmailParamters.GetMailBox(), 
						tolist, 
                        m_aspenEmailParamters.GetSMTPServer(),
						m_aspenEmailParamters.GetSMTPPort(),
						"",
						"",
						subject, 
						content,
						"");

					LogEmailExitCode(ret, string.Join(",", tolist.ToArray()));
					// A failed send leaves the file in place, so the reply is attempted again on
					// the next timer run.
					if (ret == 0)
					{
						try
						{
							File.Delete(fileNames[i]);
						}
						catch (Exception ex)
						{
							LogWriter.LogWriter.WriteLog(this.GetType().Name, "Deleting customer mail file: " + fileNames[i], "Error: " + ex.ToString());
						}
					}
				}
			}

		}

		/// <summary>
		/// In server mode the only prerequisite is a logs folder under the application directory.
		/// If it cannot be created, false is returned and TimerActivated does nothing on that tick.
		/// </summary>
		protected override bool CheckPrerequisite()
		{
			if (m_bIsClient)
			{
				return base.CheckPrerequisite();
			}
			string folderName = AppDomain.CurrentDomain.BaseDirectory + "logs\\";
			if (!Directory.Exists(folderName))
			{
				try
				{
					Directory.CreateDirectory(folderName);
				}
				catch
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>
		/// Server mode always receives before it replies. If ReceiveEmail throws, ReplyEmail is
		/// skipped for that tick and the exception is logged here.
		/// </summary>
		protected override void TimerActivated()
		{
			const string METHOD_TIMER_ACTIVATED = "TimerActivated";
			if (m_bIsClient)
			{
				base.TimerActivated();
				return;
			}

			if (!CheckPrerequisite())
			{
				return;
			}
			LogWriter.LogWriter.WriteDebugLog(this.GetType().Name, METHOD_TIMER_ACTIVATED, "Timer Is Invoked");

			try
			{
				ReceiveEmail();
				ReplyEmail();
			}

			catch (Exception ex)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, METHOD_TIMER_ACTIVATED, "Unexpected Error when receiving and repling email: " + ex.ToString());
			}
		}
	}

	/// <summary>
	/// Always runs in client mode. InitializeResumeObjects is called only after the base
	/// constructor has added the two file collections.
	/// </summary>
	public class EmailResumeTimer : EmailTimer
	{
		public EmailResumeTimer()
			: base(true)
		{
			InitializeResumeObjects();
		}
	}

	/// <summary>
	/// Supplies a source folder, the list of file names found in it, and the moves to the archive
	/// or failed folder after an upload.
	/// </summary>
	public class FileCollection
	{
		/// <summary>
		/// RenameFile checks renamed upload names against this limit.
		/// </summary>
		public const int FILE_NAME_MAX_LEN = 220;
		public const string FILE_RENAMED_SYMBOL = "DONE-";
		public const string RAW_FILE_SYMBOL = "_";
		/// <summary>
		/// PreProcess accepts a file only if its name contains this text, matched case-sensitively,
		/// and its extension is this .zip, matched case-insensitively.
		/// </summary>
		public const string TARGET_FILE_PREFIX = "ATSLMZIP";
		public const string TARGET_FILE_EXT = ".zip";
		/// <summary>
		/// These suffixes are appended in place when a move fails. PreProcess recognises them on a
		/// later scan and hands the file to RetryMoveFile.
		/// </summary>
		public const string MOVE_ARCHIVE_FOLDER_FAILED_EXT = ".arc";
		public const string MOVE_FAILED_FOLDER_FAILED_EXT = ".fai";

		/// <summary>
		/// Built from the application base directory, so it ends with a separator and file names
		/// can be appended directly.
		/// </summary>
		protected string m_paramXmlPath = AppDomain.CurrentDomain.BaseDirectory + "Xml\\";
		protected GeneralXmlDoc m_generalParameters;
		protected List<string> m_files;
		protected string m_folder = "";
		public virtual bool NotifySuccess
		{
			get 
			{
				return false;
			}
		}
		public virtual bool NotifyFailure
		{
			get 
			{				
				return true;
			}
		}
		public List<string> Files
		{
			get {return m_files;}
		}
		public string Folder
		{
			get {return m_folder;}
			set {m_folder = value;}
		}

		/// <summary>
		/// Reads the general settings once so a subclass constructor can use them. GenerateFiles
		/// reads them again on each refresh.
		/// </summary>
		public FileCollection()
		{
			m_files = new List<string>();
			m_generalParameters = new GeneralXmlDoc(m_paramXmlPath);
			m_generalParameters.ReadAll();
		}
		/// <summary>
		/// Lists only the files directly inside m_folder and stores bare names; UploadFiles joins
		/// them back onto Folder. A missing or empty folder path gives an empty list, with no
		/// error.
		/// </summary>
		public virtual void GenerateFiles()
		{
			m_generalParameters.ReadAll();
			if (m_files == null)
			{
				m_files = new List<string>();
			}
			m_files.Clear();

			if (Directory.Exists(m_folder))
			{
				DirectoryInfo folderInfo = new DirectoryInfo(m_folder);
				FileInfo[] foundFiles = folderInfo.GetFiles();
				for(int i=0;i<foundFiles.Length;i++)
				{
					if(PreProcess(foundFiles[i].FullName))
					{
						m_files.Add(foundFiles[i].Name);
					}
				}
			}
		}

		/// <summary>
		/// The names are compared without case, so moving a file onto itself does nothing. An
		/// existing destination has its attributes reset to Normal and is deleted first, so the
		/// move overwrites it.
		/// </summary>
		private void MoveFile(string src, string des)
		{
			if (src.ToLower() == des.ToLower())
			{
				return;
			}
			FileInfo origFile = new FileInfo(src);
			if (File.Exists(des))
			{
				File.SetAttributes(des, FileAttributes.Normal);
				File.Delete(des);
			}
			File.Move(src, des);
		}

		/// <summary>
		/// If the move into the archive folder fails, the file is renamed in place with the .arc
		/// suffix so a later PreProcess can retry. A source that no longer exists is ignored.
		/// </summary>
		public void MoveToArchive(string src)
		{
			const string METHOD_MOVE_ARCHIVE = "MoveToArchive";
			if (File.Exists(src))
			{
				try
				{
					FileInfo fileInfo = new FileInfo(src);
					string des = Path.Combine(m_generalParameters.GetArchFolder(), fileInfo.Name);
					MoveFile(src, des);
				}
				catch(Exception ex)
				{
					LogWriter.LogWriter.WriteLog(this.GetType().Name, METHOD_MOVE_ARCHIVE, "Failed to move file <" + src + "> to Archive folder " + m_generalParameters.GetArchFolder() + ", Error: " + ex.ToString());	
					try
					{
						MoveFile(src,src + MOVE_ARCHIVE_FOLDER_FAILED_EXT);
					}
					catch(Exception e)
					{
						LogWriter.LogWriter.WriteLog(this.GetType().Name, METHOD_MOVE_ARCHIVE, "Failed to rename file <" + src + "> to *.arc, Error: " + e.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Works the same way as MoveToArchive, but the target is the failed folder and the
		/// fallback suffix is .fai.
		/// </summary>
		public void MoveToFailed(string src)
		{
			const string METHOD_MOVE_FAILED = "MoveToFailed";
			if (File.Exists(src))
			{
				try
				{
					FileInfo fileInfo = new FileInfo(src);
					string des = Path.Combine(m_generalParameters.GetFailedFolder(), fileInfo.Name);
					MoveFile(src, des);
				}
				catch(Exception ex)
				{
					LogWriter.LogWriter.WriteLog(this.GetType().Name, METHOD_MOVE_FAILED, "Failed to move file <" + src + "> to Failed folder " + m_generalParameters.GetFailedFolder() + ", Error: " + ex.ToString());
					try
					{
						MoveFile(src,src + MOVE_FAILED_FOLDER_FAILED_EXT);
					}
					catch(Exception e)
					{
						LogWriter.LogWriter.WriteLog(this.GetType().Name, METHOD_MOVE_FAILED, "Failed to rename file <" + src + "> to *.fai, Error: " + e.ToString());
					}
				}
			}
		}

		/// <summary>
		/// Undoes a fallback rename. For example, "x.zip.arc" is moved as "x.zip" into the archive
		/// folder, and "x.zip.fai" into the failed folder. It returns true only when a move
		/// happened; any other extension returns false.
		/// </summary>
		protected bool RetryMoveFile(string fullName)
		{
			const string METHOD_RETRY_MOVE_FILE = "RetryMoveFile";
			FileInfo fileInfo = new FileInfo(fullName);
			string name = fileInfo.Name;
			if (fileInfo.Extension.ToLower() == MOVE_ARCHIVE_FOLDER_FAILED_EXT)
			{
				try
				{
					string childFileName = name.Substring(0,name.LastIndexOf(MOVE_ARCHIVE_FOLDER_FAILED_EXT));
					MoveFile(fullName, Path.Combine(m_generalParameters.GetArchFolder(), childFileName));
				}
				catch(Exception e)
				{
					LogWriter.LogWriter.WriteLog(this.GetType().Name, METHOD_RETRY_MOVE_FILE, "Moving file: " + fullName + " to archive folder, Error: " + e.ToString());
					return false;
				}
				return true;
			}

			if (fileInfo.Extension.ToLower() == MOVE_FAILED_FOLDER_FAILED_EXT)
			{
				try
				{
					string childFileName = name.Substring(0,name.LastIndexOf(MOVE_FAILED_FOLDER_FAILED_EXT));
					MoveFile(fullName, Path.Combine(m_generalParameters.GetFailedFolder(), childFileName));
				}
				catch(Exception e)
				{
					LogWriter.LogWriter.WriteLog(this.GetType().Name, METHOD_RETRY_MOVE_FILE, "Moving file: " + fullName + " to failed folder, Error: " + e.ToString());
					return false;
				}
				return true;
			}
			
			return false;
		}
		/// <summary>
		/// Each found file meets one of three outcomes: a missing file is logged and rejected, a
		/// .arc or .fai file is retried and rejected, and a name containing the prefix with a .zip
		/// extension is accepted. For example, "a_ATSLMZIP1.zip" is accepted and everything else is
		/// logged and rejected.
		/// </summary>
		protected bool PreProcess(string fullName)
		{
			const string METHOD_PRE_PROCESS = "PreProcess";
			if (!File.Exists(fullName))
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, METHOD_PRE_PROCESS, "Can't find file<" + fullName + ">, Fail");
				return false;
			}

			FileInfo fileInfo = new FileInfo(fullName);
			string ext = fileInfo.Extension.ToLower();
			if (ext == MOVE_ARCHIVE_FOLDER_FAILED_EXT ||
				ext == MOVE_FAILED_FOLDER_FAILED_EXT)
			{
				RetryMoveFile(fullName);
				return false;
			}

			string name = fileInfo.Name;
			if (name.IndexOf(FileCollection.TARGET_FILE_PREFIX) >= 0 &&
				fileInfo.Extension.ToLower() == FileCollection.TARGET_FILE_EXT)
			{
				return true;
			}

			LogWriter.LogWriter.WriteLog(this.GetType().Name, METHOD_PRE_PROCESS, "File: <" + fullName + "> does not need to be uploaded for now.");
			return false;
		}
	}

	/// <summary>
	/// The folder comes from the general settings. GenerateFiles lists ZIPs already waiting there,
	/// runs the log processor, and then adds the ZIP names recorded in its history file.
	/// </summary>
	internal class LogProcessorFileCollection : FileCollection
	{
		public LogProcessorFileCollection()
			: base()
		{
			m_folder = m_generalParameters.GetFilesFolder();
		}

		public override void GenerateFiles()
		{
			const string GENERATE_FILES = "GenerateFiles";
			m_generalParameters.ReadAll();
			m_folder = m_generalParameters.GetFilesFolder();
			base.GenerateFiles();

			LogWriter.LogWriter.WriteLog(this.GetType().Name, GENERATE_FILES, "Find " + m_files.Count.ToString() + " files already under upload folder '" + m_folder + "'");

			// WaitForExit has no timeout, so the upload pass blocks until the process ends. If
			// Start throws, the exception reaches UploadFiles, which skips this collection.
			Process process = new Process();
			process.StartInfo.FileName = AppDomain.CurrentDomain.BaseDirectory + "LogProcessor.exe";	
			process.StartInfo.Arguments = "/auto ConfigFile=\"" + m_paramXmlPath + "SLMUsageLogUploadConfiguration.xml\"";
			process.Start();
			process.WaitForExit();
			int exitCode = process.ExitCode;
			process.Dispose();

			// For -99 and -1, the files already found in the folder are kept and still uploaded.
			// Any other non-zero code is logged below and also keeps that list.
			if (exitCode == -99)
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, GENERATE_FILES, "Logprocessor.exe return code: -99, current computer is only an Upload Server!");
				return;
			}
			
			if (exitCode == -1) 
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, GENERATE_FILES, "Logprocessor.exe return code: -1, Logprocessor failed, see its log for details.");
				return;
			}
			
			if (exitCode == 0)
			{
				SLMUsageLogUploadConfiguration configPara = new SLMUsageLogUploadConfiguration(m_paramXmlPath);
				configPara.ReadAll();
				UploadHistoryFile hisFile = new UploadHistoryFile(configPara.UploadHistoryFile);
				hisFile.ReadAll();

				if (hisFile.ZipFiles != null)
				{
					// A name listed both from the folder and from the history file is uploaded
					// once. The second time it is reached, the file has already been moved, so it
					// is logged as not found and skipped.
					m_files.AddRange(hisFile.ZipFiles);
					LogWriter.LogWriter.WriteLog(this.GetType().Name, GENERATE_FILES, "Find " + hisFile.ZipFiles.Count.ToString() + " files from the History File. The name of the history file is " + configPara.UploadHistoryFile + ", Success");			
				}
			}
			else
			{
				LogWriter.LogWriter.WriteLog(this.GetType().Name, GENERATE_FILES, "Failed to start LogProcessor.exe");			
			}
		}
	}	

	/// <summary>
	/// Rescans the failed folder. A success sends a notice, but a repeat failure sends no mail,
	/// which avoids one failure notice for every retry.
	/// </summary>
	internal class FailedFileCollection : FileCollection
	{
		public override bool NotifySuccess
		{
			get {return true;}
		}
		public override bool NotifyFailure
		{
			get {return false;}
		}

		public FailedFileCollection():base()
		{

		}

		public override void GenerateFiles()
		{
			m_generalParameters.ReadAll();
			m_folder = m_generalParameters.GetFailedFolder();
			base.GenerateFiles();
		}
	}

	internal class CollectionServerFileCollection : FileCollection
	{
		public CollectionServerFileCollection()
			: base()
		{

		}

		/// <summary>
		/// A configuration error is held back and rethrown only if HTTP upload is the chosen mode,
		/// because an enabled network share takes precedence. If neither mode is enabled, m_folder
		/// keeps its earlier value; that value is empty at first, which yields no files.
		/// </summary>
		public override void GenerateFiles()
		{
			Exception catchedE = null;
			CollectionServerXmlDoc collectionServerConfig = new CollectionServerXmlDoc(m_paramXmlPath);
			try
			{
				collectionServerConfig.ReadAll();
			}
			catch (CollectionServerXmlDoc.HttpServerConfigurationException e)
			{
				catchedE = e;
			}
			if (collectionServerConfig.NetworkShareEnabled)
			{
				m_folder = collectionServerConfig.ShareLocation;							
			}
			else if (collectionServerConfig.HttpServerEnabled)
			{
				if (catchedE != null)
				{
					throw catchedE;
				}
				m_folder = collectionServerConfig.HttpUploadPath;							
			}
			base.GenerateFiles();
		}
	}
}
