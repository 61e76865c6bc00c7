using System.Collections.Generic;

namespace Belmetra.Client.Log
{
	/// <summary>
	/// Keeps the log events of the client and of the index service's processes.
	/// </summary>
	public class LogModel
	{
		private readonly List<LogEvent> events = new List<LogEvent>();

		public IndexService IndexService { get; set; }

		public void LogEvent(object sender, LogEvent e)
		{
			lock (events)
			{
				events.Add(e);
			}
		}

		public List<LogEvent> Events()
		{
			lock (events)
			{
				return new List<LogEvent>(events);
			}
		}
	}
}
