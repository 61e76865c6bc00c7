using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace Belmetra.Client.Update
{
	public class UpdateManager
	{
		private readonly IndexService indexService;

		public UpdateManager(IndexService indexService)
		{
			this.indexService = indexService;
		}

		/// <summary>
		/// Asks for the latest version in the background; when it is newer than this one, fetches
		/// the installer and starts it. A failure is logged and the client goes on.
		/// </summary>
		public static void UpdateVersionIfNewer()
		{
			Task.Run(async () =>
			{
				try
				{
					using (var client = new HttpClient())
					{
						string latest = (await client.GetStringAsync(Constants.VERSION_URL)).Trim();
						Version running = typeof(UpdateManager).Assembly.GetName().Version;
						if (!Version.TryParse(latest, out Version available) || available <= running)
						{
							Logger.Info($"No update: running {running}, latest {latest}");
							return;
						}
						string installer = Path.Combine(Path.GetTempPath(), $"BelmetraSetup-{available}.exe");
						File.WriteAllBytes(installer, await client.GetByteArrayAsync(Constants.DOWNLOAD_URL + available));
						Logger.Info($"Starting installer of version {available}");
						// The installer replaces the index, so its processes are stopped first.
						App.UpdateManager?.indexService.Stop();
						Process.Start(new ProcessStartInfo(installer) { UseShellExecute = true });
					}
				}
				catch (Exception e)
				{
					Logger.Error("Update check failed", e);
				}
			});
		}
	}
}
