using System;
using Microsoft.Web.WebView2.Wpf;

namespace Belmetra.Client.Webview
{
	/// <summary>
	/// The WebView2 that a window shows: hands on the page's messages and posts JSON back to it.
	/// </summary>
	public class WebViewTab
	{
		public event Action<WebViewTab, string> MessageReceived;
		public WebView2 WebView { get; }

		public WebViewTab(WebView2 webView)
		{
			WebView = webView;
			webView.WebMessageReceived += (s, e) => MessageReceived?.Invoke(this, e.WebMessageAsJson);
		}

		public void PostJson(string json)
		{
			WebView.Dispatcher.InvokeSafeAsync(() => WebView.CoreWebView2.PostWebMessageAsJson(json));
		}
	}
}
