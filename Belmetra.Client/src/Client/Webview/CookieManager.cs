using Microsoft.Web.WebView2.Core;

namespace Belmetra.Client.Webview
{
	/// <summary>
	/// Holds the cookie manager of the main window's WebView2.
	/// </summary>
	public static class CookieManager
	{
		private static CoreWebView2CookieManager manager;

		public static void Register(CoreWebView2CookieManager cookieManager)
		{
			manager = cookieManager;
		}

		/// <summary>
		/// A fat client's cookies belong to a local port that the next start does not use again,
		/// so they are deleted; a thin client keeps those of its server.
		/// </summary>
		public static void Shutdown()
		{
			if (manager != null && Base.IsFatClient())
			{
				manager.DeleteAllCookies();
			}
			manager = null;
		}
	}
}
