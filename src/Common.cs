/*
 * Static helpers for the rest of the program: they write plain-text and DES-encrypted files into
 * one folder under local application data, build a version string, a SHA-1 hex digest and a Unix
 * timestamp. LogPaymentProcess buffers lines in the shared static datalog for the current
 * m_InvoiceNr. EncryptFile writes them to "<invoice>.enc" and clears the buffer when the invoice
 * changes or payment completes. MyPolicy decides certificate acceptance.
 */
using System;
using System.IO;
using System.Data;
using System.Text;
using System.Collections;
using System.Reflection;
using System.Security.Cryptography;


namespace IPADcommunicator
{
	/// <summary>
	/// Certificate policy that accepts only certificates without problems
	/// </summary>
	public class MyPolicy : System.Net.ICertificatePolicy 
	{
		/// <summary>
		/// Returns true only when certificateProblem is zero, so any nonzero problem code rejects
		/// the certificate.
		/// </summary>
		public bool CheckValidationResult(System.Net.ServicePoint srvPoint, 
			System.Security.Cryptography.X509Certificates.X509Certificate certificate,
			System.Net.WebRequest request, int certificateProblem) 
		{
			return certificateProblem == 0; 
		}
	}
}

namespace DraviVel
{
	/// <summary>
	/// Summary description for Common.
	/// </summary>
	public class Common
	{
		/// <summary>
		/// Invoice number whose lines are buffered in datalog; used as the .enc file name when they
		/// are flushed.
		/// </summary>
		private static string m_InvoiceNr = "";
		/// <summary>
		/// Shared buffer created on the first LogPaymentProcess call and emptied by EncryptFile
		/// after each flush.
		/// </summary>
		private static ArrayList datalog;

		public Common()
		{
		}

		/// <summary>
		/// Create the application folder that the file methods write into
		/// </summary>
		static Common()
		{
			// CreateDirectory does nothing if the folder exists; it runs before any static member
			// is used, so the append and create calls below have a parent folder.
			Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\{8f761a64-bfcd-4ece-bdea-0b0ba5322a03}\\");
		}

		/// <summary>
		/// Return incemental version
		/// </summary>
		/// <returns></returns>
		public static string GetVersionNumber()
		{
			return Assembly.GetExecutingAssembly().GetName().Version.Major
				+ "." +
				Assembly.GetExecutingAssembly().GetName().Version.Minor
				+ "." +
				Assembly.GetExecutingAssembly().GetName().Version.Build
				+ "." +
				Assembly.GetExecutingAssembly().GetName().Version.Revision;
		}
		
		/// <summary>
		/// Delete file in application folder
		/// </summary>
		/// <param name="fileName"></param>
		public static void DeleteFile (string fileName)
		{
			string fname = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+ "\\{8f761a64-bfcd-4ece-bdea-0b0ba5322a03}\\" + fileName;
			if (File.Exists(fname))
				File.Delete(fname);
		}

		/// <summary>
		/// Write error log
		/// </summary>
		/// <param name="LogText"></param>
		/// <param name="WriteDateTime"></param>
		public static void WriteToErrorLogFile(string LogText, bool WriteDateTime)
		{
			// Errors are only written when MainForm.CustomerCode has at least one character;
			// otherwise the text is dropped.
			if (IPADcommunicator.MainForm.CustomerCode.Length > 0)
			{
				WriteToFile("errorLog.txt", LogText, WriteDateTime, true);
			}
		}

		/// <summary>
		/// Write to log file
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="logText"></param>
		public static void WriteToFile(string filename, string logText)
		{
			WriteToFile(filename, logText, true, true);
		}

		/// <summary>
		/// Write to log file
		/// </summary>
		/// <param name="filename"></param>
		/// <param name="logText"></param>
		/// <param name="AddDate"></param>
		public static void WriteToFile(string filename, string logText, bool AddDate, bool AddLine)
		{
			// Any I/O failure is swallowed, so logging never throws to the caller.
			try
			{
				// FileMode.Append creates a missing file and writes at its end, so each call adds
				// to earlier content.
				using (FileStream fs = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData) + "\\{8f761a64-bfcd-4ece-bdea-0b0ba5322a03}\\" + filename, FileMode.Append, FileAccess.Write)) 
				{
					using (StreamWriter sw = new StreamWriter(fs)) 
					{
						// With AddLine, an optional timestamp line, the text and a blank separator
						// are written; without it the text is written raw and AddDate is ignored.
						if (AddLine)
						{
							if (AddDate)
								sw.WriteLine(DateTime.Now);

							sw.WriteLine(logText);
							sw.WriteLine();
						}
						else
							sw.Write(logText);
					}
				}
			}
			catch
			{
			}
		}

		public static void LogPaymentProcess(string logText, string invoiceNr)
		{
			LogPaymentProcess(logText,invoiceNr, false);
		}

		/// <summary>
		/// Example: calls for invoices A, A, B buffer two lines for A, then the B call writes them
		/// to A.enc and starts buffering B.
		/// </summary>
		public static void LogPaymentProcess(string logText, string invoiceNr, bool PaymentDone)
		{
			if(datalog==null)
			{
				datalog = new ArrayList();
			}
			if(PaymentDone)
			{
				// On completion logText and invoiceNr are ignored; the current buffer is flushed
				// under m_InvoiceNr.
				EncryptFile(m_InvoiceNr, datalog);
				m_InvoiceNr = "";
			}
			else
			{
				if(m_InvoiceNr!=invoiceNr)
				{
					// Skipping an empty buffer avoids writing an empty file when switching from no
					// buffered lines.
					if(datalog.Count > 0)
						EncryptFile(m_InvoiceNr, datalog);
					m_InvoiceNr = invoiceNr;
				}
				datalog.Add(logText);
			}
		}

		public static void WriteToEncFile(string filename, string data)
		{
			ArrayList arl = new ArrayList();
			arl.Add(data);
			EncryptFile(filename,arl);
		}	

		public static void EncryptFile(string fileName, ArrayList data)
		{
			// FileMode.Create overwrites an existing file, so a repeated invoice number replaces
			// its earlier log.
			FileStream fsEncrypted = new FileStream(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+ "\\{8f761a64-bfcd-4ece-bdea-0b0ba5322a03}\\" + fileName + ".enc", FileMode.Create,FileAccess.Write);
			DESCryptoServiceProvider DES = new DESCryptoServiceProvider();
			DES.Key=System.Text.Encoding.ASCII.GetBytes("ChangeMe");
			DES.IV=System.Text.Encoding.ASCII.GetBytes("ChangeIV");
			//Create DES encrypt the file
			ICryptoTransform desencrypt = DES.CreateEncryptor();
			CryptoStream cryptDESstream = new CryptoStream(fsEncrypted, desencrypt, CryptoStreamMode.Write);
			StreamWriter sw = new StreamWriter( cryptDESstream );
			try
			{
				for(int i = 0; i < data.Count; i++)
				{
					sw.WriteLine(data[i]);
				}
			}
			catch {}

			// Clearing here empties the shared datalog after a flush.
			try{data.Clear();}
			catch{}
			// Closing the writer first pushes buffered text into the crypto stream, whose close
			// writes the final padded block before the file closes.
			try{sw.Close();}
			catch{}
			try{cryptDESstream.Close();}
			catch{}
			try{fsEncrypted.Close();}
			catch{}
		}

		public static string CalculateSHA1(string text, Encoding enc)
		{
			byte[] buffer = enc.GetBytes(text);
			SHA1CryptoServiceProvider cryptoTransformSHA1 = new SHA1CryptoServiceProvider();
			// The 20-byte hash becomes "AB-CD-…"; removing dashes and lowercasing gives 40 hex
			// characters.
			string hash = BitConverter.ToString(cryptoTransformSHA1.ComputeHash(buffer)).Replace("-", "");

			return hash.ToLower();
		}

		public static String GetUnixTimestamp (bool WithMilliseconds)
		{
			TimeSpan t = DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0);
			String retstr;
			
			// Whole seconds since the epoch; the long cast keeps the multiplication in 64 bits.
			// Example: 1 day 2h 3m 4s gives 86400+7200+180+4 = 93784.
			long secondsSinceEpoch = (long)t.Days * 3600*24+t.Hours*3600 + t.Minutes * 60 + t.Seconds;
			retstr = secondsSinceEpoch.ToString();
			if(WithMilliseconds)
			{
				// Milliseconds are zero-padded to three digits and appended, e.g. 93784 and 5 ms
				// give "93784005".
				retstr = retstr + t.Milliseconds.ToString("000");
			}

			return retstr;
		}	
	}
}
