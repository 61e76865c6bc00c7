using System;

namespace Belmetra.Client.Log
{
	/// <summary>
	/// Where a log line comes from: a backend process or the client's own console.
	/// </summary>
	public enum LogEventType
	{
		Index,
		Preview,
		Process,
		Client
	}

	public enum LogLevel
	{
		Info,
		Error
	}

	public class LogEvent : EventArgs
	{
		public LogEventType Type { get; }
		public LogLevel Level { get; }
		public string Message { get; }
		public DateTime Time { get; } = DateTime.Now;

		public LogEvent(LogEventType type, LogLevel level, string message)
		{
			Type = type;
			Level = level;
			Message = message;
		}
	}
}
