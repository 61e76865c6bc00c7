using System.Text.Json;
using System.Text.Json.Serialization;
using Belmetra.Client.Webview;

namespace Belmetra.Client.Operations
{
	static class Operations
	{
		private static readonly JsonSerializerOptions options = new JsonSerializerOptions { Converters = { new JsonStringEnumConverter() } };

		/// <summary>
		/// Sends the object as JSON to the page of the tab.
		/// </summary>
		internal static void PostMessage(WebViewTab tab, object message)
		{
			string json = JsonSerializer.Serialize(message, options);
			Logger.Info("Posting " + json);
			// Some callers have no tab (nothing shows their result).
			tab?.PostJson(json);
		}
	}
}
