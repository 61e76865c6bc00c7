using System;
using System.IO;
using System.Text;

namespace Belmetra.Client.Log
{
	/// <summary>
	/// Writes through to the given stream and raises LogEventHandler once for each line written.
	/// </summary>
	public class ConsoleCapture : TextWriter
	{
		public event EventHandler<LogEvent> LogEventHandler;
		private readonly StreamWriter output;
		private readonly LogLevel level;
		private readonly StringBuilder line = new StringBuilder();

		public ConsoleCapture(Stream stream, LogLevel level)
		{
			this.output = new StreamWriter(stream, new UTF8Encoding(false));
			this.level = level;
		}

		public override Encoding Encoding => output.Encoding;

		/// <summary>
		/// Only '\n' ends a line. The stream gets every char as written, while the event text drops
		/// a trailing '\r', so CRLF and LF lines give the same message.
		/// </summary>
		public override void Write(char value)
		{
			output.Write(value);
			if (value == '\n')
			{
				// The flush comes before the event so the line's bytes are already in the stream
				// when listeners see it.
				output.Flush();
				LogEventHandler?.Invoke(this, new LogEvent(LogEventType.Client, level, line.ToString().TrimEnd('\r')));
				line.Clear();
			}
			else
			{
				line.Append(value);
			}
		}
	}
}
