using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;

namespace Belmetra.Client
{
	/// <summary>
	/// Downloads indexed items from the index server into temp folders, which OnExit deletes.
	/// </summary>
	static class ItemOperations
	{
		private static readonly HttpClient client = new HttpClient();
		private static readonly List<string> folders = new List<string>();

		/// <summary>
		/// GET {server}/api/download/{id}, saved under the item's name in a new temp folder; returns
		/// the file's path. Failures throw.
		/// </summary>
		internal static string DownloadItemSync(Item item, CancellationToken token)
		{
			using (var response = client.Send(new HttpRequestMessage(HttpMethod.Get, Base.GetServerUrl().TrimEnd('/') + "/api/download/" + Uri.EscapeDataString(item.id)), token))
			{
				response.EnsureSuccessStatusCode();
				string folder = Directory.CreateTempSubdirectory("belmetra-").FullName;
				lock (folders) folders.Add(folder);
				string file = Path.Combine(folder, Path.GetFileName(item.name));
				using (var stream = File.Create(file))
				{
					response.Content.CopyTo(stream, null, token);
				}
				return file;
			}
		}

		internal static void OnExit()
		{
			lock (folders)
			{
				foreach (var folder in folders)
				{
					try { Directory.Delete(folder, true); }
					catch (Exception e) { Logger.Error("Error deleting " + folder, e); }
				}
				folders.Clear();
			}
		}
	}
}
