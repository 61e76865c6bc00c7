using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace Belmetra.Client
{
	/// <summary>
	/// The client side of the local index API at 127.0.0.1:port: waits until it answers, then
	/// has the main window show it.
	/// </summary>
	public class IndexServiceApi
	{
		private readonly MainWindow mainWindow;
		private readonly int port;
		private readonly CancellationTokenSource cancellation = new CancellationTokenSource();
		private readonly TaskCompletionSource ready = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);

		/// <summary>
		/// Completes once the API has answered.
		/// </summary>
		public Task Ready => ready.Task;

		public IndexServiceApi(MainWindow mainWindow, int port)
		{
			this.mainWindow = mainWindow;
			this.port = port;
		}

		public void Start()
		{
			Task.Run(async () =>
			{
				using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) })
				{
					while (!cancellation.IsCancellationRequested)
					{
						try
						{
							(await client.GetAsync($"http://127.0.0.1:{port}/", cancellation.Token)).Dispose();
							Logger.Info($"Index API answers on port {port}");
							ready.TrySetResult();
							mainWindow.Reload();
							return;
						}
						catch (Exception)
						{
							await Task.Delay(500);
						}
					}
				}
			});
		}

		public void Stop()
		{
			cancellation.Cancel();
		}
	}
}
