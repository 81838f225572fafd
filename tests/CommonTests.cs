/*
 * Tests Common's file, log, hash and time helpers and MyPolicy's certificate check. AppFile builds
 * the paths Common writes to, and ReadEncFile decrypts the payment logs. MainForm.CustomerCode is
 * static and read by Common, so a test that sets it resets it to empty. Tests that create files
 * delete them at their end.
 */
using System;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using DraviVel;
using Xunit;

namespace IPADcommunicator.Tests
{
	/// <summary>
	/// Tests of Common and MyPolicy, in one class because Common holds static state
	/// </summary>
	public class CommonTests
	{
		/// <summary>
		/// Common writes its files into this fixed folder under the user's local application data,
		/// so the tests look for them here.
		/// </summary>
		private static string AppFile(string fileName)
		{
			return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "{8f761a64-bfcd-4ece-bdea-0b0ba5322a03}", fileName);
		}

		/// <summary>
		/// Read back the lines of an .enc file as EncryptFile writes it
		/// </summary>
		private static string[] ReadEncFile(string fileName)
		{
			DESCryptoServiceProvider des = new DESCryptoServiceProvider();
			// Decrypts with the key and IV the .enc files are written with, and each string gives
			// the eight bytes DES takes.
			ICryptoTransform desdecrypt = des.CreateDecryptor(Encoding.ASCII.GetBytes("ChangeMe"), Encoding.ASCII.GetBytes("ChangeIV"));
			using (StreamReader sr = new StreamReader(new CryptoStream(File.OpenRead(AppFile(fileName + ".enc")), desdecrypt, CryptoStreamMode.Read)))
			{
				// RemoveEmptyEntries drops the empty piece after the last line break, so one entry
				// reads back as one line.
				return sr.ReadToEnd().Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
			}
		}

		[Fact]
		public void GetVersionNumberGivesTheLibraryVersion()
		{
			string version = Common.GetVersionNumber();

			Assert.Equal(typeof(Common).Assembly.GetName().Version.ToString(), version);
			Assert.Equal(4, version.Split('.').Length);
		}

		[Fact]
		public void WriteToFileAppendsDatedEntriesOrRawText()
		{
			Common.WriteToFile("dated.txt", "first");
			Common.WriteToFile("dated.txt", "second");
			Common.WriteToFile("raw.txt", "raw text", false, false);

			string[] lines = File.ReadAllLines(AppFile("dated.txt"));
			// A dated entry takes three lines (date, text and a blank line), so two entries give
			// six, while the raw write adds neither date nor line break.
			Assert.Equal(6, lines.Length);
			DateTime.Parse(lines[0]);
			DateTime.Parse(lines[3]);
			Assert.Equal(new string[] { "first", "", "second", "" }, new string[] { lines[1], lines[2], lines[4], lines[5] });
			Assert.Equal("raw text", File.ReadAllText(AppFile("raw.txt")));
			Common.DeleteFile("dated.txt");
			Common.DeleteFile("raw.txt");
		}

		[Fact]
		public void WriteToErrorLogFileWritesOnlyWithACustomerCode()
		{
			// With an empty customer code the error log is not written at all.
			MainForm.CustomerCode = "";
			Common.WriteToErrorLogFile("lost", true);
			Assert.False(File.Exists(AppFile("errorLog.txt")));

			MainForm.CustomerCode = "C100";
			Common.WriteToErrorLogFile("dated error", true);
			Common.WriteToErrorLogFile("undated error", false);

			string[] lines = File.ReadAllLines(AppFile("errorLog.txt"));
			// The dated entry gives three lines and the undated one gives two (text and blank), so
			// there are five in all.
			Assert.Equal(5, lines.Length);
			DateTime.Parse(lines[0]);
			Assert.Equal(new string[] { "dated error", "", "undated error", "" }, new string[] { lines[1], lines[2], lines[3], lines[4] });
			Common.DeleteFile("errorLog.txt");
			MainForm.CustomerCode = "";
		}

		[Fact]
		public void DeleteFileRemovesTheFileAndIgnoresAMissingOne()
		{
			Common.WriteToFile("delete.txt", "text");
			Assert.True(File.Exists(AppFile("delete.txt")));

			Common.DeleteFile("delete.txt");
			// Deleting a file that no longer exists must not throw.
			Common.DeleteFile("delete.txt");

			Assert.False(File.Exists(AppFile("delete.txt")));
		}

		[Fact]
		public void LogPaymentProcessWritesEachInvoiceItsOwnLines()
		{
			Common.LogPaymentProcess("card read", "INV1");
			Common.LogPaymentProcess("payment accepted", "INV1");
			// Empty text with true closes the invoice's log, and only after this are its lines
			// read back.
			Common.LogPaymentProcess("", "INV1", true);
			Common.LogPaymentProcess("cash paid", "INV2");
			Common.LogPaymentProcess("", "INV2", true);

			Assert.Equal(new string[] { "card read", "payment accepted" }, ReadEncFile("INV1"));
			Assert.Equal(new string[] { "cash paid" }, ReadEncFile("INV2"));
			Common.DeleteFile("INV1.enc");
			Common.DeleteFile("INV2.enc");
		}

		[Fact]
		public void WriteToEncFileReadsBackToTheText()
		{
			Common.WriteToEncFile("secret", "hidden text");

			Assert.Equal(new string[] { "hidden text" }, ReadEncFile("secret"));
			Common.DeleteFile("secret.enc");
		}

		[Fact]
		public void CalculateSHA1HashesTheTextInTheGivenEncoding()
		{
			Assert.Equal("a9993e364706816aba3e25717850c26c9cd0d89d", Common.CalculateSHA1("abc", Encoding.UTF8));
			// ü is two bytes in UTF-8 but one 16-bit unit in UTF-16, so the hashed bytes and the
			// hashes differ.
			Assert.NotEqual(Common.CalculateSHA1("Zürich", Encoding.UTF8), Common.CalculateSHA1("Zürich", Encoding.Unicode));
		}

		[Fact]
		public void GetUnixTimestampGivesTheTimeSince1970()
		{
			string zone = Environment.GetEnvironmentVariable("TZ");
			Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
			// A zone far from UTC makes a local-time result stand out, and ClearCachedData makes
			// the new TZ take effect.
			TimeZoneInfo.ClearCachedData();
			DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0);
			long before = (long)(DateTime.UtcNow - epoch).TotalSeconds;
			long seconds = long.Parse(Common.GetUnixTimestamp(false));
			Assert.InRange(seconds, before, (long)(DateTime.UtcNow - epoch).TotalSeconds);

			// Repeating for over a second makes the millisecond calls cross at least one
			// whole-second change.
			DateTime end = DateTime.UtcNow.AddSeconds(1.1);
			while (DateTime.UtcNow < end)
			{
				before = (long)(DateTime.UtcNow - epoch).TotalMilliseconds;
				long milliseconds = long.Parse(Common.GetUnixTimestamp(true));
				Assert.InRange(milliseconds, before, (long)(DateTime.UtcNow - epoch).TotalMilliseconds);
			}
			Environment.SetEnvironmentVariable("TZ", zone);
			TimeZoneInfo.ClearCachedData();
		}

		[Fact]
		public void MyPolicyAcceptsOnlyCertificatesWithoutProblems()
		{
			ServicePointManager.CertificatePolicy = new MyPolicy();

			// Null service point, certificate and request leave the problem code to decide: zero
			// is accepted and a nonzero code is rejected.
			Assert.True(ServicePointManager.CertificatePolicy.CheckValidationResult(null, null, null, 0));
			Assert.False(ServicePointManager.CertificatePolicy.CheckValidationResult(null, null, null, -2146762495));
		}
	}
}
