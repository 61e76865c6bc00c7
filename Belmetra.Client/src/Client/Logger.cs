using System;

namespace Belmetra.Client
{
	/// <summary>
	/// Writes timestamped lines to the console; App captures the console into LogModel.
	/// </summary>
	public static class Logger
	{
		public static void Info(string msg)
		{
			Console.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} INFO  {msg}");
		}

		public static void Error(string msg)
		{
			Console.Error.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} ERROR {msg}");
		}

		public static void Error(string msg, Exception ex)
		{
			Error(msg + ": " + ex);
		}
	}
}
