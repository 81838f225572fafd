namespace IPADcommunicator
{
	/// <summary>
	/// The program's main form; holds the customer code that Common reads
	/// </summary>
	public class MainForm
	{
		public static string CustomerCode = "";
	}
}
