using System;
using System.Diagnostics;
using System.IO;
using Belmetra.Client.Log;

namespace Belmetra.Client
{
	/// <summary>
	/// Runs the backend program (belmetra.exe beside the client) with one of its commands and the
	/// service ports; each line it prints becomes a LogEvent of its type.
	/// </summary>
	public class ProcessControl
	{
		public event EventHandler<LogEvent> LogEventHandler;
		private readonly string command;
		private readonly IndexServiceApi api;
		private readonly int port;
		private readonly int previewPort;
		private readonly int processPort;
		private readonly bool showWindow;
		private readonly bool waitForIndex;
		private readonly LogEventType type;
		private Process process;

		public static string BackendPath => Path.Combine(AppContext.BaseDirectory, "belmetra.exe");

		/// <summary>
		/// With waitForIndex the process starts only once the index API answers.
		/// </summary>
		public ProcessControl(string command, IndexServiceApi api, int port, int previewPort, int processPort, bool showWindow, bool waitForIndex, LogEventType type)
		{
			this.command = command;
			this.api = api;
			this.port = port;
			this.previewPort = previewPort;
			this.processPort = processPort;
			this.showWindow = showWindow;
			this.waitForIndex = waitForIndex;
			this.type = type;
		}

		public void Start()
		{
			// With waitForIndex, Launch runs as a continuation of api.Ready however that task
			// ends, since no continuation option is given. api may be null only when waitForIndex
			// is false.
			if (waitForIndex)
				api.Ready.ContinueWith(_ => Launch());
			else
				Launch();
		}

		private void Launch()
		{
			lock (this)
			{
				// A running process is kept, so a repeated Start doesn't spawn a second backend.
				// An exited one is disposed and replaced.
				if (process != null && !process.HasExited)
					return;
				process?.Dispose();
				var info = new ProcessStartInfo(BackendPath)
				{
					UseShellExecute = false,
					CreateNoWindow = !showWindow,
					RedirectStandardOutput = true,
					RedirectStandardError = true
				};
				// ArgumentList passes each entry as one argument in this order: the command first,
				// then each port as its own "--name=value", e.g. "--port=0".
				info.ArgumentList.Add(command);
				info.ArgumentList.Add("--port=" + port);
				info.ArgumentList.Add("--preview-port=" + previewPort);
				info.ArgumentList.Add("--process-port=" + processPort);
				process = new Process { StartInfo = info };
				process.OutputDataReceived += (s, e) => Log(LogLevel.Info, e.Data);
				process.ErrorDataReceived += (s, e) => Log(LogLevel.Error, e.Data);
				try
				{
					process.Start();
					process.BeginOutputReadLine();
					process.BeginErrorReadLine();
				}
				catch (Exception e)
				{
					Logger.Error($"Unable to start {BackendPath} {command}", e);
					// A failed start leaves process null, so the next Start tries again and Stop
					// does nothing.
					process.Dispose();
					process = null;
				}
			}
		}

		private void Log(LogLevel level, string line)
		{
			// A null line marks the end of that output stream and raises no event.
			if (line != null)
				LogEventHandler?.Invoke(this, new LogEvent(type, level, line));
		}

		public void Stop()
		{
			lock (this)
			{
				if (process == null)
					return;
				if (!process.HasExited)
					process.Kill(true);
				process.Dispose();
				process = null;
			}
		}

		/// <summary>
		/// With waitForIndex, the new process starts only once api.Ready completes, so Restart can
		/// return before it runs.
		/// </summary>
		public void Restart()
		{
			Stop();
			Start();
		}
	}
}
