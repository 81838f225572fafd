/*
 * Logs an example payment from the command line, where the first argument is the customer code,
 * the second the invoice number, and each later one a log line for that invoice.
 */
using System;
using System.Net;
using System.Text;
using DraviVel;

namespace IPADcommunicator
{
	/// <summary>
	/// Example of use: Program CUSTOMERCODE INVOICENR LOGLINE...
	/// </summary>
	class Program
	{
		static void Main(string[] args)
		{
			ServicePointManager.CertificatePolicy = new MyPolicy();
			MainForm.CustomerCode = args[0];
			for (int i = 2; i < args.Length; i++)
			{
				Common.LogPaymentProcess(args[i], args[1]);
			}
			// Empty text with true closes the invoice's log.
			Common.LogPaymentProcess("", args[1], true);
			Common.WriteToErrorLogFile("Example payment logged for invoice " + args[1], true);

			Console.WriteLine("Version: " + Common.GetVersionNumber());
			Console.WriteLine("SHA-1 of invoice: " + Common.CalculateSHA1(args[1], Encoding.UTF8));
			Console.WriteLine("Timestamp: " + Common.GetUnixTimestamp(true));
		}
	}
}
