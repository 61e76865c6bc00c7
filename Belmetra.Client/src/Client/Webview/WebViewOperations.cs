using System;
using System.IO;

namespace Belmetra.Client.Webview
{
	public static class WebViewOperations
	{
		/// <summary>
		/// The WebView2 user data folder: profile, cache and cookies.
		/// </summary>
		public static string CacheFolder()
		{
			return Path.Combine(Base.GetPaths().dataPath, "webview");
		}

		public static void ClearCache()
		{
			try
			{
				if (Directory.Exists(CacheFolder()))
					Directory.Delete(CacheFolder(), true);
			}
			catch (Exception e)
			{
				Logger.Error("Unable to clear the webview cache", e);
			}
		}
	}
}
